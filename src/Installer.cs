/*
 * Installs, updates and removes the application for the current user. The install unpacks the
 * Payload.zip resource embedded in this executable into a folder, writes shortcuts through
 * WScript.Shell, and records an uninstall entry and an optional Run value under HKCU.
 * InstalledFolder reads back the InstallLocation that RegisterUninstall writes. InstallAsync and
 * UninstallAsync do their work on a thread-pool task and report progress as a fraction from 0 to 1
 * with a localized step text. Uninstall deletes every file except the running executable, which
 * ScheduleSelfDelete can remove through a detached cmd that outlives this process.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace MondiRadio.Setup;

public static class Installer
{
    public const string AppName = "Mondi Radio";
    public const string ExeName = "MondiRadio.exe";
    /// <summary>
    /// Per-user uninstall entry: it holds the InstallLocation read by InstalledFolder, and
    /// UninstallAsync deletes it as a whole tree.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MondiRadio";
    /// <summary>
    /// Per-user Run key; the value named MondiRadio here starts the app at logon with --minimized.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Resolves to %LOCALAPPDATA%\Programs\Mondi Radio; it is only a default, and InstallAsync
    /// takes whatever folder it is given.
    /// </summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Programs", AppName);

    /// Per-user data - separate from the program folder on purpose:
    /// reinstalling must not erase it.
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MondiRadio");

    /// <summary>
    /// Start menu subfolder for the shortcuts; UninstallAsync deletes the whole folder recursively,
    /// so anything else placed in it goes too.
    /// </summary>
    public static string StartMenuFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);

    public static string DesktopShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{AppName}.lnk");

    /// True when this exe carries the application inside.
    public static bool HasPayload =>
        Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("Payload.zip");

    /// <summary>
    /// Uncompressed size of the payload, summed over entry lengths. It returns 0 both when the
    /// resource is absent and when the zip cannot be read, so callers cannot tell those cases from
    /// an empty archive.
    /// </summary>
    public static long PayloadBytes
    {
        get
        {
            try
            {
                using var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip");
                if (input == null)
                    return 0;
                using var za = new ZipArchive(input, ZipArchiveMode.Read);
                return za.Entries.Sum(e => e.Length);
            }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Returns null when the key or value is absent, when the value is not a string, or on any
    /// registry error.
    /// </summary>
    public static string? InstalledFolder()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(UninstallKey);
            return k?.GetValue("InstallLocation") as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Matches on the process name only, so a MondiRadio process running from any folder counts.
    /// </summary>
    public static bool IsRunning() => Process.GetProcessesByName("MondiRadio").Length != 0;

    /// <summary>
    /// Each match is killed and given up to 5 s to exit, so its files are released before
    /// extraction overwrites them; errors such as a process that already exited are ignored.
    /// </summary>
    public static void CloseRunning()
    {
        foreach (var p in Process.GetProcessesByName("MondiRadio"))
        {
            try { p.Kill(); p.WaitForExit(5000); }
            catch { }
        }
    }

    /// Installs - or updates: files are replaced, settings are untouched.
    public static async Task InstallAsync(string folder, bool desktopShortcut, bool startMenu,
                                          bool autostart, IProgress<(double, string)> progress)
    {
        // Order matters here: the running app and the older app are closed first, because their
        // open files would block overwriting and deleting.
        await Task.Run(() =>
        {
            CloseRunning();
            RemoveRadioMondi();

            Directory.CreateDirectory(folder);
            progress.Report((0.02, SetupStrings.S("setup_step_unpack")));

            using var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip")
                              ?? throw new InvalidOperationException("payload missing");
            using var za = new ZipArchive(input, ZipArchiveMode.Read);
            // The +1 keeps the divisor nonzero for an empty or directory-only archive and keeps
            // the ratio below 1.
            long totalBytes = za.Entries.Sum(e => e.Length) + 1;
            long done = 0;
            foreach (var entry in za.Entries)
            {
                // GetFullPath resolves ".." segments, so the prefix check compares resolved paths.
                string target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                if (!target.StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
                    continue; // path traversal protection
                // Zip directory entries end in "/" and carry no data, so they only create the
                // folder.
                if (entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                // The parent folder is created for every file, since an archive need not list
                // directory entries before their files.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A file may still be locked for a short moment after the app
                // was closed - retry briefly.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        entry.ExtractToFile(target, overwrite: true);
                        break;
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        // At most five failures are retried, 400 ms apart, which is about 2 s in
                        // all. A sixth IOException does not pass the filter and ends the install
                        // task with that exception, and any other exception type ends it at once.
                        Thread.Sleep(400);
                    }
                }
                // Progress follows uncompressed bytes, so one large file moves the bar more than
                // many small ones.
                done += entry.Length;
                // Unpacking spans 0.02 to just under 0.92. For example, with 1000 bytes in total
                // the divisor is 1001, and after the last file the value is 0.02 + 0.9 * 1000 /
                // 1001 ≈ 0.919.
                progress.Report((0.02 + 0.9 * done / totalBytes, SetupStrings.S("setup_step_unpack")));
            }

            progress.Report((0.93, SetupStrings.S("setup_step_shortcuts")));
            string exe = Path.Combine(folder, ExeName);
            if (startMenu)
            {
                Directory.CreateDirectory(StartMenuFolder);
                // Two Start menu shortcuts are created: one starts the app, and the other starts
                // the same exe with --uninstall under a localized name.
                CreateShortcut(Path.Combine(StartMenuFolder, $"{AppName}.lnk"), exe, folder);
                CreateShortcut(Path.Combine(StartMenuFolder,
                                            SetupStrings.S("setup_uninstall_shortcut") + ".lnk"),
                               exe, folder, "--uninstall");
            }
            if (desktopShortcut)
                CreateShortcut(DesktopShortcut, exe, folder);

            progress.Report((0.97, SetupStrings.S("setup_step_register")));
            // Registration runs after extraction because RegisterUninstall measures EstimatedSize
            // from the files now in the folder.
            RegisterUninstall(folder, exe);
            // Called with false as well, so an update with autostart unchecked removes a Run value
            // left from an earlier install.
            SetAutostart(autostart, exe);

            progress.Report((1, SetupStrings.S("setup_step_done")));
        });
    }

    /// Remove the old "Radio Mondi" desktop app (RadioMondi.exe with its
    /// stations.json, uninstall entry, shortcuts, autostart) so no orphan is
    /// left behind.
    private static void RemoveRadioMondi()
    {
        foreach (var p in Process.GetProcessesByName("RadioMondi"))
        {
            try { p.Kill(); p.WaitForExit(5000); }
            catch { }
        }
        // The older app's folder comes from its uninstall entry, falling back to its default
        // folder when the entry or value is missing.
        string? folder = null;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RadioMondi");
            folder = k?.GetValue("InstallLocation") as string;
        }
        catch { }
        if (string.IsNullOrWhiteSpace(folder))
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "Programs", "Radio Mondi");
        try
        {
            if (File.Exists(Path.Combine(folder, "RadioMondi.exe"))
                && File.Exists(Path.Combine(folder, "Assets", "stations.json")))
                Directory.Delete(folder, true);
        }
        catch { }
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Radio Mondi.lnk")); }
        catch { }
        try
        {
            string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Radio Mondi");
            if (Directory.Exists(old)) Directory.Delete(old, true);
        }
        catch { }
        // With false as the second argument, an absent key does not throw.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RadioMondi", false); }
        catch { }
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, true);
            run?.DeleteValue("RadioMondi", false);
        }
        catch { }
    }

    /// <summary>
    /// Starts the installed exe through the shell with the install folder as its working directory;
    /// errors are ignored, so a failed launch shows no message.
    /// </summary>
    public static void Launch(string folder)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(folder, ExeName)) { UseShellExecute = true, WorkingDirectory = folder });
        }
        catch { }
    }

    public static async Task UninstallAsync(string folder, bool keepData, IProgress<(double, string)> progress)
    {
        await Task.Run(() =>
        {
            // The app is closed first so its files are not locked when they are deleted below.
            CloseRunning();
            progress.Report((0.1, SetupStrings.S("setup_step_shortcuts")));
            try { File.Delete(DesktopShortcut); } catch { }
            try { if (Directory.Exists(StartMenuFolder)) Directory.Delete(StartMenuFolder, true); } catch { }
            // After this key is removed, InstalledFolder returns null.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            // The exe argument is unused when turning autostart off, so an empty string is enough.
            SetAutostart(false, "");

            progress.Report((0.3, SetupStrings.S("setup_step_remove")));
            // DataFolder sits outside the install folder, so it is removed only here, and only
            // when keepData is false.
            if (!keepData)
                try { if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true); } catch { }

            // The running uninstaller cannot delete itself - remove
            // everything around it.
            string self = Path.GetFullPath(Environment.ProcessPath ?? "");
            // The running exe is excluded by comparing full paths case-insensitively, and a file
            // that fails to delete is skipped.
            if (Directory.Exists(folder))
            {
                foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    if (!string.Equals(Path.GetFullPath(f), self, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(f); } catch { }
                // Only top-level subfolders are listed, and each is deleted recursively; one that
                // still holds a locked file fails and is skipped. The install folder itself
                // remains for ScheduleSelfDelete.
                foreach (string d in Directory.GetDirectories(folder).OrderByDescending(d => d.Length))
                    try { Directory.Delete(d, true); } catch { }
            }
            progress.Report((1, SetupStrings.S("setup_step_done")));
        });
    }

    /// A detached cmd outlives this process, retries deleting this EXE and
    /// then the folder until the EXE is gone. 30 rounds bound it at ~30s.
    public static void ScheduleSelfDelete(string folder)
    {
        try
        {
            string self = Environment.ProcessPath ?? "";
            // Each of the 30 rounds waits about a second through ping -n 2, then deletes the exe
            // and tries rd. Without /s, rd removes the folder only once it is empty, and the loop
            // exits as soon as the exe is gone.
            string cmd = $"/c for /l %i in (1,1,30) do (ping 127.0.0.1 -n 2 > nul & " +
                         $"del /f /q \"{self}\" & rd /q \"{folder}\" & if not exist \"{self}\" exit)";
            Process.Start(new ProcessStartInfo("cmd.exe", cmd)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath()
            });
        }
        catch { }
    }

    private static void RegisterUninstall(string folder, string exe)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(UninstallKey);
            if (k == null)
                return;
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            k.SetValue("DisplayName", AppName);
            k.SetValue("DisplayVersion", version);
            k.SetValue("Publisher", AppName);
            k.SetValue("InstallLocation", folder);
            k.SetValue("DisplayIcon", exe);
            // Points the uninstall command at the installed exe with --uninstall.
            k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            // NoModify and NoRepair tell Windows to offer no Modify or Repair action for this
            // entry.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            long size = 0;
            // A failure while summing leaves size at 0, so the entry is still written.
            try { size = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
            catch { }
            // EstimatedSize is in kilobytes, e.g. 52,428,800 bytes becomes 51200.
            k.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }
        catch { }
    }

    private static void SetAutostart(bool on, string exe)
    {
        try
        {
            // Opens the Run key for writing, creating it when it does not exist.
            using var k = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
                k.SetValue("MondiRadio", $"\"{exe}\" --minimized");
            else
                k.DeleteValue("MondiRadio", false);
        }
        catch { }
    }

    /// .lnk via the WScript.Shell COM object (dynamic, no reference needed).
    private static void CreateShortcut(string path, string target, string workingDir, string arguments = "")
    {
        try
        {
            // The lookup returns null when the ProgID is not registered, and then no shortcut is
            // written.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null)
                return;
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic sc = shell.CreateShortcut(path);
            sc.TargetPath = target;
            sc.WorkingDirectory = workingDir;
            sc.Arguments = arguments;
            // ",0" selects the first icon resource in the target exe.
            sc.IconLocation = target + ",0";
            sc.Description = AppName;
            sc.Save();
        }
        catch { }
    }
}

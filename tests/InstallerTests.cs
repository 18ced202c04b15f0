/*
 * Runs the installer's install and uninstall paths against a throwaway home folder and checks what
 * they leave on disk. xUnit builds a new instance for each test: the constructor points HOME and
 * XDG_DATA_HOME into a fresh temporary folder and loads the Italian strings, and Dispose deletes
 * that folder. Installed files are compared byte by byte with the stub payload, which is found
 * relative to this source file.
 */
using System.Runtime.CompilerServices;

namespace MondiRadio.Setup.Tests;

/// su Windows questi test cambierebbero registro, collegamenti e dati veri dell'utente: lì si saltano.
public sealed class NotOnWindowsFact : FactAttribute
{
    public NotOnWindowsFact()
    {
        // Setting Skip in the constructor makes xUnit skip every test marked with this attribute
        // when it runs on Windows.
        if (OperatingSystem.IsWindows()) Skip = "cambierebbe registro, collegamenti e dati dell'utente";
    }
}

/// Installer come lo chiama SetupWindow; LocalApplicationData (XDG_DATA_HOME) e la
/// home stanno in una cartella temporanea, mai in quelle vere dell'utente.
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Keeps each progress report in arrival order, so a test can check the last one.
    /// </summary>
    sealed class Reports : IProgress<(double, string)>
    {
        public readonly List<(double, string)> Seen = [];
        public void Report((double, string) value) => Seen.Add(value);
    }

    /// <summary>
    /// CallerFilePath fills me with this file's compile-time path, so tests/../stubs/payload is
    /// found whatever the working directory is.
    /// </summary>
    static string Stub([CallerFilePath] string me = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(me)!, "..", "stubs", "payload"));

    readonly string _home = Directory.CreateTempSubdirectory("mondiradio-").FullName;
    readonly string _folder;

    public InstallerTests()
    {
        // HOME has to change before the installer resolves any per-user folder.
        Environment.SetEnvironmentVariable("HOME", _home);
        // GetFolderPath dà "" per una cartella che non c'è: la si crea
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_home, "data")).FullName);
        _folder = Path.Combine(_home, "Programmi", "Mondi Radio");
        SetupStrings.Load("it");
    }

    public void Dispose() => Directory.Delete(_home, true);

    [NotOnWindowsFact]
    public async Task InstallUnpacksThePayload()
    {
        var reports = new Reports();
        await Installer.InstallAsync(_folder, false, false, false, reports);

        var stub = Stub();
        var files = Directory.GetFiles(stub, "*", SearchOption.AllDirectories);
        // At least one stub file must sit in a subfolder, so nested copying is really exercised.
        Assert.Contains(files, f => Path.GetDirectoryName(f) != stub);
        foreach (var f in files)
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(_folder, Path.GetRelativePath(stub, f))));
        // The last report must be progress 1.0 with the finished-step text.
        Assert.Equal((1.0, SetupStrings.S("setup_step_done")), reports.Seen[^1]);
        Assert.True(Installer.HasPayload);
        Assert.Equal(files.Sum(f => new FileInfo(f).Length), Installer.PayloadBytes);
    }

    [NotOnWindowsFact]
    public async Task InstallRemovesTheOldRadioMondiOnly()
    {
        // With both the exe and Assets/stations.json present, the folder counts as the old app and
        // is deleted.
        var old = Path.Combine(_home, "data", "Programs", "Radio Mondi");
        Directory.CreateDirectory(Path.Combine(old, "Assets"));
        File.WriteAllText(Path.Combine(old, "RadioMondi.exe"), "");
        File.WriteAllText(Path.Combine(old, "Assets", "stations.json"), "[]");
        await Installer.InstallAsync(_folder, false, false, false, new Reports());
        Assert.False(Directory.Exists(old));

        // senza stations.json non è la vecchia app: resta dov'è
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "RadioMondi.exe"), "");
        await Installer.InstallAsync(_folder, false, false, false, new Reports());
        Assert.True(File.Exists(Path.Combine(old, "RadioMondi.exe")));
    }

    [NotOnWindowsFact]
    public async Task UninstallRemovesFilesAndDataUnlessKept()
    {
        await Installer.InstallAsync(_folder, false, false, false, new Reports());
        Directory.CreateDirectory(Installer.DataFolder);
        // This proves the data folder resolves inside the temporary home rather than the real one.
        Assert.StartsWith(_home, Installer.DataFolder);

        // Passing true keeps the data folder while the install folder is emptied; the second call,
        // with false, removes the data folder as well.
        await Installer.UninstallAsync(_folder, true, new Reports());
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
        Assert.True(Directory.Exists(Installer.DataFolder));

        await Installer.UninstallAsync(_folder, false, new Reports());
        Assert.False(Directory.Exists(Installer.DataFolder));
    }
}

/*
 * Starts the setup program. It forces software rendering when --software is passed, then picks
 * install or uninstall mode from the /uninstall argument or from the executable being named
 * Uninstall.exe. Finally it loads the setup strings and shows the setup window as the main window.
 */
using System.IO;
using System.Windows;
using MondiRadio.UI;

namespace MondiRadio.Setup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Software rendering is switched on before any window exists, so the setup window is
        // created with it already in effect.
        if (e.Args.Any(a => a.Equals("--software", StringComparison.OrdinalIgnoreCase)))
            RenderFallback.ForceSoftware("--software", null);
        // It doubles as its own uninstaller: run as Uninstall.exe, or
        // launched with /uninstall.
        bool uninstallMode = e.Args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                             || string.Equals(Path.GetFileName(Environment.ProcessPath ?? ""),
                                              "Uninstall.exe", StringComparison.OrdinalIgnoreCase);
        SetupStrings.Load(null);
        var w = new SetupWindow(uninstallMode);
        MainWindow = w;
        w.Show();
    }
}

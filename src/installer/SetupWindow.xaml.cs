/*
 * Drives the setup wizard for both installing and uninstalling. The constructor chooses the folder
 * and the first page, Localize writes every text through SetupStrings and rebuilds the step
 * column, and Show switches the visible page, the highlighted step and the buttons together.
 * Next_Click moves through the pages; on Options or Uninstall it hands the work to Installer with
 * a progress callback that drives the bar. The shared _working flag disables Next and Cancel while
 * that work runs, and _folder carries the chosen path from the folder page to the work and to the
 * final launch or self-delete.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MondiRadio.UI;

namespace MondiRadio.Setup;

public partial class SetupWindow : Window
{
    /// quello che appare nella colonna di sinistra, spiega dove si è nel processo.
    static readonly string[] InstallSteps =
    [
        "setup_nav_welcome", "setup_nav_privacy", "setup_nav_folder",
        "setup_nav_options", "setup_nav_install", "setup_nav_done",
    ];

    /// <summary>
    /// Progress and Done serve both modes. Uninstall is the only page uninstall mode shows before
    /// them, and the install step column has no entry for it.
    /// </summary>
    enum Page { Welcome, Privacy, Folder, Options, Progress, Done, Uninstall }

    /// <summary>
    /// Set once in the constructor; it selects the uninstall texts, leaves the step column empty,
    /// hides the launch checkbox and changes what the Done page does.
    /// </summary>
    readonly bool _uninstall;
    /// <summary>
    /// Replaced by an existing install folder when one is found, and on the Folder page by the
    /// trimmed text of FolderBox.
    /// </summary>
    string _folder = Installer.DefaultFolder;
    Page _page;
    /// <summary>
    /// True only while InstallAsync or UninstallAsync is awaited; UpdateButtons uses it to disable
    /// Next and Cancel.
    /// </summary>
    bool _working;

    public SetupWindow(bool uninstall)
    {
        InitializeComponent();
        RenderFallback.Watch(this, Logo, null);
        _uninstall = uninstall;

        foreach (var (tag, name) in SetupStrings.Languages)
            LanguageBox.Items.Add(new ComboBoxItem { Content = name, Tag = tag });
        // FindIndex returns -1 when the current tag is not in the list, and Math.Max turns that
        // into 0, the first entry.
        LanguageBox.SelectedIndex = Math.Max(0, SetupStrings.Languages.ToList()
            .FindIndex(l => l.Tag == SetupStrings.Tag));

        if (_uninstall)
        {
            // With no installed folder found, uninstall works on the directory of the running
            // executable.
            _folder = Installer.InstalledFolder() ?? Path.GetDirectoryName(Environment.ProcessPath)!;
            _page = Page.Uninstall;
        }
        else
        {
            // reinstallando, si suggerisce la cartella dove c'è già e non una nuova.
            var previous = Installer.InstalledFolder();
            if (!string.IsNullOrWhiteSpace(previous)) _folder = previous;
        }

        // Localize runs before Show; its BuildSteps highlights the step for _page, which is still
        // Welcome in install mode.
        Localize();
        Show(_page);
    }

    static string S(string key, params object[] args) => SetupStrings.S(key, args);

    /// scrive i testi con quello che si rileva, allo stesso modo dell'app
    void Localize()
    {
        Title = S(_uninstall ? "setup_uninstall_title" : "setup_title");
        Tagline.Text = S("setup_tagline");

        WelcomeTitle.Text = S("setup_welcome_title");
        WelcomeText.Text = S("setup_welcome_text");
        // Bytes are divided by 1,048,576 and printed with no decimals: 52,428,800 bytes becomes
        // "50 MB".
        WelcomeSpace.Text = Installer.HasPayload
            ? S("setup_space", $"{Installer.PayloadBytes / 1_048_576.0:0} MB")
            : S("setup_no_payload");

        LanguageLabel.Text = S("setup_language");

        PrivacyTitle.Text = S("setup_privacy_title");
        PrivacyText.Text = S("setup_privacy_text");
        PrivacyAccept.Content = S("setup_privacy_accept");

        FolderTitle.Text = S("setup_folder_title");
        FolderText.Text = S("setup_folder_text");
        FolderBox.Text = _folder;
        BrowseButton.Content = S("setup_folder_browse");
        FolderNote.Text = S("setup_folder_note");

        OptionsTitle.Text = S("setup_options_title");
        OptStartMenu.Content = S("setup_option_startmenu");
        OptDesktop.Content = S("setup_option_desktop");
        OptAutostart.Content = S("setup_option_autostart");
        OptAutostartHint.Text = S("setup_option_autostart_hint");

        ProgressTitle.Text = S(_uninstall ? "setup_uninstalling" : "setup_installing");

        DoneTitle.Text = S(_uninstall ? "setup_uninstall_done_title" : "setup_done_title");
        DoneText.Text = S(_uninstall ? "setup_uninstall_done_text" : "setup_done_text");
        LaunchCheck.Content = S("setup_launch");

        UninstallTitle.Text = S("setup_uninstall_title");
        UninstallText.Text = S("setup_uninstall_text");
        UninstallFolder.Text = _folder;
        KeepData.Content = S("setup_uninstall_keep_data");

        BackButton.Content = S("setup_back");
        CancelButton.Content = S("setup_cancel");

        // The step column is rebuilt on every call so its labels follow a language change;
        // BuildSteps then re-highlights the current page.
        BuildSteps();
        UpdateButtons();
    }

    void BuildSteps()
    {
        Steps.Children.Clear();
        // In uninstall mode the column stays empty, so HighlightStep loops over nothing.
        if (_uninstall) return;
        foreach (var key in InstallSteps)
            Steps.Children.Add(new TextBlock
            {
                Text = S(key),
                Foreground = Brushes.White,
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 4),
                Opacity = 0.55,
            });
        HighlightStep();
    }

    void HighlightStep()
    {
        // Maps the page to its index in InstallSteps; the default 5 covers Done, and also
        // Uninstall, where the column is empty.
        var current = _page switch
        {
            Page.Welcome => 0, Page.Privacy => 1, Page.Folder => 2,
            Page.Options => 3, Page.Progress => 4, _ => 5,
        };
        for (int i = 0; i < Steps.Children.Count; i++)
            if (Steps.Children[i] is TextBlock t)
            {
                t.Opacity = i == current ? 1 : 0.55;
                t.FontWeight = i == current ? FontWeights.Bold : FontWeights.Normal;
            }
    }

    void Show(Page page)
    {
        _page = page;
        PageWelcome.Visibility = page == Page.Welcome ? Visibility.Visible : Visibility.Collapsed;
        PagePrivacy.Visibility = page == Page.Privacy ? Visibility.Visible : Visibility.Collapsed;
        PageFolder.Visibility = page == Page.Folder ? Visibility.Visible : Visibility.Collapsed;
        PageOptions.Visibility = page == Page.Options ? Visibility.Visible : Visibility.Collapsed;
        PageProgress.Visibility = page == Page.Progress ? Visibility.Visible : Visibility.Collapsed;
        PageDone.Visibility = page == Page.Done ? Visibility.Visible : Visibility.Collapsed;
        PageUninstall.Visibility = page == Page.Uninstall ? Visibility.Visible : Visibility.Collapsed;
        // Every page change clears the error, so callers that report one set Error.Text after
        // calling Show.
        Error.Text = "";
        HighlightStep();
        UpdateButtons();
    }

    void UpdateButtons()
    {
        BackButton.Visibility = _page is Page.Privacy or Page.Folder or Page.Options
            ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = _page == Page.Done ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.IsEnabled = !_working;

        NextButton.Content = _page switch
        {
            Page.Options => S("setup_install"),
            Page.Uninstall => S("setup_uninstall"),
            Page.Done => S("setup_finish"),
            _ => S("setup_next"),
        };
        // Next is enabled only when no work is running, the privacy box is checked on the Privacy
        // page, the page is not Progress, and on Welcome a payload is present; without a payload
        // the wizard cannot leave Welcome.
        NextButton.IsEnabled = !_working && (_page != Page.Privacy || PrivacyAccept.IsChecked == true)
            && _page != Page.Progress && (_page != Page.Welcome || Installer.HasPayload);

        LaunchCheck.Visibility = _uninstall ? Visibility.Collapsed : Visibility.Visible;
    }

    /// cambiare lingua qui ridisegna la finestra nella nuova lingua: niente daccapi
    void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageBox.SelectedItem is not ComboBoxItem item) return;
        var tag = (string)item.Tag!;
        // Skips reloading and redrawing when the selection already matches the loaded language,
        // such as when the constructor sets SelectedIndex.
        if (tag == SetupStrings.Tag) return;
        SetupStrings.Load(tag);
        Localize();
    }

    void PrivacyAccept_Changed(object sender, RoutedEventArgs e) => UpdateButtons();

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        // OpenFolderDialog, non FolderBrowserDialog: il secondo è quell'albero di
        // finestrelle a riquadri che sembra uscito da Windows 95.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = S("setup_folder_title"),
            InitialDirectory = Directory.Exists(FolderBox.Text) ? FolderBox.Text : Installer.DefaultFolder,
        };
        // The app name is appended to the chosen folder, so picking a parent folder installs into
        // a subfolder named after the app.
        if (dialog.ShowDialog(this) == true)
            FolderBox.Text = Path.Combine(dialog.FolderName, Installer.AppName);
    }

    /// <summary>
    /// Back is visible only on Privacy, Folder and Options; any other page maps to itself and Show
    /// just refreshes it.
    /// </summary>
    void Back_Click(object sender, RoutedEventArgs e) => Show(_page switch
    {
        Page.Privacy => Page.Welcome,
        Page.Folder => Page.Privacy,
        Page.Options => Page.Folder,
        _ => _page,
    });

    async void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (_page)
        {
            case Page.Welcome: Show(Page.Privacy); break;
            case Page.Privacy:
                if (PrivacyAccept.IsChecked == true) Show(Page.Folder);
                break;
            case Page.Folder:
                _folder = FolderBox.Text.Trim();
                // An empty path after trimming, or one containing a character from
                // GetInvalidPathChars, keeps the user on the Folder page with an error; nothing
                // here checks whether the folder exists or is writable.
                if (_folder.Length == 0 || _folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    Error.Text = S("setup_error", "cartella non valida");
                    return;
                }
                Show(Page.Options);
                break;
            case Page.Options: await RunInstallAsync(); break;
            case Page.Uninstall: await RunUninstallAsync(); break;
            case Page.Done:
                // In install mode the app is started only if the box is checked; in uninstall mode
                // the folder is handed to ScheduleSelfDelete before the window closes.
                if (!_uninstall && LaunchCheck.IsChecked == true) Installer.Launch(_folder);
                if (_uninstall) Installer.ScheduleSelfDelete(_folder);
                Close();
                break;
        }
    }

    async Task RunInstallAsync()
    {
        // If the app is running the user must press OK; Cancel returns with the wizard still on
        // Options and nothing changed.
        if (Installer.IsRunning())
        {
            if (MessageBox.Show(this, S("setup_close_running"), Title,
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
        }

        _working = true;
        Show(Page.Progress);
        // Progress<T> created here on the UI thread posts its callbacks back to that thread, so
        // the lambda can update the controls while InstallAsync reports.
        var progress = new System.Progress<(double Fraction, string Step)>(p =>
        {
            Progress.Value = p.Fraction;
            ProgressStep.Text = p.Step;
        });
        try
        {
            await Installer.InstallAsync(_folder,
                OptDesktop.IsChecked == true, OptStartMenu.IsChecked == true,
                OptAutostart.IsChecked == true, progress);
            // _working is cleared before Show so that UpdateButtons re-enables the buttons on the
            // Done page.
            _working = false;
            Show(Page.Done);
        }
        catch (Exception ex)
        {
            _working = false;
            // A failure returns to Options so the user can change the choices and retry;
            // Error.Text is written after Show because Show clears it.
            Show(Page.Options);
            Error.Text = S("setup_error", ex.Message);
        }
    }

    async Task RunUninstallAsync()
    {
        _working = true;
        Show(Page.Progress);
        var progress = new System.Progress<(double Fraction, string Step)>(p =>
        {
            Progress.Value = p.Fraction;
            ProgressStep.Text = p.Step;
        });
        try
        {
            // The KeepData choice is passed straight to the uninstall, with the same progress
            // handling as the install.
            await Installer.UninstallAsync(_folder, KeepData.IsChecked == true, progress);
            _working = false;
            Show(Page.Done);
        }
        catch (Exception ex)
        {
            _working = false;
            // A failure returns to the uninstall page, again writing the error after Show so it
            // stays visible.
            Show(Page.Uninstall);
            Error.Text = S("setup_error", ex.Message);
        }
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closing is refused while work runs, matching the disabled Cancel button set by
        // UpdateButtons.
        if (_working) return;
        Close();
    }
}

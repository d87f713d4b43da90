/*
 * Shows the app's version and, when Update.exe is found near the running executable, the install
 * folder with buttons to open it or uninstall. The constructor runs the install search once and
 * stores both paths. If the search fails, it shows a portable-mode label and hides the folder and
 * uninstall controls. The click handlers read the stored paths and return early when they are
 * empty.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class AboutDialog : Window
{
    private readonly string? _root;     // the install folder
    private readonly string? _updateExe;

    public AboutDialog()
    {
        InitializeComponent();

        var ver = Assembly.GetExecutingAssembly().GetName().Version;
        VerText.Text = ver is null ? "" : $"v{ver.Major}.{ver.Minor}.{ver.Build}";

        (_root, _updateExe) = FindInstall();
        if (_root is not null)
        {
            PathText.Text = _root;
        }
        else
        {
            PathText.Text = Loc.T("about_portable");
            UninstallBtn.Visibility = Visibility.Collapsed;
            OpenFolderBtn.Visibility = Visibility.Collapsed;
            UninstNote.Visibility = Visibility.Collapsed;
        }
    }

    // Find the installed root (the folder Update.exe lives in), walking up from the process.
    private static (string? root, string? update) FindInstall()
    {
        // Any exception during the search is swallowed and gives the same (null, null) result as
        // not finding the file.
        try
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath);
            // Checks the executable's own folder and at most two parents. For C:\A\B\app\x.exe
            // that is app, B, then A. The loop stops sooner if a drive root is passed.
            for (int i = 0; i < 3 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
            {
                string u = Path.Combine(dir, "Update.exe");
                if (File.Exists(u)) return (dir, u);
            }
        }
        catch { }
        return (null, null);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_root)) return;
        // Quotes the path so a folder name with spaces stays one argument. Launch failures are
        // ignored.
        try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + _root + "\"", UseShellExecute = true }); }
        catch { }
    }

    // Run the installer's uninstall, then exit so the uninstaller can remove the files.
    private void Uninstall_Click(object sender, MouseButtonEventArgs e)
    {
        if (string.IsNullOrEmpty(_updateExe)) return;
        if (MessageBox.Show(Loc.T("about_uninstall_confirm"), "dradeTo OpsLink", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // A launch failure shows its message and returns before shutdown, so the app keeps
        // running.
        try { Process.Start(new ProcessStartInfo { FileName = _updateExe, Arguments = "--uninstall", UseShellExecute = false }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "dradeTo OpsLink", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        // Exits straight after starting the uninstaller, without waiting for it.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Closes only this dialog, unlike the uninstall path, which shuts down the whole application.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Shows a web page in a WinForms window through an embedded WebView2 browser, or passes startup to
 * a launcher beside the executable when no page address is given. Main reads the address from the
 * arguments, and only an explicit address opens the window. Without one, it tries the launchers in
 * a fixed order and shows a notice if none starts. The window sets up the browser on its Load
 * event, keeps browser data in a per-user folder, then navigates, and closes after reporting any
 * setup failure.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Luminary;

internal sealed class MainForm : Form
{
    private readonly string _url;
    /// <summary>
    /// The browser fills the client area, but its core exists only once InitializeAsync has awaited
    /// EnsureCoreWebView2Async.
    /// </summary>
    private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
    private const string RuntimeDownload =
        "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    public MainForm(string url)
    {
        _url = url;
        Text = "Luminary";
        Width = 1500;
        Height = 950;
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = LoadIcon();
        Controls.Add(_web);
        // The handler is async void and nothing awaits it, so InitializeAsync has to catch its own
        // errors.
        Load += async (_, _) => await InitializeAsync();
    }

    /// <summary>
    /// Returns the executable's associated icon, or null on any failure, which leaves the form's
    /// default icon in place.
    /// </summary>
    private static Icon? LoadIcon()
    {
        try
        {
            var path = Application.ExecutablePath;
            if (!string.IsNullOrEmpty(path))
            {
                var icon = Icon.ExtractAssociatedIcon(path);
                if (icon != null) return icon;
            }
        }
        catch
        {
            // The taskbar icon falls back to the default Windows icon.
        }
        return null;
    }

    private async Task InitializeAsync()
    {
        try
        {
            // A non-blank LUMINARY_DATA replaces the data root. Otherwise the root is the local
            // application data folder, and the browser profile goes in Luminary\data\webview2
            // under it.
            var dataDir = Environment.GetEnvironmentVariable("LUMINARY_DATA");
            if (string.IsNullOrWhiteSpace(dataDir))
            {
                dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Luminary", "data");
            }
            var userDataDir = Path.Combine(dataDir, "webview2");
            Directory.CreateDirectory(userDataDir);

            var environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataDir);
            // Once this completes, CoreWebView2 is available, so the settings and navigation below
            // can use it.
            await _web.EnsureCoreWebView2Async(environment);

            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _web.CoreWebView2.Navigate(_url);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing runtime gets its own message with the install link. Every other error
            // shows its raw message.
            Fail(
                $"The Microsoft Edge WebView2 runtime is missing.\n\n" +
                $"Install it from {RuntimeDownload} and start Luminary again.",
                close: true);
        }
        catch (Exception ex)
        {
            Fail("Luminary could not open its window.\n\n" + ex.Message, close: true);
        }
    }

    private void Fail(string message, bool close)
    {
        MessageBox.Show(this, message, "Luminary",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
        // Closing the only form ends Application.Run and with it the process.
        if (close) Close();
    }
}

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // A run without a url switch never opens the window, so this default applies only when
        // "--url" is the last argument and has no value after it.
        var url = "http://127.0.0.1:8787";
        var explicitUrl = false;
        for (var i = 0; i < args.Length; i++)
        {
            // The first url switch wins. "--url" and "-url" match exactly, while the "--url="
            // prefix matches regardless of case.
            if (args[i] is "--url" or "-url")
            {
                if (i + 1 < args.Length) url = args[i + 1];
                explicitUrl = true;
                break;
            }

            if (args[i].StartsWith("--url=", StringComparison.OrdinalIgnoreCase))
            {
                url = args[i].Substring("--url=".Length);
                explicitUrl = true;
                break;
            }
        }

        if (!explicitUrl)
        {
            // A successful handoff ends this process without opening the window.
            if (StartBundleLauncher()) return;
            MessageBox.Show(
                "LuminaryWindow.exe is only the app window.\n\n" +
                "Start Luminary.cmd (or Luminary.vbs) from the Luminary folder instead.",
                "Luminary", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(url));
    }

    /// <summary>
    /// Tries Luminary.exe, then Luminary.ps1 through PowerShell, then Luminary.cmd and
    /// Luminary.vbs, and returns true at the first one that starts.
    /// </summary>
    private static bool StartBundleLauncher()
    {
        var baseDir = Path.GetDirectoryName(Application.ExecutablePath)
            ?? AppContext.BaseDirectory;

        var windowsExe = Path.Combine(baseDir, "Luminary.exe");
        if (File.Exists(windowsExe) && TryStart(windowsExe, baseDir))
            return true;

        var ps1 = Path.Combine(baseDir, "Luminary.ps1");
        if (File.Exists(ps1))
        {
            // Uses the system PowerShell path if it exists, otherwise relies on a PATH lookup of
            // powershell.exe.
            var powershell = Path.Combine(
                Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!File.Exists(powershell))
                powershell = "powershell.exe";
            try
            {
                Process.Start(new ProcessStartInfo(powershell)
                {
                    WorkingDirectory = baseDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments =
                        "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden " +
                        $"-File \"{ps1}\"",
                });
                return true;
            }
            catch
            {
                // Fall back to cmd / vbs below.
            }
        }

        foreach (var name in new[] { "Luminary.cmd", "Luminary.vbs" })
        {
            var path = Path.Combine(baseDir, name);
            if (File.Exists(path) && TryStart(path, baseDir))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Shell execution lets .cmd and .vbs files open with their associated programs. A failure
    /// returns false so the caller moves on to the next candidate.
    /// </summary>
    private static bool TryStart(string launcher, string workingDirectory)
    {
        try
        {
            Process.Start(new ProcessStartInfo(launcher)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = true,
            });
            return true;
        }
        catch
        {
            return false;
        }
    }
}

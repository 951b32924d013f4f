/*
 * Builds a fixed-size modal About dialog entirely in code. The constructor stores the settings
 * service and an optional support callback, then lays out an icon, a title, a version line, an
 * information group and a links group at absolute pixel positions. Version and URL values come
 * from computed properties that are re-read on each use, so the labels and the copied text reflect
 * the current settings and installed driver version. The shell-launch, clipboard and icon helpers
 * catch exceptions and log a warning instead of throwing.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Serilog;
using ObreMex.Resources;
using ObreMex.Services;

namespace ObreMex.Forms;

/// <summary>
/// About dialog with version information and quick links to helpful resources.
/// </summary>
public class AboutForm : Form
{
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Optional action for the support link; when null, the link opens the website address instead.
    /// </summary>
    private readonly Action? _openSupport;

    public AboutForm(SettingsService settingsService, Action? openSupport = null)
    {
        _settingsService = settingsService;
        _openSupport = openSupport;
        InitializeComponents();
    }

    /// <summary>
    /// Falls back to the literal "unknown" when the assembly carries no version.
    /// </summary>
    private static string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

    /// <summary>
    /// Evaluated on every read, so the info row and the copied text each query the install checker
    /// separately. A null result shows the localized not-installed text.
    /// </summary>
    private static string DriverVersion => ProxyInstallChecker.GetInstalledVersion() ?? Strings.AboutNotInstalled;

    /// <summary>
    /// Reduces the configured admin base URL to scheme and host, dropping any port, path and query.
    /// An empty, null or malformed setting makes the Uri constructor throw, and the fixed fallback
    /// address is returned.
    /// </summary>
    private string WebsiteUrl
    {
        get
        {
            try
            {
                var uri = new Uri(_settingsService.Settings.RduAdminBaseUrl);
                return $"{uri.Scheme}://{uri.Host}";
            }
            catch
            {
                return "https://vendor.example";
            }
        }
    }

    private string WebPortalUrl => _settingsService.Settings.RduAdminBaseUrl;

    private string DownloadsUrl => _settingsService.Settings.DriverDownloadUrl;

    /// <summary>
    /// Machine-wide folder under CommonApplicationData; OpenLogFolder creates it before opening it.
    /// </summary>
    private static string LogFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talmetia", "Logs");

    private void InitializeComponents()
    {
        Text = Strings.AboutTitle;
        Size = new Size(480, 470);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        // The loaded icon is disposed when this method ends. Only the bitmap taken from the 48x48
        // resized copy outlives it, held by the picture box.
        using var icon = LoadAppIcon();
        if (icon != null)
        {
            using var sizedIcon = new Icon(icon, 48, 48);
            var iconBmp = sizedIcon.ToBitmap();
            var pictureBox = new PictureBox
            {
                Image = iconBmp, Location = new Point(20, 20), Size = new Size(48, 48),
                SizeMode = PictureBoxSizeMode.StretchImage,
            };
            Controls.Add(pictureBox);
        }

        var titleLabel = new Label
        {
            Text = Strings.AppName,
            Location = new Point(80, 22),
            AutoSize = true,
            Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
        };
        Controls.Add(titleLabel);

        var versionLabel = new Label
        {
            Text = string.Format(Strings.AboutVersion, AppVersion),
            Location = new Point(82, 48),
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
        };
        Controls.Add(versionLabel);

        // Info rows sit at 25-pixel steps from 25 to 125 inside the 150-pixel group. The link
        // group starts 165 lower, at 255, and the bottom row at 255 + 145 = 400, inside the
        // 470-pixel form.
        var infoTop = 90;
        var infoGroup = new GroupBox { Text = Strings.AboutInformation, Location = new Point(15, infoTop), Size = new Size(440, 150) };
        Controls.Add(infoGroup);
        AddInfoRow(infoGroup, Strings.AboutAppVersion, AppVersion, 25);
        AddInfoRow(infoGroup, Strings.AboutDriverVersion, DriverVersion, 50);
        AddInfoRow(infoGroup, Strings.AboutNetRuntime, RuntimeInformation.FrameworkDescription, 75);
        AddInfoRow(infoGroup, Strings.AboutOs, RuntimeInformation.OSDescription, 100);
        AddInfoRow(infoGroup, Strings.AboutArch, RuntimeInformation.OSArchitecture.ToString(), 125);

        var linkTop = infoTop + 165;
        var linkGroup = new GroupBox { Text = Strings.AboutLinks, Location = new Point(15, linkTop), Size = new Size(440, 130) };
        Controls.Add(linkGroup);
        AddLinkRow(linkGroup, Strings.AboutWebsite, WebsiteUrl, 25, () => OpenUrl(WebsiteUrl));
        AddLinkRow(linkGroup, Strings.AboutDownloads, DownloadsUrl, 50, () => OpenUrl(DownloadsUrl));
        AddLinkRow(linkGroup, Strings.AboutPortal, WebPortalUrl, 75, () => OpenUrl(WebPortalUrl));

        // Placed by hand at row 102 rather than through AddLinkRow, because its link text is a
        // caption rather than a URL and it shares the row with the log-folder link at x 310.
        var supportLabel = new Label { Text = Strings.AboutSupport, Location = new Point(15, 102), AutoSize = true };
        linkGroup.Controls.Add(supportLabel);
        var supportLink = new LinkLabel { Text = Strings.AboutContactSupport, Location = new Point(180, 102), AutoSize = true };
        supportLink.LinkClicked += (_, _) =>
        {
            // Closes this dialog first and then runs the callback; without a callback the website
            // address opens in its place.
            if (_openSupport != null)
            {
                Close();
                _openSupport();
            }
            else
            {
                OpenUrl(WebsiteUrl);
            }
        };
        linkGroup.Controls.Add(supportLink);

        var logLink = new LinkLabel { Text = Strings.AboutOpenLogFolder, Location = new Point(310, 102), AutoSize = true };
        logLink.LinkClicked += (_, _) => OpenLogFolder();
        linkGroup.Controls.Add(logLink);

        var bottomTop = linkTop + 145;
        var copyrightLabel = new Label
        {
            Text = string.Format(Strings.AboutCopyright, DateTime.Now.Year),
            Location = new Point(15, bottomTop),
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
        };
        Controls.Add(copyrightLabel);

        var copyButton = new Button { Text = Strings.AboutCopyInfo, Location = new Point(255, bottomTop - 4), Size = new Size(110, 28) };
        copyButton.Click += (_, _) => CopySystemInfo();
        Controls.Add(copyButton);

        var okButton = new Button { Text = Strings.AboutClose, Location = new Point(375, bottomTop - 4), Size = new Size(80, 28), DialogResult = DialogResult.OK };
        Controls.Add(okButton);

        // The Close button serves as both accept and cancel, so Enter and Escape each close the
        // dialog with DialogResult.OK.
        AcceptButton = okButton;
        CancelButton = okButton;
    }

    /// <summary>
    /// Puts a grey caption at x 15 and the value at x 175 on the same row. AutoEllipsis cuts long
    /// values, such as the OS description, with an ellipsis instead of wrapping them.
    /// </summary>
    private static void AddInfoRow(Control parent, string label, string value, int top)
    {
        parent.Controls.Add(new Label
        {
            Text = label, Location = new Point(15, top), Size = new Size(155, 20), ForeColor = SystemColors.GrayText,
        });
        parent.Controls.Add(new Label
        {
            Text = value, Location = new Point(175, top), Size = new Size(255, 20), AutoEllipsis = true,
        });
    }

    /// <summary>
    /// Same layout as AddInfoRow, but the value is a LinkLabel showing the URL itself. The click
    /// action is passed in separately, so the shown text and the opened target need not match.
    /// </summary>
    private static void AddLinkRow(Control parent, string label, string url, int top, Action onClick)
    {
        parent.Controls.Add(new Label
        {
            Text = label, Location = new Point(15, top), Size = new Size(160, 20), ForeColor = SystemColors.GrayText,
        });
        var link = new LinkLabel
        {
            Text = url, Location = new Point(180, top), Size = new Size(250, 20), AutoEllipsis = true,
        };
        link.LinkClicked += (_, _) => onClick();
        parent.Controls.Add(link);
    }

    /// <summary>
    /// The labels here are fixed English text, unlike the localized captions on screen, and the
    /// timestamp is taken at click time. A clipboard failure is only logged.
    /// </summary>
    private void CopySystemInfo()
    {
        var info = $"ObreMex\r\n" +
                   $"Application version: {AppVersion}\r\n" +
                   $"Driver (proxy) version: {DriverVersion}\r\n" +
                   $".NET runtime: {RuntimeInformation.FrameworkDescription}\r\n" +
                   $"Operating system: {RuntimeInformation.OSDescription}\r\n" +
                   $"Architecture: {RuntimeInformation.OSArchitecture}\r\n" +
                   $"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        try
        {
            Clipboard.SetText(info);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to copy system info to clipboard");
        }
    }

    private void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(LogFolder);
            // With UseShellExecute the shell opens the folder in its default handler;
            // CreateDirectory above does nothing when the folder already exists.
            Process.Start(new ProcessStartInfo(LogFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open log folder {Folder}", LogFolder);
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // The shell opens the string with the system default handler; an empty or unhandled
            // value ends in the catch and only logs a warning.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open URL {Url}", url);
        }
    }

    private static Icon? LoadAppIcon()
    {
        try
        {
            // The name must match the embedded resource exactly; a missing resource yields a null
            // stream and so no icon, not an exception.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ObreMex.Icon.ico");
            return stream != null ? new Icon(stream) : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load icon for About dialog");
            return null;
        }
    }
}

using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Serilog;
using ObreMex.Models;
using ObreMex.Resources;

namespace ObreMex.Services;

/// <summary>
/// Reads the firmware and driver versions that the vendor portal publishes, stages firmware
/// images, installs the driver, and keeps the manager log folder tidy.
/// </summary>
/// <remarks>
/// Portal layout: <c>{RduAdminBaseUrl}/firmware/version.txt</c> and <c>{RduAdminBaseUrl}/firmware/NewFW.bin</c>;
/// <c>{DriverDownloadUrl}version.txt</c> and <c>{DriverDownloadUrl}CardHotelDriverSetup.exe</c>.
/// </remarks>
public class UpdateChecker
{
    private const string InstallerFileName = "CardHotelDriverSetup.exe";
    private const string FirmwareFileName = "NewFW.bin";

    /// <summary>
    /// One HttpClient shared by all instances and calls of the process.
    /// </summary>
    private static readonly HttpClient Http = new();

    private static readonly string LogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talmetia", "Logs", "manager");

    private readonly SettingsService _settingsService;

    public UpdateChecker(SettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>Where the downloaded driver installer is kept.</summary>
    public static string InstallerTempPath { get; } = Path.Combine(Path.GetTempPath(), InstallerFileName);

    /// <summary>
    /// TrimEnd means a base URL with or without a trailing slash yields exactly one slash before
    /// "firmware".
    /// </summary>
    private string FirmwareUrl(string file) =>
        $"{_settingsService.Settings.RduAdminBaseUrl.TrimEnd('/')}/firmware/{file}";

    private string DriverUrl(string file) =>
        $"{_settingsService.Settings.DriverDownloadUrl.TrimEnd('/')}/{file}";

    /// <summary>
    /// The published firmware version when it is newer than that of at least one device; else null.
    /// </summary>
    public async Task<string?> CheckFirmwareUpdate(List<CardHotelDevice> devices)
    {
        // Devices without a reported version are ignored. If none report one, the portal is not
        // queried.
        var versions = devices.Select(d => d.FirmwareVersion).Where(v => !string.IsNullOrEmpty(v)).ToList();
        if (versions.Count == 0)
            return null;

        var latest = await GetPublishedVersion(FirmwareUrl("version.txt"));
        // Being newer than any single device is enough. If the published version equals or
        // precedes every device's, the result is null.
        return latest != null && versions.Any(v => IsNewerVersion(latest, v)) ? latest : null;
    }

    /// <summary>
    /// True when the published driver is newer than the installed one; false when none is installed.
    /// </summary>
    public async Task<bool> CheckDriverUpdate()
    {
        var installed = ProxyInstallChecker.GetInstalledVersion();
        // With no driver installed, the portal is not queried.
        if (string.IsNullOrEmpty(installed))
            return false;

        var latest = await GetPublishedVersion(DriverUrl("version.txt"));
        return latest != null && IsNewerVersion(latest, installed!);
    }

    /// <summary>Reads a version file; null when the portal cannot be reached.</summary>
    private static async Task<string?> GetPublishedVersion(string url)
    {
        try
        {
            var version = (await Http.GetStringAsync(url)).Trim();
            Log.Debug("Published version at {Url}: {Version}", url, version);
            // A blank version file is treated the same as an unreachable portal.
            return version.Length > 0 ? version : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the published version at {Url}", url);
            return null;
        }
    }

    /// <summary>
    /// Dotted numeric versions compare part by part, a missing part counting as 0;
    /// any other version compares as text.
    /// </summary>
    public static bool IsNewerVersion(string candidate, string current)
    {
        var a = candidate.Trim().Split('.');
        var b = current.Trim().Split('.');
        // "1.10" vs "1.9" gives true (10 > 9), and "2.0" vs "2" gives false. An empty part, a
        // letter or a number beyond int range makes both versions compare as text, so "1.2a" vs
        // "1.10" gives true.
        if (a.Concat(b).All(p => int.TryParse(p, out _)))
        {
            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                var x = i < a.Length ? int.Parse(a[i]) : 0;
                var y = i < b.Length ? int.Parse(b[i]) : 0;
                if (x != y)
                    return x > y;
            }
            return false;
        }
        return string.Compare(candidate.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase) > 0;
    }

    /// <summary>
    /// Downloads the published firmware image and stages it as NewFW.bin on the device's drive root.
    /// The image is written under a temporary name first, so the device never sees a partial file.
    /// </summary>
    public async Task DownloadAndApplyFirmware(CardHotelDevice device)
    {
        // With DriveLetter "E:", the target is E:\NewFW.bin.
        var target = Path.Combine(device.DriveLetter + "\\", FirmwareFileName);
        var partial = target + ".part";
        try
        {
            await DownloadFile(FirmwareUrl(FirmwareFileName), partial);
            // File.Move throws when the target exists, so the old image is deleted first.
            if (File.Exists(target))
                File.Delete(target);
            File.Move(partial, target);
            Log.Information("Firmware image staged at {Path}", target);
        }
        finally
        {
            // Only a failed download or move leaves the partial file; it is removed so no half
            // image stays on the device.
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }

    /// <summary>
    /// Downloads the driver installer, checks that Talmetia signed it with a trusted certificate, and runs it.
    /// An unverified installer runs only when <paramref name="confirmUntrusted"/> answers yes.
    /// </summary>
    public async Task DownloadAndInstallDriver(Func<string, bool> confirmUntrusted)
    {
        await DownloadFile(DriverUrl(InstallerFileName), InstallerTempPath);

        string? problem = null;
        try
        {
            // CreateFromSignedFile throws for an unsigned file. The exception text, or the subject
            // when the name lacks Talmetia or the chain does not verify, becomes the problem
            // passed to confirmUntrusted.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(InstallerTempPath));
            var subject = certificate.Subject;
            if (!subject.Contains("Talmetia", StringComparison.OrdinalIgnoreCase) || !certificate.Verify())
                problem = subject;
        }
        catch (Exception ex)
        {
            problem = ex.Message;
        }

        if (problem != null)
        {
            Log.Warning("Driver installer signature not verified: {Problem}", problem);
            if (!confirmUntrusted(problem))
            {
                Log.Information("Unverified driver installer declined");
                return;
            }
        }

        Log.Information("Running driver installer {Path}", InstallerTempPath);
        var exitCode = await Task.Run(() =>
        {
            // ShellExecute lets Windows show an elevation prompt if the installer asks for one.
            // Task.Run keeps the wait off the caller's thread.
            using var process = Process.Start(new ProcessStartInfo(InstallerTempPath) { UseShellExecute = true })!;
            process.WaitForExit();
            return process.ExitCode;
        });
        Log.Information("Driver installer exited with {ExitCode}", exitCode);

        if (exitCode != 0)
            throw new InvalidOperationException(string.Format(Strings.DriverInstallerExitCode, exitCode));
    }

    private static async Task DownloadFile(string url, string path)
    {
        Log.Information("Downloading {Url} to {Path}", url, path);
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        // The status is checked before File.Create, so an HTTP error leaves no empty file.
        // ResponseHeadersRead streams the body instead of buffering it whole.
        response.EnsureSuccessStatusCode();
        using var file = File.Create(path);
        await response.Content.CopyToAsync(file);
    }

    /// <summary>
    /// Zips each manager log of a day before today to the same name with .zip and deletes the .log.
    /// </summary>
    public void ArchiveCompletedDayLogs()
    {
        if (!Directory.Exists(LogFolder))
            return;

        var today = DateTime.Today.ToString("yyyyMMdd");
        foreach (var log in Directory.GetFiles(LogFolder, "manager-*.log"))
        {
            // manager-yyyyMMdd.log, or manager-yyyyMMdd_NNN.log once a day's log passes its size limit
            var day = Path.GetFileNameWithoutExtension(log).Substring("manager-".Length);
            // Ordinal compare works because yyyyMMdd sorts like the date. "yyyyMMdd_NNN" for today
            // is longer than today's stamp, so it compares greater and is skipped, as are names
            // under 8 characters.
            if (day.Length < 8 || string.CompareOrdinal(day, today) >= 0)
                continue;

            try
            {
                var zip = Path.ChangeExtension(log, ".zip");
                // ZipFile.Open in Create mode fails on an existing file.
                if (File.Exists(zip))
                    File.Delete(zip);
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    archive.CreateEntryFromFile(log, Path.GetFileName(log));
                // The log is deleted only after the archive closes. If zipping fails, the log
                // stays and is retried on the next run.
                File.Delete(log);
                Log.Information("Archived {Log} to {Zip}", log, zip);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not archive {Log}", log);
            }
        }
    }

    /// <summary>
    /// Deletes the manager folder's .log and .zip files older than <paramref name="days"/> days.
    /// </summary>
    public void CleanupOldLogs(int days)
    {
        if (!Directory.Exists(LogFolder))
            return;

        // days 0 or less puts the cutoff at or after now, so every .log and .zip not written later
        // is deleted.
        var cutoff = DateTime.Now.AddDays(-days);
        foreach (var file in Directory.GetFiles(LogFolder)
                     .Where(f => f.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                                 f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // A zip just made by ArchiveCompletedDayLogs has a fresh write time, so it
                // survives another full period.
                if (File.GetLastWriteTime(file) >= cutoff)
                    continue;
                File.Delete(file);
                Log.Information("Deleted old log {File}", file);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not delete old log {File}", file);
            }
        }
    }
}

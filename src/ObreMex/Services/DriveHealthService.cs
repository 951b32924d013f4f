using System.Diagnostics;
using Serilog;
using ObreMex.Models;

namespace ObreMex.Services;

/// <summary>
/// Checks a Card Hotel drive for signs of a damaged file system, repairs it with chkdsk,
/// and restores the drive file that the program relies on.
/// </summary>
public class DriveHealthService
{
    /// <summary>
    /// File at the drive root by which a Card Hotel drive is recognized when DEVICE.TXT is missing.
    /// </summary>
    private const string LogFileName = "LOGFILE.LOG";

    private readonly HashSet<string> _repairedDrives = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when a firmware image was left on the drive root or DEVICE.TXT could not be read.
    /// </summary>
    public bool HasCorruptionIndicators(CardHotelDevice device)
    {
        return File.Exists(Path.Combine(device.DriveLetter + "\\", "NewFW.bin")) || device.DeviceInfoFailed;
    }

    /// <summary>
    /// True once the drive was repaired in this run of the program.
    /// </summary>
    public bool AlreadyRepaired(string driveLetter)
    {
        lock (_repairedDrives)
            return _repairedDrives.Contains(driveLetter);
    }

    /// <summary>
    /// Runs <c>chkdsk X: /f /x</c> on the drive off the UI thread; exit codes 0 to 2 are success.
    /// </summary>
    public async Task<DriveRepairResult> RepairDrive(string driveLetter)
    {
        try
        {
            var (exitCode, output) = await Task.Run(() =>
            {
                using var process = Process.Start(new ProcessStartInfo("chkdsk", $"{driveLetter} /f /x")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                })!;
                var text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, text);
            });

            // chkdsk's last line says what it did
            var summary = output.Split('\r', '\n').LastOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim()
                ?? $"chkdsk {driveLetter} /f /x";
            Log.Information("chkdsk on {Drive} exited with {ExitCode}: {Summary}", driveLetter, exitCode, summary);

            if (exitCode is < 0 or > 2)
                return new DriveRepairResult(false, summary, $"chkdsk {exitCode}: {summary}");

            lock (_repairedDrives)
                _repairedDrives.Add(driveLetter);
            return new DriveRepairResult(true, summary, null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not run chkdsk on {Drive}", driveLetter);
            return new DriveRepairResult(false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// True when the drive is there and LOGFILE.LOG is missing from its root.
    /// </summary>
    public bool NeedsProvisioning(string driveLetter)
    {
        var root = driveLetter + "\\";
        return Directory.Exists(root) && !File.Exists(Path.Combine(root, LogFileName));
    }

    /// <summary>
    /// Creates an empty LOGFILE.LOG at the drive root when it is missing.
    /// </summary>
    public void ProvisionDriveFiles(string driveLetter)
    {
        try
        {
            if (!NeedsProvisioning(driveLetter))
                return;
            File.WriteAllBytes(Path.Combine(driveLetter + "\\", LogFileName), Array.Empty<byte>());
            Log.Information("Provisioned {File} on {Drive}", LogFileName, driveLetter);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not provision {File} on {Drive}", LogFileName, driveLetter);
        }
    }
}

/// <summary>
/// Outcome of a drive repair: what was done, and why it failed when it did.
/// </summary>
public sealed record DriveRepairResult(bool Success, string Action, string? ErrorMessage);

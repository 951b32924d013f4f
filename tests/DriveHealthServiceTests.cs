/*
 * Checks the drive checks against a temporary folder that stands in for the drive root. The three
 * cases cover a leftover firmware image versus unreadable device info, creation of LOGFILE.LOG
 * only when it is missing, and a chkdsk run that cannot succeed. xUnit builds a new instance for
 * each test, so every test gets its own GUID-named folder, and Dispose deletes it afterwards.
 */
using ObreMex.Models;
using ObreMex.Services;
using Xunit;

namespace ObreMex.Tests;

/// <summary>A temp folder stands for the drive: on Linux the drive "&lt;tmp&gt;/E:" is the folder "&lt;tmp&gt;/E:\".</summary>
public class DriveHealthServiceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string _drive;
    private readonly DriveHealthService _service = new();

    public DriveHealthServiceTests()
    {
        _drive = Path.Combine(_root, "E:");
        // The service appends a backslash to the drive letter, so the root it probes is this "E:\"
        // folder.
        Directory.CreateDirectory(_drive + "\\");
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    [InlineData(false, false, false)]
    public void CorruptionIndicators_AreALeftoverImageOrUnreadableDeviceTxt(bool newFw, bool deviceInfoFailed, bool expected)
    {
        if (newFw) File.WriteAllText(Path.Combine(_drive + "\\", "NewFW.bin"), "image");
        var device = new CardHotelDevice { DriveLetter = _drive, DeviceInfoFailed = deviceInfoFailed };

        Assert.Equal(expected, _service.HasCorruptionIndicators(device));
    }

    [Fact]
    public void Provisioning_CreatesAMissingLogFileAndLeavesAnExistingOne()
    {
        var logFile = Path.Combine(_drive + "\\", "LOGFILE.LOG");

        Assert.True(_service.NeedsProvisioning(_drive));
        _service.ProvisionDriveFiles(_drive);
        Assert.Equal(0, new FileInfo(logFile).Length);
        Assert.False(_service.NeedsProvisioning(_drive));

        File.WriteAllText(logFile, "device log");
        // NeedsProvisioning is now false, so this call returns before writing and keeps the
        // existing content.
        _service.ProvisionDriveFiles(_drive);
        Assert.Equal("device log", File.ReadAllText(logFile));

        // "F:" was never created, and Directory.Exists fails for it, so a missing drive never
        // needs provisioning.
        Assert.False(_service.NeedsProvisioning(Path.Combine(_root, "F:")));
    }

    [Fact]
    public async Task RepairThatCannotRun_ReportsFailureAndIsNotRemembered()
    {
        // Either Process.Start throws and the catch returns ex.Message, or chkdsk exits outside 0
        // to 2. In both cases the drive is never added to the repaired set.
        var result = await _service.RepairDrive(_drive);

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        Assert.False(_service.AlreadyRepaired(_drive));
    }
}

/*
 * Tests UpdateChecker against a TestHttpServer acting as the portal. Publish and _files map
 * request lines such as "GET /path" to response bodies, and any unpublished path gets a 404. The
 * tests cover version comparison, firmware and driver version checks, copying firmware into a temp
 * folder given as DriveLetter, the installer signature prompt, and housekeeping of the manager log
 * folder. The class is in the "Registry" collection because the driver checks read the machine
 * registry.
 */
using System.IO.Compression;
using System.Text;
using ObreMex.Models;
using ObreMex.Services;
using Xunit;

namespace ObreMex.Tests;

[Collection("Registry")]
public class UpdateCheckerTests : IDisposable
{
    private readonly TestHttpServer _portal = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly UpdateChecker _checker;

    public UpdateCheckerTests()
    {
        // The handler reads _files on every request, so a Publish later in a test takes effect on
        // the next request.
        _portal.Handler = (request, _) => _files.TryGetValue(request, out var body) ? (200, body) : (404, Array.Empty<byte>());
        var settings = new SettingsService();
        // Firmware paths live under /web and driver paths under /driver/, matching the paths the
        // tests publish.
        settings.Settings.RduAdminBaseUrl = _portal.Url + "/web";
        settings.Settings.DriverDownloadUrl = _portal.Url + "/driver/";
        _checker = new UpdateChecker(settings);
    }

    public void Dispose() => _portal.Dispose();

    private void Publish(string path, string text) => _files["GET " + path] = Encoding.ASCII.GetBytes(text);

    [Theory]
    [InlineData("2.2.0", "2.1.0", true)]
    [InlineData("2.10", "2.9", true)]
    [InlineData("2.1", "2.1.0.0", false)]
    [InlineData("2.1.0.1", "2.1", true)]
    [InlineData("2.1.0", "2.2", false)]
    [InlineData("B07", "B06", true)]
    [InlineData("b06", "B06", false)]
    public void IsNewerVersion_ComparesNumericPartsAndOtherwiseText(string candidate, string current, bool newer)
    {
        Assert.Equal(newer, UpdateChecker.IsNewerVersion(candidate, current));
    }

    [Fact]
    public async Task CheckFirmwareUpdate_GivesOnlyANewerPublishedVersion()
    {
        // The second device has no firmware version, and the check must still compare the
        // published version against 2.1.0.
        var devices = new List<CardHotelDevice> { new() { FirmwareVersion = "2.1.0" }, new() };

        // The trailing newline is ignored, since the result is exactly "2.2.0".
        Publish("/web/firmware/version.txt", "2.2.0\n");
        Assert.Equal("2.2.0", await _checker.CheckFirmwareUpdate(devices));

        Publish("/web/firmware/version.txt", "2.1.0");
        Assert.Null(await _checker.CheckFirmwareUpdate(devices));
    }

    [Fact]
    public async Task UnreachablePortal_MeansNoUpdate()
    {
        var settings = new SettingsService();
        // Nothing listens on this free port, so the request fails and the check returns null
        // instead of throwing.
        settings.Settings.RduAdminBaseUrl = $"http://127.0.0.1:{TestHttpServer.FreePort()}";
        var devices = new List<CardHotelDevice> { new() { FirmwareVersion = "0.1" } };

        Assert.Null(await new UpdateChecker(settings).CheckFirmwareUpdate(devices));
    }

    [Fact]
    public async Task CheckDriverUpdate_ComparesWithTheInstalledDriver()
    {
        using var registry = new RegistryScope();
        Publish("/driver/version.txt", "1.1.0");

        // RegistryScope has just deleted the driver key, so there is no installed version to
        // compare.
        Assert.False(await _checker.CheckDriverUpdate());   // no driver installed

        registry.Set("Version", "1.0.0.0");
        Assert.True(await _checker.CheckDriverUpdate());

        registry.Set("Version", "1.1.0.0");
        Assert.False(await _checker.CheckDriverUpdate());
    }

    [Fact]
    public async Task DownloadAndApplyFirmware_StagesThePublishedImageOnTheDrive()
    {
        // A temp folder whose name ends in E: is passed as DriveLetter, and files are expected
        // under DriveLetter + "\".
        var drive = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "E:");
        Directory.CreateDirectory(drive + "\\");
        // 70000 bytes in a repeating pattern, so a truncated or reordered download would show.
        var image = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
        _files["GET /web/firmware/NewFW.bin"] = image;

        await _checker.DownloadAndApplyFirmware(new CardHotelDevice { DriveLetter = drive });

        Assert.Equal(image, File.ReadAllBytes(Path.Combine(drive + "\\", "NewFW.bin")));
        // A single file means nothing temporary is left beside NewFW.bin.
        Assert.Single(Directory.GetFiles(drive + "\\"));
        Directory.Delete(Path.GetDirectoryName(drive)!, true);
    }

    [Fact]
    public async Task DownloadAndApplyFirmware_WithoutAnImage_Throws()
    {
        var drive = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "E:");
        Directory.CreateDirectory(drive + "\\");

        await Assert.ThrowsAnyAsync<Exception>(() => _checker.DownloadAndApplyFirmware(new CardHotelDevice { DriveLetter = drive }));

        // A failed download must leave no partial file on the drive.
        Assert.Empty(Directory.GetFiles(drive + "\\"));
        Directory.Delete(Path.GetDirectoryName(drive)!, true);
    }

    [Theory]
    [InlineData(null)]
    // A small program signed with osslsigncode by a self-made "CN=Talmetia Card Hotel Driver" certificate
    [InlineData("SelfSignedTalmetia.exe")]
    public async Task UnverifiedInstaller_Declined_RunsNothing(string? signedProgram)
    {
        // With null the installer is plain text bytes; otherwise it is a signed program read from
        // the Data folder beside the test assembly.
        var installer = signedProgram == null
            ? Encoding.ASCII.GetBytes("not a signed program")
            : File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", signedProgram));
        _files["GET /driver/CardHotelDriverSetup.exe"] = installer;
        var asked = new List<string>();

        // Running unsigned bytes would throw: returning quietly means nothing was started
        await _checker.DownloadAndInstallDriver(problem => { asked.Add(problem); return false; });

        // The callback is asked exactly once, with a non-blank reason, and the downloaded bytes
        // stay at InstallerTempPath.
        Assert.Single(asked);
        Assert.False(string.IsNullOrWhiteSpace(asked[0]));
        Assert.Equal(installer, File.ReadAllBytes(UpdateChecker.InstallerTempPath));
    }

    [Fact]
    public async Task InstallerThatCannotBeDownloaded_Throws()
    {
        var asked = false;
        // Nothing is published, so the portal answers 404, and the download must throw before the
        // callback is reached.
        await Assert.ThrowsAnyAsync<Exception>(() => _checker.DownloadAndInstallDriver(_ => asked = true));
        Assert.False(asked);
    }

    [Fact]
    public void LogHousekeeping_ArchivesCompletedDaysAndRemovesOldLogs()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talmetia", "Logs", "manager");
        Directory.CreateDirectory(folder);
        var oldDay = Path.Combine(folder, "manager-20000101.log");
        // Today's log, with its _999 suffix, must stay; the old day's log is zipped into a .zip of
        // the same name and the .log is removed.
        var today = Path.Combine(folder, $"manager-{DateTime.Today:yyyyMMdd}_999.log");
        var stale = Path.Combine(folder, "manager-20000102.zip");
        try
        {
            File.WriteAllText(oldDay, "old day");
            File.WriteAllText(today, "today");
            File.WriteAllText(stale, "stale");
            // Backdated 10 days, so CleanupOldLogs(6) removes it, while the archive created
            // moments ago stays: age comes from the write time, not from the date in the name.
            File.SetLastWriteTime(stale, DateTime.Now.AddDays(-10));

            _checker.ArchiveCompletedDayLogs();

            Assert.False(File.Exists(oldDay));
            Assert.True(File.Exists(today));
            using (var zip = ZipFile.OpenRead(Path.ChangeExtension(oldDay, ".zip")))
            using (var reader = new StreamReader(zip.GetEntry("manager-20000101.log")!.Open()))
                Assert.Equal("old day", reader.ReadToEnd());

            _checker.CleanupOldLogs(6);

            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(Path.ChangeExtension(oldDay, ".zip")));
            Assert.True(File.Exists(today));
        }
        finally
        {
            // File.Delete does nothing for a missing file, so the cleanup works whichever steps
            // ran.
            foreach (var f in new[] { oldDay, today, stale, Path.ChangeExtension(oldDay, ".zip") })
                File.Delete(f);
        }
    }
}

/*
 * Finds attached USB devices of one vendor by pairing serial COM ports with removable drives, then
 * reads an identity file from each paired drive. The COM-port scan and the drive scan each build a
 * list, and each entry records the ID of its parent node in the Windows device tree.
 * DiscoverDevices then matches each port to a drive through MatchDriveToComPort, taking each drive
 * out of the pool once it is used, and turns leftover drives into offline devices.
 * GetParentDeviceId climbs the device tree through CfgMgr32, and GetDriveParentDeviceId first
 * reaches the disk's device node through WMI. All scan and helper methods log failures and return
 * empty results instead of throwing.
 */
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Windows;
using System.Windows.Forms;
using ObreMex.Models;

namespace ObreMex.Services;

/// <summary>
/// Discovers connected Card Hotel devices by scanning COM ports and drive letters.
/// A device is two components: a USB COM port and a mounted volume (HARDHOTEL drive).
/// </summary>
public class DeviceDiscovery
{
    /// <summary>
    /// Matched as a case-insensitive substring against the hardware IDs of COM entities and against
    /// the parent IDs of drives.
    /// </summary>
    private const string TALMETIA_VID = "VID_1FC9";
    private const string HARDHOTEL_VOLUME_LABEL = "HARDHOTEL";
    /// <summary>
    /// Only the drive scan checks these; a COM entity needs only the vendor ID.
    /// </summary>
    private static readonly string[] CARDHOTEL_PIDS = { "PID_009E", "PID_8330" };

    /// <summary>
    /// Each of these Configuration Manager calls returns a CR code, and GetParentDeviceId treats
    /// any nonzero code as failure and gives up with an empty string.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("CfgMgr32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int CM_Locate_DevNode(out uint pdnDevInst, string? pDeviceID, uint ulFlags);

    [System.Runtime.InteropServices.DllImport("CfgMgr32.dll")]
    private static extern int CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

    [System.Runtime.InteropServices.DllImport("CfgMgr32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int CM_Get_Device_ID(uint dnDevInst, char[] buffer, int bufferLen, uint ulFlags);

    /// <summary>
    /// One COM entity that passed the vendor filter. ParentDeviceId is the matching key and is
    /// empty when the parent lookup fails.
    /// </summary>
    private class ComPortInfo
    {
        public string PortName { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string ParentDeviceId { get; set; } = string.Empty;
    }

    /// <summary>
    /// One removable drive whose parent ID carries the vendor ID and a listed product ID;
    /// DriveLetter has the form "E:".
    /// </summary>
    private class CardHotelDriveInfo
    {
        public string DriveLetter { get; set; } = string.Empty;
        public string ParentDeviceId { get; set; } = string.Empty;
        public string VolumeLabel { get; set; } = string.Empty;
    }

    /// <summary>
    /// Discovers all connected Card Hotel devices.
    /// Returns list of CardHotelDevice objects with COM port and drive info.
    /// </summary>
    public List<CardHotelDevice> DiscoverDevices()
    {
        // Returned even after an exception, so it then holds the devices built before the failure.
        var devices = new List<CardHotelDevice>();

        try
        {
            Serilog.Log.Debug("DeviceDiscovery: starting device scan");

            // Step 1: Find all Talmetia COM devices
            var comPorts = FindTalmetiaComPorts();
            Serilog.Log.Debug("DeviceDiscovery: found {Count} Talmetia COM port(s)", comPorts.Count);
            foreach (var cp in comPorts)
                Serilog.Log.Debug("  COM: {Port}, DeviceId: {Id}, ParentId: {ParentId}", cp.PortName, cp.DeviceId, cp.ParentDeviceId);

            // Step 2: Find all HARDHOTEL drives
            var drives = FindHardhotelDrives();
            Serilog.Log.Debug("DeviceDiscovery: found {Count} Card Hotel drive(s)", drives.Count);
            foreach (var d in drives)
                Serilog.Log.Debug("  Drive: {Drive} ('{Label}'), ParentId: {ParentId}", d.DriveLetter, d.VolumeLabel, d.ParentDeviceId);

            // Step 3: Match COM ports to drives using ParentDeviceId
            foreach (var comPort in comPorts)
            {
                var device = new CardHotelDevice
                {
                    ComPort = comPort.PortName,
                    IsOnline = true
                };

                // The pool shrinks as drives are taken, so the order of comPorts decides which
                // port gets a contested drive.
                var matchedDrive = MatchDriveToComPort(comPort.ParentDeviceId, drives);
                if (matchedDrive != null)
                {
                    device.DriveLetter = matchedDrive.DriveLetter;
                    // Removing the drive stops a later port from claiming it, including through
                    // the single-drive fallback, and leaves only unclaimed drives for step 4.
                    drives.Remove(matchedDrive);
                    Serilog.Log.Information("  Matched COM {Port} to drive {Drive} (label: '{Label}')", comPort.PortName, matchedDrive.DriveLetter, matchedDrive.VolumeLabel);
                    // Only a paired port gets identity data; an unpaired port keeps an empty
                    // DriveLetter, for which ReadDeviceInfo would return at once.
                    ReadDeviceInfo(device);
                }
                else
                {
                    Serilog.Log.Warning("  No drive matched to COM {Port} (parent: {ParentId})", comPort.PortName, comPort.ParentDeviceId);
                }

                devices.Add(device);
            }

            // Step 4: Add drives that didn't match any port (drive found but no COM port)
            foreach (var drive in drives)
            {
                Serilog.Log.Warning("DeviceDiscovery: unmatched HARDHOTEL drive {Drive} (no COM port found)", drive.DriveLetter);
                // A drive with no port is listed as offline, with no ComPort, but its DEVICE.TXT
                // is still read.
                var device = new CardHotelDevice
                {
                    DriveLetter = drive.DriveLetter,
                    IsOnline = false
                };
                ReadDeviceInfo(device);
                devices.Add(device);
            }

            // Only log at Info when device count changes — avoids repeated log spam
            if (devices.Count != _lastReportedCount)
            {
                // Because the stored count starts at -1, the first scan logs at Information even
                // when it finds zero devices.
                Serilog.Log.Information("DeviceDiscovery: {Count} device(s) found", devices.Count);
                _lastReportedCount = devices.Count;
            }
            else
            {
                Serilog.Log.Debug("DeviceDiscovery: scan complete, {Count} device(s)", devices.Count);
            }
        }
        catch (Exception ex)
        {
            // The two scans catch their own errors, so this mostly catches failures during
            // matching or device construction.
            Serilog.Log.Error(ex, "Error discovering devices");
        }

        return devices;
    }

    /// <summary>
    /// Fallback: returns the drive letter of a removable volume containing Card Hotel files
    /// (DEVICE.TXT or LOGFILE.LOG), regardless of its volume label.
    /// </summary>
    public string? FindCardHotelDriveFallback()
    {
        try
        {
            // Does not use the vendor-ID check at all: the first ready removable drive holding
            // either file wins, in GetDrives order.
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (drive.DriveType == System.IO.DriveType.Removable && drive.IsReady)
                {
                    var root = drive.Name;
                    // Check for known Card Hotel files regardless of volume label
                    if (File.Exists(Path.Combine(root, "DEVICE.TXT")) ||
                        File.Exists(Path.Combine(root, "LOGFILE.LOG")))
                    {
                        Serilog.Log.Debug("Fallback drive detection: found Card Hotel drive at {Drive}", drive.Name[..2]);
                        // drive.Name is a root such as "E:\", so [..2] gives "E:", the same form
                        // DiscoverDevices stores.
                        return drive.Name[..2];
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Fallback drive detection failed");
        }
        // Reached when no drive qualifies or enumeration throws.
        return null;
    }

    // ------------------------------------------------------------------
    // COM Port Detection
    // ------------------------------------------------------------------

    /// <summary>
    /// Finds all Talmetia COM ports with their device IDs and parent device IDs.
    /// </summary>
    private List<ComPortInfo> FindTalmetiaComPorts()
    {
        var ports = new List<ComPortInfo>();

        try
        {
            // Limits the query to one device setup class, given by its GUID, so entities outside
            // it never reach the vendor filter.
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPEntity WHERE ClassGuid='{4d36e978-e325-11ce-bfc1-08002be10318}'");

            using var entities = searcher.Get();
            foreach (ManagementObject obj in entities)
            {
                // Disposes each enumerated WMI object when the loop pass ends, including passes
                // cut short by continue.
                using var entity = obj;
                var hardwareIds = obj["HardwareID"] as string[];
                if (hardwareIds == null) continue;

                // Any one HardwareID entry containing the vendor ID is enough; the product ID is
                // not checked here.
                bool isCardHotel = hardwareIds.Any(id =>
                    id.Contains(TALMETIA_VID, StringComparison.OrdinalIgnoreCase));

                if (!isCardHotel) continue;

                string deviceId = obj["DeviceID"]?.ToString() ?? "";
                string name = obj["Name"]?.ToString() ?? "";

                Serilog.Log.Debug("Found Talmetia PnP device: {Name}, DeviceId: {Id}", name, deviceId);

                // A vendor entity whose Name has no "(COMn)" part is skipped, so it never becomes
                // a device.
                var comPort = ExtractComPort(name);
                if (string.IsNullOrEmpty(comPort))
                {
                    Serilog.Log.Warning("Could not extract COM port from device name: '{Name}'", name);
                    continue;
                }

                // Get parent device ID via P/Invoke for reliable composite USB device hierarchy
                var parentDeviceId = GetParentDeviceId(deviceId);
                // An empty parent ID here makes MatchDriveToComPort skip both ID comparisons, so
                // only the single-drive fallback can pair this port.
                Serilog.Log.Debug("COM port {Port} parent device ID: {ParentId}", comPort, parentDeviceId);

                ports.Add(new ComPortInfo
                {
                    PortName = comPort,
                    DeviceId = deviceId,
                    ParentDeviceId = parentDeviceId
                });
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error enumerating COM ports");
        }

        return ports;
    }

    // ------------------------------------------------------------------
    // Drive Detection
    // ------------------------------------------------------------------

    /// <summary>
    /// Finds Card Hotel drives: removable drives whose parent USB device carries
    /// the Talmetia VID and one of the Card Hotel PIDs.
    /// </summary>
    private List<CardHotelDriveInfo> FindHardhotelDrives()
    {
        var drives = new List<CardHotelDriveInfo>();

        try
        {
            var allDrives = DriveInfo.GetDrives();
            foreach (var drive in allDrives)
            {
                // A drive that is not ready, such as an empty card reader, is skipped before
                // VolumeLabel or WMI is touched.
                if (drive.DriveType != DriveType.Removable || !drive.IsReady)
                    continue;

                // The inner try keeps one unreadable drive from ending the scan of the rest.
                try
                {
                    Serilog.Log.Debug("Found removable drive {Drive}, label: '{Label}'", drive.Name, drive.VolumeLabel);
                    // Passes "E:" because the WMI query keys Win32_LogicalDisk by the letter and
                    // colon, without the trailing backslash.
                    var parentId = GetDriveParentDeviceId(drive.Name[..2]);

                    // Check for Talmetia Card Hotel PID
                    bool isCardHotel = !string.IsNullOrEmpty(parentId) &&
                        parentId.Contains(TALMETIA_VID, StringComparison.OrdinalIgnoreCase) &&
                        CARDHOTEL_PIDS.Any(pid => parentId.Contains(pid, StringComparison.OrdinalIgnoreCase));

                    // The volume label is only recorded, not tested; a drive qualifies by vendor
                    // and product ID alone.
                    if (!isCardHotel)
                        continue;

                    drives.Add(new CardHotelDriveInfo
                    {
                        DriveLetter = drive.Name[..2],
                        ParentDeviceId = parentId,
                        VolumeLabel = drive.VolumeLabel
                    });
                }
                catch (Exception ex)
                {
                    // Logged at Debug because unreadable removable drives are expected and not
                    // treated as scan errors.
                    Serilog.Log.Debug(ex, "Could not read drive {Drive}", drive.Name);
                }
            }

            Serilog.Log.Debug("DeviceDiscovery: found {Count} removable drive(s) to check", drives.Count);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error enumerating drives");
        }

        return drives;
    }

    // ------------------------------------------------------------------
    // Device Matching
    // ------------------------------------------------------------------

    private CardHotelDriveInfo? MatchDriveToComPort(string comParentId, List<CardHotelDriveInfo> drives)
    {
        // With an empty COM parent ID, both ID comparisons are skipped and only the single-drive
        // fallback remains.
        if (!string.IsNullOrEmpty(comParentId))
        {
            // Exact match: the drive that shares the same parent device ID.
            var exact = drives.FirstOrDefault(d =>
                !string.IsNullOrEmpty(d.ParentDeviceId) &&
                d.ParentDeviceId.Equals(comParentId, StringComparison.OrdinalIgnoreCase));
            // Drives with an empty parent ID can never match, because both lambdas check for that
            // first.
            if (exact != null) return exact;

            // Partial match: the drive's parent ID contains the last segment of the COM port's parent ID.
            Serilog.Log.Debug("Exact parent match failed for {ParentId}, trying partial match", comParentId);
            // The last backslash-separated segment is compared, so for a COM parent "A\B\SERIAL1"
            // any drive parent containing "SERIAL1" matches.
            var partial = drives.FirstOrDefault(d =>
                !string.IsNullOrEmpty(d.ParentDeviceId) &&
                d.ParentDeviceId.Contains(comParentId.Split('\\').Last(), StringComparison.OrdinalIgnoreCase));
            // The first qualifying drive in list order is returned, so with several partial hits
            // the earlier drive wins.
            if (partial != null)
            {
                Serilog.Log.Warning("Using partial parent match: COM parent '{ComParent}', Drive parent '{DriveParent}'", comParentId, partial.ParentDeviceId);
                return partial;
            }
        }

        // No ParentId match at all.
        // Use single-device fallback: if only one drive is present, assume it belongs to this COM port.
        if (drives.Count == 1)
        {
            // Applies whenever exactly one drive is left, even if its parent ID differs, so a lone
            // drive goes to the first port that reaches this point.
            Serilog.Log.Warning("Parent ID match failed - using single-device fallback: assigning drive {Drive} to COM port", drives[0].DriveLetter);
            return drives[0];
        }

        // With zero drives, or two or more and no ID match, the port stays without a drive.
        return null;
    }


    // ------------------------------------------------------------------
    // Device Info Reading
    // ------------------------------------------------------------------

    private void ReadDeviceInfo(CardHotelDevice device)
    {
        // Devices without a drive letter, such as unpaired ports, keep their default info and
        // DeviceInfoFailed is left unset.
        if (string.IsNullOrEmpty(device.DriveLetter))
            return;

        // DriveLetter is "E:", so the appended backslash gives a root path such as "E:\DEVICE.TXT"
        // instead of a path relative to the drive's current folder.
        var deviceTxtPath = Path.Combine($"{device.DriveLetter}\\", "DEVICE.TXT");

        if (!File.Exists(deviceTxtPath))
        {
            Serilog.Log.Warning("DEVICE.TXT not found at {Path} - drive detected but file missing", deviceTxtPath);
            // A missing file marks the device as failed but is not an error: the method returns
            // after the diagnostic listing below.
            device.DeviceInfoFailed = true;
            try
            {
                // The root listing only feeds the log; any error from it is swallowed so it cannot
                // change the result.
                var rootFiles = Directory.GetFiles($"{device.DriveLetter}\\");
                Serilog.Log.Debug("Files on drive {Drive}: {Files}", device.DriveLetter, string.Join(", ", rootFiles.Select(Path.GetFileName)));
            }
            catch { }
            return;
        }

        try
        {
            Serilog.Log.Information("Reading DEVICE.TXT from {Path}", deviceTxtPath);
            // Lines are matched by prefix without regard to case; a later line with the same
            // prefix overwrites the value from an earlier one.
            var lines = File.ReadAllLines(deviceTxtPath);
            foreach (var line in lines)
            {
                if (line.StartsWith("DeviceId:", StringComparison.OrdinalIgnoreCase))
                {
                    // Value follows the "DeviceId:" prefix — strip leading/trailing whitespace
                    device.DeviceId = line.Substring("DeviceId:".Length).Trim();
                    Serilog.Log.Debug("  DeviceId: {Id}", device.DeviceId);
                }
                else if (line.StartsWith("Firmware build code:", StringComparison.OrdinalIgnoreCase))
                {
                    device.FirmwareVersion = line.Substring("Firmware build code:".Length).Trim();
                    Serilog.Log.Debug("  FW: {Fw}", device.FirmwareVersion);
                }
                else if (line.StartsWith("CPU type:", StringComparison.OrdinalIgnoreCase))
                {
                    device.CpuType = line.Substring("CPU type:".Length).Trim();
                    Serilog.Log.Debug("  CPU: {Cpu}", device.CpuType);
                }
            }

            // If we read the file but couldn't parse a firmware version, treat as unreadable.
            if (string.IsNullOrEmpty(device.FirmwareVersion))
            {
                Serilog.Log.Warning("DEVICE.TXT at {Path} was read but contained no firmware version", deviceTxtPath);
                device.DeviceInfoFailed = true;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to read DEVICE.TXT from {Drive}", device.DriveLetter);
            // Fields parsed before the exception keep their values even though the device is
            // marked failed.
            device.DeviceInfoFailed = true;
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static string ExtractComPort(string deviceName)
    {
        // The last "(COM" is used, so for "USB Serial Device (COM7)" earlier parentheses in the
        // name are ignored.
        var comStart = deviceName.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
        if (comStart < 0) return string.Empty;

        // Searching from comStart finds the parenthesis that closes the port part, not an earlier
        // one.
        var closeParen = deviceName.IndexOf(')', comStart);
        if (closeParen < 0) return string.Empty;

        // Skips the opening parenthesis: for "Device (COM7)" the slice is "COM7".
        return deviceName[(comStart + 1)..closeParen];
    }

    /// <summary>
    /// Returns the instance ID of the node directly above deviceInstanceId in the device tree, or
    /// an empty string on any failed step.
    /// </summary>
    private static string GetParentDeviceId(string deviceInstanceId)
    {
        try
        {
            const uint CR_SUCCESS = 0;

            // Flag 0 asks only for a node that is currently present, so a disconnected device
            // yields an empty result.
            int cr = CM_Locate_DevNode(out uint devInst, deviceInstanceId, 0);
            if (cr != CR_SUCCESS)
                return string.Empty;

            cr = CM_Get_Parent(out uint parentInst, devInst, 0);
            if (cr != CR_SUCCESS)
                return string.Empty;

            // IDs longer than the buffer make the call fail, which returns an empty string rather
            // than a truncated ID.
            var buffer = new char[256];
            cr = CM_Get_Device_ID(parentInst, buffer, buffer.Length, 0);
            if (cr != CR_SUCCESS)
                return string.Empty;

            // The buffer is zero-filled, so trimming the trailing NULs leaves just the ID.
            return new string(buffer).TrimEnd('\0');
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Failed to get parent device ID for {DeviceId}", deviceInstanceId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Gets the parent device ID for a drive letter via WMI.
    /// </summary>
    private static string GetDriveParentDeviceId(string driveLetter)
    {
        try
        {
            // Walk logical disk -> partition -> physical disk drive
            using var diskSearcher = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{EscapeWql(driveLetter)}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
            
            using var partitions = diskSearcher.Get();
            // Only the first partition with a disk drive that has a PNPDeviceID is used; the
            // method returns from inside the loops.
            foreach (ManagementObject partition in partitions)
            {
                using var partitionObject = partition;
                using var driveSearcher = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{EscapeWql(partition["DeviceID"]?.ToString() ?? "")}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                
                using var drives = driveSearcher.Get();
                foreach (ManagementObject drive in drives)
                {
                    using var driveObject = drive;
                    // A disk drive without a PNPDeviceID is skipped and the search goes on to the
                    // next one.
                    string driveId = drive["PNPDeviceID"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(driveId))
                    {
                        // This is the parent of the disk node, one level above the storage device.
                        string parentId = GetParentDeviceId(driveId);
                        
                        // Parent is an interface of a composite USB device (&MI_) — use the grandparent
                        if (!string.IsNullOrEmpty(parentId) && parentId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
                        {
                            // Climbing once more to the composite device lets the drive's ID equal
                            // the COM port's parent, which the COM scan gets in a single step, so
                            // the exact match can succeed.
                            string grandparentId = GetParentDeviceId(parentId);
                            if (!string.IsNullOrEmpty(grandparentId))
                            {
                                // If the grandparent lookup fails, the interface-level parent is
                                // returned, and only the partial or single-drive match can then
                                // pair it.
                                return grandparentId;
                            }
                        }
                        
                        return parentId;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Failed to get parent device ID for drive {Drive}", driveLetter);
        }

        // Returned when no partition or disk is associated, or when WMI throws.
        return string.Empty;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; the other order would double the
    /// backslashes the quote escaping adds.
    /// </summary>
    private static string EscapeWql(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");

    // Count of devices found on the last scan — used to suppress repeated Info-level log spam
    private int _lastReportedCount = -1;
}

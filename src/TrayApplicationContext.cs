/*
 * Runs a Windows tray icon that tracks card hotel devices, each known by a COM port and a drive
 * letter, and offers restart, repair and firmware actions from its context menu. RefreshDevices
 * gets device state by one of three paths: the proxy pipe when it is connected, direct serial
 * access when no proxy component is installed, or a serial fallback when the proxy is installed
 * but its pipe is down. Timers, device-change messages, menu opening and double-clicks all lead
 * into RefreshDevices. A scan flag lets only one refresh run at a time, and the menu is rebuilt
 * only when a state signature changes. Dialogs and menu updates are moved onto the context menu's
 * thread.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Serilog;
using ObreMex.Forms;
using ObreMex.Models;
using ObreMex.Services;
using ObreMex.Resources;

namespace ObreMex;

/// <summary>
/// As an ApplicationContext it can drive the WinForms message loop with no main form; the loop ends
/// through Application.Exit in OnExitClick.
/// </summary>
public class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _contextMenu;
    private readonly DeviceDiscovery _deviceDiscovery;
    /// <summary>
    /// Used whenever _pipeConnected is true; every status, firmware query and restart in pipe mode
    /// goes through it and needs the proxy's hotel index rather than the COM port.
    /// </summary>
    private readonly PipeClient _pipeClient;
    /// <summary>
    /// Opens COM ports itself for direct and fallback access; TryConnectPipe closes all of its
    /// ports as soon as the pipe connects, so the two clients do not hold the same port.
    /// </summary>
    private readonly DirectSerialClient _serialClient;
    private readonly UpdateChecker _updateChecker;
    private readonly SettingsService _settingsService;
    private readonly SharedSettingsService _sharedSettingsService;
    private readonly DriveHealthService _driveHealthService;
    /// <summary>
    /// WinForms timers raise Tick on the thread that runs the message loop, so all four handlers
    /// start on the UI thread; longer work is handed to the thread pool or left as an unawaited
    /// task.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pipeReconnectTimer;
    private readonly System.Windows.Forms.Timer _updateTimer;
    private readonly System.Windows.Forms.Timer _deviceChangeDebounceTimer;
    private readonly System.Windows.Forms.Timer _statusPollTimer;
    private readonly DeviceChangeWindow _deviceChangeWindow;
    /// <summary>
    /// Replaced as a whole by each full discovery. Status merges, restarts and the card submenu
    /// still change fields such as IsOnline and Slots on the device objects in place, so menu
    /// lambdas that captured a device keep seeing those changes.
    /// </summary>
    private List<CardHotelDevice> _devices = new();
    /// <summary>
    /// Set by TryConnectPipe and cleared after any pipe failure and 8 seconds after a restart; it
    /// selects the pipe branch in RefreshDevices and gates the 2-second status poll.
    /// </summary>
    private bool _pipeConnected;
    /// <summary>
    /// Set under _scanLock by RefreshDevices and cleared in its finally block; while it is set, any
    /// further RefreshDevices call returns at once instead of waiting.
    /// </summary>
    private bool _scanInProgress;
    private readonly object _scanLock = new();
    /// <summary>
    /// MinValue makes the first elapsed-time check exceed any discovery interval; RestartHotel
    /// resets it to MinValue to force the next refresh into a full rediscovery.
    /// </summary>
    private DateTime _lastFullDiscovery = DateTime.MinValue;
    /// <summary>
    /// Holds DeviceId|FirmwareVersion keys that were already compared against the available
    /// firmware, so automatic checks prompt once per device and version; a successful drive repair
    /// empties it so every device is compared again.
    /// </summary>
    private readonly HashSet<string> _fwCheckedVersions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a drive letter, case-insensitively, to the UTC time its firmware update claim began. A
    /// claim ends when the staged NewFW.bin is gone from the drive, or when FirmwareUpdateInFlight
    /// finds it older than FwUpdateClaimMax.
    /// </summary>
    private readonly Dictionary<string, DateTime> _fwUpdateDrives = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _fwUpdateLock = new();
    /// <summary>
    /// A claim that is 24 hours old or younger counts as live; an older one is discarded on the
    /// next check.
    /// </summary>
    private static readonly TimeSpan FwUpdateClaimMax = TimeSpan.FromHours(24);

    /// <summary>
    /// Drives whose latest background health check found corruption. The menu reads this set
    /// instead of touching the drive, and the health check compares against it so that it prompts
    /// only when a drive newly becomes corrupt.
    /// </summary>
    private readonly HashSet<string> _drivesNeedingRepair = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _repairFlagLock = new();

    /// <summary>
    /// Ports the proxy reports as held by other programs; each one becomes a disabled warning item
    /// in the menu, and the list is part of the change signature.
    /// </summary>
    private List<string> _busyComPorts = new();
    /// <summary>
    /// ComputeDeviceSignature always returns at least a "P|" or "p|" prefix, so the empty starting
    /// value makes the first completed refresh count as a change and rebuild the menu.
    /// </summary>
    private string _lastDeviceSignature = string.Empty;

    /// <summary>
    /// Creates the services, icon, menu, timers and device-change listener, then starts
    /// InitialStartup on the thread pool. The constructor itself does no device I/O, so the tray
    /// icon appears before any discovery runs.
    /// </summary>
    public TrayApplicationContext()
    {
        // Initialize services
        _settingsService = new SettingsService();
        _sharedSettingsService = new SharedSettingsService();
        _deviceDiscovery = new DeviceDiscovery();
        _pipeClient = new PipeClient();
        _serialClient = new DirectSerialClient();
        // The update checker reads and writes the same settings object, including the download URL
        // and the last-check times saved by CheckForUpdates.
        _updateChecker = new UpdateChecker(_settingsService);
        _driveHealthService = new DriveHealthService();

        // Create context menu
        _contextMenu = new ContextMenuStrip();

        // Create tray icon
        _notifyIcon = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            Visible = true,
            Text = Strings.AppName,
            ContextMenuStrip = _contextMenu
        };

        // Double-click asks for a normal, unforced refresh; the full-rediscovery interval rules
        // still apply.
        _notifyIcon.DoubleClick += OnNotifyIconDoubleClick;

        // Build initial menu
        BuildContextMenu();

        // Create the native handle up front so background work can marshal onto the menu thread.
        _ = _contextMenu.Handle;
        // Each opening first rebuilds the menu from cached data so it appears at once, then starts
        // a forced rediscovery. Because RefreshDevices does not rebuild a visible menu, the new
        // data normally shows on the next opening.
        _contextMenu.Opening += (_, _) =>
        {
            BuildContextMenu(); // Instant: uses cached data, loading stubs for slot menus
            // The task is discarded; RefreshDevices catches and logs its own errors, and it
            // returns at once if a scan is already running.
            _ = RefreshDevices(forceFullDiscovery: true);
        };

        // Debounce timer for device change events (avoids spam from USB hubs, etc.)
        _deviceChangeDebounceTimer = new System.Windows.Forms.Timer
        {
            Interval = 500
        };
        // Each device-change event restarts this timer, so a burst of notifications produces one
        // refresh 500 ms after the last one. For example, events at 0, 200 and 400 ms lead to a
        // single rediscovery at about 900 ms.
        _deviceChangeDebounceTimer.Tick += (_, _) =>
        {
            // Stopping on the first tick makes the timer one-shot until the next device-change
            // event starts it again.
            _deviceChangeDebounceTimer.Stop();
            Log.Debug("WM_DEVICECHANGE debounce elapsed, refreshing devices");
            _ = RefreshDevices(forceFullDiscovery: true);
        };

        // Listen for Windows device connect/disconnect (instant, no polling)
        _deviceChangeWindow = new DeviceChangeWindow();
        // BeginInvoke queues the timer restart onto the menu's thread, where the timer lives,
        // without making the window procedure wait for it.
        _deviceChangeWindow.DeviceChanged += () =>
        {
            // Posting to a control needs a handle. The handle is created in the constructor, so
            // this skips events mainly after the menu has been disposed.
            if (_contextMenu.IsHandleCreated)
            {
                _contextMenu.BeginInvoke(() =>
                {
                    _deviceChangeDebounceTimer.Stop();
                    _deviceChangeDebounceTimer.Start();
                });
            }
        };

        // Pipe reconnect timer - runs forever as safety net to reconnect when proxy comes back
        _pipeReconnectTimer = new System.Windows.Forms.Timer
        {
            Interval = 10000
        };
        // Retries the pipe every 10 seconds whenever it is down, for the whole session, and
        // refreshes devices after a successful reconnect.
        _pipeReconnectTimer.Tick += OnPipeReconnectTimerTick;
        _pipeReconnectTimer.Start();

        // Status poll timer — refreshes device status while the pipe is connected.
        _statusPollTimer = new System.Windows.Forms.Timer
        {
            Interval = 2000
        };
        // Fires every 2 seconds but only starts a refresh while the pipe is connected, so direct
        // serial mode is not polled.
        _statusPollTimer.Tick += OnStatusPollTimerTick;
        _statusPollTimer.Start();

        // FW check interval is controlled by OnUpdateTimerTick; the LastFwCheck interval is the actual gate
        _updateTimer = new System.Windows.Forms.Timer
        {
            Interval = 21600000 // 6 hours
        };
        // The 6-hour tick only decides whether to check. The real gate is the days since
        // LastFwCheck compared with UpdateCheckIntervalDays, so a check can start up to 6 hours
        // after it falls due.
        _updateTimer.Tick += OnUpdateTimerTick;
        _updateTimer.Start();

        // Start async initialization (delay to let pipe server start first if needed)
        Task.Run(async () =>
        {
            await Task.Delay(800); // Give proxy a head-start
            // InitialStartup runs on the thread pool, so every dialog it shows moves itself onto
            // the menu thread through InvokeRequired.
            await InitialStartup();
        });
    }

    /// <summary>
    /// The order of steps matters. Install warnings come first, then the pipe connection, so
    /// discovery knows which path to take. Discovery comes next, so that the update check sees the
    /// discovered devices and their firmware versions.
    /// </summary>
    private async Task InitialStartup()
    {

        // A single setting turns off both the not-installed warning and the reinstall warning; the
        // menu still shows its own driver status items.
        if (!_settingsService.Settings.SuppressProxyNotInstalledWarning)
        {
            if (!ProxyInstallChecker.IsProxyInstalled())
            {
                // ACS driver / product not installed at all — install it first.
                ShowProxyNotInstalledDialog();
            }
            else if (ProxyInstallChecker.NeedsReinstallation())
            {
                // Product is there but the proxy component needs a reinstall.
                ShowProxyNeedsReinstallDialog();
            }
        }

        // Try to connect to pipe FIRST - if proxy is running, we MUST use pipe (never touch ACS directly)
        await TryConnectPipe();

        // Wait until no scan is in progress before doing startup discovery
        for (int waitAttempts = 0; _scanInProgress && waitAttempts < 20; waitAttempts++)
        {
            // Waits at most 20 × 500 ms = 10 seconds for a scan started meanwhile by a timer or
            // the menu; if that scan is still running, the refresh below simply returns without
            // scanning.
            await Task.Delay(500);
        }

        // With an empty device list the pipe path always discovers, so this first refresh fills
        // _devices no matter how old _lastFullDiscovery is.
        await RefreshDevices();
        // Runs after the refresh because the firmware check compares the versions of the devices
        // just discovered.
        await CheckForUpdates();
    }

    /// <summary>
    /// Re-enters itself on the menu thread when called from the startup task. Invoke waits until
    /// the user answers, so InitialStartup does not go on to connect the pipe while the dialog is
    /// open.
    /// </summary>
    private void ShowProxyNotInstalledDialog()
    {
        if (InvokeRequired(out var ui))
        {
            ui.Invoke(() => ShowProxyNotInstalledDialog());
            return;
        }

        if (System.Windows.Forms.MessageBox.Show(
            Strings.DriverNotInstalledText,
            Strings.DriverNotInstalledTitle,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            // Returns at once; the install runs on the thread pool.
            StartDriverInstall();
        }
    }

    /// <summary>
    /// Same flow as the not-installed dialog, with the reinstall wording.
    /// </summary>
    private void ShowProxyNeedsReinstallDialog()
    {
        if (InvokeRequired(out var ui))
        {
            ui.Invoke(() => ShowProxyNeedsReinstallDialog());
            return;
        }

        if (System.Windows.Forms.MessageBox.Show(
                Strings.DriverReinstallText,
                Strings.DriverReinstallTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            StartDriverInstall();
        }
    }

    /// <summary>
    /// The context menu is the single thread anchor for every dialog in this class. The method
    /// returns true when the caller is not on the thread that created the menu's handle, and also
    /// hands back that control.
    /// </summary>
    private bool InvokeRequired(out Control control)
    {
        control = _contextMenu;
        return _contextMenu.InvokeRequired;
    }

    /// <summary>
    /// Runs the (re)install on a background thread so the tray context menu
    /// thread is never blocked, then reports a failure if one occurs.
    /// </summary>
    private void StartDriverInstall()
    {
        // Fire-and-forget. Any exception from the download or install is reported only through
        // ShowDriverInstallFailed, which moves itself onto the menu thread.
        _ = Task.Run(async () =>
        {
            try
            {
                _notifyIcon.ShowBalloonTip(
                    3000,
                    Strings.BalloonTitle,
                    Strings.DownloadingDriverInstaller,
                    ToolTipIcon.Info);

                // The confirmation callback lets the download code ask the user about an installer
                // with an unverified signature. It blocks the install task until the dialog is
                // answered.
                await _updateChecker.DownloadAndInstallDriver(ConfirmUntrustedInstaller);
            }
            catch (Exception ex)
            {
                ShowDriverInstallFailed(ex);
                return;
            }
        });
    }

    /// <summary>
    /// Asks whether to run an installer whose signature could not be verified.
    /// </summary>
    private bool ConfirmUntrustedInstaller(string problem)
    {
        // Called from the background install task while the install is blocking
        // on this answer.
        if (InvokeRequired(out var ui))
            return (bool)ui.Invoke(() => ConfirmUntrustedInstaller(problem));

        // Button2 makes No the default, so pressing Enter declines to run the unverified
        // installer.
        return System.Windows.Forms.MessageBox.Show(
            string.Format(Strings.UnverifiedInstallerText, problem),
            Strings.UnverifiedInstallerTitle,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>
    /// Picks the wording by whether the downloaded installer still exists at InstallerTempPath. If
    /// it does, the message offers to show the file in Explorer; if not, it points to the
    /// configured manual download URL.
    /// </summary>
    private void ShowDriverInstallFailed(Exception ex)
    {
        if (InvokeRequired(out var ui))
        {
            ui.Invoke(() => ShowDriverInstallFailed(ex));
            return;
        }
        var filePath = UpdateChecker.InstallerTempPath;
        var fileExists = File.Exists(filePath);
        var message = string.Format(Strings.DriverInstallFailedReason, ex.Message);
        if (fileExists)
        {
            message += string.Format(Strings.DriverInstallFailedOpenFolder, filePath);
            var result = MessageBox.Show(
                message,
                Strings.DriverInstallFailedTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Error);

            if (result == DialogResult.Yes)
            {
                try
                {
                    // The /select switch opens the folder with the file highlighted; the path is
                    // quoted so that spaces in it survive.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + filePath + "\"")
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception openEx)
                {
                    // A failure to open the folder is only logged; the user has already seen the
                    // path in the message.
                    Log.Error(openEx, "Failed to open installer folder");
                }
            }
        }
        else
        {
            message += string.Format(Strings.DriverInstallFailedManualDownload, _settingsService.Settings.DriverDownloadUrl);
            MessageBox.Show(
                message,
                Strings.DriverInstallFailedTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Does not throw: any exception leaves _pipeConnected false so that callers take a serial
    /// path. On success it closes every direct COM handle first, then pushes the serial logging
    /// setting; a failure there is logged and does not undo the connection.
    /// </summary>
    private async Task TryConnectPipe()
    {
        try
        {
            _pipeConnected = await _pipeClient.TryConnect();
            if (_pipeConnected)
            {
                Log.Information("Connected to proxy pipe");
                // Closes all direct port handles before any pipe traffic, so this process holds no
                // COM port while the proxy is in charge.
                _serialClient.CloseAll();
                // Sync serial log setting to proxy
                try
                {
                    await _pipeClient.SetSerialLog(_settingsService.Settings.LogSerialCommunication);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Failed to sync serial log setting to proxy");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Pipe connection failed, will use direct COM");
            _pipeConnected = false;
        }
    }

    /// <summary>
    /// Picks one of three paths: pipe connected, no proxy component (direct serial), or proxy
    /// installed but pipe down (reconnect, otherwise serial fallback). Every path except the
    /// direct-serial quick refresh then runs the common tail: change signature, tooltip, drive
    /// health check and an optional menu rebuild. The quick refresh returns before that tail.
    /// </summary>
    private async Task RefreshDevices(bool forceFullDiscovery = false)
    {
        // Test and set happen under one lock, so two callers cannot both start a scan. The caller
        // that loses returns at once, and its forceFullDiscovery request is dropped rather than
        // queued.
        lock (_scanLock)
        {
            if (_scanInProgress)
                return;
            _scanInProgress = true;
        }

        try
        {
            try
            {
                // Read once per refresh, so all later branches in this run agree on whether the
                // proxy component exists.
                var proxyInstalled = ProxyInstallChecker.IsProxyComponentInstalled();

                if (_pipeConnected)
                {
                    // Fully identified devices need a full rediscovery less often
                    var discoveryInterval = _devices.Count > 0 &&
                        _devices.All(d => !string.IsNullOrEmpty(d.ComPort) && !string.IsNullOrEmpty(d.DriveLetter))
                        ? 300 : 30;
                    // With two devices that both have a COM port and a drive letter the interval
                    // is 300 seconds; if either lacks a drive letter it drops to 30 seconds. A
                    // refresh 45 seconds after the last discovery therefore merges status in the
                    // first case and rediscovers in the second.
                    var needDiscovery = forceFullDiscovery ||
                        (DateTime.Now - _lastFullDiscovery).TotalSeconds > discoveryInterval ||
                        _devices.Count == 0;

                    if (needDiscovery)
                    {
                        // Builds a fresh list; values from the previous _devices reach it only
                        // through the pipe merge and the lookups below.
                        var discovered = _deviceDiscovery.DiscoverDevices();
                        PipeResponse? pipeStatus = null;
                        try
                        {
                            // A throw here marks the pipe down but does not stop the refresh; the
                            // discovered list is still stored below, without proxy data.
                            pipeStatus = await _pipeClient.GetStatus();
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Pipe broken during GetStatus, will reconnect");
                            _pipeConnected = false;
                        }

                        // With no status, the discovered devices keep whatever online state and
                        // slots discovery gave them, and _busyComPorts keeps its previous value.
                        if (pipeStatus != null)
                        {
                            MergeDeviceInfo(discovered, pipeStatus);
                            // A missing BusyPorts list becomes an empty one, which clears any
                            // busy-port items from the menu.
                            _busyComPorts = pipeStatus.Data?.BusyPorts ?? new List<string>();
                        }
                        else if (_pipeConnected)
                        {
                            Log.Information("Pipe returned null status, marking disconnected for serial fallback");
                            _pipeConnected = false;
                        }

                        // Ask the proxy for firmware versions it has not reported yet
                        foreach (var device in discovered.Where(d => d.IsOnline && string.IsNullOrEmpty(d.FirmwareVersion)))
                        {
                            try
                            {
                                // Maps the device to the proxy's hotel index by COM port, ignoring
                                // case. The result is -1 when there is no status, no hotel list or
                                // no match, and then no request is made.
                                var hotelIndex = pipeStatus?.Data?.Hotels?.FirstOrDefault(h =>
                                    h.ComPort.Equals(device.ComPort, StringComparison.OrdinalIgnoreCase))?.Index ?? -1;
                                if (hotelIndex >= 0)
                                {
                                    // Devices are queried one at a time; a failure for one device
                                    // is logged and the loop moves on to the next.
                                    var firmwareVersion = await _pipeClient.GetFirmwareVersion(hotelIndex);
                                    if (!string.IsNullOrEmpty(firmwareVersion))
                                        device.FirmwareVersion = firmwareVersion;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Debug(ex, "Failed to get FW version for {Port}", device.ComPort);
                            }
                        }

                        // Online devices without a drive letter get the fallback drive detection
                        foreach (var device in discovered.Where(d => d.IsOnline && string.IsNullOrEmpty(d.DriveLetter)))
                        {
                            // Assigned only when the fallback finds a drive; a null result leaves
                            // DriveLetter empty, which keeps the discovery interval at 30 seconds.
                            var drive = _deviceDiscovery.FindCardHotelDriveFallback();
                            if (drive != null)
                            {
                                device.DriveLetter = drive;
                                Log.Information("Assigned drive {Drive} to {Port} via fallback detection", drive, device.ComPort);
                            }
                        }

                        // Stored only after the firmware and drive enrichment, so readers of
                        // _devices never see the half-filled list.
                        _devices = discovered;
                        _lastFullDiscovery = DateTime.Now;

                        // Marking the versions as checked before the prompt starts means later
                        // refreshes do not start a second prompt for the same versions. The prompt
                        // is also skipped while any drive needs repair.
                        if (HasUncheckedFirmware() && !_devices.Any(DriveNeedsRepair))
                        {
                            MarkFirmwareChecked();
                            _ = Task.Run(() => PromptFirmwareUpdateIfAvailable());
                        }
                    }
                    else
                    {
                        // Between discoveries only the proxy status is merged into the existing
                        // device objects; COM ports and drive letters stay as last discovered.
                        try
                        {
                            var pipeStatus = await _pipeClient.GetStatus();
                            if (pipeStatus != null)
                            {
                                MergeDeviceInfo(_devices, pipeStatus);
                                _busyComPorts = pipeStatus.Data?.BusyPorts ?? new List<string>();
                            }
                            else
                            {
                                Log.Information("Pipe returned null during status refresh, marking disconnected");
                                // A null status counts as a lost pipe, so the reconnect timer and
                                // the next refresh take over.
                                _pipeConnected = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Pipe broken during status merge, will reconnect");
                            _pipeConnected = false;
                        }
                    }
                }
                else if (!proxyInstalled)
                {
                    // No proxy component: this host talks to the devices directly
                    var discoveryInterval = _devices.Count > 0 &&
                        _devices.All(d => !string.IsNullOrEmpty(d.ComPort) && !string.IsNullOrEmpty(d.DriveLetter))
                        ? 300 : 30;

                    // Quick path: when the last discovery is newer than the interval and devices
                    // exist, discovery is skipped and each known device is probed on its own port.
                    if (!forceFullDiscovery &&
                        (DateTime.Now - _lastFullDiscovery).TotalSeconds < discoveryInterval &&
                        _devices.Count > 0)
                    {
                        // Recent discovery: only refresh the known devices
                        foreach (var device in _devices.Where(d => !string.IsNullOrEmpty(d.ComPort)))
                        {
                            try
                            {
                                // A successful probe marks the device online. Any exception,
                                // including a locked port, marks it offline, and an empty slot
                                // result keeps the previous slots.
                                if (string.IsNullOrEmpty(device.FirmwareVersion))
                                {
                                    var firmwareVersion = _serialClient.ReadFirmwareVersion(device.ComPort);
                                    if (!string.IsNullOrEmpty(firmwareVersion))
                                        device.FirmwareVersion = firmwareVersion;
                                }
                                var slots = _serialClient.EnumerateSlots(device.ComPort);
                                if (slots.Count > 0)
                                    device.Slots = slots;
                                device.IsOnline = true;
                            }
                            catch
                            {
                                device.IsOnline = false;
                            }
                        }
                        // Returns before the signature and menu update at the end of the method;
                        // the finally block still clears the scan flag.
                        return;
                    }

                    // Full direct discovery: every device with a COM port is probed the same way
                    // as in the quick path before the list replaces _devices.
                    var discovered = _deviceDiscovery.DiscoverDevices();
                    foreach (var device in discovered.Where(d => !string.IsNullOrEmpty(d.ComPort)))
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(device.FirmwareVersion))
                            {
                                var firmwareVersion = _serialClient.ReadFirmwareVersion(device.ComPort);
                                if (!string.IsNullOrEmpty(firmwareVersion))
                                    device.FirmwareVersion = firmwareVersion;
                            }
                            var slots = _serialClient.EnumerateSlots(device.ComPort);
                            if (slots.Count > 0)
                                device.Slots = slots;
                            device.IsOnline = true;
                        }
                        catch
                        {
                            device.IsOnline = false;
                        }
                    }

                    // As in the pipe path, the list is stored after probing and then checked for
                    // firmware that has not been compared yet.
                    _devices = discovered;
                    _lastFullDiscovery = DateTime.Now;

                    if (HasUncheckedFirmware() && !_devices.Any(DriveNeedsRepair))
                    {
                        MarkFirmwareChecked();
                        _ = Task.Run(() => PromptFirmwareUpdateIfAvailable());
                    }
                }
                else
                {
                    // Proxy installed but pipe not connected: try to reconnect first
                    await TryConnectPipe();

                    // After a successful reconnect the result is treated like a pipe discovery,
                    // but a GetStatus throw here goes to the outer catch, which logs it and keeps
                    // the previous _devices.
                    if (_pipeConnected)
                    {
                        var discovered = _deviceDiscovery.DiscoverDevices();
                        var pipeStatus = await _pipeClient.GetStatus();
                        if (pipeStatus != null)
                        {
                            MergeDeviceInfo(discovered, pipeStatus);
                            _busyComPorts = pipeStatus.Data?.BusyPorts ?? new List<string>();
                        }
                        _devices = discovered;
                        _lastFullDiscovery = DateTime.Now;
                    }
                    else
                    {
                        // The pipe is still down: each discovered device is marked proxy-managed
                        // and probed directly over serial where it has a port.
                        var discovered = _deviceDiscovery.DiscoverDevices();
                        foreach (var device in discovered)
                        {
                            device.ProxyActive = true;
                            if (!string.IsNullOrEmpty(device.ComPort))
                            {
                                try
                                {
                                    if (string.IsNullOrEmpty(device.FirmwareVersion))
                                    {
                                        var firmwareVersion = _serialClient.ReadFirmwareVersion(device.ComPort);
                                        if (!string.IsNullOrEmpty(firmwareVersion))
                                            device.FirmwareVersion = firmwareVersion;
                                    }
                                    var slots = _serialClient.EnumerateSlots(device.ComPort);
                                    if (slots.Count > 0)
                                        device.Slots = slots;
                                    device.IsOnline = true;
                                    Log.Debug("Serial fallback succeeded for {Port} (proxy installed, pipe unavailable)", device.ComPort);
                                    // The continue skips the offline assignment at the bottom of
                                    // the loop, which only devices without a COM port reach.
                                    continue;
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    device.IsOnline = false;
                                    Log.Debug("Serial fallback: port {Port} locked by another process", device.ComPort);
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    device.IsOnline = false;
                                    Log.Debug(ex, "Serial fallback failed for {Port}", device.ComPort);
                                    continue;
                                }
                            }
                            device.IsOnline = false;
                        }

                        _devices = discovered;
                        _lastFullDiscovery = DateTime.Now;
                    }
                }

                // The signature includes the pipe state and the busy ports, so a change in either
                // rebuilds the menu even when no device changed.
                var signature = ComputeDeviceSignature(_devices, _pipeConnected, _busyComPorts);
                var changed = signature != _lastDeviceSignature;
                // Stored even when the rebuild below is skipped because the menu is open; the next
                // Opening event rebuilds from cached data anyway.
                _lastDeviceSignature = signature;

                // The tooltip and the drive health check run after every completed refresh on
                // these paths, whether or not anything changed.
                UpdateTrayTooltip();
                CheckDriveHealthAndProvision();

                // Never replace the menu while the user has it open
                if (changed && !_contextMenu.Visible)
                {
                    // Invoke runs the rebuild on the menu thread and waits for it; when the caller
                    // is already on that thread, the rebuild runs directly.
                    if (_contextMenu.IsHandleCreated)
                    {
                        _contextMenu.Invoke(() => BuildContextMenu());
                    }
                    else
                    {
                        BuildContextMenu();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected error is logged and _devices keeps the value it had when the
                // error occurred.
                Log.Error(ex, "Error refreshing devices");
            }
        }
        finally
        {
            // Runs on every exit, including the early return of the quick direct refresh, so a
            // failed scan cannot block later ones.
            _scanInProgress = false;
        }
    }

    /// <summary>
    /// Overlays pipe slot data onto discovered devices.
    /// </summary>
    private void MergeDeviceInfo(List<CardHotelDevice> discovered, PipeResponse pipeStatus)
    {
        // Without a hotel list the discovered devices are left exactly as given.
        if (pipeStatus.Data?.Hotels == null)
            return;

        foreach (var hotel in pipeStatus.Data.Hotels)
        {
            // Matches proxy hotels to discovered devices by COM port, ignoring case; hotels with
            // no port are skipped because they cannot be matched.
            if (string.IsNullOrEmpty(hotel.ComPort))
                continue;

            // Find or create matching discovered device
            var device = discovered.FirstOrDefault(d =>
                d.ComPort.Equals(hotel.ComPort, StringComparison.OrdinalIgnoreCase));

            if (device == null)
            {
                // A hotel unknown to discovery is added only if the proxy reports it available.
                // For example, hotel index 2 on COM9 becomes a device with DeviceId "Hotel2".
                if (!hotel.Available)
                    continue;

                // Proxy knows about a hotel that registry discovery missed
                device = new CardHotelDevice
                {
                    ComPort = hotel.ComPort,
                    DeviceId = $"Hotel{hotel.Index}"
                };
                discovered.Add(device);
                Log.Debug("Created device from pipe: {ComPort} (Hotel {Index})",
                    hotel.ComPort, hotel.Index);
            }

            // Proxy data overrides discovery: online follows hotel.Available and the device is
            // marked proxy-managed. Its slots are then replaced, with NoReader slots dropped, each
            // 0-based pipe index shifted to a 1-based slot number, and the ATR decoded from hex.
            // An ATR that is not valid hex makes Convert.FromHexString throw out of the merge.
            device.IsOnline = hotel.Available;
            device.ProxyActive = true;

            // Overlay slot data from proxy
            device.Slots = hotel.Slots
                .Where(s => s.State != (int)CardState.NoReader) // Skip absent slots
                .Select(s => new CardSlot
                {
                    SlotNumber = s.Index + 1, // Pipe uses 0-indexed, menu uses 1-indexed
                    State = (CardState)s.State,
                    Atr = s.Atr != null ? Convert.FromHexString(s.Atr) : null
                })
                .ToList();
        }
    }

    /// <summary>
    /// Determines the active communication mode for tray tooltip and menu display.
    /// </summary>
    private (string Mode, string Tooltip) GetCommunicationMode()
    {
        // Broker is checked first, so a machine with both components reports broker mode. Each
        // installed mode has a connected and a disconnected label, picked by _pipeConnected.
        if (ProxyInstallChecker.IsBrokerInstalled())
        {
            return _pipeConnected
                ? (Strings.ModeBroker, Strings.ModeBrokerTip)
                : (Strings.ModeBrokerOffline, Strings.ModeBrokerOfflineTip);
        }

        if (ProxyInstallChecker.IsProxyComponentInstalled())
        {
            return _pipeConnected
                ? (Strings.ModeProxy, Strings.ModeProxyTip)
                : (Strings.ModeProxyNoClient, Strings.ModeProxyNoClientTip);
        }

        // Neither component is installed, so the label is the same whatever the pipe flag says.
        return (Strings.ModeDirect, Strings.ModeDirectTip);
    }

    /// <summary>
    /// Must run on the menu thread; callers on other threads use Invoke. Each call rebuilds every
    /// item from cached state (_devices, _busyComPorts, the repair-flag cache) plus the
    /// installation checks, without probing any device.
    /// </summary>
    private void BuildContextMenu()
    {
        // Copied to a list first so the loop does not enumerate the collection while its items are
        // disposed. Images are disposed too, because the warning bitmaps are created fresh on
        // every build.
        foreach (var item in _contextMenu.Items.Cast<ToolStripItem>().ToList())
        {
            item.Image?.Dispose();
            item.Dispose();
        }
        _contextMenu.Items.Clear();
        _contextMenu.ShowItemToolTips = true;

        // Driver component status notices
        if (!ProxyInstallChecker.IsProxyInstalled())
        {
            // The ACS driver itself is not on this machine — there is nothing to
            // "reinstall", so offer the plain Install action instead of the
            // reinstall wording.
            var notInstalled = new ToolStripMenuItem(Strings.MenuDriverNotInstalled)
            {
                Enabled = false,
                ForeColor = Color.DarkRed
            };
            _contextMenu.Items.Add(notInstalled);

            // Both the install and the reinstall items start the same background install flow.
            var installItem = new ToolStripMenuItem(Strings.MenuInstallDriver);
            installItem.Click += (_, _) => StartDriverInstall();
            _contextMenu.Items.Add(installItem);
            _contextMenu.Items.Add(new ToolStripSeparator());
        }
        else if (ProxyInstallChecker.NeedsReinstallation())
        {
            var needsReinstall = new ToolStripMenuItem(Strings.MenuDriverReinstallRequired)
            {
                Enabled = false,
                ForeColor = Color.DarkOrange
            };
            _contextMenu.Items.Add(needsReinstall);

            var reinstallItem = new ToolStripMenuItem(Strings.MenuReinstallDriver);
            reinstallItem.Click += (_, _) => StartDriverInstall();
            _contextMenu.Items.Add(reinstallItem);
            _contextMenu.Items.Add(new ToolStripSeparator());
        }

        // The same mode text feeds the disabled status item and the icon text below.
        var (mode, modeTooltip) = GetCommunicationMode();
        var statusItem = new ToolStripMenuItem(string.Format(Strings.MenuConnection, mode))
        {
            Enabled = false,
            ToolTipText = modeTooltip
        };
        _contextMenu.Items.Add(statusItem);
        _contextMenu.Items.Add(new ToolStripSeparator());

        // Update tray icon tooltip to match
        var trayMode = $"{Strings.AppName}\n{string.Format(Strings.MenuConnection, mode)}";
        // NotifyIcon.Text holds at most 127 characters, so a 140-character string keeps its first
        // 127. UpdateTrayTooltip later overwrites this text with the device counts after each
        // refresh.
        _notifyIcon.Text = trayMode.Length > 127 ? trayMode[..127] : trayMode;

        // Device list
        if (_devices.Count == 0)
        {
            var noDevices = new ToolStripMenuItem(Strings.MenuNoDevices)
            {
                Enabled = false
            };
            _contextMenu.Items.Add(noDevices);
        }
        else
        {
            foreach (var device in _devices)
            {
                // Offline devices get a freshly created warning bitmap, which the next rebuild
                // disposes.
                var deviceItem = new ToolStripMenuItem(device.DisplayName)
                {
                    Image = device.IsOnline ? null : SystemIcons.Warning.ToBitmap()
                };

                // Tooltip explains WHY a device is offline — helps users
                // distinguish a locked port from no hardware attached
                if (!device.IsOnline)
                {
                    // Picks the offline reason. Proxy installed with no pipe means waiting for the
                    // client; proxy installed with the pipe up means the proxy reports the device
                    // unavailable; no proxy means direct communication failed.
                    var proxyInstalled = ProxyInstallChecker.IsProxyComponentInstalled();
                    if (proxyInstalled && !_pipeConnected)
                    {
                        deviceItem.ToolTipText =
                            Strings.DeviceTipWaitingClient;
                    }
                    else if (proxyInstalled)
                    {
                        deviceItem.ToolTipText =
                            Strings.DeviceTipUnavailable;
                    }
                    else
                    {
                        deviceItem.ToolTipText =
                            Strings.DeviceTipCommFailed;
                    }
                }
                else
                {
                    // Online devices show their COM port in the tooltip.
                    deviceItem.ToolTipText = string.Format(Strings.DeviceTipOnline, device.ComPort);
                }

                // Device info submenu
                deviceItem.DropDownItems.Add(new ToolStripMenuItem(string.Format(Strings.MenuComPort, device.ComPort)) { Enabled = false });
                // Unknown values such as an empty drive letter or firmware version appear as blank
                // fields rather than being left out.
                deviceItem.DropDownItems.Add(new ToolStripMenuItem(string.Format(Strings.MenuDrive, device.DriveLetter)) { Enabled = false });
                deviceItem.DropDownItems.Add(new ToolStripMenuItem(string.Format(Strings.MenuFw, device.FirmwareVersion)) { Enabled = false });
                deviceItem.DropDownItems.Add(new ToolStripMenuItem(string.Format(Strings.MenuId, device.DeviceId)) { Enabled = false });
                // The same waiting-for-client condition as in the tooltip also adds an orange note
                // inside the device's submenu.
                if (ProxyInstallChecker.IsProxyComponentInstalled() && !_pipeConnected && !device.IsOnline)
                {
                    deviceItem.DropDownItems.Add(new ToolStripMenuItem(Strings.MenuWaitingClient)
                    {
                        Enabled = false,
                        ForeColor = Color.DarkOrange
                    });
                }

                deviceItem.DropDownItems.Add(new ToolStripSeparator());

                // Cards submenu with slot states
                var cardsWithCard = device.Slots.Count(s => s.HasCard);
                // For example, with 5 known slots of which 3 hold a card the label shows 3 of 5;
                // with no slots known it invites a click to load them.
                var cardsTotal = device.Slots.Count;
                var cardsLabel = cardsTotal == 0
                    ? Strings.MenuCardsClickToLoad
                    : string.Format(Strings.MenuCardsCount, cardsWithCard, cardsTotal);
                var cardsMenu = new ToolStripMenuItem(cardsLabel);

                // Capture device for lazy loading
                var capturedDevice = device;

                // Show real slot states if available
                if (cardsTotal > 0)
                {
                    // Cached slot states are shown right away; the DropDownOpening handler
                    // replaces them with fresh data.
                    foreach (var slot in device.Slots)
                    {
                        cardsMenu.DropDownItems.Add(
                            new ToolStripMenuItem(string.Format(Strings.MenuSlotState, slot.SlotNumber, slot.DisplayState)) { Enabled = false });
                    }
                }
                else
                {
                    cardsMenu.DropDownItems.Add(
                        new ToolStripMenuItem(Strings.MenuClickToLoadCards) { Enabled = false });
                }

                // The Tag acts as a reentry flag. It is set to "loading" before any work and
                // cleared on the menu thread once results or an error are shown, so openings
                // during a load are ignored.
                cardsMenu.DropDownOpening += (_, _) =>
                {
                    // Skip if already loading (prevents re-entrant calls during DropDownItems.Clear)
                    if (cardsMenu.Tag as string == "loading") return;
                    cardsMenu.Tag = "loading";

                    // Show loading placeholder when no data is cached yet
                    if (capturedDevice.Slots.Count == 0)
                    {
                        // The placeholder appears only when nothing is cached; cached slots stay
                        // visible while the fresh load runs.
                        cardsMenu.DropDownItems.Clear();
                        cardsMenu.DropDownItems.Add(
                            new ToolStripMenuItem(Strings.MenuLoadingCards) { Enabled = false });
                    }

                    // The fetch runs on the thread pool so that opening the submenu never waits
                    // for the pipe or a serial port.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            List<CardSlot>? slots = null;

                            // With a proxy component installed only the pipe is used. Slots stay
                            // null when the pipe is down or the hotel is missing, which later
                            // selects the "unavailable" text.
                            if (ProxyInstallChecker.IsProxyComponentInstalled())
                            {
                                // A reconnect from here also closes all direct serial handles,
                                // through TryConnectPipe.
                                if (!_pipeConnected)
                                    await TryConnectPipe();

                                if (_pipeConnected)
                                {
                                    var pipeStatus = await _pipeClient.GetStatus();
                                    var hotel = pipeStatus?.Data?.Hotels?.FirstOrDefault(h =>
                                        h.ComPort.Equals(capturedDevice.ComPort, StringComparison.OrdinalIgnoreCase));
                                    if (hotel != null)
                                    {
                                        // Same mapping as MergeDeviceInfo: NoReader slots dropped,
                                        // 1-based slot numbers, ATR decoded from hex.
                                        slots = hotel.Slots
                                            .Where(s => s.State != (int)CardState.NoReader)
                                            .Select(s => new CardSlot
                                            {
                                                SlotNumber = s.Index + 1,
                                                State = (CardState)s.State,
                                                Atr = s.Atr != null ? Convert.FromHexString(s.Atr) : null
                                            })
                                            .ToList();
                                    }
                                    // Hotel not in proxy response → leave slots null (menu shows
                                    // "click to load cards"). Deliberately do NOT fall through to
                                    // direct serial: the proxy is authoritative when it owns the
                                    // hardware, and any direct COM probe here silently disrupts it.
                                }
                                // Pipe offline → leave slots null too; the "waiting for client"
                                // state above already tells the user why.
                            }
                            else if (!string.IsNullOrEmpty(capturedDevice.ComPort))
                            {
                                // No proxy component at all → this host legitimately owns
                                // the device stack; direct enumeration is correct.
                                try
                                {
                                    // A locked port leaves slots null; any other exception goes to
                                    // the outer catch and shows as a red error item.
                                    slots = _serialClient.EnumerateSlots(capturedDevice.ComPort);
                                }
                                catch (UnauthorizedAccessException) { /* port locked by another process */ }
                            }

                            // Only a non-empty result updates the shared device. An empty result
                            // leaves the cached slots and online state as they were.
                            if (slots != null && slots.Count > 0)
                            {
                                capturedDevice.Slots = slots;
                                capturedDevice.IsOnline = true;
                            }

                            if (_contextMenu.IsHandleCreated)
                            {
                                _contextMenu.Invoke(() =>
                                {
                                    cardsMenu.DropDownItems.Clear();
                                    // Three outcomes: slots known (fresh or cached) are listed
                                    // with a count; a fetch that returned an empty list shows zero
                                    // cards; no fetch result shows the hint to start the reader
                                    // application.
                                    if (capturedDevice.Slots.Count > 0)
                                    {
                                        var withCard = capturedDevice.Slots.Count(s => s.HasCard);
                                        cardsMenu.Text = string.Format(Strings.MenuCardsCount, withCard, capturedDevice.Slots.Count);
                                        foreach (var slot in capturedDevice.Slots)
                                        {
                                            cardsMenu.DropDownItems.Add(
                                                new ToolStripMenuItem(string.Format(Strings.MenuSlotState, slot.SlotNumber, slot.DisplayState)) { Enabled = false });
                                        }
                                    }
                                    else if (slots != null)
                                    {
                                        cardsMenu.Text = Strings.MenuCardsZero;
                                        cardsMenu.DropDownItems.Add(
                                            new ToolStripMenuItem(Strings.MenuNoCardsInserted) { Enabled = false });
                                    }
                                    else
                                    {
                                        cardsMenu.Text = Strings.MenuCardsUnavailable;
                                        cardsMenu.DropDownItems.Add(
                                            new ToolStripMenuItem(Strings.MenuStartPcscApp)
                                            {
                                                Enabled = false,
                                                ForeColor = Color.Gray
                                            });
                                    }

                                    // Allow subsequent DropDownOpening events to rebuild with fresh data.
                                    cardsMenu.Tag = null;
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logged, then shown in the submenu; the Tag is cleared so the next
                            // opening retries.
                            Log.Error(ex,
                                "On-demand card listing failed for {Port}", capturedDevice.ComPort);

                            if (_contextMenu.IsHandleCreated)
                            {
                                // Show a red error item in the cards submenu
                                _contextMenu.Invoke(() =>
                                {
                                    cardsMenu.DropDownItems.Clear();
                                    cardsMenu.DropDownItems.Add(new ToolStripMenuItem(
                                        string.Format(Strings.ErrorWithMessage, ex.Message))
                                    {
                                        Enabled = false,
                                        ForeColor = Color.Red
                                    });
                                    cardsMenu.Tag = null;
                                });
                            }
                        }
                    });
                };
                // The lazy-loading cards submenu sits between the device info items and the
                // actions.
                deviceItem.DropDownItems.Add(cardsMenu);

                deviceItem.DropDownItems.Add(new ToolStripSeparator());

                // Actions
                var restartItem = new ToolStripMenuItem(Strings.MenuRestart);
                // Always enable Restart - device discovery runs even when proxy is offline,
                // and RestartHotel has a direct serial fallback
                restartItem.Click += (_, _) => RestartHotel(device, reportFailure: true);
                // The Restart handler discards RestartHotel's task; failures show as a balloon
                // because reportFailure is true.
                deviceItem.DropDownItems.Add(restartItem);

                // "Repair DEVICE.TXT" — deletes the corrupt file and restarts the hotel
                if (device.DeviceInfoFailed && !string.IsNullOrEmpty(device.DriveLetter))
                {
                    // Offered only when reading the device info failed and a drive letter is
                    // known, since the repair deletes a file on that drive.
                    var repairDeviceTxtItem = new ToolStripMenuItem(Strings.MenuRepairDeviceTxt)
                    {
                        ForeColor = Color.DarkRed
                    };
                    repairDeviceTxtItem.Click += (_, _) => RepairDeviceTxt(device);
                    deviceItem.DropDownItems.Add(repairDeviceTxtItem);
                }

                // "Repair Drive" — fixes corrupt drive filesystem
                if (DriveNeedsRepairCached(device))
                {
                    // Uses the cached flag set by CheckDriveHealthAndProvision, so deciding
                    // whether to show this item needs no drive I/O on the menu thread.
                    var repairItem = new ToolStripMenuItem(Strings.MenuRepairDrive)
                    {
                        ForeColor = Color.DarkRed
                    };
                    repairItem.Click += (_, _) => RepairDriveFilesystem(device);
                    deviceItem.DropDownItems.Add(repairItem);
                }

                // Firmware update is offered for every device; UpdateFirmware itself rejects
                // devices with no drive letter.
                var updateFwItem = new ToolStripMenuItem(Strings.MenuUpdateFirmware);
                updateFwItem.Click += (_, _) => UpdateFirmware(device);
                deviceItem.DropDownItems.Add(updateFwItem);

                _contextMenu.Items.Add(deviceItem);
            }
        }

        // Ports held open by other applications
        foreach (var busyPort in _busyComPorts)
        {
            // Each busy port is a disabled orange entry with a warning icon; these images are also
            // disposed on the next rebuild.
            var busyItem = new ToolStripMenuItem(string.Format(Strings.MenuPortInUse, busyPort))
            {
                Enabled = false,
                ForeColor = Color.DarkOrange,
                Image = SystemIcons.Warning.ToBitmap()
            };
            _contextMenu.Items.Add(busyItem);
        }

        _contextMenu.Items.Add(new ToolStripSeparator());

        // Check for updates
        var checkUpdatesItem = new ToolStripMenuItem(Strings.MenuCheckUpdates);
        // A user-started check prompts for every outdated device and reports "up to date" when
        // nothing is found.
        checkUpdatesItem.Click += (_, _) => CheckForUpdates(userInitiated: true);
        _contextMenu.Items.Add(checkUpdatesItem);

        // Contact Support
        var supportItem = new ToolStripMenuItem(Strings.MenuContactSupport);
        // The support form gets the settings and the live device list.
        supportItem.Click += OnContactSupportClick;
        _contextMenu.Items.Add(supportItem);

        // Settings
        var settingsItem = new ToolStripMenuItem(Strings.MenuSettings);
        // Accepting the settings dialog saves the settings and rebuilds the menu and tooltip.
        settingsItem.Click += OnSettingsClick;
        _contextMenu.Items.Add(settingsItem);

        // About
        var aboutItem = new ToolStripMenuItem(Strings.MenuAbout);
        // The About form gets a callback that opens the same support dialog.
        aboutItem.Click += OnAboutClick;
        _contextMenu.Items.Add(aboutItem);

        _contextMenu.Items.Add(new ToolStripSeparator());

        // Exit
        var exitItem = new ToolStripMenuItem(Strings.MenuExit);
        // Exit stops timers and listeners and removes the icon before leaving the message loop.
        exitItem.Click += OnExitClick;
        _contextMenu.Items.Add(exitItem);
    }

    /// <summary>
    /// Tries the proxy when the pipe is up, then direct serial whenever the proxy path did not
    /// succeed. It returns true only when a restart was accepted. On success the device is shown
    /// offline with no slots, and 8 seconds later a full rediscovery and a pipe reconnect are
    /// forced.
    /// </summary>
    private async Task<bool> RestartHotel(CardHotelDevice device, bool reportFailure = true)
    {
        try
        {
            Log.Information("Restarting card hotel {DeviceId} on {ComPort}", device.DeviceId, device.ComPort);
            var success = false;

            if (_pipeConnected)
            {
                try
                {
                    // The pipe restart needs the proxy's hotel index for this COM port
                    var pipeStatus = await _pipeClient.GetStatus();
                    // The proxy addresses hotels by index, so the COM port is looked up in a fresh
                    // status; -1 means the proxy does not know this port.
                    var hotelIndex = pipeStatus?.Data?.Hotels?.FirstOrDefault(h =>
                        h.ComPort.Equals(device.ComPort, StringComparison.OrdinalIgnoreCase))?.Index ?? -1;

                    if (hotelIndex < 0)
                    {
                        Log.Warning("Hotel not found in proxy for {ComPort}, falling back to direct serial",
                            device.ComPort);
                    }
                    else
                    {
                        // A false result from the proxy leaves success false, which sends the
                        // restart on to direct serial.
                        success = await _pipeClient.RestartHotel(hotelIndex);
                        if (!success)
                        {
                            Log.Warning("Proxy rejected the restart command for {ComPort}, falling back to direct serial",
                                device.ComPort);
                        }
                    }
                }
                catch (IOException ioEx)
                {
                    Log.Warning(ioEx, "Pipe broken during restart, falling back to direct serial");
                    // Only an IOException counts as a broken pipe and drops the connection flag;
                    // other proxy errors keep it.
                    _pipeConnected = false;
                }
                catch (Exception pipeEx)
                {
                    Log.Warning(pipeEx, "Proxy restart failed for {ComPort}, falling back to direct serial",
                        device.ComPort);
                }
            }

            // Fallback to direct serial (pipe not connected, no hotel index, or proxy failed)
            if (!success)
            {
                try
                {
                    // While the proxy holds the port this throws an access error, which becomes a
                    // "port in use" failure instead of a silent false.
                    success = _serialClient.RestartCardHotel(device.ComPort);
                }
                catch (UnauthorizedAccessException)
                {
                    // Rethrown as InvalidOperationException so the catch below shows a readable
                    // message in the failure balloon.
                    throw new InvalidOperationException(string.Format(Strings.RestartPortInUse, device.ComPort));
                }
            }

            if (!success)
            {
                // Both paths failed without an exception; this message names the port that gave no
                // response.
                throw new InvalidOperationException(string.Format(Strings.RestartNoResponse, device.ComPort));
            }

            // Mark device as offline until it re-enumerates
            device.IsOnline = false;
            // The device object is changed in place, so any menu lambda that captured it also sees
            // it offline with no slots.
            device.Slots.Clear();

            // Rebuild menu to reflect offline state
            if (_contextMenu.IsHandleCreated)
            {
                // Called from menu clicks as well as background tasks; Invoke runs directly when
                // already on the menu thread.
                _contextMenu.Invoke(() => BuildContextMenu());
            }

            _notifyIcon.ShowBalloonTip(
                3000,
                Strings.BalloonTitle,
                string.Format(Strings.RestartSent, device.DisplayName),
                ToolTipIcon.Info);

            // Wait for device to disconnect and reconnect.
            _ = Task.Run(async () =>
            {
                // Gives the device time to drop off and come back. Afterwards the pipe flag is
                // cleared, so the reconnect timer and the next refresh reconnect and rediscover
                // instead of reusing old proxy data.
                await Task.Delay(8000);
                // Invalidate discovery timestamp so the next refresh does a full rediscovery
                _lastFullDiscovery = DateTime.MinValue;
                // Drop the pipe so the next refresh reconnects instead of reusing stale proxy data.
                _pipeConnected = false;
            });

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to restart hotel {DeviceId}", device.DeviceId);
            // UpdateFirmware passes false so it can show its own "staged but not restarted"
            // message instead of a restart error.
            if (reportFailure)
            {
                _notifyIcon.ShowBalloonTip(
                    3000,
                    Strings.ErrorTitle,
                    string.Format(Strings.RestartFailed, ex.Message),
                    ToolTipIcon.Error);
            }
            // Failure is reported through the return value, so callers decide whether their
            // follow-up message is shown.
            return false;
        }
    }

    /// <summary>
    /// Asks first, deletes DEVICE.TXT from the drive root, then restarts the hotel. The success
    /// balloon appears only after a successful restart; RestartHotel shows its own balloon on
    /// failure.
    /// </summary>
    private async Task RepairDeviceTxt(CardHotelDevice device)
    {
        try
        {
            var confirm = MessageBox.Show(
                string.Format(Strings.RepairDeviceTxtText, device.DriveLetter),
                Strings.MenuRepairDeviceTxt,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes) return;

            // With a drive letter of "E:" the path becomes "E:\DEVICE.TXT".
            var devicePath = Path.Combine(device.DriveLetter + "\\", "DEVICE.TXT");

            // A missing file is not an error; the restart still runs.
            if (File.Exists(devicePath))
            {
                File.Delete(devicePath);
                Log.Information("Deleted DEVICE.TXT from {Path} for repair", devicePath);
            }
            else
            {
                Log.Information("DEVICE.TXT not present at {Path}, skipping delete", devicePath);
            }

            // Restart the hotel so the proxy recreates DEVICE.TXT
            if (!await RestartHotel(device)) return;

            _notifyIcon.ShowBalloonTip(
                3000,
                Strings.BalloonTitle,
                string.Format(Strings.RepairDeviceTxtStarted, device.DisplayName),
                ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to repair DEVICE.TXT on {Drive}", device.DriveLetter);
            _notifyIcon.ShowBalloonTip(
                3000,
                Strings.ErrorTitle,
                string.Format(Strings.RepairDeviceTxtFailed, ex.Message),
                ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Refuses while a firmware claim holds the drive; otherwise it asks, repairs, provisions the
    /// drive files, clears the firmware check history and restarts the hotel.
    /// </summary>
    private async Task RepairDriveFilesystem(CardHotelDevice device)
    {
        try
        {
            // Repairing during a firmware update could remove the staged image, so the user gets
            // an info balloon and nothing else happens.
            if (FirmwareUpdateInFlight(device.DriveLetter))
            {
                Log.Information("Drive repair for {Drive} refused — firmware update in progress", device.DriveLetter);
                _notifyIcon.ShowBalloonTip(3000, Strings.BalloonTitle,
                    string.Format(Strings.DriveRepairFwInProgress, device.DriveLetter), ToolTipIcon.Info);
                return;
            }

            var confirm = MessageBox.Show(
                string.Format(Strings.RepairDriveText, device.DriveLetter, device.DisplayName),
                Strings.MenuRepairDrive,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (confirm != DialogResult.Yes) return;

            _notifyIcon.ShowBalloonTip(
                3000,
                Strings.BalloonTitle,
                string.Format(Strings.RepairingDrive, device.DriveLetter),
                ToolTipIcon.Info);

            // The repair result carries Success, an Action description and an optional
            // ErrorMessage that feed the balloons below.
            var repairResult = await _driveHealthService.RepairDrive(device.DriveLetter);

            if (repairResult.Success)
            {
                // Provisioning runs right after a successful repair, before the restart.
                _driveHealthService.ProvisionDriveFiles(device.DriveLetter);

                // Firmware version on the device is now stale. Clearing the check
                // history makes the next firmware check compare the devices again.
                _fwCheckedVersions.Clear();

                // A failed restart ends the flow here; RestartHotel has already shown its failure
                // balloon.
                if (!await RestartHotel(device)) return;

                _notifyIcon.ShowBalloonTip(
                    5000,
                    Strings.BalloonTitle,
                    string.Format(Strings.DriveRepairedRestarting, device.DriveLetter, repairResult.Action),
                    ToolTipIcon.Info);
            }
            else
            {
                // When no error message is given, the Action text is shown instead.
                _notifyIcon.ShowBalloonTip(
                    5000,
                    Strings.BalloonTitle,
                    string.Format(Strings.DriveRepairFailedFor, device.DriveLetter, repairResult.ErrorMessage ?? repairResult.Action),
                    ToolTipIcon.Error);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to repair drive filesystem for {Drive}", device.DriveLetter);
            _notifyIcon.ShowBalloonTip(
                3000,
                Strings.ErrorTitle,
                string.Format(Strings.DriveRepairFailed, ex.Message),
                ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Checks all device drives for corruption indicators and asks to repair if needed.
    /// </summary>
    private void CheckDriveHealthAndProvision()
    {
        // Runs at the end of completed refreshes, so its drive I/O happens on the thread running
        // that refresh; only the repair prompt is posted to the menu thread.
        foreach (var device in _devices.Where(d => !string.IsNullOrEmpty(d.DriveLetter)))
        {
            // Once the staged firmware image is gone from the drive the update is
            // over, so drop the claim and let the background checks resume.
            if (FirmwareUpdateInFlight(device.DriveLetter) &&
                !StagedFirmwareStillPresent(device.DriveLetter))
            {
                Log.Information("Staged firmware on {Drive} is gone — releasing the update claim", device.DriveLetter);
                // Releasing the claim first lets the same pass continue with a normal health check
                // on that drive.
                EndFirmwareUpdate(device.DriveLetter);
            }

            // While a claim is held, the repair flag is cleared so the menu hides Repair Drive,
            // and no provisioning or corruption check runs.
            if (FirmwareUpdateInFlight(device.DriveLetter))
            {
                // Stay silent while our own flow reports its own progress.
                Log.Debug("Skipping drive health check on {Drive} — firmware update in progress", device.DriveLetter);
                SetDriveNeedsRepairCached(device.DriveLetter, false);
                continue;
            }

            // Auto-provision missing files (silent, no balloon)
            if (_driveHealthService.NeedsProvisioning(device.DriveLetter))
            {
                // Missing files are recreated silently on every pass that finds them missing.
                _driveHealthService.ProvisionDriveFiles(device.DriveLetter);
            }

            // Check for corruption
            var needsRepair = DriveNeedsRepair(device);
            // Prompts only when a drive goes from healthy to corrupt. While the drive stays
            // corrupt the flag stays set, so a declined prompt is not repeated until the drive
            // first reads healthy again.
            var alreadyFlagged = DriveNeedsRepairCached(device);
            SetDriveNeedsRepairCached(device.DriveLetter, needsRepair);
            if (needsRepair && !alreadyFlagged)
            {
                // Copied before posting, so the prompt names the drive and device as they were
                // when corruption was found.
                var driveLetter = device.DriveLetter;
                var displayName = device.DisplayName;

                if (_contextMenu.IsHandleCreated)
                {
                    // The async lambda is posted without waiting, so the refresh goes on while the
                    // dialog is open. Exceptions inside are caught below because nothing awaits
                    // this delegate.
                    _contextMenu.BeginInvoke(async () =>
                    {
                        try
                        {
                            // Lists each indicator on its own line: a staged NewFW.bin left on the
                            // drive, and failed device info.
                            var indicators = string.Concat(
                                File.Exists(Path.Combine(driveLetter + "\\", "NewFW.bin")) ? Strings.IndicatorNewFw + "\n" : "",
                                device.DeviceInfoFailed ? Strings.IndicatorDeviceTxt + "\n" : "");

                            var result = MessageBox.Show(
                                string.Format(Strings.DriveCorruptText, driveLetter, displayName, indicators),
                                Strings.DriveCorruptTitle,
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                            if (result == DialogResult.Yes)
                            {
                                _notifyIcon.ShowBalloonTip(
                                    3000,
                                    Strings.BalloonTitle,
                                    string.Format(Strings.RepairingDrive, driveLetter),
                                    ToolTipIcon.Info);

                                var repairResult = await _driveHealthService.RepairDrive(driveLetter);

                                if (repairResult.Success)
                                {
                                    // Provision files after repair
                                    _driveHealthService.ProvisionDriveFiles(driveLetter);
                                    _notifyIcon.ShowBalloonTip(
                                        5000,
                                        Strings.BalloonTitle,
                                        string.Format(Strings.DriveRepairedProvisioned, driveLetter, repairResult.Action),
                                        ToolTipIcon.Info);

                                    // Firmware version on the device is now stale — clear
                                    // the check history so the next check compares again.
                                    _fwCheckedVersions.Clear();

                                    // Restart hotel to pick up repaired state
                                    var repairedDevice = _devices.FirstOrDefault(d => d.DriveLetter == driveLetter);
                                    // The device is looked up again by drive letter in the current
                                    // list, which may have been replaced while the dialog was
                                    // open; the comparison is exact and case-sensitive.
                                    if (repairedDevice != null)
                                        await RestartHotel(repairedDevice, reportFailure: true);
                                }
                                else
                                {
                                    _notifyIcon.ShowBalloonTip(
                                        5000,
                                        Strings.BalloonTitle,
                                        string.Format(Strings.DriveRepairFailedFor, driveLetter, repairResult.ErrorMessage ?? repairResult.Action),
                                        ToolTipIcon.Error);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Error during drive repair for {Drive}", driveLetter);
                            _notifyIcon.ShowBalloonTip(
                                5000,
                                Strings.BalloonTitle,
                                string.Format(Strings.DriveRepairError, ex.Message),
                                ToolTipIcon.Error);
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Needs a drive letter, claims the drive, downloads and stages the firmware, then restarts the
    /// hotel. The claim is still held when this returns, even after an exception;
    /// CheckDriveHealthAndProvision releases it once NewFW.bin is gone, or FirmwareUpdateInFlight
    /// drops it after 24 hours.
    /// </summary>
    private async Task UpdateFirmware(CardHotelDevice device)
    {
        if (string.IsNullOrEmpty(device.DriveLetter))
        {
            _notifyIcon.ShowBalloonTip(
                3000,
                Strings.ErrorTitle,
                string.Format(Strings.FwCannotUpdateNoDrive, device.DisplayName),
                ToolTipIcon.Error);
            return;
        }

        var drive = device.DriveLetter;
        // A second request for a claimed drive is only logged; the user gets no balloon for it.
        if (!BeginFirmwareUpdate(drive))
        {
            Log.Information("Firmware update for {Drive} already in progress, ignoring the second request", drive);
            return;
        }

        try
        {
            Log.Information("Starting FW update for {DeviceId} on drive {Drive}", device.DeviceId, drive);

            _notifyIcon.ShowBalloonTip(
                3000,
                Strings.BalloonTitle,
                string.Format(Strings.FwDownloading, device.DisplayName),
                ToolTipIcon.Info);

            // A throw here goes to the error balloon below, and the claim on the drive is kept.
            await _updateChecker.DownloadAndApplyFirmware(device);

            // Restart the device so it picks up the staged image.
            var restarted = await RestartHotel(device, reportFailure: false);

            // Success means the restart was accepted, not that the device has finished installing
            // the image.
            if (restarted)
            {
                _notifyIcon.ShowBalloonTip(
                    5000,
                    Strings.BalloonTitle,
                    string.Format(Strings.FwApplied, device.DisplayName),
                    ToolTipIcon.Info);
                return;
            }

            // The image is on the drive and the device will install it on its own.
            // The restart is what did not happen, so say exactly that — never "update failed".
            ShowFirmwareStagedNotRestarted(device);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to update firmware for {DeviceId}", device.DeviceId);
            _notifyIcon.ShowBalloonTip(
                3000,
                Strings.ErrorTitle,
                string.Format(Strings.FwUpdateFailed, ex.Message),
                ToolTipIcon.Error);
        }
        finally
        {
            // The claim is NOT ended on the mere exit of this task. The device still
            // installs the staged NewFW.bin later, and the drive check clears the
            // claim once the staged file is really gone.
            Log.Debug("Firmware update finished for {Drive}; the claim is held until the staged image is gone", drive);
        }
    }

    /// <summary>
    /// The firmware is already staged on the drive when this is called, so the
    /// wording must say the device will install it — never that the update failed.
    /// </summary>
    private void ShowFirmwareStagedNotRestarted(CardHotelDevice device)
    {
        // Called from the update task; Invoke keeps that task waiting until the user closes the
        // dialog.
        Log.Warning("Firmware staged on {Drive} for {DeviceId} but the hotel could not be restarted",
            device.DriveLetter, device.DeviceId);

        if (!_contextMenu.IsHandleCreated)
            return;

        _contextMenu.Invoke(() => MessageBox.Show(
            string.Format(Strings.FwStagedNotRestartedText, device.DisplayName),
            Strings.FwStagedNotRestartedTitle,
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning));
    }

    /// <summary>Returns false when an update is already running for that drive.</summary>
    private bool BeginFirmwareUpdate(string driveLetter)
    {
        // Check and insert happen under one lock, so two requests for the same drive cannot both
        // succeed. Drive letters compare without case, so "e:" and "E:" share one claim.
        lock (_fwUpdateLock)
        {
            if (_fwUpdateDrives.ContainsKey(driveLetter))
                return false;
            _fwUpdateDrives[driveLetter] = DateTime.UtcNow;
            return true;
        }
    }

    private void EndFirmwareUpdate(string driveLetter)
    {
        lock (_fwUpdateLock)
        {
            // Removing a drive that has no claim does nothing.
            _fwUpdateDrives.Remove(driveLetter);
        }
    }

    /// <summary>
    /// True while a firmware update owns the drive. A claim older than the longest
    /// update can legitimately take is treated as dead so a single failed attempt
    /// can never disable the background checks for the rest of the session.
    /// </summary>
    private bool FirmwareUpdateInFlight(string driveLetter)
    {
        // An empty drive letter never counts as claimed, so devices without a drive are always
        // health-checked.
        if (string.IsNullOrEmpty(driveLetter))
            return false;

        lock (_fwUpdateLock)
        {
            if (!_fwUpdateDrives.TryGetValue(driveLetter, out var startedAt))
                return false;

            // A claim started 23 hours ago returns true. One started 25 hours ago is removed here
            // and returns false, so this query also changes the claim table.
            if (DateTime.UtcNow - startedAt <= FwUpdateClaimMax)
                return true;

            Log.Warning("Firmware claim on {Drive} is older than {Max} — releasing it", driveLetter, FwUpdateClaimMax);
            _fwUpdateDrives.Remove(driveLetter);
            return false;
        }
    }

    /// <summary>
    /// Whether NewFW.bin is still sitting on the drive. Its absence means the
    /// update is over. Erring towards "still present" keeps the claim alive, which
    /// keeps the background health checks quiet until the file really is gone.
    /// </summary>
    private static bool StagedFirmwareStillPresent(string driveLetter)
    {
        try
        {
            // Any exception, such as an unreadable drive, counts as "still present" and keeps the
            // claim.
            return File.Exists(Path.Combine(driveLetter + "\\", "NewFW.bin"));
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not check for a staged firmware image on {Drive}", driveLetter);
            return true;
        }
    }

    #region Drive Repair Flag
    // Cache the repair check result so the context-menu thread never touches the drive.

    /// <summary>
    /// Updates the cached repair flag for a drive.
    /// </summary>
    private void SetDriveNeedsRepairCached(string driveLetter, bool needsRepair)
    {
        // Devices without a drive letter have no entry to set or clear.
        if (string.IsNullOrEmpty(driveLetter)) return;
        lock (_repairFlagLock)
        {
            if (needsRepair)
                _drivesNeedingRepair.Add(driveLetter);
            else
                _drivesNeedingRepair.Remove(driveLetter);
        }
    }

    /// <summary>
    /// Returns cached repair flag for the context-menu thread — no filesystem I/O.
    /// </summary>
    private bool DriveNeedsRepairCached(CardHotelDevice device)
    {
        // Only a set lookup under the lock, so it is cheap enough to call for every device during
        // a menu build.
        if (string.IsNullOrEmpty(device.DriveLetter)) return false;
        lock (_repairFlagLock)
            return _drivesNeedingRepair.Contains(device.DriveLetter);
    }

    /// <summary>
    /// Full repair check including the corruption indicators (I/O). Call only from background threads.
    /// </summary>
    private bool DriveNeedsRepair(CardHotelDevice device)
    {
        // Evaluated left to right, so the health service's disk checks run only for a drive with a
        // letter and no live firmware claim. The claim check can release a claim older than 24
        // hours as a side effect.
        return !string.IsNullOrEmpty(device.DriveLetter) &&
            !FirmwareUpdateInFlight(device.DriveLetter) &&
            !_driveHealthService.AlreadyRepaired(device.DriveLetter) &&
            _driveHealthService.HasCorruptionIndicators(device);
    }
    #endregion

    /// <summary>
    /// For example, DeviceId "Hotel0" with firmware "2.1" gives "Hotel0|2.1"; after the device
    /// reports a new version its key changes and counts as unchecked again.
    /// </summary>
    private static string FwKey(CardHotelDevice d) => d.DeviceId + "|" + d.FirmwareVersion;

    /// <summary>True when at least one device carries a firmware version that has not been
    /// compared against the available update yet.</summary>
    private bool HasUncheckedFirmware() =>
        _devices.Any(d => !string.IsNullOrEmpty(d.FirmwareVersion) && !_fwCheckedVersions.Contains(FwKey(d)));

    /// <summary>Records the currently attached devices as checked.</summary>
    private void MarkFirmwareChecked()
    {
        // Devices with no firmware version get no key, so they never count as checked and never
        // block the check.
        foreach (var d in _devices.Where(d => !string.IsNullOrEmpty(d.FirmwareVersion)))
        {
            _fwCheckedVersions.Add(FwKey(d));
        }
    }

    /// <summary>
    /// Runs on the thread pool, started by RefreshDevices. It checks corruption again because
    /// drives may have changed since the refresh decided to start it. It prompts only for the first
    /// outdated device in this run.
    /// </summary>
    private async Task PromptFirmwareUpdateIfAvailable()
    {
        try
        {
            // Don't prompt when ANY device has drive corruption — repair first.
            if (_devices.Any(DriveNeedsRepair))
            {
                Log.Debug("PromptFirmwareUpdateIfAvailable: skipped — drive corruption detected, repair first");
                return;
            }

            Log.Debug("PromptFirmwareUpdateIfAvailable: checking with {Count} device(s)", _devices.Count);
            // A null result means no newer firmware is available; nothing is shown.
            var newVersion = await _updateChecker.CheckFirmwareUpdate(_devices);
            if (newVersion == null)
            {
                Log.Debug("PromptFirmwareUpdateIfAvailable: no update available");
                return;
            }

            // Find the first device that actually needs the update
            if (_contextMenu.IsHandleCreated)
            {
                _contextMenu.Invoke(() =>
                {
                    // The device is chosen on the menu thread from the current list, after the
                    // version check. If no device is older than the new version, nothing is shown.
                    var device = _devices.FirstOrDefault(d =>
                        !string.IsNullOrEmpty(d.FirmwareVersion) &&
                        UpdateChecker.IsNewerVersion(newVersion, d.FirmwareVersion));
                    if (device == null) return;

                    var result = MessageBox.Show(
                        string.Format(Strings.FwUpdateAvailableText, device.DisplayName, device.FirmwareVersion, newVersion),
                        Strings.FwUpdateAvailableTitle,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    if (result == DialogResult.Yes)
                    {
                        // The update runs on the thread pool, so the dialog closes without waiting
                        // for the download.
                        _ = Task.Run(async () => await UpdateFirmware(device));
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Firmware update check failed (non-critical)");
        }
    }

    /// <summary>
    /// Runs log cleanup, then the firmware check, then the driver check, then any prompts.
    /// Automatic runs prompt for firmware only when some key is unchecked; user-started runs prompt
    /// for every outdated device, one dialog each. The check times are saved whenever the method
    /// gets through without an exception.
    /// </summary>
    private async Task CheckForUpdates(bool userInitiated = false)
    {
        try
        {
            // Cleanup old log files with 6 day retention
            _updateChecker.CleanupOldLogs(6);

            // The firmware check uses the devices known right now; with an empty list it is up to
            // the update checker what it returns.
            var newVersion = await _updateChecker.CheckFirmwareUpdate(_devices);
            Log.Debug("CheckForUpdates: FW new version = {Version}, devices = {Count}", newVersion ?? "(none)", _devices.Count);

            var driverUpdate = await _updateChecker.CheckDriverUpdate();

            // Block FW prompt if any device has drive corruption
            var anyDriveCorrupt = _devices.Any(DriveNeedsRepair);

            // When firmware is available but a drive needs repair, nothing is shown, and the "up
            // to date" message below is skipped too because newVersion is not null.
            if (newVersion != null && !anyDriveCorrupt)
            {
                // Automatic checks only surface a firmware prompt for a device that
                // has not been compared yet.
                if (userInitiated || HasUncheckedFirmware())
                {
                    // Marked before the dialogs, so a refresh during the prompts does not start
                    // another automatic prompt for the same versions.
                    MarkFirmwareChecked();
                    if (_contextMenu.IsHandleCreated)
                    {
                        _contextMenu.Invoke(() =>
                        {
                            foreach (var device in _devices.Where(d =>
                                !string.IsNullOrEmpty(d.FirmwareVersion) &&
                                UpdateChecker.IsNewerVersion(newVersion, d.FirmwareVersion)))
                            {
                                var result = MessageBox.Show(
                                    string.Format(Strings.FwUpdateAvailableText, device.DisplayName, device.FirmwareVersion, newVersion),
                                    Strings.FwUpdateAvailableTitle,
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Information);

                                if (result == DialogResult.Yes)
                                {
                                    _ = Task.Run(async () => await UpdateFirmware(device));
                                }
                            }
                        });
                    }
                }
            }

            // The driver prompt does not depend on the firmware result or on drive corruption.
            if (driverUpdate && _contextMenu.IsHandleCreated)
            {
                _contextMenu.Invoke(() =>
                {
                    var result = MessageBox.Show(
                        Strings.DriverUpdateAvailableText,
                        Strings.DriverUpdateAvailableTitle,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    if (result == DialogResult.Yes)
                    {
                        StartDriverInstall();
                    }
                });
            }

            // Show "Up to date" notice when manually checked and nothing available
            if (userInitiated && newVersion == null && !driverUpdate && _contextMenu.IsHandleCreated)
            {
                // Shown only for a user-started check with neither a firmware nor a driver update
                // available.
                _contextMenu.Invoke(() =>
                {
                    MessageBox.Show(
                        Strings.NoUpdatesText,
                        Strings.NoUpdatesTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                });
            }

            // Local time, the same clock OnUpdateTimerTick uses when it computes the days since
            // the last check.
            _settingsService.Settings.LastFwCheck = DateTime.Now;
            _settingsService.Settings.LastDriverCheck = DateTime.Now;
            _settingsService.Save();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error checking for updates");
        }
    }

    /// <summary>
    /// Runs only while the pipe is down. Both the reconnect and the follow-up refresh run on the
    /// thread pool, and the refresh happens only if the reconnect succeeded.
    /// </summary>
    private void OnPipeReconnectTimerTick(object? sender, EventArgs e)
    {
        if (!_pipeConnected)
        {
            _ = Task.Run(async () =>
            {
                await TryConnectPipe();
                if (_pipeConnected)
                {
                    await RefreshDevices();
                }
            });
        }
    }

    /// <summary>
    /// Skipping while a scan runs avoids starting a call that would return at once anyway;
    /// direct-serial setups are refreshed only by events, the menu and double-clicks.
    /// </summary>
    private void OnStatusPollTimerTick(object? sender, EventArgs e)
    {
        // Refresh device status periodically
        if (_pipeConnected && !_scanInProgress)
        {
            _ = RefreshDevices();
        }
    }

    /// <summary>
    /// Stable state signature for detecting real device/slot changes between refreshes,
    /// so the menu is only rebuilt when the state differs.
    /// </summary>
    private static string ComputeDeviceSignature(List<CardHotelDevice> devices, bool pipeConnected, List<string> busyPorts)
    {
        // For example, pipe up, one online device on COM3 with drive "E:", firmware "1.0" and two
        // slots with state values 2 and 0, plus busy port COM7, gives
        // "P|COM3:1:E::1.0:2(1=2,2=0,)|COM7,". DeviceId and ATR are left out, so changes there do
        // not rebuild the menu.
        var sb = new System.Text.StringBuilder();
        sb.Append(pipeConnected ? 'P' : 'p').Append('|');
        // Sorting by port, slot number and busy-port name makes the signature independent of the
        // order devices, slots and ports were found in.
        foreach (var device in devices.OrderBy(d => d.ComPort, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append(device.ComPort).Append(':').Append(device.IsOnline ? '1' : '0')
                .Append(':').Append(device.DriveLetter)
                .Append(':').Append(device.FirmwareVersion)
                .Append(':').Append(device.Slots.Count).Append('(');
            foreach (var slot in device.Slots.OrderBy(s => s.SlotNumber))
            {
                sb.Append(slot.SlotNumber).Append('=').Append((int)slot.State).Append(',');
            }
            sb.Append(")|");
        }
        foreach (var port in busyPorts.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append(port).Append(',');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Updates the tray icon tooltip to reflect current state.
    /// </summary>
    private void UpdateTrayTooltip()
    {
        // Swallows every exception so that a tooltip failure cannot abort the refresh that called
        // it.
        try
        {
            string text;
            if (_devices.Count == 0)
            {
                text = Strings.AppName;
            }
            else
            {
                // For example, 2 devices with 1 online and 3 cards across their slots give
                // TrayStatus formatted with 1, 2 and 3.
                var total = _devices.Count;
                var online = _devices.Count(d => d.IsOnline);
                var cardsPresent = _devices.SelectMany(d => d.Slots).Count(s => s.HasCard);
                text = string.Format(Strings.TrayStatus, online, total, cardsPresent);
            }

            // NotifyIcon.Text is capped at 127 characters
            if (text.Length > 127)
                text = text[..127];

            // Replaces the mode text that BuildContextMenu wrote, so after a refresh the icon
            // shows counts rather than the connection mode.
            _notifyIcon.Text = text;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "UpdateTrayTooltip failed");
        }
    }

    /// <summary>
    /// Archives logs on every 6-hour tick, then checks for updates only when due. With a 1-day
    /// interval and a last check 0.9 days ago, this tick skips; the next tick, at about 1.15 days,
    /// starts the check.
    /// </summary>
    private void OnUpdateTimerTick(object? sender, EventArgs e)
    {
        // Archive logs from completed days.
        _updateChecker.ArchiveCompletedDayLogs();

        var settings = _settingsService.Settings;
        var daysSinceLastFw = (DateTime.Now - settings.LastFwCheck).TotalDays;

        // Re-check for updates once the configured interval has passed.
        if (daysSinceLastFw >= settings.UpdateCheckIntervalDays)
        {
            _ = CheckForUpdates();
        }
    }

    /// <summary>
    /// Uses the normal interval rules, so between discoveries it only merges status or probes known
    /// ports.
    /// </summary>
    private void OnNotifyIconDoubleClick(object? sender, EventArgs e)
    {
        // Refresh on double-click
        _ = RefreshDevices();
    }

    private void OnContactSupportClick(object? sender, EventArgs e)
    {
        // ShowDialog is modal and blocks the menu thread until the form closes; using disposes the
        // form afterwards.
        using var form = new SupportForm(_settingsService, _devices);
        form.ShowDialog();
    }

    private void OnSettingsClick(object? sender, EventArgs e)
    {
        // The settings form also gets the pipe client, so it can talk to the proxy while open.
        using var form = new SettingsForm(_settingsService, _sharedSettingsService, _pipeClient);
        if (form.ShowDialog() == DialogResult.OK)
        {
            _settingsService.Save();
            BuildContextMenu();
            UpdateTrayTooltip();
        }
    }

    private void OnAboutClick(object? sender, EventArgs e)
    {
        // The callback lets About open the support form without its own access to the devices.
        using var form = new AboutForm(_settingsService, () => OnContactSupportClick(this, EventArgs.Empty));
        form.ShowDialog();
    }

    /// <summary>
    /// Stops timers and listeners, closes the pipe and every serial port, and hides and disposes
    /// the icon so it does not linger in the tray, then ends the message loop.
    /// </summary>
    private void OnExitClick(object? sender, EventArgs e)
    {
        // Stop device change listener and debounce timer
        _deviceChangeDebounceTimer.Stop();
        _pipeReconnectTimer.Stop();
        _updateTimer.Stop();
        _deviceChangeWindow.Dispose();

        // Disconnect from proxy
        _pipeClient.Disconnect();
        _serialClient.CloseAll();

        // Hide tray icon and exit
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        Application.Exit();
    }

    /// <summary>
    /// Looks for the icon as an embedded resource first, then in two files next to the executable,
    /// and finally uses the standard application icon, so this method always returns an icon.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        // Try to load from embedded resource first (Icon\Icon.ico -> ObreMex.Icon.ico)
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var stream = assembly.GetManifestResourceStream("ObreMex.Icon.ico");
            if (stream != null)
            {
                Log.Debug("Loading tray icon from embedded resource");
                return new Icon(stream);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load icon from embedded resource");
        }

        // Try fallback paths for development/testing
        var basePath = AppDomain.CurrentDomain.BaseDirectory;
        // The parent folder is tried before the executable's own folder.
        var fallbackPaths = new[]
        {
            Path.GetFullPath(Path.Combine(basePath, "..", "Icon.ico")),
            Path.Combine(basePath, "Icon.ico")
        };

        foreach (var iconPath in fallbackPaths)
        {
            try
            {
                if (File.Exists(iconPath))
                {
                    Log.Information("Loading tray icon from file {Path}", iconPath);
                    return new Icon(iconPath);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load icon from {Path}", iconPath);
            }
        }

        // Fallback to system icon
        Log.Debug("Custom icon not found anywhere, using system default");
        return SystemIcons.Application;
    }

    /// <summary>
    /// Disposes the timers, device listener, icon, menu and pipe client when disposing; the device
    /// listener's Dispose can safely be called again after OnExitClick.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _deviceChangeDebounceTimer.Dispose();
            _pipeReconnectTimer.Dispose();
            _updateTimer.Dispose();
            _statusPollTimer.Dispose();
            _deviceChangeWindow.Dispose();
            _notifyIcon.Dispose();
            _contextMenu.Dispose();
            _pipeClient.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Hidden native window that listens for WM_DEVICECHANGE (USB plug in/out).
    /// Event-driven instant detection — no polling delay.
    /// </summary>
    private sealed class DeviceChangeWindow : NativeWindow, IDisposable
    {
        private const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// Only these three wParam codes raise DeviceChanged; every other device-change message
        /// passes to the default handling unchanged.
        /// </summary>
        private const int DBT_DEVNODES_CHANGED = 0x0007;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        public event Action? DeviceChanged;

        public DeviceChangeWindow()
        {
            // No parent is given, so this is a hidden top-level window, which is the kind that
            // receives broadcast device-change messages.
            CreateHandle(new CreateParams { Caption = "" });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                var wParam = m.WParam.ToInt32();
                if (wParam == DBT_DEVNODES_CHANGED || wParam == DBT_DEVICEARRIVAL || wParam == DBT_DEVICEREMOVECOMPLETE)
                {
                    // Handler exceptions are logged and swallowed so they cannot escape the window
                    // procedure.
                    try { DeviceChanged?.Invoke(); }
                    catch (Exception ex) { Log.Debug(ex, "DeviceChanged handler threw"); }
                }
            }

            // Every message, device change or not, still goes to the default handling.
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // Handle is zero once destroyed, so a second Dispose does nothing.
            if (Handle != IntPtr.Zero)
            {
                try { DestroyHandle(); }
                catch (InvalidCastException ex) { Log.Debug(ex, "DestroyHandle threw"); }
            }
        }
    }
}

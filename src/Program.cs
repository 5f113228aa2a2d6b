using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FlaUI.Core.AutomationElements;
using FlaUI.UIA3;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;
using WinForms = System.Windows.Forms;

static class Program
{
    static readonly Guid ServiceUuid = Guid.Parse("8f5c3b8a-6c86-4f15-a34a-7d5f08bda101");
    static readonly Guid StateUuid = Guid.Parse("8f5c3b8a-6c86-4f15-a34a-7d5f08bda102");

    static GattServiceProvider? _provider;
    static GattLocalCharacteristic? _stateCharacteristic;
    static readonly SemaphoreSlim NotifyLock = new(1, 1);
    static volatile bool _running = true;
    static volatile byte _state;
    static volatile bool _automaticMode = true;
    static byte _sequence;
    static Thread? _trayThread;
    static WinForms.Control? _trayDispatcher;
    static WinForms.NotifyIcon? _trayIcon;
    static WinForms.ApplicationContext? _trayContext;
    static WinForms.ToolStripMenuItem? _automaticMenuItem;
    static WinForms.ToolStripMenuItem? _linkComputerMenuItem;
    static WinForms.ToolStripMenuItem? _pairDisplayMenuItem;
    static WinForms.ToolStripMenuItem? _authorizedDisplaysMenuItem;
    static WinForms.ToolStripMenuItem? _pauseRelayMenuItem;
    static WinForms.ToolStripMenuItem? _unlinkRelayMenuItem;
    static readonly ManualResetEventSlim TrayReady = new(false);
    static volatile bool _consoleVisible;
    static RelayConfig? _relayConfig;
    static string _relayStatus = "Internet account not linked";
    static volatile bool _relayPaused;
    static readonly HttpClient RelayHttp = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("RELAY_URL") ?? "https://relay.example/"), Timeout = TimeSpan.FromSeconds(10) };
    static readonly SemaphoreSlim RelayPublishLock = new(1, 1);
    static readonly string RelayConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleNix", "relay.json");

    [DllImport("kernel32.dll")] static extern nint GetConsoleWindow();
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AllocConsole();
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
    const int SwHide = 0;
    const int SwShow = 5;

    [MTAThread]
    static async Task<int> Main(string[] args)
    {
        bool windowsConsole = args.Any(arg => arg.Equals("--console", StringComparison.OrdinalIgnoreCase));
        LoadRelayConfig();
        if (windowsConsole)
        {
            SetConsoleVisible(true);
        }

        Console.WriteLine("BelleNix Teams + Bluetooth LE sender v6");
        Console.WriteLine($"Windows: {Environment.OSVersion}");
        Console.WriteLine($"Service: {ServiceUuid}");
        Console.WriteLine();

        try
        {
            BluetoothAdapter? adapter = await BluetoothAdapter.GetDefaultAsync();
            if (adapter is null) return Finish(2, "RESULT: No Windows Bluetooth adapter was found.");

            Console.WriteLine($"Low Energy supported:      {adapter.IsLowEnergySupported}");
            Console.WriteLine($"Central role supported:    {adapter.IsCentralRoleSupported}");
            Console.WriteLine($"Peripheral role supported: {adapter.IsPeripheralRoleSupported}");
            Console.WriteLine();
            if (!adapter.IsPeripheralRoleSupported) return Finish(3, "RESULT: BLE peripheral role is unavailable.");

            GattServiceProviderResult created = await GattServiceProvider.CreateAsync(ServiceUuid);
            if (created.Error != BluetoothError.Success || created.ServiceProvider is null)
                return Finish(6, $"RESULT: Could not create GATT service: {created.Error}");
            _provider = created.ServiceProvider;

            GattLocalCharacteristicParameters parameters = new()
            {
                CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify,
                ReadProtectionLevel = GattProtectionLevel.Plain,
                UserDescription = "Meeting state (0 idle, 1 muted, 2 hot mic)"
            };
            GattLocalCharacteristicResult stateCreated = await _provider.Service.CreateCharacteristicAsync(StateUuid, parameters);
            if (stateCreated.Error != BluetoothError.Success || stateCreated.Characteristic is null)
                return Finish(7, $"RESULT: Could not create GATT characteristic: {stateCreated.Error}");
            _stateCharacteristic = stateCreated.Characteristic;
            _stateCharacteristic.ReadRequested += StateCharacteristic_ReadRequested;
            _stateCharacteristic.SubscribedClientsChanged += StateCharacteristic_SubscribedClientsChanged;
            _provider.AdvertisementStatusChanged += Provider_AdvertisementStatusChanged;
            _provider.StartAdvertising(new GattServiceProviderAdvertisingParameters { IsConnectable = true, IsDiscoverable = true });

            // Gives Windows time to settle the advertisement status, so an immediate abort is
            // reported as a distinct exit code rather than silently leaving nothing advertised.
            await Task.Delay(750);
            Console.WriteLine($"Advertisement status: {_provider.AdvertisementStatus}");
            if (_provider.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Aborted)
                return Finish(8, "RESULT: Windows aborted BLE advertising.");

            Console.WriteLine("RESULT: ADVERTISING");
            Console.WriteLine();
            PrintControls();
            StartTray();
            Task heartbeat = HeartbeatAsync();
            Task monitor = TeamsMonitorAsync();
            Task relay = RelayHeartbeatAsync();
            while (_running)
            {
                // Key polling happens only while a console is visible; otherwise the loop sleeps
                // in 100 ms steps and just watches _running.
                if (_consoleVisible && Console.KeyAvailable)
                {
                    ConsoleKeyInfo key = Console.ReadKey(true);
                    switch (key.Key)
                    {
                        case ConsoleKey.D0:
                        case ConsoleKey.NumPad0:
                            _automaticMode = false;
                            await SetStateAsync(0, "IDLE / normal webpage", "manual override");
                            break;
                        case ConsoleKey.D1:
                        case ConsoleKey.NumPad1:
                            _automaticMode = false;
                            await SetStateAsync(1, "IN MEETING / muted", "manual override");
                            break;
                        case ConsoleKey.D2:
                        case ConsoleKey.NumPad2:
                            _automaticMode = false;
                            await SetStateAsync(2, "HOT MIC / microphone live", "manual override");
                            break;
                        case ConsoleKey.A:
                            _automaticMode = true;
                            Console.WriteLine($"{DateTime.Now:T}  Automatic Teams detection enabled.");
                            break;
                        case ConsoleKey.D:
                            DumpTaskbarAccessibility();
                            break;
                        case ConsoleKey.H:
                            PrintControls();
                            break;
                        case ConsoleKey.Q:
                        case ConsoleKey.Escape:
                            _running = false;
                            break;
                    }
                }
                else
                {
                    await Task.Delay(100);
                }
            }

            // Every background loop checks _running at most every five seconds, so shutdown waits
            // that long at worst before advertising stops.
            await Task.WhenAll(heartbeat, monitor, relay);
            _provider.StopAdvertising();
            StopTray();
            Console.WriteLine("Stopped.");
            return 0;
        }
        catch (UnauthorizedAccessException exception)
        {
            return Finish(4, $"RESULT: Windows or policy denied Bluetooth access.\nDETAIL: {exception.Message}");
        }
        catch (Exception exception)
        {
            return Finish(5, $"RESULT: Sender failed with {exception.GetType().Name}.\nDETAIL: {exception.Message}");
        }
    }

    static async Task HeartbeatAsync()
    {
        while (_running)
        {
            await NotifyStateAsync(false);
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Order matters: the state is stored before notifying so the notification buffer carries it.
    /// The relay publish is fire-and-forget and is skipped if a publish is already in flight.
    /// </summary>
    static async Task SetStateAsync(byte state, string label, string source)
    {
        _state = state;
        await NotifyStateAsync(true);
        _ = PublishRelayStateAsync(false);
        Console.WriteLine($"{DateTime.Now:T}  State {state}: {label} [{source}]");
        UpdateTrayState();
    }

    /// <summary>
    /// Yields first so the caller in Main continues immediately; the UIA object and polling then
    /// run on the continuation. Any exception ends automatic detection for the rest of the run,
    /// while manual overrides keep working.
    /// </summary>
    static async Task TeamsMonitorAsync()
    {
        await Task.Yield();
        try
        {
            using UIA3Automation automation = new();
            byte? previousDetectedState = null;
            string previousEvidence = string.Empty;

            while (_running)
            {
                byte detectedState = DetectTeamsState(automation, out string evidence);
                // Evidence is compared too, so a new element name with the same state is still
                // logged and rebroadcast.
                bool detectionChanged = previousDetectedState != detectedState || previousEvidence != evidence;
                // The extra _state check re-applies the detected state when returning to automatic
                // mode after a manual override, even if detection itself has not changed.
                if (_automaticMode && (detectionChanged || _state != detectedState))
                {
                    string label = detectedState switch
                    {
                        1 => "IN MEETING / Microsoft Teams microphone muted or in use",
                        2 => "HOT MIC / Microsoft Teams microphone unmuted",
                        _ => "IDLE / no Microsoft Teams microphone indicator"
                    };
                    await SetStateAsync(detectedState, label, evidence);
                }

                previousDetectedState = detectedState;
                previousEvidence = evidence;
                await Task.Delay(750);
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine($"Teams detector stopped: {exception.GetType().Name}: {exception.Message}");
            Console.WriteLine("Bluetooth manual controls remain available.");
        }
    }

    /// <summary>
    /// Scans every taskbar (primary and secondary monitors) for an accessibility element whose name
    /// mentions both "microphone" and "teams". "unmuted" must be tested before "muted" because the
    /// word "unmuted" contains "muted". The first matching element that resolves to a state wins.
    /// </summary>
    static byte DetectTeamsState(UIA3Automation automation, out string evidence)
    {
        try
        {
            foreach (AutomationElement taskbar in automation.GetDesktop().FindAllChildren(condition =>
                         condition.ByClassName("Shell_TrayWnd").Or(condition.ByClassName("Shell_SecondaryTrayWnd"))))
            {
                // Reading Name can throw for elements that vanish mid-scan; such elements are
                // skipped rather than aborting the whole scan.
                foreach (AutomationElement element in taskbar.FindAllDescendants())
                {
                    string name;
                    try { name = element.Name; }
                    catch { continue; }
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    string lower = name.ToLowerInvariant();
                    if (!lower.Contains("microphone") || !lower.Contains("teams")) continue;

                    evidence = name;
                    // A matching element whose name contains neither keyword does not return;
                    // evidence keeps its name but scanning continues, and if nothing else matches
                    // the result is idle with the generic evidence text.
                    if (lower.Contains("unmuted")) return 2;
                    if (lower.Contains("muted") || lower.Contains("in use")) return 1;
                }
            }
        }
        catch (Exception exception)
        {
            // On a scan failure the current state is returned so one bad scan never flips the
            // broadcast state; the distinct evidence string still counts as a change and gets
            // logged.
            evidence = $"UI Automation scan error: {exception.GetType().Name}";
            return _state;
        }

        evidence = "no Teams microphone accessibility element";
        return 0;
    }

    static void DumpTaskbarAccessibility()
    {
        Console.WriteLine();
        Console.WriteLine("Taskbar accessibility entries containing 'Teams' or 'microphone':");
        int count = 0;
        try
        {
            using UIA3Automation automation = new();
            foreach (AutomationElement taskbar in automation.GetDesktop().FindAllChildren(condition =>
                         condition.ByClassName("Shell_TrayWnd").Or(condition.ByClassName("Shell_SecondaryTrayWnd"))))
            {
                foreach (AutomationElement element in taskbar.FindAllDescendants())
                {
                    string name;
                    try { name = element.Name; }
                    catch { continue; }
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    string lower = name.ToLowerInvariant();
                    if (lower.Contains("microphone") || lower.Contains("teams"))
                    {
                        count++;
                        Console.WriteLine("  " + name);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine("  Scan failed: " + exception.GetType().Name + ": " + exception.Message);
        }
        if (count == 0) Console.WriteLine("  (none found)");
        Console.WriteLine();
    }

    /// <summary>
    /// Windows Forms needs an STA thread with a message loop, while Main is MTA for the Bluetooth
    /// and UI Automation work, so the tray runs on its own thread. Startup waits up to five seconds
    /// for the tray to be built and then continues even if it is not ready.
    /// </summary>
    static void StartTray()
    {
        _trayThread = new Thread(() =>
        {
#if NET
            WinForms.Application.SetHighDpiMode(WinForms.HighDpiMode.PerMonitorV2);
#endif
            // A hidden control whose handle is forced into existence on the tray thread, so other
            // threads can marshal work there with BeginInvoke.
            _trayDispatcher = new WinForms.Control();
            _trayDispatcher.CreateControl();
            // Reading Handle creates the window handle now; BeginInvoke from other threads fails
            // until a handle exists.
            _ = _trayDispatcher.Handle;

            _automaticMenuItem = new WinForms.ToolStripMenuItem("Automatic Teams detection") { Checked = true };
            _automaticMenuItem.Click += (_, _) =>
            {
                _automaticMode = true;
                _automaticMenuItem.Checked = true;
                Console.WriteLine($"{DateTime.Now:T}  Automatic Teams detection enabled from tray.");
                UpdateTrayState();
            };

            WinForms.ToolStripMenuItem idle = new("Force idle / clock");
            idle.Click += async (_, _) => { _automaticMode = false; await SetStateAsync(0, "IDLE / normal webpage", "tray override"); };

            WinForms.ToolStripMenuItem meeting = new("Force meeting / muted");
            meeting.Click += async (_, _) => { _automaticMode = false; await SetStateAsync(1, "IN MEETING / muted", "tray override"); };

            WinForms.ToolStripMenuItem hot = new("Force HOT MIC");
            hot.Click += async (_, _) => { _automaticMode = false; await SetStateAsync(2, "HOT MIC / microphone live", "tray override"); };

            WinForms.ToolStripMenuItem show = new("Show/hide diagnostics");
            show.Click += (_, _) => SetConsoleVisible(!_consoleVisible);

            WinForms.ToolStripMenuItem dump = new("Dump taskbar accessibility names");
            dump.Click += (_, _) =>
            {
                SetConsoleVisible(true);
                DumpTaskbarAccessibility();
            };

            _linkComputerMenuItem = new WinForms.ToolStripMenuItem("Link this computer to an account");
            _linkComputerMenuItem.Click += async (_, _) => await BeginRelayLinkAsync();
            _pairDisplayMenuItem = new WinForms.ToolStripMenuItem("Pair a tablet display");
            _pairDisplayMenuItem.Click += async (_, _) => await ShowPairingCodeAsync();
            _authorizedDisplaysMenuItem = new WinForms.ToolStripMenuItem("Authorized displays…");
            _authorizedDisplaysMenuItem.Click += async (_, _) => await ShowAuthorizedDisplaysAsync();
            _pauseRelayMenuItem = new WinForms.ToolStripMenuItem("Pause internet sharing") { CheckOnClick = true };
            _pauseRelayMenuItem.CheckedChanged += (_, _) =>
            {
                _relayPaused = _pauseRelayMenuItem?.Checked ?? false;
                _relayStatus = _relayPaused ? "Internet sharing paused" : _relayConfig is null ? "Internet account not linked" : "Internet connected";
                UpdateTrayState();
            };
            _unlinkRelayMenuItem = new WinForms.ToolStripMenuItem("Unlink internet account");
            _unlinkRelayMenuItem.Click += (_, _) => UnlinkRelayAccount();

            WinForms.ToolStripMenuItem internetMenu = new("Internet connection");
            internetMenu.DropDownItems.AddRange(new WinForms.ToolStripItem[]
            {
                _linkComputerMenuItem,
                _pairDisplayMenuItem,
                _authorizedDisplaysMenuItem,
                new WinForms.ToolStripSeparator(),
                _pauseRelayMenuItem,
                _unlinkRelayMenuItem
            });

            WinForms.ToolStripMenuItem exit = new("Exit");
            exit.Click += (_, _) =>
            {
                _running = false;
                if (_trayIcon is not null) _trayIcon.Visible = false;
                _trayContext?.ExitThread();
            };

            WinForms.ContextMenuStrip menu = new();
            menu.Items.AddRange(new WinForms.ToolStripItem[]
            {
                _automaticMenuItem,
                new WinForms.ToolStripSeparator(),
                idle,
                meeting,
                hot,
                new WinForms.ToolStripSeparator(),
                internetMenu,
                new WinForms.ToolStripSeparator(),
                show,
                dump,
                new WinForms.ToolStripSeparator(),
                exit
            });

            _trayIcon = new WinForms.NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "BelleNix - starting",
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (_, _) => SetConsoleVisible(!_consoleVisible);
            _trayContext = new WinForms.ApplicationContext();
            UpdateTrayStateOnTrayThread();
            TrayReady.Set();
            // Blocks until ExitThread is called from Exit or StopTray; the disposals below run
            // only afterward.
            WinForms.Application.Run(_trayContext);
            _trayIcon.Dispose();
            menu.Dispose();
            _trayDispatcher.Dispose();
        })
        {
            // As a background thread the tray cannot keep the process alive once Main returns.
            IsBackground = true,
            Name = "BelleNix tray"
        };

        _trayThread.SetApartmentState(ApartmentState.STA);
        _trayThread.Start();
        TrayReady.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Asks the tray thread to close itself, because the icon and context belong to that thread.
    /// The join is bounded to two seconds so shutdown cannot hang on the tray.
    /// </summary>
    static void StopTray()
    {
        if (_trayDispatcher is not null && !_trayDispatcher.IsDisposed)
        {
            try
            {
                _trayDispatcher.BeginInvoke(new Action(() =>
                {
                    if (_trayIcon is not null) _trayIcon.Visible = false;
                    _trayContext?.ExitThread();
                }));
            }
            catch { }
        }
        _trayThread?.Join(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Safe from any thread: the update is marshalled onto the tray thread, and a dispatcher being
    /// torn down is ignored.
    /// </summary>
    static void UpdateTrayState()
    {
        if (_trayDispatcher is null || _trayDispatcher.IsDisposed) return;
        try { _trayDispatcher.BeginInvoke(UpdateTrayStateOnTrayThread); } catch { }
    }

    static void UpdateTrayStateOnTrayThread()
    {
        if (_trayIcon is null) return;
        string state = _state switch { 1 => "Meeting - muted", 2 => "HOT MIC", _ => "Idle" };
        string mode = _automaticMode ? "Auto" : "Manual";
        // NotifyIcon text is length-limited by Windows; the composed strings here stay short.
        _trayIcon.Text = $"BelleNix - {mode}: {state}";
        _trayIcon.Icon = _state switch
        {
            1 => SystemIcons.Warning,
            2 => SystemIcons.Error,
            _ => SystemIcons.Information
        };
        if (_automaticMenuItem is not null) _automaticMenuItem.Checked = _automaticMode;
        bool linked = _relayConfig is not null;
        if (_linkComputerMenuItem is not null)
        {
            _linkComputerMenuItem.Text = linked ? $"Linked: {_relayConfig!.ComputerName}" : "Link this computer to an account";
            _linkComputerMenuItem.Enabled = !linked;
        }
        if (_pairDisplayMenuItem is not null) _pairDisplayMenuItem.Enabled = linked;
        if (_authorizedDisplaysMenuItem is not null) _authorizedDisplaysMenuItem.Enabled = linked;
        if (_pauseRelayMenuItem is not null) { _pauseRelayMenuItem.Enabled = linked; _pauseRelayMenuItem.Checked = _relayPaused; }
        if (_unlinkRelayMenuItem is not null) _unlinkRelayMenuItem.Enabled = linked;
    }

    /// <summary>
    /// A console is created lazily on the first request to show it. The standard streams are then
    /// rebound to the new console, because the ones captured at startup pointed nowhere when the
    /// process had no console.
    /// </summary>
    static void SetConsoleVisible(bool visible)
    {
        nint window = GetConsoleWindow();
        if (visible && window == IntPtr.Zero)
        {
            if (!AllocConsole()) return;
            Console.SetIn(new StreamReader(Console.OpenStandardInput()));
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            Console.Title = "BelleNix diagnostics";
            Console.WriteLine("BelleNix Teams + Bluetooth LE sender v6");
            Console.WriteLine($"Service: {ServiceUuid}");
            Console.WriteLine();
            PrintControls();
            window = GetConsoleWindow();
        }

        // If no console could be obtained, the flag stays false so the key loop in Main never
        // touches Console.KeyAvailable.
        if (window == IntPtr.Zero)
        {
            _consoleVisible = false;
            return;
        }
        ShowWindow(window, visible ? SwShow : SwHide);
        _consoleVisible = visible;
    }

    static async Task RelayHeartbeatAsync()
    {
        while (_running)
        {
            await PublishRelayStateAsync(false);
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    static async Task PublishRelayStateAsync(bool showError)
    {
        // Copies the config once so an unlink on another thread cannot null it between the check
        // and the request.
        RelayConfig? config = _relayConfig;
        if (config is null || _relayPaused || !_running) return;
        // A zero timeout makes overlapping publishes drop instead of queue; the five-second relay
        // heartbeat will carry the latest state shortly after.
        if (!await RelayPublishLock.WaitAsync(0)) return;
        try
        {
            using JsonDocument _ = await RelayRequestAsync(HttpMethod.Post, $"api/computers/{Uri.EscapeDataString(config.ComputerId)}/state", new
            {
                state = _state,
                sequence = _sequence,
                updated_at = DateTimeOffset.UtcNow
            }, config.Token);
            _relayStatus = "Internet connected";
        }
        catch (Exception exception)
        {
            _relayStatus = $"Internet unavailable: {exception.Message}";
            if (showError) WinForms.MessageBox.Show(_relayStatus, "BelleNix", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
        }
        finally
        {
            RelayPublishLock.Release();
            UpdateTrayState();
        }
    }

    /// <summary>
    /// Device-link flow: the relay returns a code, a poll token and a browser URL. The code is
    /// polled every two seconds for up to ten minutes until the account holder approves; only then
    /// are the computer identity and token saved.
    /// </summary>
    static async Task BeginRelayLinkAsync()
    {
        if (_relayConfig is not null) return;
        try
        {
            _relayStatus = "Waiting for account approval";
            UpdateTrayState();
            using JsonDocument started = await RelayRequestAsync(HttpMethod.Post, "api/device-links", new { label = Environment.MachineName });
            string code = started.RootElement.GetProperty("code").GetString()!;
            string pollToken = started.RootElement.GetProperty("pollToken").GetString()!;
            string url = started.RootElement.GetProperty("linkUrl").GetString()!;
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", url) : new ProcessStartInfo(url) { UseShellExecute = true });
            ShowTrayMessage("Finish linking in your browser", $"Sign in and approve computer code {code}.");
            DateTime deadline = DateTime.UtcNow.AddMinutes(10);
            while (_running && _relayConfig is null && DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                using JsonDocument polled = await RelayRequestAsync(HttpMethod.Post, $"api/device-links/{code}/poll", new { }, pollToken);
                if (!polled.RootElement.TryGetProperty("status", out JsonElement status) || status.GetString() != "approved") continue;
                JsonElement computer = polled.RootElement.GetProperty("computer");
                RelayConfig config = new(
                    computer.GetProperty("id").GetString()!,
                    computer.GetProperty("name").GetString()!,
                    polled.RootElement.GetProperty("token").GetString()!);
                // The token is saved to disk before the in-memory config is set, so a crash
                // between the two leaves a usable saved link rather than an unsaved one.
                SaveRelayConfig(config);
                _relayConfig = config;
                _relayStatus = "Internet connected";
                UpdateTrayState();
                ShowTrayMessage("Internet connection ready", "This computer can now create pairing codes for tablet displays.");
                await PublishRelayStateAsync(false);
                return;
            }
            if (_relayConfig is null) _relayStatus = "Account linking expired";
        }
        catch (Exception exception)
        {
            _relayStatus = $"Account linking failed: {exception.Message}";
            WinForms.MessageBox.Show(_relayStatus, "BelleNix", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
        }
        finally
        {
            UpdateTrayState();
        }
    }

    static async Task ShowPairingCodeAsync()
    {
        RelayConfig? config = _relayConfig;
        if (config is null) return;
        try
        {
            using JsonDocument result = await RelayRequestAsync(HttpMethod.Post, $"api/computers/{Uri.EscapeDataString(config.ComputerId)}/pair-codes", new { }, config.Token);
            string code = result.RootElement.GetProperty("code").GetString()!;
            WinForms.MessageBox.Show($"On the tablet, sign in to the same BelleNix account and enter:\n\n{code}\n\nThis code expires in five minutes.",
                "Pair a tablet display", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            WinForms.MessageBox.Show($"Could not create a pairing code.\n\n{exception.Message}", "BelleNix", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
        }
    }

    sealed record RelayConfig(string ComputerId, string ComputerName, string Token);
    sealed record RelayConfigFile(string ComputerId, string ComputerName, string ProtectedToken);

    sealed record AuthorizedDisplay(string Id, string Name, DateTime? LastSeen)
    {
        public override string ToString() => LastSeen is null ? Name : $"{Name}   ·   last seen {LastSeen:g}";
    }

    static async Task ShowAuthorizedDisplaysAsync()
    {
        RelayConfig? config = _relayConfig;
        if (config is null) return;
        try
        {
            using JsonDocument loaded = await RelayRequestAsync(HttpMethod.Get, $"api/computers/{Uri.EscapeDataString(config.ComputerId)}/displays", null, config.Token);
            List<AuthorizedDisplay> displays = new();
            foreach (JsonElement display in loaded.RootElement.GetProperty("displays").EnumerateArray())
            {
                displays.Add(new AuthorizedDisplay(
                    display.GetProperty("id").GetString()!,
                    display.GetProperty("name").GetString()!,
                    display.TryGetProperty("last_seen_at", out JsonElement seen) && seen.ValueKind == JsonValueKind.Number
                        ? DateTimeOffset.FromUnixTimeMilliseconds(seen.GetInt64()).LocalDateTime : null));
            }
            ShowAuthorizedDisplaysWindow(displays);
        }
        catch (Exception exception)
        {
            WinForms.MessageBox.Show($"Could not load authorized displays.\n\n{exception.Message}", "BelleNix", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// A non-modal form built on the tray thread, since it is reached from tray menu handlers.
    /// Revoke stays disabled until something is selected.
    /// </summary>
    static void ShowAuthorizedDisplaysWindow(List<AuthorizedDisplay> displays)
    {
        WinForms.Form form = new()
        {
            Text = "BelleNix authorized displays",
            StartPosition = WinForms.FormStartPosition.CenterScreen,
            Width = 520,
            Height = 330,
            MinimizeBox = false,
            MaximizeBox = false
        };
        WinForms.ListBox list = new() { Dock = WinForms.DockStyle.Fill, IntegralHeight = false };
        foreach (AuthorizedDisplay display in displays) list.Items.Add(display);
        WinForms.Button revoke = new() { Text = "Revoke selected display", Dock = WinForms.DockStyle.Bottom, Height = 42, Enabled = displays.Count > 0 };
        WinForms.Button close = new() { Text = "Close", Dock = WinForms.DockStyle.Bottom, Height = 42 };
        WinForms.Label empty = new() { Text = "No tablet displays are authorized.", Dock = WinForms.DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleCenter, Visible = displays.Count == 0 };
        list.SelectedIndexChanged += (_, _) => revoke.Enabled = list.SelectedItem is AuthorizedDisplay;
        close.Click += (_, _) => form.Close();
        revoke.Click += async (_, _) =>
        {
            if (list.SelectedItem is not AuthorizedDisplay selected || _relayConfig is null) return;
            if (WinForms.MessageBox.Show($"Revoke access for {selected.Name}?", "BelleNix", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question) != WinForms.DialogResult.Yes) return;
            try
            {
                using JsonDocument _ = await RelayRequestAsync(HttpMethod.Delete, $"api/computers/{Uri.EscapeDataString(_relayConfig.ComputerId)}/displays/{Uri.EscapeDataString(selected.Id)}", null, _relayConfig.Token);
                list.Items.Remove(selected);
                empty.Visible = list.Items.Count == 0;
                revoke.Enabled = list.SelectedItem is AuthorizedDisplay;
            }
            catch (Exception exception)
            {
                WinForms.MessageBox.Show($"Could not revoke the display.\n\n{exception.Message}", "BelleNix", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
            }
        };
        // Fill-docked controls must be added before the edge-docked ones, because Windows Forms
        // docks in reverse of Z-order; this keeps the list from sliding under the label and
        // buttons.
        form.Controls.Add(list);
        form.Controls.Add(empty);
        form.Controls.Add(revoke);
        form.Controls.Add(close);
        form.Show();
    }

    /// <summary>
    /// async void because it is a menu handler. Local unlinking goes ahead even if the server
    /// delete fails, so the computer is always unlinked on this side.
    /// </summary>
    static async void UnlinkRelayAccount()
    {
        RelayConfig? config = _relayConfig;
        if (config is null) return;
        if (WinForms.MessageBox.Show("Unlink this computer from its BelleNix account? Existing tablet pairings will stop working.",
            "BelleNix", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question) != WinForms.DialogResult.Yes) return;
        try
        {
            using JsonDocument _ = await RelayRequestAsync(HttpMethod.Delete, $"api/computers/{Uri.EscapeDataString(config.ComputerId)}", token: config.Token);
        }
        catch { }
        _relayConfig = null;
        _relayPaused = false;
        _relayStatus = "Internet account not linked";
        // Removing the file prevents LoadRelayConfig from restoring the link on next start.
        try { if (File.Exists(RelayConfigPath)) File.Delete(RelayConfigPath); } catch { }
        UpdateTrayState();
    }

    /// <summary>
    /// Sends an optional JSON body with an optional bearer token. A non-success status throws with
    /// the server's "error" field when the body is JSON that has one, otherwise with the status
    /// code. An empty success body is parsed as {} so callers always get an object root.
    /// </summary>
    static async Task<JsonDocument> RelayRequestAsync(HttpMethod method, string path, object? body = null, string? token = null)
    {
        using HttpRequestMessage request = new(method, path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await RelayHttp.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string error = $"Server returned {(int)response.StatusCode}";
            try { using JsonDocument parsed = JsonDocument.Parse(text); if (parsed.RootElement.TryGetProperty("error", out JsonElement value)) error = value.GetString() ?? error; }
            catch { }
            throw new InvalidOperationException(error);
        }
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    }

    /// <summary>
    /// The token is stored encrypted with DPAPI for the current Windows user. Any failure, such as
    /// a corrupt file, bad base64 or another user's data, leaves the computer unlinked and asks for
    /// linking again.
    /// </summary>
    static void LoadRelayConfig()
    {
        try
        {
            if (!File.Exists(RelayConfigPath)) return;
            RelayConfigFile? file = JsonSerializer.Deserialize<RelayConfigFile>(File.ReadAllText(RelayConfigPath));
            if (file is null) return;
            byte[] tokenBytes = ProtectedData.Unprotect(Convert.FromBase64String(file.ProtectedToken), null, DataProtectionScope.CurrentUser);
            _relayConfig = new RelayConfig(file.ComputerId, file.ComputerName, Encoding.UTF8.GetString(tokenBytes));
            _relayStatus = "Internet connected";
        }
        catch
        {
            _relayConfig = null;
            _relayStatus = "Internet account needs to be linked again";
        }
    }

    /// <summary>
    /// Only the token is encrypted; the computer id and name are written as plain JSON.
    /// </summary>
    static void SaveRelayConfig(RelayConfig config)
    {
        string? directory = Path.GetDirectoryName(RelayConfigPath);
        if (directory is not null) Directory.CreateDirectory(directory);
        byte[] protectedToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(config.Token), null, DataProtectionScope.CurrentUser);
        RelayConfigFile file = new(config.ComputerId, config.ComputerName, Convert.ToBase64String(protectedToken));
        File.WriteAllText(RelayConfigPath, JsonSerializer.Serialize(file));
    }

    static void ShowTrayMessage(string title, string text)
    {
        if (_trayDispatcher is null || _trayDispatcher.IsDisposed) return;
        try
        {
            _trayDispatcher.BeginInvoke(new Action(() => _trayIcon?.ShowBalloonTip(6000, title, text, WinForms.ToolTipIcon.Info)));
        }
        catch { }
    }

    static async Task NotifyStateAsync(bool showResult)
    {
        if (_stateCharacteristic is null) return;
        // Serializes notifications so the sequence increment and the send for one call never
        // interleave with another caller's; the heartbeat, state changes and subscription changes
        // all arrive here.
        await NotifyLock.WaitAsync();
        try
        {
            // Every notification, heartbeat included, advances the sequence, so subscribers see
            // byte 1 change about every five seconds even when the state is unchanged.
            IReadOnlyList<GattClientNotificationResult> results = await _stateCharacteristic.NotifyValueAsync(StateBuffer(true));
            if (showResult) Console.WriteLine($"            Notified {results.Count} subscribed client(s).");
        }
        catch (Exception exception)
        {
            Console.WriteLine($"{(showResult ? "Notify" : "Heartbeat")} warning: {exception.Message}");
        }
        finally { NotifyLock.Release(); }
    }

    /// <summary>
    /// Builds the two-byte characteristic value: byte 0 is the state (0 idle, 1 muted, 2 hot mic),
    /// byte 1 is a wrapping sequence counter. Only notifications advance the sequence; plain reads
    /// return the current pair unchanged, so a client can tell a fresh notification from a re-read.
    /// </summary>
    static IBuffer StateBuffer(bool advanceSequence = false)
    {
        // The byte wraps from 255 back to 0, so clients must compare sequences for inequality, not
        // ordering.
        if (advanceSequence) _sequence++;
        using DataWriter writer = new();
        writer.WriteByte(_state);
        writer.WriteByte(_sequence);
        return writer.DetachBuffer();
    }

    /// <summary>
    /// The deferral keeps the read pending across the await; it is disposed, and so completed, when
    /// the method leaves.
    /// </summary>
    static async void StateCharacteristic_ReadRequested(GattLocalCharacteristic sender, GattReadRequestedEventArgs args)
    {
        using Deferral deferral = args.GetDeferral();
        GattReadRequest? request = await args.GetRequestAsync();
        request?.RespondWithValue(StateBuffer());
    }

    /// <summary>
    /// Pushes the current value as soon as the subscriber set changes, so a new subscriber gets
    /// state without waiting for the heartbeat. This also advances the sequence.
    /// </summary>
    static async void StateCharacteristic_SubscribedClientsChanged(GattLocalCharacteristic sender, object args)
    {
        Console.WriteLine($"{DateTime.Now:T}  Subscribed clients: {sender.SubscribedClients.Count}");
        await NotifyStateAsync(false);
    }

    static void Provider_AdvertisementStatusChanged(GattServiceProvider sender, GattServiceProviderAdvertisementStatusChangedEventArgs args)
    {
        Console.WriteLine($"{DateTime.Now:T}  Advertisement: {args.Status}");
    }

    static void PrintControls()
    {
        Console.WriteLine("0 = Idle / normal page");
        Console.WriteLine("1 = Force in meeting / muted");
        Console.WriteLine("2 = Force HOT MIC / microphone live");
        Console.WriteLine("A = Return to automatic Teams detection");
        Console.WriteLine("D = Dump matching taskbar accessibility names");
        Console.WriteLine("The tray menu provides the same controls; double-click its icon for diagnostics.");
        Console.WriteLine("H = Show controls");
        Console.WriteLine("Q or Esc = Quit");
        Console.WriteLine();
    }

    /// <summary>
    /// With no visible console, errors go to a message box, since the tray app normally runs
    /// without a console.
    /// </summary>
    static int Finish(int exitCode, string message)
    {
        if (_consoleVisible)
        {
            Console.WriteLine(message);
            Console.WriteLine();
            Console.WriteLine("Press Enter to close.");
            Console.ReadLine();
        }
        else
        {
            WinForms.MessageBox.Show(message, "BelleNix", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
        }
        return exitCode;
    }
}

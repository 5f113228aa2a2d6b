using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The tray menu and the relay jobs (J6 to J11), driven as a user does: trayer holds the icon,
/// xdotool clicks it and walks the menu with the keyboard. Each test has its own relay stand-in
/// and data folder.
/// </summary>
public sealed class TrayTests : IDisposable
{
    const string Muted = "Shell_TrayWnd: Microsoft Teams, microphone muted";

    /// <summary>
    /// The folder has a random name under the temp directory and is deleted with everything in it
    /// by Dispose.
    /// </summary>
    readonly string _data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string _taskbarFile;
    readonly Process _trayer;
    readonly int _relayPort;
    AppProcess _relay;
    static readonly HttpClient Tablet = new();

    public TrayTests()
    {
        Directory.CreateDirectory(_data);
        _taskbarFile = Path.Combine(_data, "taskbar.txt");
        File.WriteAllText(_taskbarFile, Muted);
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        _relayPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // This constructor returns only after the relay prints its listening line, so every test
        // starts with the relay ready.
        _relay = new AppProcess(_relayPort);
        _trayer = StartTrayer();
    }

    /// <summary>trayer, started once more if its panel does not show within 20 s, as happened once in CI.</summary>
    static Process StartTrayer(bool again = true)
    {
        Process trayer = Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype request --height 32") { UseShellExecute = false })!;
        try
        {
            // A timeout is caught only when again is true, so trayer gets at most two starts; a
            // second timeout fails the test.
            WaitWindow("^panel$", 20);
            return trayer;
        }
        catch (TimeoutException) when (again)
        {
            if (!trayer.HasExited) trayer.Kill();
            trayer.WaitForExit();
            return StartTrayer(false);
        }
    }

    public void Dispose()
    {
        // This disposes whichever relay _relay holds now, which may be the replacement started by
        // RelayFailuresLeaveTheProgramRunning.
        _relay.Dispose();
        _trayer.Kill();
        _trayer.WaitForExit();
        _trayer.Dispose();
        Directory.Delete(_data, true);
    }

    /// <summary>
    /// XDG_DATA_HOME is set to _data in StartSender, so the program's saved link is expected at
    /// _data/BelleNix/relay.json.
    /// </summary>
    string RelayJson => Path.Combine(_data, "BelleNix", "relay.json");

    AppProcess StartSender(bool terminal = false)
    {
        AppProcess app = new(_taskbarFile, terminal, new()
        {
            ["RELAY_URL"] = $"http://127.0.0.1:{_relayPort}/",
            ["BROWSER"] = "curl",
            ["XDG_DATA_HOME"] = _data
        });
        // The taskbar file starts with the muted line, so state 1 is the first state every sender
        // reaches.
        app.WaitFor("State 1: IN MEETING");
        Thread.Sleep(1000);
        return app;
    }

    static string Run(string file, string arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The output is read to the end before WaitForExit, so a full output pipe cannot leave
        // both processes waiting.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    static string WaitWindow(string name, int seconds = 10)
    {
        // A continue still runs the loop's Thread.Sleep, so xdotool is polled every 200 ms until
        // the deadline.
        for (DateTime deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; Thread.Sleep(200))
        {
            string found = Run("xdotool", $"search --name \"{name}\"");
            if (found.Length == 0) continue;
            Thread.Sleep(500); // mapped and placed
            // When several windows match, the first id xdotool lists is used.
            return found.Split('\n')[0];
        }
        throw new TimeoutException($"No window named {name}");
    }

    /// <summary>A point of the window, from xdotool: its centre, or the given offset from its corner.</summary>
    static string Point(string window, int x = -1, int y = -1)
    {
        string shape = Run("xdotool", $"getwindowgeometry --shell {window}");
        // For example, X=1800, Y=0, WIDTH=64, HEIGHT=32 gives "1832 16" for the centre, and "1860
        // 10" for the offset (60, 10).
        int Value(string key) => int.Parse(Regex.Match(shape, key + "=(\\d+)").Groups[1].Value);
        return $"{Value("X") + (x < 0 ? Value("WIDTH") / 2 : x)} {Value("Y") + (y < 0 ? Value("HEIGHT") / 2 : y)}";
    }

    /// <summary>
    /// The centre of trayer's panel is taken as the icon's position.
    /// </summary>
    static string Icon => Point(WaitWindow("^panel$"));

    /// <summary>What the tray shows of the icon, as xwd captures it.</summary>
    static string IconPicture()
    {
        using Process process = Process.Start(new ProcessStartInfo("xwd", $"-silent -id {WaitWindow("^panel$")}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        using MemoryStream picture = new();
        process.StandardOutput.BaseStream.CopyTo(picture);
        // Base64 text lets two captures be compared as strings; equal strings mean byte-identical
        // pictures.
        return Convert.ToBase64String(picture.ToArray());
    }

    static void Keys(string keys) => Run("xdotool", "key --delay 150 " + keys);

    /// <summary>A right-click on the icon, then Down to the item and Return; Right opens the Internet connection submenu.</summary>
    static void Menu(int item, int subItem = -1)
    {
        Run("xdotool", $"mousemove {Icon} click 3");
        Thread.Sleep(1000);
        // In the main menu the first Down selects item 0, hence item + 1. After Right, the
        // submenu's first entry is already selected, so subItem Downs are enough. Menu(Internet,
        // Pair) sends "Down Down Down Down Down Right Down Return".
        string keys = string.Concat(Enumerable.Repeat("Down ", item + 1));
        if (subItem >= 0) keys += "Right " + string.Concat(Enumerable.Repeat("Down ", subItem));
        Keys(keys + "Return");
        Thread.Sleep(500);
    }

    /// <summary>
    /// The main menu positions skip 2, which no test selects. The second row holds positions inside
    /// the Internet connection submenu.
    /// </summary>
    const int Automatic = 0, ForceIdle = 1, ForceHotMic = 3, Internet = 4, ShowHide = 5, Dump = 6, Exit = 7;
    const int Link = 0, Pair = 1, Displays = 2, Pause = 3, Unlink = 4;

    /// <summary>Links through the menu; the browser (curl) approves. Returns the computer's id.</summary>
    string LinkComputer()
    {
        Menu(Internet, Link);
        // The approved poll answer arrives once curl has opened the link page. The first accepted
        // publish then shows that the program now uses the link.
        string approved = _relay.WaitFor("\"status\":\"approved\"", 20);
        _relay.WaitFor("/state -> 200");
        return Regex.Match(approved, "\"id\":\"(\\w+)\"").Groups[1].Value;
    }

    /// <summary>Pairs through the menu; the tablet's side redeems the code the relay gave out. Returns the display's id and token.</summary>
    (string Id, string Token) PairDisplay()
    {
        Menu(Internet, Pair);
        WaitWindow("^Pair a tablet display$");
        // The code is read from the relay's printed answer to the pair-codes call. Return then
        // dismisses the window that shows it.
        string code = Regex.Match(_relay.WaitFor("/pair-codes -> 200"), "\"code\":\"(\\d+)\"").Groups[1].Value;
        Keys("Return");
        string answer = Tablet.PostAsync($"http://127.0.0.1:{_relayPort}/api/displays",
            new StringContent($"{{\"code\":\"{code}\",\"name\":\"Kitchen tablet\"}}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        // This pattern relies on id being written before token, as the relay's answer object lists
        // them.
        Match display = Regex.Match(answer, "\"id\":\"(\\w+)\",\"token\":\"(\\w+)\"");
        Assert.True(display.Success, answer);
        return (display.Groups[1].Value, display.Groups[2].Value);
    }

    /// <summary>The tablet's side: the status and body of its read of the computer's state.</summary>
    string TabletReadsState((string Id, string Token) display)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, $"http://127.0.0.1:{_relayPort}/api/displays/{display.Id}/state");
        request.Headers.Authorization = new("Bearer", display.Token);
        using HttpResponseMessage response = Tablet.SendAsync(request).Result;
        return $"{(int)response.StatusCode} {response.Content.ReadAsStringAsync().Result}";
    }

    /// <summary>
    /// Run in a terminal, so that a key sent later reaches the program's console.
    /// </summary>
    [Fact]
    public void TrayMenuDrivesTheSender()
    {
        using AppProcess app = StartSender(terminal: true);
        Run("xdotool", $"mousemove {Icon}");
        // Hovering shows the tooltip as a window whose title names the mode and state.
        WaitWindow("^BelleNix - Auto: Meeting - muted$");
        string muted = IconPicture();
        Menu(ForceHotMic);
        app.WaitFor("State 2: HOT MIC / microphone live [tray override]");
        // Moving away and back brings up a fresh tooltip, with the text for the new state.
        Run("xdotool", "mousemove 0 0");
        Run("xdotool", $"mousemove {Icon}");
        WaitWindow("^BelleNix - Manual: HOT MIC$");
        string hot = IconPicture();
        Menu(ForceIdle);
        app.WaitFor("State 0: IDLE / normal webpage [tray override]");
        string idle = IconPicture();
        Menu(Automatic);
        app.WaitFor("Automatic Teams detection enabled from tray.");
        app.WaitFor("State 1: IN MEETING / Microsoft Teams microphone muted or in use");
        Assert.Equal(muted, IconPicture());
        // Returning to automatic restores the muted picture exactly. The three states each give a
        // different picture.
        Assert.Equal(3, new[] { muted, hot, idle }.Distinct().Count());

        // Hidden diagnostics read no keys; a double-click on the icon shows them again.
        Menu(ShowHide);
        app.Send("2");
        Assert.DoesNotContain(app.LinesAfter(1500), line => line.Contains("State 2"));
        Run("xdotool", $"mousemove {Icon} click --repeat 2 --delay 80 1");
        // No key is sent after the double-click, so the '2' typed while the diagnostics were
        // hidden is expected to take effect once they show again.
        app.WaitFor("State 2: HOT MIC / microphone live [manual override]");

        Menu(Dump);
        app.WaitFor("Taskbar accessibility entries containing 'Teams' or 'microphone':");
        app.WaitFor("  Microsoft Teams, microphone muted");
        Menu(Exit);
        app.WaitFor("Stopped.");
        Assert.Equal(0, app.WaitForExit());
    }

    [Fact]
    public void LinkingSavesTheTokenAndRestoresTheLink()
    {
        string computer;
        using (StartSender())
        {
            computer = LinkComputer();
            // The first "token" in the relay's output is the computer token in the approved poll
            // answer; pollToken does not match the pattern.
            string token = Regex.Match(_relay.Output, "\"token\":\"(\\w+)\"").Groups[1].Value;
            string saved = File.ReadAllText(RelayJson);
            Assert.Contains($"\"ComputerId\":\"{computer}\"", saved);
            Assert.Contains("\"ProtectedToken\":", saved);
            // The saved file names the computer and holds a ProtectedToken, but not the plain
            // token text.
            Assert.DoesNotContain(token, saved);
        }
        // Skipping the lines printed so far makes the next wait see only calls from the second
        // sender, which publishes with the saved link without linking again.
        _relay.LinesAfter(0);
        using (StartSender()) _relay.WaitFor($"POST /api/computers/{computer}/state -> 200", 8);

        // A corrupt file: not linked at start, and linking works again.
        File.WriteAllText(RelayJson, "{\"ComputerId\":\"x\",\"ComputerName\":\"x\",\"ProtectedToken\":\"not base64\"}");
        _relay.LinesAfter(0);
        using (StartSender())
        {
            // Six seconds with no state call shows that the corrupt token left the program
            // unlinked. The new link gets a new computer id.
            Assert.DoesNotContain(_relay.LinesAfter(6000), line => line.Contains("/state"));
            Assert.NotEqual(computer, LinkComputer());
        }
    }

    [Fact]
    public void PublishesTheStateWhileLinkedUnlessPaused()
    {
        using AppProcess app = StartSender();
        LinkComputer();
        File.WriteAllText(_taskbarFile, "Shell_TrayWnd: Microsoft Teams, microphone unmuted");
        app.WaitFor("State 2: HOT MIC");
        _relay.WaitFor("/state -> 200 {\"state\":2,");
        // A second publish of the same state within 8 s shows that the state is sent again without
        // any change.
        _relay.WaitFor("/state -> 200 {\"state\":2,", 8);
        Menu(Internet, Pause);
        // Publishes already in flight during the first second are skipped; after that, none may
        // come for 6 s while the link is paused.
        _relay.LinesAfter(1000);
        File.WriteAllText(_taskbarFile, Muted);
        app.WaitFor("State 1: IN MEETING");
        Assert.DoesNotContain(_relay.LinesAfter(6000), line => line.Contains("/state"));
        // The same menu item resumes publishing, and the state that changed during the pause, 1,
        // is sent.
        Menu(Internet, Pause);
        _relay.WaitFor("/state -> 200 {\"state\":1,", 8);
    }

    [Fact]
    public void PairingCodeIsShownAndRedeemable()
    {
        using AppProcess app = StartSender();
        LinkComputer();
        (string Id, string Token) display = PairDisplay();
        // The relay wraps the computer's last published body in a "state" field, and that body
        // itself starts with the state number.
        Assert.StartsWith("200 {\"state\":{\"state\":1,", TabletReadsState(display));
    }

    [Fact]
    public void AuthorizedDisplaysAreListedAndRevoked()
    {
        using AppProcess app = StartSender();
        string computer = LinkComputer();
        (string Id, string Token) display = PairDisplay();
        Assert.StartsWith("200 ", TabletReadsState(display));
        Menu(Internet, Displays);
        string window = WaitWindow("^BelleNix authorized displays$");
        // last_seen_at is a number because the tablet's read just before set it.
        Assert.Matches($"\"id\":\"{display.Id}\",\"name\":\"Kitchen tablet\",\"last_seen_at\":\\d+", _relay.WaitFor($"GET /api/computers/{computer}/displays -> 200"));
        // Selects the display, then Tab to "Revoke selected display".
        Run("xdotool", $"mousemove {Point(window, 60, 10)} click 1");
        Keys("Tab Return");
        // A confirmation box titled BelleNix appears, and Return accepts the revoke.
        WaitWindow("^BelleNix$");
        Keys("Return");
        _relay.WaitFor($"DELETE /api/computers/{computer}/displays/{display.Id} -> 200");
        // After the revoke, the relay refuses the display's token.
        Assert.StartsWith("401 ", TabletReadsState(display));
    }

    [Fact]
    public void UnlinkForgetsTheComputerAndTheMenuLinksAgain()
    {
        using AppProcess app = StartSender();
        string computer = LinkComputer();
        Menu(Internet, Pause);
        Menu(Internet, Unlink);
        WaitWindow("^BelleNix$");
        Keys("Return");
        // Unlinking deletes the computer at the relay and removes the saved file. Linking again
        // gives a different id.
        _relay.WaitFor($"DELETE /api/computers/{computer} -> 200");
        Assert.False(File.Exists(RelayJson));
        Assert.NotEqual(computer, LinkComputer());
        // Unlinking ended the pause, so the item pauses the new link.
        Menu(Internet, Pause);
        _relay.LinesAfter(1000);
        // The first second's lines are skipped; after that, no publish may come for 6 s.
        Assert.DoesNotContain(_relay.LinesAfter(6000), line => line.Contains("/state"));
    }

    [Fact]
    public void RelayFailuresLeaveTheProgramRunning()
    {
        using AppProcess app = StartSender();
        LinkComputer();
        // The relay stops answering: publishes time out after 10 s, and resume once it answers.
        Run("kill", $"-STOP {_relay.Id}");
        File.WriteAllText(_taskbarFile, "Shell_TrayWnd: Microsoft Teams, microphone unmuted");
        app.WaitFor("State 2: HOT MIC");
        // Twelve seconds outlasts the 10 s publish timeout while the relay is stopped. After CONT,
        // the pending or next publish of state 2 must succeed within 8 s.
        Thread.Sleep(12000);
        Run("kill", $"-CONT {_relay.Id}");
        _relay.LinesAfter(1000);
        _relay.WaitFor("/state -> 200 {\"state\":2,", 8);

        // A relay that has forgotten the computer refuses it: the warning is shown, the program runs on.
        _relay.Dispose();
        // The new relay on the same port knows no computers, so the saved token is refused with
        // 401. The program shows a warning box and still takes the next tray override.
        _relay = new AppProcess(_relayPort);
        Menu(Internet, Pair);
        WaitWindow("^BelleNix$");
        Keys("Return");
        _relay.WaitFor("/pair-codes -> 401");
        Menu(ForceIdle);
        app.WaitFor("State 0: IDLE / normal webpage [tray override]");
    }
}

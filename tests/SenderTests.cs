using Xunit;

/// <summary>Start, the state characteristic, Teams detection, the console keys and the dump (J1 to J5).</summary>
public sealed class SenderTests : IDisposable
{
    readonly string _taskbarFile = Path.GetTempFileName();

    public void Dispose() => File.Delete(_taskbarFile);

    void Taskbar(params string[] lines) => File.WriteAllLines(_taskbarFile, lines);

    [Fact]
    public void StartsAdvertisingAndServesTheStateCharacteristic()
    {
        using AppProcess app = new(_taskbarFile);
        app.WaitFor("Advertisement: Started");
        // The read comes before any notification and does not advance the sequence.
        app.WaitFor("BLE stand-in: central read 00 00");
        // After the subscription, each notification keeps the state byte and raises the second
        // byte by one: 00 01, then 00 02. The 8 s wait for 00 03 needs another notification with
        // no change of state.
        app.WaitFor("Subscribed clients: 1");
        app.WaitFor("BLE stand-in: central notified 00 01");
        app.WaitFor("RESULT: ADVERTISING");
        app.WaitFor("BLE stand-in: central notified 00 02");
        app.WaitFor("BLE stand-in: central notified 00 03", 8);
    }

    [Fact]
    public void DetectionFollowsTheTaskbar()
    {
        Taskbar("Shell_TrayWnd: Start", "Shell_TrayWnd: Microsoft Teams, microphone muted");
        using AppProcess app = new(_taskbarFile);
        app.WaitFor("State 1: IN MEETING / Microsoft Teams microphone muted or in use [Microsoft Teams, microphone muted]");
        // The trailing space matches a first byte of 01 followed by any second byte.
        app.WaitFor("BLE stand-in: central notified 01 ");
        // "unmuted" holds "muted" but gives 2.
        Taskbar("Shell_TrayWnd: Microsoft Teams, microphone unmuted");
        app.WaitFor("State 2: HOT MIC / Microsoft Teams microphone unmuted [Microsoft Teams, microphone unmuted]");
        app.WaitFor("BLE stand-in: central notified 02 ");
    }

    [Fact]
    public void DetectionRules()
    {
        // None of these counts: Zoom is not Teams, the chat line has no microphone, and Progman is
        // not a taskbar window class.
        Taskbar("Shell_TrayWnd: Zoom, microphone muted", "Shell_TrayWnd: Teams chat muted", "Progman: Microsoft Teams, microphone muted");
        using AppProcess app = new(_taskbarFile);
        app.WaitFor("State 0: IDLE / no Microsoft Teams microphone indicator [no Teams microphone accessibility element]");
        Taskbar("Shell_SecondaryTrayWnd: Microsoft Teams, microphone in use");
        app.WaitFor("State 1: IN MEETING / Microsoft Teams microphone muted or in use [Microsoft Teams, microphone in use]");
        // Teams and microphone with no muted or in-use word is still idle.
        Taskbar("Shell_TrayWnd: Microsoft Teams, microphone");
        app.WaitFor("State 0: IDLE / no Microsoft Teams microphone indicator [no Teams microphone accessibility element]");
    }

    [Fact]
    public void ConsoleKeysOverrideDetectionDumpAndQuit()
    {
        Taskbar("Shell_TrayWnd: Start", "Shell_TrayWnd: Microsoft Teams, microphone muted", "Shell_SecondaryTrayWnd: Microphone settings");
        using AppProcess app = new(_taskbarFile, terminal: true);
        app.WaitFor("State 1: IN MEETING");
        app.Send("2");
        app.WaitFor("State 2: HOT MIC / microphone live [manual override]");
        // The taskbar still reads muted, yet no state line comes for 2 s, so the key override
        // holds until 'a' returns control to detection.
        Assert.DoesNotContain(app.LinesAfter(2000), line => line.Contains("State "));
        app.Send("a");
        app.WaitFor("Automatic Teams detection enabled.");
        app.WaitFor("State 1: IN MEETING / Microsoft Teams microphone muted or in use [Microsoft Teams, microphone muted]");
        app.Send("h");
        app.WaitFor("Q or Esc = Quit");
        app.Send("d");
        app.WaitFor("Taskbar accessibility entries containing 'Teams' or 'microphone':");
        // The dump ends at an empty line. "Start" is left out and "Microphone settings" is kept,
        // so the match ignores case.
        string[] dump = app.LinesAfter(1000).TakeWhile(line => line.Length > 0).ToArray();
        Assert.Equal(new[] { "  Microsoft Teams, microphone muted", "  Microphone settings" }, dump);
        Taskbar("Shell_TrayWnd: Start");
        app.Send("d");
        app.WaitFor("Taskbar accessibility entries");
        app.WaitFor("  (none found)");
        app.Send("q");
        app.WaitFor("Stopped.");
        // Quitting with q ends the program with exit code 0.
        Assert.Equal(0, app.WaitForExit());
    }
}

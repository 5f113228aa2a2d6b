using System.Diagnostics;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The built program run under Mono as a user runs it, on the display the tests were given; its
/// console output is read line by line, in order.
/// </summary>
sealed class AppProcess : IDisposable
{
    static readonly string ProgramExe = Built("ProgramExe");
    static readonly string RelayDll = Built("RelayDll");

    readonly Process _process;
    readonly List<string> _lines = new();
    int _read;

    /// <summary>With <paramref name="terminal"/> the program runs in a terminal (util-linux script) whose keys come from <see cref="Send"/>.</summary>
    public AppProcess(string taskbarFile, bool terminal = false, Dictionary<string, string>? environment = null)
        : this(terminal ? new ProcessStartInfo("script", $"-qfec 'mono \"{ProgramExe}\" --console' /dev/null") : new ProcessStartInfo("mono", $"\"{ProgramExe}\" --console"),
            new Dictionary<string, string>(environment ?? new()) { ["TASKBAR_FILE"] = taskbarFile })
    {
    }

    /// <summary>The relay stand-in, listening on this machine.</summary>
    public AppProcess(int relayPort)
        : this(new ProcessStartInfo("dotnet", $"\"{RelayDll}\" --urls http://127.0.0.1:{relayPort}"), new())
    {
        WaitFor("Relay stand-in listening on");
    }

    AppProcess(ProcessStartInfo start, Dictionary<string, string> environment)
    {
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        foreach (KeyValuePair<string, string> variable in environment) start.EnvironmentVariables[variable.Key] = variable.Value;
        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) => Add(e.Data);
        _process.ErrorDataReceived += (_, e) => Add(e.Data);
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    static string Built(string key) => typeof(AppProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    public int Id => _process.Id;

    public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

    void Add(string? line)
    {
        if (line is null) return;
        lock (_lines)
        {
            _lines.Add(line.Trim('\r'));
            Monitor.PulseAll(_lines);
        }
    }

    /// <summary>The next line, after those already matched, that contains <paramref name="text"/>.</summary>
    public string WaitFor(string text, int seconds = 15)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            while (true)
            {
                int index = _lines.FindIndex(_read, line => line.Contains(text));
                if (index >= 0)
                {
                    _read = index + 1;
                    return _lines[index];
                }
                TimeSpan left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException($"No line with \"{text}\" in:\n{string.Join("\n", _lines)}");
                Monitor.Wait(_lines, left);
            }
        }
    }

    /// <summary>The lines that came after the last match, read after a pause; later waits start after them.</summary>
    public string[] LinesAfter(int milliseconds)
    {
        Thread.Sleep(milliseconds);
        lock (_lines)
        {
            string[] lines = _lines.Skip(_read).ToArray();
            _read = _lines.Count;
            return lines;
        }
    }

    public void Send(string keys)
    {
        _process.StandardInput.Write(keys);
        _process.StandardInput.Flush();
    }

    public int WaitForExit(int seconds = 20)
    {
        Assert.True(_process.WaitForExit(seconds * 1000), "the program did not end:\n" + Output);
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}

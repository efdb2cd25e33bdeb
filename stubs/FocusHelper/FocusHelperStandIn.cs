// Stand-in for FocusHelper.exe, the separate program that FocusHelperService installs, starts and
// talks to. It listens on the service's pipe for one-line commands: RELOAD reads the config file,
// FOCUS looks up the configured process by name and logs whether it is running (bringing its
// window forward is left to the real helper on Windows).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace GSPROController.Stubs;

public sealed record FocusConfig(bool Enabled, string ProcessName, string WindowTitleContains, string ProfileName);

public sealed class FocusHelperStandIn : IDisposable
{
    private static readonly JsonSerializerOptions ConfigJson = new(JsonSerializerDefaults.Web);

    private readonly string _pipeName;
    private readonly string _configPath;
    private readonly CancellationTokenSource _stop = new();

    public FocusHelperStandIn(string pipeName, string configPath)
    {
        _pipeName = pipeName;
        _configPath = configPath;
    }

    public FocusConfig? Config { get; private set; }

    /// <summary>One line for each command handled.</summary>
    public BlockingCollection<string> Log { get; } = new();

    /// <summary>Loads the config if there is one, then listens.</summary>
    public void Start()
    {
        if (File.Exists(_configPath))
            Handle("RELOAD");
        var pipe = NewPipe();
        _ = Task.Run(() => ServeAsync(pipe));
    }

    public void Dispose() => _stop.Cancel();

    private NamedPipeServerStream NewPipe() =>
        new(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                pipe.Dispose();
                return;
            }

            // The next instance listens before this one closes, so a client arriving meanwhile
            // is not dropped.
            var next = NewPipe();
            try
            {
                using var reader = new StreamReader(pipe);
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                    Handle(line.Trim());
            }
            catch (IOException)
            {
            }
            pipe = next;
        }
    }

    private void Handle(string command)
    {
        switch (command)
        {
            case "RELOAD":
                try
                {
                    Config = JsonSerializer.Deserialize<FocusConfig>(File.ReadAllText(_configPath), ConfigJson);
                    Log.Add($"RELOAD: {(Config?.Enabled == true ? "enabled" : "disabled")}, process '{Config?.ProcessName}', profile '{Config?.ProfileName}'");
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                    Log.Add("RELOAD failed: " + ex.Message);
                }
                break;
            case "FOCUS" when Config?.Enabled != true:
                Log.Add("FOCUS: disabled");
                break;
            case "FOCUS":
                var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.ProcessName));
                Log.Add(running.Length > 0
                    ? $"FOCUS: found {Config.ProcessName} (pid {running[0].Id})"
                    : $"FOCUS: {Config.ProcessName} is not running");
                break;
            default:
                Log.Add("Unknown command: " + command);
                break;
        }
    }
}

/*
 * Talks to a device over a serial port using a line-based text protocol: each command is written
 * as one line, and the first non-empty line the device sends back is its reply. Incoming bytes
 * arrive in OnDataReceived, which splits them into lines, raises ResponseReceived for each one and
 * completes the waiter that SendCommandAsync registered. A semaphore keeps only one command
 * pending at a time. Replies starting with "OK:" mean success, and "DATA:" replies carry JSON
 * after that five-character prefix. Every command returns null or false unless a port is open, and
 * the BLE scan here always yields an empty list.
 */
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using GSPROController.Models;

namespace GSPROController.Services;

public class SerialDeviceService : IDeviceService, IDisposable, IDeviceDiscovery
{
    /// <summary>
    /// Null while disconnected; ConnectAsync replaces it on each call and DisconnectAsync or
    /// Dispose sets it back to null.
    /// </summary>
    private SerialPort? _serialPort;
    /// <summary>
    /// Holds the text after the last newline seen, so a line split across two DataReceived events
    /// is joined before parsing; it is only touched under _lock.
    /// </summary>
    private readonly StringBuilder _responseBuffer = new();
    private readonly object _lock = new();
    
    public ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.Disconnected;
    /// <summary>
    /// Reflects only whether the port is open, so it is already true during ConnectAsync's PING,
    /// before ConnectionStatus reports a connection.
    /// </summary>
    public bool IsConnected => _serialPort?.IsOpen ?? false;

    public event EventHandler<ConnectionStatus>? ConnectionChanged;
    public event EventHandler<string>? ResponseReceived;
    public event EventHandler<DeviceStatus>? StatusUpdated;

    public string[] GetAvailablePorts()
    {
        return SerialPort.GetPortNames();
    }

    public Task<List<BleDeviceInfo>?> ScanBleDevicesAsync(int timeoutSeconds = 5)
    {
        // BLE not supported via serial service
        return Task.FromResult<List<BleDeviceInfo>?>(new List<BleDeviceInfo>());
    }

    public async Task<bool> ConnectAsync(string portOrAddress)
    {
        try
        {
            // Reconnecting closes the current port first, which also raises ConnectionChanged with
            // the disconnected status.
            if (_serialPort?.IsOpen == true)
            {
                await DisconnectAsync();
            }

            // 115200 baud, 8 data bits, no parity, one stop bit, no flow control, with DTR and RTS
            // asserted; NewLine "\n" makes WriteLine end each command with a single line feed,
            // matching the split on '\n' in OnDataReceived.
            _serialPort = new SerialPort(
                portOrAddress,
                115200,
                Parity.None,
                8,
                StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                NewLine = "\n",
                DtrEnable = true,
                RtsEnable = true
            };

            // Attached before Open so bytes arriving right after opening reach the handler.
            _serialPort.DataReceived += OnDataReceived;
            _serialPort.Open();

            // Test connection
            var response = await SendCommandAsync("PING", timeoutMs: 1000);
            // The reply must start with "OK:PONG"; any other line, or null from a timeout or write
            // failure, falls through to disconnect and return false.
            if (response?.StartsWith("OK:PONG") == true)
            {
                ConnectionStatus = new ConnectionStatus
                {
                    IsConnected = true,
                    Type = ConnectionType.Serial,
                    PortOrAddress = portOrAddress,
                    ConnectedSince = DateTime.Now,
                    StatusMessage = $"Connected via {portOrAddress}"
                };
                
                ConnectionChanged?.Invoke(this, ConnectionStatus);
                // Not awaited, so ConnectAsync returns before the status arrives; because it goes
                // through the command gate, a command sent right after connecting can wait behind
                // it.
                _ = Task.Run(async () => {
                    var status = await GetStatusAsync();
                    if (status != null)
                        StatusUpdated?.Invoke(this, status);
                });
                
                return true;
            }

            // A failed handshake still raises ConnectionChanged once, with the disconnected
            // status, through DisconnectAsync.
            await DisconnectAsync();
            return false;
        }
        catch (Exception ex)
        {
            // Covers exceptions from constructing or opening the port; the status is set here
            // directly rather than through DisconnectAsync.
            ConnectionStatus = new ConnectionStatus
            {
                IsConnected = false,
                Type = ConnectionType.None,
                StatusMessage = $"Connection failed: {ex.Message}"
            };
            ConnectionChanged?.Invoke(this, ConnectionStatus);
            return false;
        }
    }

    /// <summary>
    /// Can be called when nothing is connected; errors while closing are swallowed, and
    /// ConnectionChanged is raised on every call.
    /// </summary>
    public Task DisconnectAsync()
    {
        try
        {
            if (_serialPort != null)
            {
                _serialPort.DataReceived -= OnDataReceived;
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                _serialPort.Dispose();
                _serialPort = null;
            }
        }
        catch { }

        ConnectionStatus = ConnectionStatus.Disconnected;
        ConnectionChanged?.Invoke(this, ConnectionStatus);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Raised by SerialPort on its own thread, not the caller's, which is why the buffer is locked.
    /// </summary>
    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (_serialPort == null || !_serialPort.IsOpen) return;

            var data = _serialPort.ReadExisting();
            lock (_lock)
            {
                _responseBuffer.Append(data);
                
                // Check for complete line
                var text = _responseBuffer.ToString();
                var lineEnd = text.IndexOf('\n');
                string? firstLine = null;
                
                // Example: the buffer holds "OK:PO" and the read is "NG\nDATA:{}\npart". The first
                // pass yields "OK:PONG", the second yields "DATA:{}", and "part" stays buffered;
                // ResponseReceived fires twice and the waiter gets "OK:PONG".
                while (lineEnd >= 0)
                {
                    // Trim also removes a '\r' left by CRLF line endings.
                    var line = text.Substring(0, lineEnd).Trim();
                    text = text.Substring(lineEnd + 1);
                    
                    _responseBuffer.Clear();
                    _responseBuffer.Append(text);
                    
                    // Blank lines are dropped and never count as a reply.
                    if (!string.IsNullOrEmpty(line))
                    {
                        ResponseReceived?.Invoke(this, line);
                        firstLine ??= line;
                    }
                    
                    lineEnd = text.IndexOf('\n');
                }
                // Every line goes to ResponseReceived. Only the first one after a command completes
                // its waiter, because later TrySetResult calls do nothing; it is completed after
                // the loop, so later lines of this read are not handed to the next command.
                if (firstLine != null)
                    _responseWaiter?.TrySetResult(firstLine);
            }
        }
        catch (Exception ex)
        {
            // Not rethrown; a failure here only shows in debug output, and a waiting command then
            // times out.
            System.Diagnostics.Debug.WriteLine($"Serial DataReceived error: {ex.Message}");
        }
    }

    /// <summary>
    /// Set by SendCommandAsync only while it holds the gate; a line arriving while this is null
    /// only reaches ResponseReceived.
    /// </summary>
    private TaskCompletionSource<string>? _responseWaiter;
    private readonly SemaphoreSlim _commandGate = new(1, 1);

    /// <summary>
    /// Returns the first non-empty line received after the write, or null if the port is closed,
    /// the write fails or no line comes within timeoutMs. Only one command can be pending at a
    /// time, so a call waits for the one before it, such as the status fetch after connecting.
    /// </summary>
    public async Task<string?> SendCommandAsync(string command, int timeoutMs = 2000)
    {
        if (_serialPort == null || !_serialPort.IsOpen) return null;

        await _commandGate.WaitAsync();
        // Registered before the write so a reply that arrives quickly still finds its waiter.
        var waiter = new TaskCompletionSource<string>();
        _responseWaiter = waiter;

        try
        {
            _serialPort.WriteLine(command);

            using var cts = new CancellationTokenSource(timeoutMs);
            // TrySetCanceled does nothing if the reply already won the race; otherwise awaiting
            // the task throws OperationCanceledException, which the catch below turns into null.
            cts.Token.Register(() => {
                waiter.TrySetCanceled();
            });

            return await waiter.Task;
        }
        catch (OperationCanceledException)
        {
            return null; // Timeout
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Serial command failed: {ex.Message}");
            return null;
        }
        finally
        {
            // Cleared before the gate opens, so a late reply to a timed-out command completes
            // nothing.
            _responseWaiter = null;
            _commandGate.Release();
        }
    }

    /// <summary>
    /// Returns null for a timeout, a non-DATA reply or JSON that fails to deserialize.
    /// </summary>
    public async Task<DeviceStatus?> GetStatusAsync()
    {
        var response = await SendCommandAsync("GET_STATUS");
        if (response?.StartsWith("DATA:") == true)
        {
            try
            {
                // Substring(5) skips the "DATA:" prefix.
                return JsonSerializer.Deserialize<DeviceStatus>(response.Substring(5));
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Shape of each GET_PROFILES entry; only Index is used, to fetch the full profile.
    /// </summary>
    private class ProfileSummary
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns an empty list rather than null when listing fails; each profile is then fetched with
    /// its own GET_PROFILE command, one after another, and any that fail are left out.
    /// </summary>
    public async Task<List<Profile>?> GetProfilesAsync()
    {
        var profiles = new List<Profile>();
        var response = await SendCommandAsync("GET_PROFILES");
        
        if (response?.StartsWith("DATA:") == true)
        {
            try
            {
                var summaries = JsonSerializer.Deserialize<List<ProfileSummary>>(response.Substring(5));
                if (summaries != null)
                {
                    foreach (var summary in summaries)
                    {
                        var fullProfile = await GetProfileAsync(summary.Index);
                        if (fullProfile != null)
                        {
                            profiles.Add(fullProfile);
                        }
                    }
                }
            }
            catch { }
        }
        
        return profiles;
    }

    public async Task<Profile?> GetProfileAsync(int index)
    {
        var response = await SendCommandAsync($"GET_PROFILE:{index}");
        if (response?.StartsWith("DATA:") == true)
        {
            try
            {
                return JsonSerializer.Deserialize<Profile>(response.Substring(5));
            }
            catch { }
        }
        return null;
    }

    public async Task<bool> SaveProfileAsync(int index, Profile profile)
    {
        try
        {
            // Property names are written exactly as in the anonymous objects; the serializer's
            // default output has no line breaks, so the whole command stays on the single line the
            // protocol needs.
            var json = JsonSerializer.Serialize(new
            {
                index = index,
                name = profile.Name,
                color = profile.Color,
                buttons = profile.Buttons.Select(b => new
                {
                    index = b.Index,
                    keycode = b.Keycode,
                    modifier = b.Modifier,
                    label = b.Label,
                    holdMs = b.HoldMs
                }).ToArray()
            });

            var command = $"SET_PROFILE:{index}:{json}";
            // Allows ten seconds instead of the default two for this reply.
            var response = await SendCommandAsync(command, 10000);
            
            if (response == null) 
            {
                return false;
            }
            
            // Only an "OK:" reply counts as saved; "ERROR:", any other line or no reply all return
            // false.
            if (response.StartsWith("OK:"))
                return true;
                
            if (response.StartsWith("ERROR:"))
            {
                return false;
            }
            
            return false;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"SaveProfile exception: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> SetActiveProfileAsync(int index)
    {
        var response = await SendCommandAsync($"SELECT_PROFILE:{index}");
        return response?.StartsWith("OK:") == true;
    }

    public async Task<bool> DeleteProfileAsync(int index)
    {
        var response = await SendCommandAsync($"DELETE_PROFILE:{index}");
        return response?.StartsWith("OK:") == true;
    }

    /// <summary>
    /// Sent as "SEND_KEY:keycode:modifier"; true only for an "OK:" reply.
    /// </summary>
    public async Task<bool> SendTestKeyAsync(int keycode, int modifier)
    {
        var response = await SendCommandAsync($"SEND_KEY:{keycode}:{modifier}");
        return response?.StartsWith("OK:") == true;
    }

    public async Task<bool> SetSettingAsync(string setting, int value)
    {
        var response = await SendCommandAsync($"SET_SETTING:{setting}:{value}");
        return response?.StartsWith("OK:") == true;
    }

    public async Task<bool> FactoryResetAsync()
    {
        // Uses the same ten-second timeout as SetProfile.
        var response = await SendCommandAsync("FACTORY_RESET", 10000);
        return response?.StartsWith("OK:") == true;
    }

    public async Task<string?> GetDeviceIdAsync()
    {
        var response = await SendCommandAsync("GET_DEVICE_ID");
        if (response?.StartsWith("DATA:") == true)
        {
            try
            {
                // Expects a JSON object with a string "deviceId"; if the property is missing,
                // GetProperty throws, and the catch turns that into null.
                using var doc = JsonDocument.Parse(response.Substring(5));
                return doc.RootElement.GetProperty("deviceId").GetString();
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Does the same teardown as DisconnectAsync, but also guards the event call so an exception
    /// from a subscriber does not escape Dispose.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_serialPort != null)
            {
                _serialPort.DataReceived -= OnDataReceived;
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                _serialPort.Dispose();
                _serialPort = null;
            }
        }
        catch { }

        ConnectionStatus = ConnectionStatus.Disconnected;
        try
        {
            ConnectionChanged?.Invoke(this, ConnectionStatus);
        }
        catch { }
    }
}

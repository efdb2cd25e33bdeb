/*
 * Finds, connects to and talks with a Bluetooth LE controller over GATT, using newline-terminated
 * text commands and replies. ScanBleDevicesAsync merges paired devices whose names match a keyword
 * list with devices seen during an active advertisement scan. ConnectAsync resolves a device Id or
 * hex address, looks up the config service with retries, picks out its characteristics, subscribes
 * to notifications and counts the link as connected only after a PING reply. SendCommandAsync
 * writes a command in chunks and awaits the first complete line, which OnResponseValueChanged
 * frames from notifications through the shared _responseBuffer and _responseWaiter under _lock.
 * The profile and setting methods wrap SendCommandAsync, checking for an "OK:" prefix or parsing
 * the JSON that follows "DATA:".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using GSPROController.Models;

namespace GSPROController.Services;

/// <summary>
/// Holds at most one device at a time; ConnectAsync tears down any held device first, and every
/// failure path returns the GATT fields to null through ReleaseBleResources.
/// </summary>
public class BleDeviceService : IDeviceService, IDisposable, IDeviceDiscovery
{
    /// <summary>
    /// The config service UUID both identifies advertisers during a scan and locates the service
    /// after connecting; the three characteristic UUIDs below are matched against that service's
    /// characteristics.
    /// </summary>
    private static readonly Guid ConfigServiceUuid = new("12345678-1234-5678-1234-56789abcdef0");
    private static readonly Guid CommandCharUuid = new("12345678-1234-5678-1234-56789abcdef1");
    private static readonly Guid ResponseCharUuid = new("12345678-1234-5678-1234-56789abcdef2");
    private static readonly Guid StatusCharUuid = new("12345678-1234-5678-1234-56789abcdef3");

    /// <summary>
    /// These five fields are set during ConnectAsync and cleared together by ReleaseBleResources; a
    /// null _commandChar makes SendCommandAsync return null at once.
    /// </summary>
    private BluetoothLEDevice? _device;
    private GattDeviceService? _configService;
    private GattCharacteristic? _commandChar;
    private GattCharacteristic? _responseChar;
    private GattCharacteristic? _statusChar;
    /// <summary>
    /// The one pending reply: SendCommandAsync creates it, the response handler completes it with
    /// the first full line, and SendCommandAsync's finally block resets it to null. A new call
    /// replaces it.
    /// </summary>
    private TaskCompletionSource<string>? _responseWaiter;
    /// <summary>
    /// Holds received text not yet ended by a newline; it is read and changed only under _lock,
    /// inside the notification handler.
    /// </summary>
    private readonly StringBuilder _responseBuffer = new();
    private readonly object _lock = new();

    public event EventHandler<ConnectionStatus>? ConnectionChanged;
    public event EventHandler<string>? ResponseReceived;
    public event EventHandler<DeviceStatus>? StatusUpdated;

    /// <summary>
    /// Reads the live link state of the handle, so it can differ from ConnectionStatus.IsConnected,
    /// which changes only when this class assigns it.
    /// </summary>
    public bool IsConnected => _device?.ConnectionStatus == BluetoothConnectionStatus.Connected;
    public ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.Disconnected;
    /// <summary>
    /// Null whenever no device handle is held.
    /// </summary>
    public ulong? ConnectedBluetoothAddress => _device?.BluetoothAddress;

    public BleDeviceService() { }

    /// <summary>
    /// Returns an empty array; devices are found through ScanBleDevicesAsync instead.
    /// </summary>
    public string[] GetAvailablePorts() => Array.Empty<string>();

    /// <summary>
    /// Paired matches come first, then advertisers collected during a fixed wait of timeoutSeconds.
    /// Any exception ends the scan and returns what was collected so far, so the result is never
    /// null.
    /// </summary>
    public async Task<List<BleDeviceInfo>?> ScanBleDevicesAsync(int timeoutSeconds = 5)
    {
        var devices = new List<BleDeviceInfo>();
        // Deduplicates paired entries by device Id.
        var seen = new HashSet<string>();

        try
        {
            // First: get already-paired GSPRO devices via device enumeration
            var pairedDevices = await DeviceInformation.FindAllAsync(
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
            foreach (var d in pairedDevices)
            {
                if (d.Name.Contains("GSPRO", StringComparison.OrdinalIgnoreCase) ||
                    d.Name.Contains("Controller", StringComparison.OrdinalIgnoreCase) ||
                    d.Name.Contains("Golfsim", StringComparison.OrdinalIgnoreCase) ||
                    d.Name.Contains("Golf Sim", StringComparison.OrdinalIgnoreCase))
                {
                    if (!seen.Contains(d.Id))
                    {
                        seen.Add(d.Id);
                        // Address holds the device Id, which ConnectAsync passes to FromIdAsync;
                        // SignalStrength is set to a fixed -30 rather than measured.
                        devices.Add(new BleDeviceInfo
                        {
                            Name = d.Name + " (Paired)",
                            Address = d.Id,
                            SignalStrength = -30
                        });
                    }
                }
            }

            // Second: active BLE advertisement scan for unpaired / advertising devices
            var advDevices = new List<BleDeviceInfo>();
            // Advertisements repeat, so each address is tracked to add every device only once.
            var seenAddresses = new HashSet<ulong>();
            // The Received handler runs apart from this method's flow, so the list and set are
            // guarded by advLock, which is also taken when reading them after Stop.
            var advLock = new object();

            var watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };
            watcher.Received += (s, args) =>
            {
                var name = args.Advertisement.LocalName;
                bool nameMatches = !string.IsNullOrEmpty(name) &&
                    (name.Contains("GSPRO", StringComparison.OrdinalIgnoreCase) ||
                     name.Contains("Controller", StringComparison.OrdinalIgnoreCase) ||
                     name.Contains("Golfsim", StringComparison.OrdinalIgnoreCase) ||
                     name.Contains("Golf Sim", StringComparison.OrdinalIgnoreCase));
                bool serviceMatches = args.Advertisement.ServiceUuids.Contains(ConfigServiceUuid);
                // A device passes if its local name contains one of the same keywords as the
                // paired filter, or if it advertises the config service UUID, so an unnamed
                // advertiser can still appear.
                if (!nameMatches && !serviceMatches) return; // Not a GSPRO device

                lock (advLock)
                {
                    // HashSet.Add returns false for a repeat address. The address is written as 12
                    // hex digits, e.g. 0x0A1B2C3D4E5F becomes "0A1B2C3D4E5F", which ConnectAsync
                    // parses back.
                    if (seenAddresses.Add(args.BluetoothAddress))
                        advDevices.Add(new BleDeviceInfo
                        {
                            Name = string.IsNullOrEmpty(name) ? "Golfsimcontroller" : name,
                            Address = args.BluetoothAddress.ToString("X12"),
                            SignalStrength = args.RawSignalStrengthInDBm
                        });
                }
            };
            watcher.Start();
            // The scan always lasts the full timeout, however many devices turn up.
            await Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
            watcher.Stop();

            // An advertiser is dropped when a listed name starts with its name, e.g. advertised
            // "GSPRO" is dropped because of "GSPRO (Paired)".
            lock (advLock)
            {
                // Only add advertisement results not already in the paired list. ToList checks them
                // all before any is added, so two advertisers with the same name both stay.
                devices.AddRange(advDevices.Where(d => !devices.Any(existing =>
                    existing.Name.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))).ToList());
            }
        }
        catch (Exception) { }

        // Errors from enumeration or the watcher are swallowed, and the partial list is returned.
        return devices;
    }

    /// <summary>
    /// Returns true only when the firmware answers PING with a line starting "OK:PONG". Every other
    /// outcome returns false, either through DisconnectAsync or through the catch, which releases
    /// handles and raises ConnectionChanged with the error message.
    /// </summary>
    public async Task<bool> ConnectAsync(string portOrAddress)
    {
        try
        {
            // Tearing down a held device also raises a Disconnected event before the new attempt.
            if (_device != null)
                await DisconnectAsync();

            try { _device = await BluetoothLEDevice.FromIdAsync(portOrAddress); } catch (ArgumentException) { }

            // Paired entries pass a device Id and advertised entries pass the "X12" hex address,
            // which the Id lookup refuses with an ArgumentException, so the hex parse is only the
            // fallback. Colons are stripped, so "0A:1B:2C:3D:4E:5F"
            // parses the same as "0A1B2C3D4E5F".
            if (_device == null && ulong.TryParse(portOrAddress.Replace(":", ""),
                NumberStyles.HexNumber, null, out ulong address))
            {
                // Gives null when no device has that address, which leads to the "Device not
                // found" path.
                _device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            }

            if (_device == null)
                throw new Exception("Device not found");

            GattDeviceServicesResult? servicesResult = null;
            // Up to three uncached lookups, with a 700 ms pause after each failure; a failed last
            // try also pauses, so three failures add 2.1 seconds of waiting.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                servicesResult = await _device.GetGattServicesForUuidAsync(
                    ConfigServiceUuid, BluetoothCacheMode.Uncached);
                if (servicesResult.Status == GattCommunicationStatus.Success && servicesResult.Services.Count > 0)
                    break;
                await Task.Delay(700);
            }

            // Null only if the loop never ran; the message carries the last status seen.
            if (servicesResult == null || servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
            {
                var allServices = await _device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                foreach (var svc in allServices.Services) { _ = svc; }
                throw new Exception($"Config service not found. Status: {servicesResult?.Status}");
            }

            // If the device exposes more than one service with this UUID, the first is used.
            _configService = servicesResult.Services[0];

            var charResult = await _configService.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
            if (charResult.Status != GattCommunicationStatus.Success)
                throw new Exception("Failed to get characteristics");

            // Characteristics with other UUIDs are ignored, and the status characteristic is
            // optional.
            foreach (var characteristic in charResult.Characteristics)
            {
                if (characteristic.Uuid == CommandCharUuid)
                    _commandChar = characteristic;
                else if (characteristic.Uuid == ResponseCharUuid)
                    _responseChar = characteristic;
                else if (characteristic.Uuid == StatusCharUuid)
                    _statusChar = characteristic;
            }

            // Command and response are both required, because every reply comes back on the
            // response characteristic.
            if (_commandChar == null || _responseChar == null)
                throw new Exception("Required characteristics not found");

            // If the response characteristic lacks Notify, or enabling it fails, no handler is
            // attached; the PING below then gets no reply, so the connection ends as failed.
            if (_responseChar.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                var notifyStatus = await _responseChar.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);
                if (notifyStatus == GattCommunicationStatus.Success)
                    _responseChar.ValueChanged += OnResponseValueChanged;
            }

            // A missing or non-notifying status characteristic does not stop the connection.
            if (_statusChar?.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) == true)
            {
                var notifyStatus = await _statusChar.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);
                if (notifyStatus == GattCommunicationStatus.Success)
                    _statusChar.ValueChanged += OnStatusValueChanged;
            }

            // Verify the firmware actually responds before declaring connected
            var pingResp = await SendCommandAsync("PING", 2000);
            // After a first timeout one retry gets 3000 ms, so the firmware has about five seconds
            // in total to answer.
            if (pingResp == null)
                pingResp = await SendCommandAsync("PING", 3000); // One more attempt with longer timeout

            // The status records the device's name, not the Id or address passed in.
            if (pingResp?.StartsWith("OK:PONG") == true)
            {
                ConnectionStatus = new ConnectionStatus
                {
                    IsConnected = true,
                    Type = ConnectionType.Bluetooth,
                    PortOrAddress = _device.Name,
                    ConnectedSince = DateTime.Now,
                    StatusMessage = $"Connected via Bluetooth: {_device.Name}"
                };
                ConnectionChanged?.Invoke(this, ConnectionStatus);
                return true;
            }
            else
            {
                // GATT connected but firmware not responding — not a real connection
                await DisconnectAsync();
                return false;
            }
        }
        catch (Exception ex)
        {
            // Handles are released directly, without DisconnectAsync, so no Disconnected event
            // comes before the failure event raised below.
            ReleaseBleResources();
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
    /// Turns off response notifications before releasing handles, then always sets and raises
    /// Disconnected, even when nothing was held or a step threw.
    /// </summary>
    public async Task DisconnectAsync()
    {
        try
        {
            if (_responseChar != null)
            {
                _responseChar.ValueChanged -= OnResponseValueChanged;
                // A failed descriptor write is ignored so teardown goes on; ConfigureAwait(false)
                // lets the rest run on any thread, so ConnectionChanged below may not be raised on
                // the caller's context.
                try { await _responseChar.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.None).AsTask().ConfigureAwait(false); } catch { }
            }
            // Only the handler is removed here; the status descriptor is left as it was.
            if (_statusChar != null)
                _statusChar.ValueChanged -= OnStatusValueChanged;

            // This removes the handlers again, which has no effect on a handler already removed.
            ReleaseBleResources();
        }
        catch { }

        ConnectionStatus = Models.ConnectionStatus.Disconnected;
        ConnectionChanged?.Invoke(this, ConnectionStatus);
    }

    /// <summary>
    /// Disposes the service and the device and nulls all five GATT fields, with each step in its
    /// own try so one failure does not stop the rest. Every access is null-checked, so it also runs
    /// when nothing is held. It raises no event.
    /// </summary>
    private void ReleaseBleResources()
    {
        try
        {
            // Unsubscribe notification handlers BEFORE disposing the device handle.
            if (_responseChar != null) _responseChar.ValueChanged -= OnResponseValueChanged;
            if (_statusChar   != null) _statusChar.ValueChanged   -= OnStatusValueChanged;
        }
        catch { }

        // The service obtained from the device is disposed before the device itself.
        try { _configService?.Dispose(); } catch { }
        try { _device?.Dispose(); }        catch { }

        // Once this is null, later SendCommandAsync calls return null immediately.
        _commandChar = null;
        _responseChar = null;
        _statusChar = null;
        _configService = null;
        _device = null;
    }

    /// <summary>
    /// Runs for each notification on the response characteristic: it raises ResponseReceived for
    /// every complete line and completes the pending waiter at most once per notification.
    /// </summary>
    private void OnResponseValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        try
        {
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            byte[] data = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(data);
            var text = Encoding.UTF8.GetString(data);

            lock (_lock)
            {
                _responseBuffer.Append(text);

                // Frames on each '\n' and keeps a trailing partial line for the next notification.
                // Every complete line is taken before the waiter gets the first one, so a second
                // line in the same notification is not left for the next command. For example,
                // "OK:PO" followed by "NG\nDATA" yields "OK:PONG" and leaves "DATA" buffered.
                string? firstResponse = null;
                var buffer = _responseBuffer.ToString();
                var newlineIndex = buffer.IndexOf('\n');
                while (newlineIndex >= 0)
                {
                    // TrimEnd also removes a carriage return, so "OK:PONG\r\n" yields "OK:PONG";
                    // an empty line yields an empty response, which still counts as a reply.
                    var response = buffer[..newlineIndex].TrimEnd('\r', '\n');
                    _responseBuffer.Clear();
                    // The remainder after the newline is kept; when the newline was the last
                    // character, the buffer stays empty.
                    if (newlineIndex + 1 < buffer.Length)
                    {
                        _responseBuffer.Append(buffer[(newlineIndex + 1)..]);
                    }

                    // Raised while _lock is held, so subscribers run inside the lock.
                    ResponseReceived?.Invoke(this, response);
                    firstResponse ??= response;

                    buffer = _responseBuffer.ToString();
                    newlineIndex = buffer.IndexOf('\n');
                }
                // Without a complete line the waiter stays pending; TrySetResult does nothing if
                // the waiter has already finished or been canceled.
                if (firstResponse != null)
                    _responseWaiter?.TrySetResult(firstResponse);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Decodes a status notification as UTF-8, swallowing any read or decode error.
    /// </summary>
    private void OnStatusValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        try
        {
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            byte[] data = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(data);
            var text = Encoding.UTF8.GetString(data);
            _ = text;
        }
        catch { }
    }

    /// <summary>
    /// Returns the first reply line, or null when there is no command characteristic, a write
    /// fails, the timeout passes or any error occurs. The timer starts only after the last chunk is
    /// written, so write time is not counted.
    /// </summary>
    public async Task<string?> SendCommandAsync(string command, int timeoutMs = 2000)
    {
        if (_commandChar == null) return null;

        try
        {
            // The waiter exists before the first write, so a reply that arrives during the writes
            // still completes it.
            _responseWaiter = new TaskCompletionSource<string>();

            // A newline is appended to each command, just as replies are framed by newlines.
            var data = Encoding.UTF8.GetBytes(command + "\n");
            // Commands go out in 180-byte writes with 40 ms between them; e.g. 400 bytes are sent
            // as 180, 180 and 40 bytes with two pauses.
            const int chunkSize = 180;
            for (int offset = 0; offset < data.Length; offset += chunkSize)
            {
                int len = Math.Min(chunkSize, data.Length - offset);
                var chunk = new byte[len];
                Array.Copy(data, offset, chunk, 0, len);
                var writer = new DataWriter();
                writer.WriteBytes(chunk);
                var writeStatus = await _commandChar.WriteValueAsync(writer.DetachBuffer());
                // A failed write returns null without waiting; the finally block still clears the
                // waiter.
                if (writeStatus != GattCommunicationStatus.Success)
                    return null;
                if (offset + chunkSize < data.Length)
                    await Task.Delay(40);
            }

            // When the timer fires the waiter is canceled, and awaiting it throws
            // TaskCanceledException, which the OperationCanceledException catch below handles.
            using var cts = new CancellationTokenSource(timeoutMs);
            cts.Token.Register(() => _responseWaiter.TrySetCanceled());

            return await _responseWaiter.Task;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // With the waiter cleared, a late reply reaches only ResponseReceived subscribers.
            _responseWaiter = null;
        }
    }

    /// <summary>
    /// Replies are expected as "DATA:" followed by JSON; response[5..] skips those five characters,
    /// so "DATA:{...}" parses "{...}". A missing prefix or bad JSON gives null.
    /// </summary>
    public async Task<DeviceStatus?> GetStatusAsync()
    {
        var response = await SendCommandAsync("GET_STATUS");
        if (response?.StartsWith("DATA:") == true)
        {
            try
            {
                return JsonSerializer.Deserialize<DeviceStatus>(response[5..]);
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Fetches the summary list, then requests each profile by index one command at a time. A
    /// profile that fails to load is skipped, and an exception returns what was gathered so far, so
    /// the result is a list, not null.
    /// </summary>
    public async Task<List<Profile>?> GetProfilesAsync()
    {
        var profiles = new List<Profile>();
        var response = await SendCommandAsync("GET_PROFILES");
        if (response?.StartsWith("DATA:") == true)
        {
            try
            {
                var profileList = JsonSerializer.Deserialize<List<ProfileSummary>>(response[5..]);
                if (profileList != null)
                {
                    foreach (var p in profileList)
                    {
                        var profile = await GetProfileAsync(p.Index);
                        if (profile != null) profiles.Add(profile);
                    }
                }
            }
            catch { }
        }
        return profiles;
    }

    /// <summary>
    /// Shape of each entry in the GET_PROFILES reply; its Index drives the follow-up requests.
    /// </summary>
    private class ProfileSummary
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public async Task<Profile?> GetProfileAsync(int index)
    {
        var response = await SendCommandAsync($"GET_PROFILE:{index}");
        if (response?.StartsWith("DATA:") == true)
        {
            try
            {
                return JsonSerializer.Deserialize<Profile>(response[5..]);
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Sends "SET_PROFILE:index:json" with the lower-case field names of the anonymous type and a
    /// 10 s timeout, e.g. index 2 sends "SET_PROFILE:2:{"name":...}". SendCommandAsync splits long
    /// payloads into chunks.
    /// </summary>
    public async Task<bool> SaveProfileAsync(int index, Profile profile)
    {
        try
        {
            var data = new
            {
                name    = profile.Name,
                color   = profile.Color,
                buttons = profile.Buttons.Select(b => new
                          { index = b.Index, keycode = b.Keycode, modifier = b.Modifier,
                            label = b.Label, holdMs = b.HoldMs })
            };
            string json = JsonSerializer.Serialize(data);
            var response = await SendCommandAsync($"SET_PROFILE:{index}:{json}", 10000);
            return response?.StartsWith("OK:") == true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// This and the setters below succeed only when the reply starts with "OK:"; any other reply, a
    /// timeout or no connection gives false.
    /// </summary>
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

    /// <summary>
    /// Uses the same 10 s timeout as saving a profile.
    /// </summary>
    public async Task<bool> FactoryResetAsync()
    {
        var response = await SendCommandAsync("FACTORY_RESET", 10000);
        return response?.StartsWith("OK:") == true;
    }

    /// <summary>
    /// Reads the deviceId string from the DATA JSON; a missing property throws inside the try and
    /// gives null, and a JSON null also yields null.
    /// </summary>
    public async Task<string?> GetDeviceIdAsync()
    {
        var response = await SendCommandAsync("GET_DEVICE_ID");
        if (response?.StartsWith("DATA:") == true)
        {
            try
            {
                using var doc = JsonDocument.Parse(response[5..]);
                return doc.RootElement.GetProperty("deviceId").GetString();
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Releases handles without the descriptor reset that DisconnectAsync performs, and swallows
    /// exceptions thrown by ConnectionChanged subscribers.
    /// </summary>
    public void Dispose()
    {
        ReleaseBleResources();
        ConnectionStatus = ConnectionStatus.Disconnected;
        try { ConnectionChanged?.Invoke(this, ConnectionStatus); } catch { }
    }
}

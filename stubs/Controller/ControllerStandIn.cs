// Stand-in for the controller's firmware: answers the app's line protocol from its own state
// (profiles, active index, settings, device id, firmware transfer). Compiled only into the tests;
// the serial-port and Bluetooth stand-ins beside it carry its bytes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GSPROController.Stubs;

public sealed class ControllerStandIn
{
    private static readonly JsonSerializerOptions CommandJson = new(JsonSerializerDefaults.Web);

    private readonly object _lock = new();
    private readonly StringBuilder _input = new();
    private readonly List<StoredProfile> _profiles = new();
    private readonly Dictionary<string, int> _settings = new();
    private int _activeIndex;

    // Firmware transfer
    private string _fwState = "IDLE";
    private int _fwSize;
    private string _fwChecksum = "";
    private string _fwVersion = "";
    private MemoryStream _fwData = new();
    private int _fwNextChunk;
    private int _fwError;

    /// <summary>Advertised Bluetooth name.</summary>
    public string Name { get; init; } = "GSPRO Controller";
    public string DeviceId { get; init; } = "GSPC-0001";
    public ulong BluetoothAddress { get; init; } = 0x0A1B2C3D4E5F;
    public string FirmwareVersion { get; private set; } = "2.7.10-PM";

    /// <summary>A controller that reads commands but never answers.</summary>
    public bool Silent { get; set; }

    /// <summary>
    /// Set by BOOTLOADER or the 1200-baud touch: the controller has rebooted into its UF2 drive,
    /// so it has left its serial port and answers nothing more.
    /// </summary>
    public bool InBootloader { get; private set; }

    /// <summary>Counts BLE_DISCONNECT commands; each drops the Bluetooth links open at the time.</summary>
    public int BluetoothLinkDrops { get; private set; }

    /// <summary>Every command line received, in order.</summary>
    public List<string> Received { get; } = new();

    public ControllerStandIn() => Reset();

    /// <summary>
    /// Takes bytes as they arrive on the wire; each complete line is handled and its reply line
    /// (ending in "\n") returned, in order.
    /// </summary>
    public List<string> Receive(byte[] bytes)
    {
        var replies = new List<string>();
        lock (_lock)
        {
            _input.Append(Encoding.UTF8.GetString(bytes));
            var text = _input.ToString();
            int end;
            while ((end = text.IndexOf('\n')) >= 0)
            {
                var line = text[..end].TrimEnd('\r');
                text = text[(end + 1)..];
                Received.Add(line);
                if (!Silent && !InBootloader)
                    replies.Add(Handle(line) + "\n");
            }
            _input.Clear().Append(text);
        }
        return replies;
    }

    private string Handle(string line)
    {
        var parts = line.Split(':', 3);
        try
        {
            return parts[0] switch
            {
                "PING" => "OK:PONG",
                "GET_STATUS" => "DATA:" + JsonSerializer.Serialize(new
                {
                    FirmwareVersion,
                    ActiveProfileIndex = _activeIndex,
                    ActiveProfileName = _profiles[_activeIndex].Name,
                    ProfileCount = _profiles.Count,
                    SleepTimeoutMinutes = _settings["sleepTimeout"],
                    LedBrightness = _settings["ledBrightness"],
                    BleEnabled = _settings["bleEnabled"] != 0
                }),
                "GET_DEVICE_ID" => "DATA:" + JsonSerializer.Serialize(new { deviceId = DeviceId }),
                "GET_PROFILES" => "DATA:" + JsonSerializer.Serialize(_profiles.Select((p, i) => new { Index = i, p.Name })),
                "GET_PROFILE" => InRange(parts[1], _profiles.Count, out var get)
                    ? "DATA:" + JsonSerializer.Serialize(_profiles[get] with { Index = get })
                    : "ERROR:INVALID_INDEX",
                "SET_PROFILE" => SaveProfile(parts[1], parts[2]),
                "SELECT_PROFILE" => SelectProfile(parts[1]),
                "DELETE_PROFILE" => DeleteProfile(parts[1]),
                "SEND_KEY" => int.TryParse(parts[1], out _) && int.TryParse(parts[2], out _) ? "OK:KEY_SENT" : "ERROR:INVALID_KEY",
                "SET_SETTING" => SetSetting(parts[1], parts[2]),
                "FACTORY_RESET" => Reset(),
                "BLE_DISCONNECT" => DropBluetoothLinks(),
                "BOOTLOADER" => Bootloader(),
                "FW_START" => StartFirmware(line.Split(':')),
                "FW_CHUNK" => FirmwareChunk(parts[1], parts[2]),
                "FW_COMPLETE" => CompleteFirmware(),
                "FW_APPLY" => ApplyFirmware(),
                "FW_CANCEL" => CancelFirmware(),
                "FW_STATUS" => "DATA:" + JsonSerializer.Serialize(new
                {
                    State = _fwState,
                    Progress = _fwSize > 0 ? (int)(_fwData.Length * 100 / _fwSize) : 0,
                    Received = _fwData.Length,
                    Total = _fwSize,
                    Error = _fwError
                }),
                _ => "ERROR:UNKNOWN_COMMAND"
            };
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or JsonException or FormatException)
        {
            return "ERROR:INVALID_ARGUMENTS";
        }
    }

    public void EnterBootloader() => InBootloader = true;

    private string Bootloader()
    {
        EnterBootloader();
        return "OK:BOOTLOADER";
    }

    private string DropBluetoothLinks()
    {
        BluetoothLinkDrops++;
        return "OK:BLE_DISCONNECTED";
    }

    private static bool InRange(string text, int count, out int index) =>
        int.TryParse(text, out index) && index >= 0 && index < count;

    private string SaveProfile(string indexText, string json)
    {
        var profile = JsonSerializer.Deserialize<StoredProfile>(json, CommandJson)!;
        if (!int.TryParse(indexText, out var index) || index < 0 || index > _profiles.Count)
            return "ERROR:INVALID_INDEX";
        if (index == _profiles.Count)
            _profiles.Add(profile);
        else
            _profiles[index] = profile;
        return "OK:PROFILE_SAVED";
    }

    private string SelectProfile(string indexText)
    {
        if (!InRange(indexText, _profiles.Count, out var index))
            return "ERROR:INVALID_INDEX";
        _activeIndex = index;
        return "OK:PROFILE_SELECTED";
    }

    private string DeleteProfile(string indexText)
    {
        if (!InRange(indexText, _profiles.Count, out var index))
            return "ERROR:INVALID_INDEX";
        if (_profiles.Count == 1)
            return "ERROR:LAST_PROFILE";
        _profiles.RemoveAt(index);
        if (_activeIndex >= _profiles.Count)
            _activeIndex = _profiles.Count - 1;
        return "OK:PROFILE_DELETED";
    }

    private string SetSetting(string name, string value)
    {
        if (!_settings.ContainsKey(name))
            return "ERROR:UNKNOWN_SETTING";
        _settings[name] = int.Parse(value);
        return "OK:SETTING_SAVED";
    }

    private string Reset()
    {
        _profiles.Clear();
        _profiles.Add(new StoredProfile(0, "Default", new[] { 255, 255, 255 },
            Enumerable.Range(0, 14).Select(i => new StoredButton(i, 0, 0, "", 0)).ToList()));
        _activeIndex = 0;
        _settings["sleepTimeout"] = 10;
        _settings["ledBrightness"] = 50;
        _settings["bleEnabled"] = 1;
        return "OK:FACTORY_RESET";
    }

    private string StartFirmware(string[] fields)
    {
        if (fields.Length != 4 || !int.TryParse(fields[1], out var size) || size <= 0)
            return "ERROR:INVALID_ARGUMENTS";
        (_fwState, _fwSize, _fwChecksum, _fwVersion) = ("RECEIVING", size, fields[2], fields[3]);
        _fwData = new MemoryStream();
        _fwNextChunk = 0;
        _fwError = 0;
        return "OK:FW_READY";
    }

    private string FirmwareChunk(string number, string base64)
    {
        if (_fwState != "RECEIVING")
            return "ERROR:FW_NOT_STARTED";
        if (number != _fwNextChunk.ToString())
            return "ERROR:FW_CHUNK_ORDER";
        var data = Convert.FromBase64String(base64);
        if (_fwData.Length + data.Length > _fwSize)
            return "ERROR:FW_TOO_LARGE";
        _fwData.Write(data);
        _fwNextChunk++;
        return "OK:FW_ACK";
    }

    private string CompleteFirmware()
    {
        if (_fwState != "RECEIVING")
            return "ERROR:FW_NOT_STARTED";
        var checksum = Convert.ToHexString(SHA256.HashData(_fwData.ToArray()));
        if (_fwData.Length != _fwSize || !checksum.Equals(_fwChecksum, StringComparison.OrdinalIgnoreCase))
        {
            (_fwState, _fwError) = ("ERROR", 1);
            return "ERROR:FW_CHECKSUM_MISMATCH";
        }
        _fwState = "VALIDATED";
        return "OK:FW_VALIDATED";
    }

    private string ApplyFirmware()
    {
        if (_fwState != "VALIDATED")
            return "ERROR:FW_NOT_VALIDATED";
        (_fwState, FirmwareVersion) = ("APPLIED", _fwVersion);
        return "OK:FW_APPLYING";
    }

    private string CancelFirmware()
    {
        (_fwState, _fwData) = ("IDLE", new MemoryStream());
        return "OK:FW_CANCELLED";
    }

    private sealed record StoredProfile(int Index, string Name, int[] Color, List<StoredButton> Buttons);

    private sealed record StoredButton(int Index, int Keycode, int Modifier, string Label, int HoldMs);
}

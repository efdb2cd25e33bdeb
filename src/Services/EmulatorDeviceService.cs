/*
 * Imitates a hardware controller entirely in memory, so device and discovery callers can be
 * exercised without a real connection. It keeps four default profiles, an active-profile index and
 * a connected flag. Methods read or change that state and report through events. ConnectAsync and
 * SetActiveProfileAsync also raise StatusUpdated from a background task. Nothing checks the
 * connected flag, so profile and command calls work even before ConnectAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GSPROController.Models;

namespace GSPROController.Services;

/// <summary>
/// Emulated device service for UI development and testing without hardware.
/// </summary>
public class EmulatorDeviceService : IDeviceService, IDeviceDiscovery
{
    // ════════════════════════════════════════════════════════════════════════
    // FIELDS & PROPERTIES
    // ════════════════════════════════════════════════════════════════════════

    private bool _isConnected;
    /// <summary>
    /// Replaced as a whole by InitializeDefaultProfiles on construction and factory reset; the
    /// methods below keep it non-empty because DeleteProfileAsync refuses to remove the last entry.
    /// </summary>
    private List<Profile> _profiles = new();
    /// <summary>
    /// Starts at 0 and is only set to an in-range value by SetActiveProfileAsync,
    /// DeleteProfileAsync and FactoryResetAsync; readers still guard against it being out of range.
    /// </summary>
    private int _activeProfileIndex;
    /// <summary>
    /// Used only to pick which button a simulated LEARN_BUTTON reports.
    /// </summary>
    private readonly Random _random = new();

    public event EventHandler<ConnectionStatus>? ConnectionChanged;
    public event EventHandler<string>? ResponseReceived;
    public event EventHandler<DeviceStatus>? StatusUpdated;

    public bool IsConnected => _isConnected;
    public ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.Disconnected;

    public EmulatorDeviceService()
    {
        InitializeDefaultProfiles();
    }

    private void InitializeDefaultProfiles()
    {
        // Four profiles that differ only in name, simulator and colour; each gets the same
        // 14-button layout.
        _profiles = new List<Profile>
        {
            CreateDefaultProfile("GSPRO", new[] { 0, 255, 0 }),
            CreateDefaultProfile("TGC 2019", new[] { 0, 128, 255 }),
            CreateDefaultProfile("Uneekor", new[] { 255, 128, 0 }),
            CreateDefaultProfile("FSX Play", new[] { 255, 0, 128 })
        };
    }

    private Profile CreateDefaultProfile(string name, int[] color)
    {
        var profile = new Profile
        {
            Name = name,
            Author = "Default",
            Simulator = name,
            Version = 1,
            Color = color,
            Buttons = new List<ButtonMapping>()
        };

        // Initialize 14 buttons with standard GSPRO keys
        var keys = new[]
        {
            (44, 0, "Fast Forward"),  // 0 
            (16, 1, "Mulligan"),      // 1
            (13, 0, "Target"),        // 2
            (24, 0, "Putt Toggle"),   // 3
            (6, 0, "Tee Left"),       // 4
            (25, 0, "Tee Right"),     // 5
            (4, 0, "Reset Aim"),      // 6
            (28, 0, "Heat Map"),      // 7
            (18, 0, "Flyover"),       // 8
            (23, 0, "Score Card"),    // 9
            (82, 0, "Up Arrow"),      // 10
            (81, 0, "Down Arrow"),    // 11
            (79, 0, "Right Arrow"),   // 12
            (80, 0, "Left Arrow"),    // 13
        };

        // The button's Index is its position in the table, so entry 0 is button 0 and entry 13 is
        // button 13.
        for (int i = 0; i < keys.Length; i++)
        {
            profile.Buttons.Add(new ButtonMapping
            {
                Index = i,
                Keycode = keys[i].Item1,
                Modifier = keys[i].Item2,
                Label = keys[i].Item3
            });
        }

        return profile;
    }

    public string[] GetAvailablePorts()
    {
        // Fixed fake port names; ConnectAsync accepts any string, these included.
        return ["EMULATOR", "COM1"];
    }

    /// <summary>
    /// Completes at once with one fake device; timeoutSeconds is not used.
    /// </summary>
    public Task<List<BleDeviceInfo>?> ScanBleDevicesAsync(int timeoutSeconds = 5)
    {
        // Return a fake device that looks like our controller
        return Task.FromResult<List<BleDeviceInfo>?>(new List<BleDeviceInfo>
        {
            new BleDeviceInfo
            {
                Name = "GSPROCONTROLLER (Emulated)",
                Address = "EM:UL:AT:OR:00:01",
                SignalStrength = -45
            }
        });
    }


    public async Task<bool> ConnectAsync(string portOrAddress)
    {
        // Waits half a second before any state changes, so IsConnected stays false until the delay
        // ends.
        await Task.Delay(500); // Simulate connection latency
        
        _isConnected = true;
        // The transport type is inferred from the address text: the fake BLE address from
        // ScanBleDevicesAsync contains "EM:" and gives Bluetooth, while "EMULATOR" or "COM1" gives
        // Serial.
        ConnectionStatus = new ConnectionStatus
        {
            IsConnected = true,
            Type = portOrAddress.Contains("EM:") ? ConnectionType.Bluetooth : ConnectionType.Serial,
            PortOrAddress = portOrAddress,
            ConnectedSince = DateTime.Now,
            StatusMessage = $"Connected to Emulator ({portOrAddress})"
        };
        
        ConnectionChanged?.Invoke(this, ConnectionStatus);

        // Fire status update to populate UI
        _ = Task.Run(async () =>
        {
             // The status is pushed about 200 ms after ConnectAsync returns, on a thread-pool
             // thread, so StatusUpdated handlers may run off the caller's thread and after
             // ConnectionChanged.
             await Task.Delay(200);
             var status = await GetStatusAsync();
             if (status != null) StatusUpdated?.Invoke(this, status);
        });

        return true;
    }

    public Task DisconnectAsync()
    {
        _isConnected = false;
        ConnectionStatus = ConnectionStatus.Disconnected;
        // Raised every time, even when already disconnected.
        ConnectionChanged?.Invoke(this, ConnectionStatus);
        return Task.CompletedTask;
    }

    public async Task<string?> SendCommandAsync(string command, int timeoutMs = 2000)
    {
        // Every command is echoed through ResponseReceived before it is handled.
        ResponseReceived?.Invoke(this, $"[EMU] Command: {command}");

        if (command == "LEARN_BUTTON")
        {
            // Simulate learning a button after delay
            await Task.Delay(1500);
            
            // The upper bound is exclusive, so btn is 0 to 13 and always indexes the 14-entry pins
            // array.
            int btn = _random.Next(0, 14);
            string[] pins = { "D2", "D3", "D4", "D5", "D6", "D7", "D8", "D17", "D16", "D15", "D14", "D13", "D12", "D11" };
            
            // If there is no active profile, or it has fewer buttons than btn, the label falls
            // back to "Unknown" and the codes fall back to 0; the null-conditional comparisons are
            // false when profile is null.
            var profile = _profiles.Count > _activeProfileIndex ? _profiles[_activeProfileIndex] : null;
            string label = profile?.Buttons.Count > btn ? profile.Buttons[btn].Label : "Unknown";
            int keycode = profile?.Buttons.Count > btn ? profile.Buttons[btn].Keycode : 0;
            int modifier = profile?.Buttons.Count > btn ? profile.Buttons[btn].Modifier : 0;
            
            // Example: btn 3 on a default profile gives pin "D5", pinNumber 3, label "Putt
            // Toggle", keycode 24, modifier 0. The reply is both raised as an event and returned.
            string resp = $"DATA:{{\"button\":{btn},\"pin\":\"{pins[btn]}\",\"pinNumber\":{btn},\"label\":\"{label}\",\"keycode\":{keycode},\"modifier\":{modifier}}}";
            ResponseReceived?.Invoke(this, resp);
            return resp;
        }
        
        // Any other command, including an unknown one, succeeds with the same reply and no delay.
        return "OK:EMULATED";
    }

    public Task<DeviceStatus?> GetStatusAsync()
    {
        // Only the profile index, name and count reflect state; firmware, sleep, brightness and
        // BLE values are constants.
        return Task.FromResult<DeviceStatus?>(new DeviceStatus
        {
            FirmwareVersion = "2.0.0-EMULATOR",
            ActiveProfileIndex = _activeProfileIndex,
            ActiveProfileName = _profiles.Count > _activeProfileIndex ? _profiles[_activeProfileIndex].Name : "Unknown",
            ProfileCount = _profiles.Count,
            SleepTimeoutMinutes = 10,
            LedBrightness = 50,
            BleEnabled = true
        });
    }

    public Task<List<Profile>?> GetProfilesAsync()
    {
        // Returns a new list, so callers adding or removing entries do not change the stored list.
        // The profile objects in it are the stored ones.
        return Task.FromResult<List<Profile>?>(_profiles.ToList());
    }

    public Task<Profile?> GetProfileAsync(int index)
    {
        if (index >= 0 && index < _profiles.Count)
            return Task.FromResult<Profile?>(_profiles[index]);
        return Task.FromResult<Profile?>(null);
    }

    public Task<bool> SaveProfileAsync(int index, Profile profile)
    {
        // Replaces an existing slot or appends at exactly the next index. With 4 profiles, index 4
        // appends and index 5 returns false.
        if (index >= 0 && index < _profiles.Count)
        {
            _profiles[index] = profile;
        }
        else if (index == _profiles.Count)
        {
            _profiles.Add(profile);
        }
        else
        {
            return Task.FromResult(false);
        }

        ResponseReceived?.Invoke(this, $"[EMU] Profile saved: {profile.Name}");
        return Task.FromResult(true);
    }

    public Task<bool> SetActiveProfileAsync(int index)
    {
        if (index >= 0 && index < _profiles.Count)
        {
            _activeProfileIndex = index;
            ResponseReceived?.Invoke(this, $"[EMU] Active profile: {_profiles[index].Name}");
            
            // Trigger status update
            Task.Run(async () => 
            {
                var status = await GetStatusAsync();
                if (status != null) StatusUpdated?.Invoke(this, status);
            });
            
            return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    public Task<bool> DeleteProfileAsync(int index)
    {
        // Also refuses when only one profile remains, which keeps the active index valid.
        if (index >= 0 && index < _profiles.Count && _profiles.Count > 1)
        {
            string name = _profiles[index].Name;
            _profiles.RemoveAt(index);
            // A removal before the active profile moves its index down with it; otherwise the
            // index is clamped. For example, with 4 profiles and index 3 active, deleting one
            // leaves index 2.
            if (index < _activeProfileIndex)
                _activeProfileIndex--;
            if (_activeProfileIndex >= _profiles.Count)
                _activeProfileIndex = _profiles.Count - 1;
            
            ResponseReceived?.Invoke(this, $"[EMU] Profile deleted: {name}");
            return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    public Task<bool> SendTestKeyAsync(int keycode, int modifier)
    {
        ResponseReceived?.Invoke(this, $"[EMU] Test key sent: keycode={keycode}, modifier={modifier}");
        return Task.FromResult(true);
    }

    public Task<bool> SetSettingAsync(string setting, int value)
    {
        ResponseReceived?.Invoke(this, $"[EMU] Setting changed: {setting}={value}");
        return Task.FromResult(true);
    }

    public Task<bool> FactoryResetAsync()
    {
        // Restores the four defaults and discards saved changes. No StatusUpdated is raised, so
        // listeners learn of the reset only through the ResponseReceived message.
        InitializeDefaultProfiles();
        _activeProfileIndex = 0;
        ResponseReceived?.Invoke(this, "[EMU] Factory reset complete");
        return Task.FromResult(true);
    }

    public Task<string?> GetDeviceIdAsync()
    {
        return Task.FromResult<string?>("EMULATOR00000001");
    }

    public void Dispose()
    {
        // Blocks until DisconnectAsync finishes, which completes synchronously here.
        // ConnectionChanged fires on dispose even if the service never connected.
        DisconnectAsync().Wait();
    }
}

/*
 * Defines one controller link: connect and disconnect by port or address, raw commands with a
 * timeout in milliseconds, typed calls for status, settings, test keys, factory reset and profiles
 * addressed by slot index, and events for connection, raw reply and status changes.
 */
using GSPROController.Models;

namespace GSPROController.Services;

/// <summary>
/// One connection to a controller, over USB serial, Bluetooth LE or the emulator.
/// </summary>
public interface IDeviceService : IDisposable
{
    event EventHandler<ConnectionStatus>? ConnectionChanged;
    event EventHandler<string>? ResponseReceived;
    event EventHandler<DeviceStatus>? StatusUpdated;

    bool IsConnected { get; }
    ConnectionStatus ConnectionStatus { get; }

    /// <summary>
    /// MainViewModel passes a serial port name, a BLE address from its last scan, or EMULATOR.
    /// </summary>
    Task<bool> ConnectAsync(string portOrAddress);
    Task DisconnectAsync();
    Task<string?> SendCommandAsync(string command, int timeoutMs = 2000);
    Task<DeviceStatus?> GetStatusAsync();
    Task<List<Profile>?> GetProfilesAsync();
    Task<Profile?> GetProfileAsync(int index);
    Task<bool> SaveProfileAsync(int index, Profile profile);
    Task<bool> SetActiveProfileAsync(int index);
    Task<bool> DeleteProfileAsync(int index);
    Task<bool> SendTestKeyAsync(int keycode, int modifier);
    Task<bool> SetSettingAsync(string setting, int value);
    Task<bool> FactoryResetAsync();
    Task<string?> GetDeviceIdAsync();
}

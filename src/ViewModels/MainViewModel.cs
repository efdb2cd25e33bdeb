/*
 * Drives navigation, the local profile list and at most one live controller connection, held in
 * Device. Templates are listed at once and saved profiles are appended later by a background load.
 * ConnectAsync picks the emulator, BLE or serial service from the selected port, subscribes to its
 * events and then fills status and DeviceProfiles through ReloadDeviceAsync, while ReleaseDevice
 * undoes each of these steps. Commands and property-change hooks call the device or the firmware
 * and focus services and report every outcome through StatusMessage, and several hooks start their
 * work without awaiting it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GSPROController.Models;
using GSPROController.Services;

namespace GSPROController.ViewModels;

/// <summary>
/// MainWindow builds one view per value and shows its home view for Home and any value it has no
/// case for.
/// </summary>
public enum AppScreen
{
    Home,
    Editor,
    Controller,
    Settings,
    Community
}

/// <summary>
/// The main window's state: the current screen, the local profiles, the connected controller and
/// the settings screen's operations. Holds no WPF type, so the tests can run it.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Always the last entry of Ports; ConnectAsync compares the selected port with it to choose
    /// the emulator.
    /// </summary>
    private const string EmulatorPort = "EMULATOR";

    private readonly ProfileService _profileService = new();
    /// <summary>
    /// These two instances only list ports and scan; ConnectAsync creates a new service for each
    /// connection.
    /// </summary>
    private readonly IDeviceDiscovery _serialDiscovery = new SerialDeviceService();
    private readonly IDeviceDiscovery _bleDiscovery = new BleDeviceService();
    private readonly FirmwareService _firmwareService = new();
    private readonly FocusHelperService _focusHelper = new();
    /// <summary>
    /// Empty until RefreshPortsAsync runs, so before a scan every port other than the emulator is
    /// opened as serial.
    /// </summary>
    private List<BleDeviceInfo> _lastScan = new();
    /// <summary>
    /// Cached by ShowStatus and read by UpdateFirmwareAsync for the board type and by
    /// StartFocusHelper for the active profile name; ReleaseDevice clears it.
    /// </summary>
    private DeviceStatus? _deviceStatus;

    /// <summary>
    /// The generated CurrentScreen property raises PropertyChanged, which MainWindow uses to swap
    /// the view.
    /// </summary>
    [ObservableProperty]
    private AppScreen _currentScreen = AppScreen.Home;

    [ObservableProperty]
    private Profile? _selectedProfile;

    [ObservableProperty]
    private string? _selectedPort;

    /// <summary>
    /// Setting this through the generated property runs OnSelectedDeviceProfileChanged, which
    /// activates that slot on the controller.
    /// </summary>
    [ObservableProperty]
    private Profile? _selectedDeviceProfile;

    [ObservableProperty]
    private string _statusMessage = "Disconnected";

    [ObservableProperty]
    private int _firmwareProgress;

    /// <summary>
    /// Any change runs OnSelectedSleepTimeoutChanged, which sends the setting straight away.
    /// </summary>
    [ObservableProperty]
    private SleepTimeoutOption? _selectedSleepTimeout;

    /// <summary>
    /// Read only while the Custom option is selected; each change then sends the setting again.
    /// </summary>
    [ObservableProperty]
    private int _customSleepMinutes = 20;

    [ObservableProperty]
    private string _focusProcessName = "";

    /// <summary>
    /// The connected controller, or null.
    /// </summary>
    public IDeviceService? Device { get; private set; }

    /// <summary>
    /// Serial ports, Bluetooth addresses from the last scan, and the emulator.
    /// </summary>
    public ObservableCollection<string> Ports { get; } = new();

    /// <summary>
    /// The profiles stored on the connected controller, in slot order.
    /// </summary>
    public ObservableCollection<Profile> DeviceProfiles { get; } = new();

    /// <summary>
    /// The first argument is the number of minutes sent to the controller; the Custom entry uses
    /// CustomSentinel and takes CustomSleepMinutes instead.
    /// </summary>
    public IReadOnlyList<SleepTimeoutOption> SleepTimeoutOptions { get; } = new[]
    {
        new SleepTimeoutOption(0, "Never"),
        new SleepTimeoutOption(5, "5 minutes"),
        new SleepTimeoutOption(10, "10 minutes"),
        new SleepTimeoutOption(15, "15 minutes"),
        new SleepTimeoutOption(30, "30 minutes"),
        new SleepTimeoutOption(60, "60 minutes"),
        new SleepTimeoutOption(SleepTimeoutOption.CustomSentinel, "Custom")
    };

    /// <summary>
    /// The built-in templates, then the profiles saved on this PC.
    /// </summary>
    public ObservableCollection<Profile> Profiles { get; } = new();

    public MainViewModel()
    {
        // Templates are added synchronously, so SelectedProfile can be set before the constructor
        // returns.
        foreach (var template in _profileService.GetBuiltInTemplates())
            Profiles.Add(template);
        SelectedProfile = Profiles.FirstOrDefault();
        // The load task is discarded, so saved profiles appear in the list after construction.
        _ = LoadSavedProfilesAsync();
    }

    private async Task LoadSavedProfilesAsync()
    {
        // Saved profiles are appended after the templates, keeping the templates first.
        foreach (var profile in await _profileService.GetSavedProfilesAsync())
            Profiles.Add(profile);
    }

    [RelayCommand]
    private void NavigateToHome() => CurrentScreen = AppScreen.Home;

    [RelayCommand]
    private void NavigateToEditor() => CurrentScreen = AppScreen.Editor;

    [RelayCommand]
    private void NavigateToController() => CurrentScreen = AppScreen.Controller;

    [RelayCommand]
    private void NavigateToSettings() => CurrentScreen = AppScreen.Settings;

    [RelayCommand]
    private void NavigateToCommunity() => CurrentScreen = AppScreen.Community;

    /// <summary>
    /// Adds a profile from the community library to the list, selects it and saves it locally.
    /// </summary>
    public void AddDownloadedProfile(Profile profile)
    {
        Profiles.Add(profile);
        SelectedProfile = profile;
        // The save is not awaited, so the profile is listed and selected even if writing it fails.
        _ = _profileService.SaveProfileLocallyAsync(profile);
    }

    public async Task ImportProfileAsync(string filePath)
    {
        var profile = await _profileService.ImportProfileAsync(filePath);
        // A null result means the file gave no profile; it is then neither added nor selected.
        if (profile == null)
            StatusMessage = $"Could not read a profile from {filePath}";
        else
            AddDownloadedProfile(profile);
    }

    public async Task ExportProfileAsync(string filePath)
    {
        if (SelectedProfile == null) return;
        StatusMessage = await _profileService.ExportProfileAsync(SelectedProfile, filePath)
            ? $"Exported {SelectedProfile.Name} to {filePath}"
            : $"Could not export to {filePath}";
    }

    [RelayCommand]
    private async Task RefreshPortsAsync()
    {
        StatusMessage = "Looking for controllers...";
        // A null scan result counts as no BLE devices, and the result is kept for ConnectAsync.
        _lastScan = await _bleDiscovery.ScanBleDevicesAsync() ?? new();
        Ports.Clear();
        // Order is serial ports, then scanned BLE addresses, then the emulator; one COM port and
        // one BLE controller give three entries with EMULATOR last.
        foreach (var port in _serialDiscovery.GetAvailablePorts().Concat(_lastScan.Select(d => d.Address)).Append(EmulatorPort))
            Ports.Add(port);
        // Restores the connection's own message, or Disconnected, after the scanning message.
        StatusMessage = Device?.ConnectionStatus.StatusMessage ?? "Disconnected";
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // Any earlier connection is released first, so only one device is held at a time.
        ReleaseDevice();
        // A null selection becomes an empty string, which falls through to the serial service.
        var port = SelectedPort?.Trim() ?? "";
        // Checked in order: the emulator sentinel, then an address from the last scan, then serial
        // for everything else.
        IDeviceService device = port == EmulatorPort ? new EmulatorDeviceService()
            : _lastScan.Any(d => d.Address == port) ? new BleDeviceService()
            : new SerialDeviceService();
        // Handlers are attached before connecting so status messages raised during the attempt
        // reach the status line.
        device.ConnectionChanged += Device_ConnectionChanged;
        device.StatusUpdated += Device_StatusUpdated;
        Device = device;

        if (!await device.ConnectAsync(port))
        {
            // Read before ReleaseDevice disposes the device, which would otherwise lose the reason
            // for the failure.
            var failure = device.ConnectionStatus.StatusMessage;
            ReleaseDevice();
            StatusMessage = $"Could not connect to {port}. {failure}";
            return;
        }
        // Only a successful connection loads the status and the device's profile list.
        await ReloadDeviceAsync();
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        // With no device there is nothing to disconnect.
        if (Device == null) return;
        await Device.DisconnectAsync();
        // Disconnecting first, then releasing, clears the device, its cached status and its
        // profile list.
        ReleaseDevice();
    }

    /// <summary>
    /// Stops listening before disposing, so the dispose's own disconnect message does not
    /// replace a failure shown in the status line.
    /// </summary>
    private void ReleaseDevice()
    {
        if (Device == null) return;
        Device.ConnectionChanged -= Device_ConnectionChanged;
        Device.StatusUpdated -= Device_StatusUpdated;
        Device.Dispose();
        Device = null;
        // Cleared with the list so nothing from the old controller is shown or used after release.
        _deviceStatus = null;
        DeviceProfiles.Clear();
    }

    private void Device_ConnectionChanged(object? sender, ConnectionStatus status) => StatusMessage = status.StatusMessage;

    private void Device_StatusUpdated(object? sender, DeviceStatus status) => ShowStatus(status);

    private void ShowStatus(DeviceStatus status)
    {
        _deviceStatus = status;
        // Example: "<connection message> | Firmware 1.2.0 | Active profile: Driver"; with no
        // device the first part is empty.
        StatusMessage = $"{Device?.ConnectionStatus.StatusMessage} | Firmware {status.FirmwareVersion} | Active profile: {status.ActiveProfileName}";
    }

    private async Task ReloadDeviceAsync()
    {
        if (Device == null) return;
        var status = await Device.GetStatusAsync();
        // A null status leaves the status line as it was.
        if (status != null) ShowStatus(status);
        DeviceProfiles.Clear();
        // A null profile list leaves DeviceProfiles empty after the clear.
        foreach (var profile in await Device.GetProfilesAsync() ?? new List<Profile>())
            DeviceProfiles.Add(profile);
    }

    /// <summary>
    /// The slot is the profile's position in DeviceProfiles, which follows the controller's slot
    /// order.
    /// </summary>
    partial void OnSelectedDeviceProfileChanged(Profile? value)
    {
        if (value != null)
            _ = ActivateDeviceProfileAsync(DeviceProfiles.IndexOf(value));
    }

    private async Task ActivateDeviceProfileAsync(int index)
    {
        if (Device == null || index < 0) return;
        if (!await Device.SetActiveProfileAsync(index))
        {
            StatusMessage = "Could not select that profile on the controller.";
            return;
        }
        // Status is read again only after a successful switch, so the active profile name shown is
        // the controller's own.
        var status = await Device.GetStatusAsync();
        if (status != null) ShowStatus(status);
    }

    /// <summary>
    /// Writes the selected profile into the chosen device slot, or a new slot when none is chosen,
    /// makes it active, then hands the focus back to the simulator.
    /// </summary>
    [RelayCommand]
    private async Task SendToDeviceAsync()
    {
        if (Device == null || SelectedProfile == null)
        {
            StatusMessage = "Connect a controller and choose a profile first.";
            return;
        }
        // With no device profile chosen, the slot is one past the last, so three stored profiles
        // give slot 3.
        var slot = SelectedDeviceProfile == null ? DeviceProfiles.Count : DeviceProfiles.IndexOf(SelectedDeviceProfile);
        // The second call runs only if the save succeeded, so a failed save never activates the
        // slot.
        if (!await Device.SaveProfileAsync(slot, SelectedProfile) || !await Device.SetActiveProfileAsync(slot))
        {
            StatusMessage = $"Could not send {SelectedProfile.Name} to the controller.";
            return;
        }
        // Reloads first so the list and status show the new slot before the focus helper is
        // pinged.
        await ReloadDeviceAsync();
        await _focusHelper.PingHelperAsync();
    }

    [RelayCommand]
    private async Task DeleteFromDeviceAsync()
    {
        if (Device == null || SelectedDeviceProfile == null)
        {
            StatusMessage = "Choose a profile on the controller first.";
            return;
        }
        // The slot is the selected profile's position in DeviceProfiles.
        var deleted = await Device.DeleteProfileAsync(DeviceProfiles.IndexOf(SelectedDeviceProfile));
        // Reloaded even when deletion fails, so the list matches the controller.
        await ReloadDeviceAsync();
        // Set after the reload so the status from ShowStatus does not hide the failure.
        if (!deleted) StatusMessage = "Could not delete that profile from the controller.";
    }

    /// <summary>
    /// Also runs for a null selection, which ApplySleepTimeoutAsync returns from at once.
    /// </summary>
    partial void OnSelectedSleepTimeoutChanged(SleepTimeoutOption? value) => _ = ApplySleepTimeoutAsync();

    partial void OnCustomSleepMinutesChanged(int value)
    {
        // Custom minutes only matter while Custom is selected, so other changes send nothing.
        if (SelectedSleepTimeout?.IsCustom == true)
            _ = ApplySleepTimeoutAsync();
    }

    private async Task ApplySleepTimeoutAsync()
    {
        if (SelectedSleepTimeout == null) return;
        if (Device == null)
        {
            StatusMessage = "Connect a controller first.";
            return;
        }
        // Custom with CustomSleepMinutes 45 sends 45; the 15 minutes option sends 15.
        var minutes = SelectedSleepTimeout.IsCustom ? CustomSleepMinutes : SelectedSleepTimeout.Minutes;
        // A successful custom value reads as "Sleep timeout set to Custom (45 minutes)".
        StatusMessage = await Device.SetSettingAsync("sleepTimeout", minutes)
            ? $"Sleep timeout set to {SelectedSleepTimeout.Label}" + (SelectedSleepTimeout.IsCustom ? $" ({minutes} minutes)" : "")
            : "Could not set the sleep timeout.";
    }

    [RelayCommand]
    private async Task UpdateFirmwareAsync()
    {
        if (Device == null)
        {
            StatusMessage = "Connect a controller first.";
            return;
        }
        var connection = Device.ConnectionStatus;
        // With no cached status the firmware version is null, leaving only the port or address to
        // go on.
        var board = _firmwareService.InferBoardType(_deviceStatus?.FirmwareVersion, connection.PortOrAddress);
        // Both the download and the update report percent into FirmwareProgress through this one
        // reporter.
        var progress = new Progress<int>(percent => FirmwareProgress = percent);
        var (available, firmwarePath, message) = await _firmwareService.EnsureFirmwareAvailableAsync(board, progress);
        if (!available)
        {
            StatusMessage = message ?? "Firmware is not available.";
            return;
        }
        // firmwarePath is assumed non-null once available is true; BLE links are disconnected only
        // for a serial connection, and each intermediate status replaces the status line.
        var (_, result) = await new FirmwareUpdateService(Device).UpdateFirmwareAsync(firmwarePath!, progress,
            status => StatusMessage = status, disconnectBleConnections: connection.Type == ConnectionType.Serial);
        // The final result replaces the last intermediate message.
        StatusMessage = result;
    }

    /// <summary>
    /// USB only: the port is released so the bootloader command can open it, then the firmware
    /// for the board the bootloader drive names is copied onto that drive.
    /// </summary>
    [RelayCommand]
    private async Task FlashViaBootloaderAsync()
    {
        // A null Device also fails this check, because its null Type is not Serial.
        if (Device?.ConnectionStatus.Type != ConnectionType.Serial)
        {
            StatusMessage = "Flashing via the bootloader needs a USB connection.";
            return;
        }
        // Captured before DisconnectAsync sets Device to null.
        var port = Device.ConnectionStatus.PortOrAddress!;
        // Disconnecting releases the port so the bootloader command can open it.
        await DisconnectAsync();
        var (entered, message) = await _firmwareService.EnterBootloaderModeAsync(port);
        StatusMessage = message;
        if (!entered) return;
        // The board comes from the drive found, not from the cached device status.
        var (found, drivePath, _, board) = _firmwareService.FindBootloaderDrive();
        if (!found)
        {
            StatusMessage = "No bootloader drive found.";
            return;
        }
        var progress = new Progress<int>(percent => FirmwareProgress = percent);
        // The firmware path is discarded here; FlashFirmwareAsync is given the board and drive
        // instead.
        var (available, _, missing) = await _firmwareService.EnsureFirmwareAvailableAsync(board, progress);
        if (!available)
        {
            StatusMessage = missing ?? "Firmware is not available.";
            return;
        }
        (_, StatusMessage) = await _firmwareService.FlashFirmwareAsync(drivePath!, board, progress);
    }

    /// <summary>
    /// Called by the settings screen after the user confirms.
    /// </summary>
    public async Task FactoryResetAsync()
    {
        if (Device == null)
        {
            StatusMessage = "Connect a controller first.";
            return;
        }
        // Reloaded whatever the result, so the list shows what the controller now holds.
        var reset = await Device.FactoryResetAsync();
        await ReloadDeviceAsync();
        // Set after the reload so ShowStatus does not overwrite the outcome.
        StatusMessage = reset ? "Factory reset complete." : "Factory reset failed.";
    }

    [RelayCommand]
    private void StartFocusHelper()
    {
        // Writing the config or starting the helper can throw; either message is shown instead of
        // the start result.
        try
        {
            // The config is written before Start; with no cached status the profile name is empty.
            _focusHelper.WriteFocusConfig(true, FocusProcessName, _deviceStatus?.ActiveProfileName ?? "");
            StatusMessage = _focusHelper.Start().message;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void StopFocusHelper() => StatusMessage = _focusHelper.Stop().message;
}

namespace GSPROController.Services;

/// <summary>
/// Lists the serial ports and Bluetooth LE controllers that a device service can connect to.
/// </summary>
public interface IDeviceDiscovery
{
    string[] GetAvailablePorts();
    Task<List<BleDeviceInfo>?> ScanBleDevicesAsync(int timeoutSeconds = 5);
}

/*
 * Carries one Bluetooth device's name, address and signal strength, with both strings defaulting
 * to empty rather than null.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace GSPROController.Services
{
    public class BleDeviceInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public int SignalStrength { get; set; }
    }
}

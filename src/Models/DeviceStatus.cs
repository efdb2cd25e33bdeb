namespace GSPROController.Models
{
    /// <summary>
    /// The controller's GET_STATUS reply. Property names match the device's JSON exactly.
    /// </summary>
    public class DeviceStatus
    {
        public string FirmwareVersion { get; set; } = string.Empty;
        public int ActiveProfileIndex { get; set; }
        public string ActiveProfileName { get; set; } = string.Empty;
        public int ProfileCount { get; set; }
        public int SleepTimeoutMinutes { get; set; }
        public int LedBrightness { get; set; }
        public bool BleEnabled { get; set; }
    }
}

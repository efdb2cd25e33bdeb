using System;

namespace GSPROController.Models
{
    public enum ConnectionType
    {
        None,
        Serial,
        Bluetooth
    }

    public class ConnectionStatus
    {
        public bool IsConnected { get; set; }
        public ConnectionType Type { get; set; }
        public string? PortOrAddress { get; set; }
        public DateTime? ConnectedSince { get; set; }
        public string StatusMessage { get; set; } = string.Empty;

        /// <summary>
        /// A new instance on every call, so no caller can change another's copy.
        /// </summary>
        public static ConnectionStatus Disconnected => new() { StatusMessage = "Disconnected" };
    }
}

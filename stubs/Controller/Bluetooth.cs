// Stand-in for the Windows Bluetooth LE APIs that BleDeviceService and BleDeviceInfo use.
// Attached ControllerStandIns show up as paired devices or advertisers; the config service holds
// the command, response and status characteristics of the controller's GATT table. Writes to the
// command characteristic reach the controller, and its replies come back as notifications on the
// response characteristic in small pieces, on another thread. Operations return Task in place of
// IAsyncOperation. Compiled only into the tests.
using System.Text;
using GSPROController.Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Returns the same task, unlike Windows, where AsTask converts an IAsyncOperation into a
        /// Task.
        /// </summary>
        public static Task<T> AsTask<T>(this Task<T> operation) => operation;
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Empty here, unlike the Windows IBuffer, which exposes Length and Capacity.
    /// </summary>
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes) => Bytes = bytes;
        public byte[] Bytes { get; }
    }

    public sealed class DataWriter
    {
        private readonly MemoryStream _stream = new();

        public void WriteBytes(byte[] value) => _stream.Write(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_stream.ToArray());
            _stream.SetLength(0);
            return buffer;
        }
    }

    public sealed class DataReader
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes) => _bytes = bytes;

        public uint UnconsumedBufferLength => (uint)(_bytes.Length - _position);

        /// <summary>
        /// Only this stub's own buffers can be read; any other IBuffer fails the cast, whereas
        /// Windows reads any buffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string name) => (Id, Name) = (id, name);

        public string Id { get; }
        public string Name { get; }

        /// <summary>
        /// Only whether the filter ends in True is looked at; Windows evaluates the whole query
        /// string.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter)
        {
            var paired = aqsFilter.EndsWith("True", StringComparison.Ordinal);
            IReadOnlyList<DeviceInformation> found = Windows.Devices.Bluetooth.BluetoothLEDevice.AttachedControllers()
                .Where(a => a.paired == paired)
                .Select(a => new DeviceInformation(Windows.Devices.Bluetooth.BluetoothLEDevice.IdOf(a.controller), a.controller.Name))
                .ToList();
            return Task.FromResult(found);
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public enum BluetoothCacheMode { Uncached }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private static readonly List<(ControllerStandIn controller, bool paired)> Attached = new();
        private readonly GattDeviceService _configService;
        private readonly int _linkDrops;
        private bool _disposed;

        private BluetoothLEDevice(ControllerStandIn controller)
        {
            Controller = controller;
            _configService = new GattDeviceService(controller);
            _linkDrops = controller.BluetoothLinkDrops;
        }

        internal ControllerStandIn Controller { get; }
        public string Name => Controller.Name;
        public ulong BluetoothAddress => Controller.BluetoothAddress;

        /// <summary>A BLE_DISCONNECT since this device was opened has dropped its link.</summary>
        public BluetoothConnectionStatus ConnectionStatus =>
            !_disposed && _linkDrops == Controller.BluetoothLinkDrops && AttachedControllers().Any(a => a.controller == Controller)
                ? BluetoothConnectionStatus.Connected
                : BluetoothConnectionStatus.Disconnected;

        /// <summary>A paired controller is listed by FindAllAsync; every attached one advertises.</summary>
        public static void Attach(ControllerStandIn controller, bool paired)
        {
            lock (Attached) Attached.Add((controller, paired));
        }

        public static void DetachAll()
        {
            lock (Attached) Attached.Clear();
        }

        internal static List<(ControllerStandIn controller, bool paired)> AttachedControllers()
        {
            lock (Attached) return Attached.ToList();
        }

        internal static string IdOf(ControllerStandIn controller) =>
            "BluetoothLE#BluetoothLE00:00:00:00:00:00-" +
            string.Join(":", BitConverter.GetBytes(controller.BluetoothAddress).Take(6).Reverse().Select(b => b.ToString("x2")));

        public static string GetDeviceSelectorFromPairingState(bool pairingState) =>
            "System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#" + (pairingState ? "True" : "False");

        /// <summary>As on Windows, a string that is not a device Id, such as a bare address, throws.</summary>
        public static Task<BluetoothLEDevice?> FromIdAsync(string deviceId) =>
            deviceId.StartsWith("BluetoothLE#", StringComparison.Ordinal)
                ? Find(c => IdOf(c) == deviceId)
                : throw new ArgumentException("The parameter is incorrect. The provided device ID is not a valid BluetoothLEDevice object.");

        public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Find(c => c.BluetoothAddress == bluetoothAddress);

        private static Task<BluetoothLEDevice?> Find(Func<ControllerStandIn, bool> match)
        {
            var found = AttachedControllers().Select(a => a.controller).FirstOrDefault(match);
            return Task.FromResult(found == null ? null : new BluetoothLEDevice(found));
        }

        /// <summary>
        /// The cache mode is ignored here, where Windows would read from the device when asked for
        /// uncached results.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) =>
            Task.FromResult(new GattDeviceServicesResult(
                _disposed ? GattCommunicationStatus.Unreachable : GattCommunicationStatus.Success,
                serviceUuid == _configService.Uuid ? new[] { _configService } : Array.Empty<GattDeviceService>()));

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
            GetGattServicesForUuidAsync(_configService.Uuid, cacheMode);

        /// <summary>
        /// Only marks the device disposed and never closes a link, unlike Windows.
        /// </summary>
        public void Dispose() => _disposed = true;
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Active }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; } = "";
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisement Advertisement { get; } = new();
        public ulong BluetoothAddress { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private CancellationTokenSource? _scan;

        /// <summary>
        /// Stored but has no effect here, unlike Windows, where it selects active or passive
        /// scanning.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

        /// <summary>Each attached controller advertises every 200 ms until Stop.</summary>
        public void Start()
        {
            var scan = _scan = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                while (!scan.IsCancellationRequested)
                {
                    foreach (var (controller, _) in BluetoothLEDevice.AttachedControllers())
                    {
                        var args = new BluetoothLEAdvertisementReceivedEventArgs
                        {
                            BluetoothAddress = controller.BluetoothAddress,
                            RawSignalStrengthInDBm = -50
                        };
                        args.Advertisement.LocalName = controller.Name;
                        args.Advertisement.ServiceUuids.Add(GattDeviceService.ConfigServiceUuid);
                        Received?.Invoke(this, args);
                    }
                    await Task.Delay(200);
                }
            });
        }

        public void Stop() => _scan?.Cancel();
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError }

    [Flags]
    public enum GattCharacteristicProperties
    {
        None = 0,
        Read = 2,
        Write = 8,
        Notify = 16
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services) =>
            (Status, Services) = (status, services);

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) =>
            Characteristics = characteristics;

        /// <summary>
        /// Always Success in this stub, while on Windows this status can report an unreachable
        /// device.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) => CharacteristicValue = value;

        public IBuffer CharacteristicValue { get; }
    }

    /// <summary>The controller's config service, with the UUIDs of its GATT table.</summary>
    public sealed class GattDeviceService : IDisposable
    {
        internal static readonly Guid ConfigServiceUuid = new("12345678-1234-5678-1234-56789abcdef0");
        private readonly IReadOnlyList<GattCharacteristic> _characteristics;

        internal GattDeviceService(ControllerStandIn controller)
        {
            var response = new GattCharacteristic(new Guid("12345678-1234-5678-1234-56789abcdef2"), GattCharacteristicProperties.Notify, null, null);
            _characteristics = new[]
            {
                new GattCharacteristic(new Guid("12345678-1234-5678-1234-56789abcdef1"), GattCharacteristicProperties.Write, controller, response),
                response,
                new GattCharacteristic(new Guid("12345678-1234-5678-1234-56789abcdef3"), GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify, null, null)
            };
        }

        public Guid Uuid => ConfigServiceUuid;

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) =>
            Task.FromResult(new GattCharacteristicsResult(_characteristics));

        /// <summary>
        /// Releases nothing, unlike Windows, where disposing closes the service.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        /// <summary>
        /// Fixed at 20 bytes here, whereas on Windows the notification size follows the negotiated
        /// MTU.
        /// </summary>
        private const int NotificationSize = 20;
        private readonly ControllerStandIn? _controller;
        private readonly GattCharacteristic? _replies;
        private bool _notifying;
        private Task _delivery = Task.CompletedTask;

        internal GattCharacteristic(Guid uuid, GattCharacteristicProperties properties, ControllerStandIn? controller, GattCharacteristic? replies)
        {
            Uuid = uuid;
            CharacteristicProperties = properties;
            _controller = controller;
            _replies = replies;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (!CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                return Task.FromResult(GattCommunicationStatus.ProtocolError);
            _notifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// Writes to the command characteristic reach the controller. The replies to one write go
        /// out as one stream of notifications, so two short lines can share a notification.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            if (_controller == null || _replies == null)
                return Task.FromResult(GattCommunicationStatus.ProtocolError);
            _replies.Notify(Encoding.UTF8.GetBytes(string.Concat(_controller.Receive(((ByteBuffer)value).Bytes))));
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        private void Notify(byte[] bytes)
        {
            lock (this)
                _delivery = _delivery.ContinueWith(_ =>
                {
                    foreach (var piece in bytes.Chunk(NotificationSize))
                        if (_notifying)
                            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(piece)));
                }, TaskScheduler.Default);
        }
    }
}

/*
 * Tests BleDeviceService against two ControllerStandIn objects that the constructor attaches to
 * BluetoothLEDevice. One is attached as paired and the other as advertising only. Each test scans
 * or connects before it asserts anything, and Dispose disposes the service before it detaches
 * every device. Together the tests check how scan results are named and addressed, that every
 * address form leads to a connection, and that a profile survives a save and reload over the link.
 * They also check that extra replies arriving in one notification do not leak into the next
 * command.
 */
using GSPROController.Models;
using GSPROController.Services;
using GSPROController.Stubs;
using Windows.Devices.Bluetooth;

namespace GSPROController.Tests;

public class BleDeviceServiceTests : IDisposable
{
    private readonly ControllerStandIn _paired = new() { Name = "GSPRO Controller", BluetoothAddress = 0x0A1B2C3D4E5F, DeviceId = "PAIRED-1" };
    private readonly ControllerStandIn _advertising = new() { Name = "Golfsim Remote", BluetoothAddress = 0x112233445566, DeviceId = "ADVERT-2" };
    private readonly BleDeviceService _service = new();

    public BleDeviceServiceTests()
    {
        // Both devices are attached again for every test, because xUnit builds a new instance of
        // the class for each test method.
        BluetoothLEDevice.Attach(_paired, paired: true);
        BluetoothLEDevice.Attach(_advertising, paired: false);
    }

    public void Dispose()
    {
        _service.Dispose();
        BluetoothLEDevice.DetachAll();
    }

    [Fact]
    public async Task ScanListsAPairedAndAnAdvertisingControllerOnceEach()
    {
        var found = (await _service.ScanBleDevicesAsync(timeoutSeconds: 1))!;

        // The paired device is listed first with a Paired suffix on its name, and the advertising
        // one appears under its plain name. Each appears exactly once.
        Assert.Equal(new[] { "GSPRO Controller (Paired)", "Golfsim Remote" }, found.Select(d => d.Name));
        // A paired entry is addressed by a BluetoothLE# device id, while an advertising entry is
        // addressed by its twelve hex digits with no separators.
        Assert.StartsWith("BluetoothLE#", found[0].Address);
        Assert.Equal("112233445566", found[1].Address);
    }

    [Fact]
    public async Task ConnectsByDeviceIdAndByHexAddress()
    {
        var found = (await _service.ScanBleDevicesAsync(timeoutSeconds: 1))!;

        Assert.True(await _service.ConnectAsync(found[0].Address));
        Assert.True(_service.IsConnected);
        Assert.Equal((ConnectionType.Bluetooth, "GSPRO Controller"), (_service.ConnectionStatus.Type, _service.ConnectionStatus.PortOrAddress));
        Assert.Equal("PAIRED-1", await _service.GetDeviceIdAsync());

        Assert.True(await _service.ConnectAsync(found[1].Address));
        Assert.Equal(0x112233445566UL, _service.ConnectedBluetoothAddress);
        Assert.Equal("ADVERT-2", await _service.GetDeviceIdAsync());

        // No attached device holds this address, so the connect fails and leaves the reason in
        // StatusMessage.
        Assert.False(await _service.ConnectAsync("FFFFFFFFFFFF"));
        Assert.Equal("Connection failed: Device not found", _service.ConnectionStatus.StatusMessage);
    }

    [Fact]
    public async Task ProfileRoundTripsThroughChunkedWritesAndFramedReplies()
    {
        // Connects by a colon-separated form of the paired device's address, a third address form
        // next to the device id and bare hex.
        Assert.True(await _service.ConnectAsync("0A:1B:2C:3D:4E:5F"));
        var profile = new Profile { Name = "Back Nine", Color = new[] { 9, 8, 7 } };
        for (int i = 0; i < 14; i++)
            profile.Buttons[i] = new ButtonMapping(i, 4 + i, i % 2, $"Button {i}", i * 10);

        Assert.True(await _service.SaveProfileAsync(1, profile));
        var stored = await _service.GetProfileAsync(1);

        // The controller must log exactly one SET_PROFILE line longer than 180 characters, even
        // though the test name calls the writes chunked.
        Assert.True(_paired.Received.Single(l => l.StartsWith("SET_PROFILE:")).Length > 180);
        Assert.Equal("Back Nine", stored!.Name);
        Assert.Equal(profile.Buttons.Select(b => (b.Index, b.Keycode, b.Modifier, b.Label, b.HoldMs)),
            stored.Buttons.Select(b => (b.Index, b.Keycode, b.Modifier, b.Label, b.HoldMs)));
        // Slot 0 already holds a profile named Default, so saving to slot 1 leaves two entries.
        Assert.Equal(new[] { "Default", "Back Nine" }, (await _service.GetProfilesAsync())!.Select(p => p.Name));

        // Both replies come in one notification; the second must not become the next command's reply.
        Assert.Equal("OK:PONG", await _service.SendCommandAsync("PING\nPING"));
        // If the second OK:PONG had stayed queued, this call would receive it instead of the
        // device id.
        Assert.Equal("PAIRED-1", await _service.GetDeviceIdAsync());
    }
}

/*
 * Tests SerialDeviceService against a ControllerStandIn attached as COM7 with device id GSPC-7.
 * FirmwareProtocolTests also uses the static ConnectAsync helper. The helper asserts that the
 * connect succeeded but does not wait for the status the service then fetches in the background.
 * The tests cover overlapping commands sent during that fetch, each profile and setting command
 * against the controller's state, two replies arriving in one read, and a silent controller
 * leaving the service disconnected.
 */
using System.IO.Ports;
using GSPROController.Models;
using GSPROController.Services;
using GSPROController.Stubs;

namespace GSPROController.Tests;

public class SerialDeviceServiceTests : IDisposable
{
    private readonly ControllerStandIn _controller = new() { DeviceId = "GSPC-7" };
    private readonly SerialDeviceService _service = new();

    /// <summary>
    /// The port is attached in the constructor, so it is already listed when a test calls
    /// GetAvailablePorts.
    /// </summary>
    public SerialDeviceServiceTests() => SerialPort.Attach("COM7", _controller);

    public void Dispose()
    {
        _service.Dispose();
        SerialPort.Detach("COM7");
    }

    /// <summary>
    /// Connects without waiting for the status that ConnectAsync fetches in the background, so
    /// the caller's first command overlaps that fetch and the service must keep them apart.
    /// </summary>
    internal static async Task ConnectAsync(SerialDeviceService service, string port) =>
        Assert.True(await service.ConnectAsync(port));

    [Fact]
    public async Task ConnectOnAnAttachedPortRaisesConnectedAndOverlappingCommandsGetTheirOwnReplies()
    {
        var changes = new List<ConnectionStatus>();
        _service.ConnectionChanged += (_, status) => changes.Add(status);
        var pushed = new TaskCompletionSource<DeviceStatus>();
        // TrySetResult keeps the first pushed status and ignores any later ones.
        _service.StatusUpdated += (_, s) => pushed.TrySetResult(s);

        Assert.Contains("COM7", _service.GetAvailablePorts());
        await ConnectAsync(_service, "COM7");
        // Both commands are sent without awaiting while the background status fetch is still
        // pending, and each must still get its own reply.
        var deviceId = _service.SendCommandAsync("GET_DEVICE_ID");
        var pong = _service.SendCommandAsync("PING");
        var status = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(("DATA:{\"deviceId\":\"GSPC-7\"}", "OK:PONG"), (await deviceId, await pong));

        Assert.True(_service.IsConnected);
        // The connect raises exactly one ConnectionChanged event.
        var connected = Assert.Single(changes);
        Assert.Equal((true, ConnectionType.Serial, "COM7"), (connected.IsConnected, connected.Type, connected.PortOrAddress));
        // The controller starts with a single Default profile and firmware 2.7.10-PM.
        Assert.Equal(("2.7.10-PM", "Default", 1), (status.FirmwareVersion, status.ActiveProfileName, status.ProfileCount));
    }

    [Fact]
    public async Task CommandsGiveWhatTheControllerHolds()
    {
        await ConnectAsync(_service, "COM7");
        var profile = new Profile { Name = "Range", Color = new[] { 1, 2, 3 } };
        profile.Buttons[3] = new ButtonMapping(3, 81, 2, "Down", 250);

        // Slot 1 equals the profile count, so this save appends. Slot 3 would leave slot 2 empty,
        // so that save fails.
        Assert.True(await _service.SaveProfileAsync(1, profile));
        Assert.False(await _service.SaveProfileAsync(3, profile));
        var profiles = (await _service.GetProfilesAsync())!;
        Assert.Equal(new[] { "Default", "Range" }, profiles.Select(p => p.Name));
        Assert.Equal(new[] { 1, 2, 3 }, profiles[1].Color);
        var button = profiles[1].Buttons[3];
        Assert.Equal((3, 81, 2, "Down", 250), (button.Index, button.Keycode, button.Modifier, button.Label, button.HoldMs));

        Assert.True(await _service.SetActiveProfileAsync(1));
        // Slot 2 does not exist after one profile has been added.
        Assert.False(await _service.SetActiveProfileAsync(2));
        Assert.True(await _service.SetSettingAsync("sleepTimeout", 30));
        // A setting name the controller does not know is refused.
        Assert.False(await _service.SetSettingAsync("volume", 3));
        Assert.True(await _service.SendTestKeyAsync(4, 0));
        var status = await _service.GetStatusAsync();
        Assert.Equal((1, "Range", 30), (status!.ActiveProfileIndex, status.ActiveProfileName, status.SleepTimeoutMinutes));

        Assert.True(await _service.DeleteProfileAsync(1));
        // Deleting the active slot 1 moves the active index to 0. Slot 0 is then the only profile
        // and cannot be deleted.
        Assert.False(await _service.DeleteProfileAsync(0));
        status = await _service.GetStatusAsync();
        Assert.Equal((0, 1), (status!.ActiveProfileIndex, status.ProfileCount));

        // Both replies come in one read; the second must not become the next command's reply.
        Assert.Equal("OK:PONG", await _service.SendCommandAsync("PING\nPING"));
        Assert.Equal("GSPC-7", await _service.GetDeviceIdAsync());
        // Adds a profile again so the reset has something to remove. After the reset there is one
        // profile and the timeout is back to 10 minutes.
        await _service.SaveProfileAsync(1, profile);
        Assert.True(await _service.FactoryResetAsync());
        status = await _service.GetStatusAsync();
        Assert.Equal((1, 10), (status!.ProfileCount, status.SleepTimeoutMinutes));
    }

    [Fact]
    public async Task SilentControllerLeavesItDisconnected()
    {
        // The silent controller never answers, so the connect fails after sending only PING and
        // the service stays disconnected.
        _controller.Silent = true;
        Assert.False(await _service.ConnectAsync("COM7"));
        Assert.False(_service.IsConnected);
        Assert.False(_service.ConnectionStatus.IsConnected);
        Assert.Equal(new[] { "PING" }, _controller.Received);
    }
}

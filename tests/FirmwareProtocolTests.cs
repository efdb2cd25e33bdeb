/*
 * Drives FirmwareUpdateService and FirmwareService against a ControllerStandIn attached to
 * SerialPort as COM8. Each test gets its own TempHome and SerialDeviceService. Firmware files are
 * random bytes whose file names carry a version. The tests read the controller's Received log to
 * check the command sequence: after BLE_DISCONNECT the update sends FW_START, numbered FW_CHUNK
 * lines, FW_COMPLETE and FW_APPLY. Other tests corrupt one chunk through a DispatchProxy, cancel
 * after the second acknowledgement, parse a mid-transfer status, and enter the bootloader either
 * by command or by a 1200 baud touch.
 */
using System.IO.Ports;
using System.Reflection;
using System.Security.Cryptography;
using GSPROController.Services;
using GSPROController.Stubs;

namespace GSPROController.Tests;

public class FirmwareProtocolTests : IDisposable
{
    private readonly TempHome _home = new();
    private readonly ControllerStandIn _controller = new();
    private readonly SerialDeviceService _device = new();

    /// <summary>
    /// The port is attached before any test connects. Dispose detaches it only after the service
    /// has been disposed.
    /// </summary>
    public FirmwareProtocolTests() => SerialPort.Attach("COM8", _controller);

    public void Dispose()
    {
        _device.Dispose();
        SerialPort.Detach("COM8");
        _home.Dispose();
    }

    private string FirmwareFile(int size)
    {
        // The version in this file name is the one FW_START carries and the one GetStatusAsync
        // later reports.
        var path = _home.Path("gspro_controller_v2.8.0.bin");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    [Fact]
    public async Task UpdateSendsEveryChunkAndAppliesTheValidatedFirmware()
    {
        await SerialDeviceServiceTests.ConnectAsync(_device, "COM8");
        // The proxy below replaces chunk 1 with 512 bytes of the same length, so 1300 bytes split
        // into chunks 0 to 2 of 512, 512 and 276 bytes.
        var path = FirmwareFile(1300);
        var progress = new ProgressRecorder();

        var (success, message) = await new FirmwareUpdateService(_device).UpdateFirmwareAsync(path, progress);

        Assert.True(success, message);
        Assert.Equal(100, progress.Values.Last());
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        // Only the first two colon fields of each line are compared, which drops the chunk
        // payloads and the hash and version on FW_START.
        Assert.Equal(new[] { "BLE_DISCONNECT", "FW_START:1300", "FW_CHUNK:0", "FW_CHUNK:1", "FW_CHUNK:2", "FW_COMPLETE", "FW_APPLY" },
            _controller.Received.SkipWhile(l => l != "BLE_DISCONNECT").Select(l => string.Join(':', l.Split(':').Take(2))));
        // FW_START carries the size, the lowercase hex SHA-256 of the file and the version taken
        // from the file name.
        Assert.Equal($"FW_START:1300:{sha}:2.8.0", _controller.Received.Single(l => l.StartsWith("FW_START:")));
        Assert.Equal("2.8.0", (await _device.GetStatusAsync())!.FirmwareVersion);
    }

    /// <summary>
    /// Passes every call through to the device, but replaces the data of chunk 1 with zeros of
    /// the same length, as a corrupted line would.
    /// </summary>
    public class CorruptingLine : DispatchProxy
    {
        public IDeviceService Device { get; set; } = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Only chunk 1 is rewritten, and its length stays the same. The test expects the
            // device to answer with a checksum mismatch.
            if (args?.FirstOrDefault() is string command && command.StartsWith("FW_CHUNK:1:"))
                args[0] = "FW_CHUNK:1:" + Convert.ToBase64String(new byte[512]);
            // Every other call, including calls whose first argument is not a string, goes to the
            // wrapped device unchanged.
            return method!.Invoke(Device, args);
        }
    }

    [Fact]
    public async Task RefusedTransferFailsWithTheDevicesMessage()
    {
        await SerialDeviceServiceTests.ConnectAsync(_device, "COM8");
        // The proxy implements IDeviceService, so FirmwareUpdateService sends through it exactly
        // as it would through the real service.
        var line = DispatchProxy.Create<IDeviceService, CorruptingLine>();
        ((CorruptingLine)(object)line).Device = _device;

        var (success, message) = await new FirmwareUpdateService(line).UpdateFirmwareAsync(FirmwareFile(1300));

        Assert.False(success);
        Assert.Equal("Validation failed: ERROR:FW_CHECKSUM_MISMATCH", message);
    }

    [Fact]
    public async Task CancellingMidTransferReturnsUpdateCancelled()
    {
        await SerialDeviceServiceTests.ConnectAsync(_device, "COM8");
        using var cancel = new CancellationTokenSource();
        int acks = 0;
        _device.ResponseReceived += (_, reply) =>
        {
            // Cancels when the second OK:FW_ACK arrives. With 2600 bytes some chunks are still
            // unsent at that point.
            if (reply == "OK:FW_ACK" && ++acks == 2) cancel.Cancel();
        };

        var (success, message) = await new FirmwareUpdateService(_device)
            .UpdateFirmwareAsync(FirmwareFile(2600), cancellationToken: cancel.Token);

        Assert.Equal((false, "Update cancelled"), (success, message));
        // The cancelled transfer ends with FW_CANCEL to the controller and never sends
        // FW_COMPLETE.
        Assert.Equal("FW_CANCEL", _controller.Received.Last());
        Assert.DoesNotContain("FW_COMPLETE", _controller.Received);
    }

    [Fact]
    public async Task GetStatusParsesTheTransferState()
    {
        await SerialDeviceServiceTests.ConnectAsync(_device, "COM8");
        // Starts a 1024-byte transfer by hand and sends one 256-byte chunk, so 256 of 1024 bytes
        // gives 25 percent.
        await _device.SendCommandAsync("FW_START:1024:00:2.8.0");
        await _device.SendCommandAsync("FW_CHUNK:0:" + Convert.ToBase64String(new byte[256]));

        var status = await new FirmwareUpdateService(_device).GetStatusAsync();

        Assert.Equal(("RECEIVING", 25, 256L, 1024L, 0), (status!.State, status.Progress, status.Received, status.Total, status.Error));
    }

    [Fact]
    public async Task BootloaderCommandGetsTheControllersOk()
    {
        var firmware = new FirmwareService();

        // No service is connected here; FirmwareService is given only the port name. After the
        // command the port drops out of GetPortNames, so the second attempt fails with the port
        // error.
        Assert.Equal((true, "Device entering bootloader mode..."), await firmware.EnterBootloaderViaCommandAsync("COM8"));
        Assert.Equal(new[] { "BOOTLOADER" }, _controller.Received);
        Assert.DoesNotContain("COM8", SerialPort.GetPortNames());
        var (success, message) = await firmware.EnterBootloaderViaCommandAsync("COM8");
        Assert.False(success);
        Assert.Equal("Failed to send bootloader command: The port 'COM8' does not exist.", message);
    }

    [Fact]
    public async Task TouchAt1200BaudSendsTheControllerToItsBootloader()
    {
        // The touch sends no command line at all, yet the port still disappears from the list.
        Assert.Equal((true, "1200 baud touch sent. Device should appear as USB drive."),
            await new FirmwareService().EnterBootloaderVia1200BaudAsync("COM8"));
        Assert.DoesNotContain("COM8", SerialPort.GetPortNames());
        Assert.Empty(_controller.Received);
    }
}

/*
 * Tests how FirmwareService flashes firmware, caches downloaded firmware, infers the board type
 * and looks up the DFU package. Bundled firmware is read from a firmware folder beside the test
 * binaries, which Dispose deletes. Downloads follow release info that StandInFirestore serves, and
 * the downloaded files land under its home directory. A raw TcpListener serves one truncated HTTP
 * reply so a download can fail partway through.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using GSPROController.Services;
using static GSPROController.Services.FirmwareService;

namespace GSPROController.Tests;

public class FirmwareServiceTests : IDisposable
{
    /// <summary>
    /// The folder sits beside the assembly rather than in a temp home, which is why Dispose deletes
    /// it after each test.
    /// </summary>
    private static readonly string BundledFirmware = Path.Combine(AppContext.BaseDirectory, "firmware");
    private readonly StandInFirestore _firestore = new();
    private readonly FirmwareService _service = new();

    public void Dispose()
    {
        if (Directory.Exists(BundledFirmware)) Directory.Delete(BundledFirmware, recursive: true);
        _firestore.Dispose();
    }

    [Fact]
    public async Task FlashWritesTheBoardsFirmwareWithProgressOrReportsItMissing()
    {
        // Random bytes with a VERSION=...; marker appended. The flash message reports 2.8.1-PM,
        // the text between VERSION= and the semicolon.
        var firmware = RandomNumberGenerator.GetBytes(10_000).Concat(Encoding.ASCII.GetBytes("VERSION=2.8.1-PM;")).ToArray();
        Directory.CreateDirectory(BundledFirmware);
        File.WriteAllBytes(Path.Combine(BundledFirmware, "gspro_controller_promicro.uf2"), firmware);
        // A plain directory serves as the target drive, and the file is copied into it under the
        // same name.
        var drive = Directory.CreateDirectory(_firestore.Home.Path("NICENANO")).FullName;
        var progress = new ProgressRecorder();

        var (success, message) = await _service.FlashFirmwareAsync(drive, BoardType.ProMicro, progress);

        Assert.True(success, message);
        Assert.Equal("Firmware v2.8.1-PM flashed to Golfsimcontroller v1! Device will reboot automatically.", message);
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(drive, "gspro_controller_promicro.uf2")));
        Assert.Equal(100, progress.Values.Last());
        // Progress values must arrive in non-decreasing order, and the last one must be 100.
        Assert.Equal(progress.Values.Order(), progress.Values);

        // ItsyBitsy needs a different file name, which was never written, so the call fails with
        // that name in its message.
        Assert.Equal((false, "Firmware file not found for ItsyBitsy. Please ensure gspro_controller_v2.uf2 is available."),
            await _service.FlashFirmwareAsync(drive, BoardType.ItsyBitsy));
    }

    [Fact]
    public async Task MissingFirmwareIsDownloadedOnceIntoTheCache()
    {
        var firmware = RandomNumberGenerator.GetBytes(20_000);
        // The first release points at a host that promises 20,000 bytes but sends only 5,000, so
        // the download fails and the error text is returned.
        await _firestore.SetReleaseAsync("1.0.0", "", "2.9.0", BreaksOffAfter(firmware[..5_000], firmware.Length));
        var (_, _, broken) = await _service.EnsureFirmwareAvailableAsync(BoardType.ItsyBitsy);
        Assert.StartsWith("Failed to download firmware: ", broken);

        // The second release serves the complete file from StandInFirestore's downloads folder.
        File.WriteAllBytes(Path.Combine(_firestore.Downloads, "itsy.uf2"), firmware);
        await _firestore.SetReleaseAsync("1.0.0", "", "2.9.0", _firestore.DownloadUrl("itsy.uf2"));

        var (downloaded, path, message) = await _service.EnsureFirmwareAvailableAsync(BoardType.ItsyBitsy);

        Assert.True(downloaded, message);
        // The cache lives under XDG_DATA_HOME, and the cached file is named with the release's
        // firmware version, 2.9.0.
        Assert.Equal(_firestore.Home.Path("XDG_DATA_HOME", "GSPROController", "firmware", "gspro_controller_v2.9.0.uf2"), path);
        Assert.Equal(firmware, File.ReadAllBytes(path!));

        // With the source file deleted, a new service instance still returns the cached path and
        // no message.
        File.Delete(Path.Combine(_firestore.Downloads, "itsy.uf2"));
        Assert.Equal((true, path, (string?)null), await new FirmwareService().EnsureFirmwareAvailableAsync(BoardType.ItsyBitsy));
    }

    /// <summary>A download host that promises length bytes, sends the first ones and hangs up.</summary>
    private static string BreaksOffAfter(byte[] sent, int length)
    {
        // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint to build
        // the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // Reads up to 4096 bytes of the request and ignores them.
            await stream.ReadAsync(new byte[4096]);
            // Content-Length states the full length, but only the given bytes follow. The listener
            // then stops and the client is disposed, so the reader meets an early end of stream.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {length}\r\n\r\n").Concat(sent).ToArray());
            listener.Stop();
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/itsy.uf2";
    }

    [Fact]
    public void BoardIsInferredFromVersionThenDeviceName()
    {
        // A -PM suffix on the version wins over a device name that says ItsyBitsy.
        Assert.Equal(BoardType.ProMicro, _service.InferBoardType("2.7.10-PM", "ItsyBitsy"));
        Assert.Equal(BoardType.ItsyBitsy, _service.InferBoardType("2.0.0", "ItsyBitsy nRF52840"));
        // Without that suffix the device name decides. A name without ItsyBitsy, or no version at
        // all, gives ProMicro.
        Assert.Equal(BoardType.ProMicro, _service.InferBoardType("2.0.0", "GSPRO Controller"));
        Assert.Equal(BoardType.ProMicro, _service.InferBoardType(null, "COM3"));
    }

    [Fact]
    public async Task DfuPackageIsForProMicroOnlyAndReportedMissing()
    {
        // Bluetooth OTA is refused for ItsyBitsy. ProMicro is accepted, but its zip is not bundled
        // here, so that call fails too.
        var itsy = await _service.EnsureDfuPackageAvailableAsync(BoardType.ItsyBitsy);
        Assert.False(itsy.success);
        Assert.StartsWith("Bluetooth OTA is currently available for Golfsimcontroller v1 only.", itsy.message);

        Assert.Equal((false, null, "Embedded DFU package not found (gspro_controller_promicro_dfu.zip)."),
            await _service.EnsureDfuPackageAvailableAsync(BoardType.ProMicro));
    }
}

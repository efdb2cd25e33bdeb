using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Net.Http;

namespace GSPROController.Services
{
    /// <summary>
    /// Release info fetched from Firestore
    /// </summary>
    public class ReleaseInfo
    {
        /// <summary>
        /// Every string defaults to "" and only AppDownloadUrl can be null, so a missing
        /// FirmwareUrl is "" and never replaced by ??.
        /// </summary>
        public string AppVersion { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public string FirmwareUrl { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string? AppDownloadUrl { get; set; }
    }

    /// <summary>
    /// Service for updating device firmware (Bootloader mode or Update Firmware command)
    /// </summary>
    public class FirmwareService
    {
        // Firmware file names
        private const string ItsyBitsyFirmwareName = "gspro_controller_v2.uf2";
        private const string ProMicroFirmwareName = "gspro_controller_promicro.uf2";
        private const string ProMicroDfuPackageName = "gspro_controller_promicro_dfu.zip";
        // Fallback if embedded firmware cannot be read.
        private const string FirmwareVersionFallback = "2.7.10-PM";
        /// <summary>
        /// Filled on the first GetFirmwareVersion call and reused for the life of this instance.
        /// </summary>
        private string? _resolvedFirmwareVersion;

        // Download URL for firmware (used by EnsureFirmwareAvailableAsync)
        private const string GitHubFirmwareUrl = "https://downloads.example/firmware/gspro_controller_v2.uf2";

        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Holds paths from embedded extraction or download only; a file found among the local
        /// candidates is not stored here.
        /// </summary>
        private readonly Dictionary<BoardType, string> _cachedFirmwarePaths = new();

        /// <summary>
        /// Cached release info from Firestore
        /// </summary>
        private ReleaseInfo? _latestRelease;

        /// <summary>
        /// Supported board types for firmware flashing.
        /// </summary>
        public enum BoardType
        {
            Unknown,
            ItsyBitsy,
            ProMicro
        }

        // Known bootloader drive names — matched as substrings of the upper-cased volume label.
        private static readonly string[] ItsyBitsyDriveNames = { "ITSY840BOOT", "ITSYBOOT", "FEATHERBOOT" };
        /// <summary>
        /// Upper-case, because the label is upper-cased before the substring match.
        /// </summary>
        private static readonly string[] ProMicroDriveNames = { "NICENANO", "NICE_NANO", "NRF52BOOT", "XIAO-SENSE", "PROMICRO", "SUPERMINI" };
        private static readonly string[] AllBootloaderDriveNames = ItsyBitsyDriveNames.Concat(ProMicroDriveNames).ToArray();

        /// <summary>
        /// Enters bootloader mode by sending the BOOTLOADER command via serial port
        /// The device will reboot into bootloader mode which appears as a USB drive
        /// </summary>
        public async Task<(bool success, string message)> EnterBootloaderViaCommandAsync(string portName)
        {
            try
            {
                // Sends the text command at 115200 baud with 2 s read and write timeouts.
                using (var port = new SerialPort(portName, 115200))
                {
                    port.ReadTimeout = 2000;
                    port.WriteTimeout = 2000;
                    port.Open();
                    
                    // Send BOOTLOADER command
                    port.WriteLine("BOOTLOADER");
                    
                    // Wait a bit for response
                    await Task.Delay(500);
                    
                    try
                    {
                        var response = port.ReadLine();
                        // Any reply containing OK counts; the method returns at once and leaves
                        // the drive wait to the caller.
                        if (response.Contains("OK"))
                        {
                            port.Close();
                            
                            // Device is entering bootloader mode - COM port will disconnect
                            // Wait for it to reboot and appear as USB drive
                            return (true, "Device entering bootloader mode...");
                        }
                    }
                    catch (TimeoutException)
                    {
                        // COM port probably already disconnecting
                    }
                    
                    // Reached on a timeout or a reply without OK; success is still reported
                    // because the command was written. False comes back only when opening or
                    // writing the port throws.
                    port.Close();
                    
                    // Wait a moment for device to reset
                    await Task.Delay(2000);
                    
                    return (true, "Bootloader command sent. Device should appear as USB drive.");
                }
            }
            catch (Exception ex)
            {
                return (false, "Failed to send bootloader command: " + ex.Message);
            }
        }

        /// <summary>
        /// Enters bootloader mode by opening the COM port at 1200 baud.
        /// Works for most Adafruit boards (Arduino SerialUSB-style touch).
        /// </summary>
        public async Task<(bool success, string message)> EnterBootloaderVia1200BaudAsync(string portName)
        {
            try
            {
                // Opening and closing the port at 1200 baud is the reset signal itself; no data is
                // sent. DTR is raised, then dropped while the port is open.
                using (var port = new SerialPort(portName, 1200))
                {
                    port.DtrEnable = true;
                    port.Open();
                    await Task.Delay(100);
                    port.DtrEnable = false;
                    port.Close();
                    // Gives the board time to reboot and mount before the caller polls for the
                    // drive.
                    await Task.Delay(3000);

                    return (true, "1200 baud touch sent. Device should appear as USB drive.");
                }
            }
            catch (Exception ex)
            {
                return (false, "1200 baud touch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits for a bootloader drive to appear, polling every <paramref name="pollMs"/> ms.
        /// </summary>
        public async Task<(bool found, string? drivePath, string? label, BoardType boardType)> WaitForBootloaderDriveAsync(int timeoutMs = 15000, int pollMs = 500)
        {
            // The number of checks is timeoutMs / pollMs, at least one: the defaults give 30
            // checks about 500 ms apart. pollMs must be above zero; 0 throws
            // DivideByZeroException.
            int attempts = Math.Max(1, timeoutMs / pollMs);
            for (int i = 0; i < attempts; i++)
            {
                var result = FindBootloaderDrive();
                if (result.found && !string.IsNullOrEmpty(result.drivePath))
                    return result;

                await Task.Delay(pollMs);
            }
            return (false, null, null, BoardType.Unknown);
        }

        /// <summary>
        /// Puts the device into bootloader mode using multiple strategies.
        /// Tries BOOTLOADER serial command first, then 1200 baud touch.
        /// </summary>
        public async Task<(bool success, string message)> EnterBootloaderModeAsync(string portName)
        {
            // If the command is sent but no drive mounts within 15 s, the 1200 baud touch still
            // runs, so the worst case waits roughly 38 s before reporting failure.
            var cmdResult = await EnterBootloaderViaCommandAsync(portName);
            if (cmdResult.success)
            {
                var mountedCmd = await WaitForBootloaderDriveAsync(timeoutMs: 15000, pollMs: 500);
                if (mountedCmd.found)
                    return (true, "Device is in bootloader mode (via BOOTLOADER command)");
            }

            var baudResult = await EnterBootloaderVia1200BaudAsync(portName);
            if (baudResult.success)
            {
                var mountedBaud = await WaitForBootloaderDriveAsync(timeoutMs: 15000, pollMs: 500);
                if (mountedBaud.found)
                    return (true, "Device is in bootloader mode (via 1200 baud touch)");
            }

            return (false, "Could not enter bootloader mode. Try double-tapping reset button.");
        }

        /// <summary>
        /// Tries to find a bootloader drive (UF2 mode) — looks for removable drives with known bootloader labels.
        /// The upper-cased volume label is checked for each known bootloader name.
        /// </summary>
        public (bool found, string? drivePath, string? label, BoardType boardType) FindBootloaderDrive()
        {
            try
            {
                var drives = DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    // IsReady is checked first because reading the label of a drive that is not
                    // ready throws.
                    if (drive.DriveType == DriveType.Removable && drive.IsReady)
                    {
                        // Upper-casing with the invariant culture keeps the match independent of
                        // the user's locale.
                        var label = drive.VolumeLabel?.ToUpperInvariant() ?? "";

                        // ItsyBitsy names are tried before ProMicro names, and the first matching
                        // drive ends the scan.
                        foreach (var name in ItsyBitsyDriveNames)
                        {
                            if (label.Contains(name))
                                return (true, drive.RootDirectory.FullName, drive.VolumeLabel, BoardType.ItsyBitsy);
                        }
                        foreach (var name in ProMicroDriveNames)
                        {
                            if (label.Contains(name))
                                return (true, drive.RootDirectory.FullName, drive.VolumeLabel, BoardType.ProMicro);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
            return (false, null, null, BoardType.Unknown);
        }

        /// <summary>
        /// Gets the firmware filename for a given board type
        /// </summary>
        public string GetFirmwareNameForBoard(BoardType board)
        {
            // Unknown falls to the ItsyBitsy file.
            return board switch
            {
                BoardType.ProMicro => ProMicroFirmwareName,
                _ => ItsyBitsyFirmwareName
            };
        }

        /// <summary>
        /// Gets human-readable board name
        /// </summary>
        public string GetBoardTypeName(BoardType board)
        {
            return board switch
            {
                BoardType.ItsyBitsy => "ItsyBitsy",
                BoardType.ProMicro => "Golfsimcontroller v1",
                _ => "Unknown board"
            };
        }

        /// <summary>
        /// Flashes firmware by copying the UF2 file, detecting the board type from the bootloader drive
        /// </summary>
        public async Task<(bool success, string message)> FlashFirmwareAsync(
            string bootloaderDrivePath, 
            IProgress<int>? progress = null)
        {
            // The board type comes from the first bootloader drive found, which is not matched
            // against bootloaderDrivePath. With none found, ItsyBitsy is used.
            var boardType = FindBootloaderDrive().boardType;
            if (boardType == BoardType.Unknown)
                boardType = BoardType.ItsyBitsy;
            return await FlashFirmwareAsync(bootloaderDrivePath, boardType, progress);
        }

        /// <summary>
        /// Flashes firmware for the given board type by copying the UF2 file to the bootloader drive
        /// </summary>
        public async Task<(bool success, string message)> FlashFirmwareAsync(
            string bootloaderDrivePath,
            BoardType boardType,
            IProgress<int>? progress = null)
        {
            try
            {
                var firmwareName = GetFirmwareNameForBoard(boardType);
                var boardName = GetBoardTypeName(boardType);
                var firmwarePath = GetEmbeddedFirmwarePath(boardType);
                if (string.IsNullOrEmpty(firmwarePath) || !File.Exists(firmwarePath))
                    return (false, $"Firmware file not found for {boardName}. Please ensure {firmwareName} is available.");

                var destinationPath = Path.Combine(bootloaderDrivePath, firmwareName);
                progress?.Report(10);

                var firmwareBytes = await File.ReadAllBytesAsync(firmwarePath);
                var totalBytes = firmwareBytes.Length;
                progress?.Report(30);

                // FileMode.Create overwrites a file of the same name. The write is chunked so
                // progress can advance.
                using (var destStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                {
                    const int bufferSize = 4096;
                    int bytesWritten = 0;

                    while (bytesWritten < totalBytes)
                    {
                        int chunkSize = Math.Min(bufferSize, totalBytes - bytesWritten);
                        await destStream.WriteAsync(firmwareBytes, bytesWritten, chunkSize);
                        bytesWritten += chunkSize;

                        // Writing spans 30 to 90 percent: with half the bytes written this reports
                        // 30 + 30 = 60.
                        var percent = 30 + (int)((bytesWritten / (double)totalBytes) * 60);
                        progress?.Report(percent);
                    }

                    await destStream.FlushAsync();
                }

                progress?.Report(95);
                // A short pause after the flush before reporting 100.
                await Task.Delay(500);
                progress?.Report(100);

                // The version shown is read from the bytes just written and falls back to
                // GetFirmwareVersion when none is found.
                return (true, $"Firmware v{DetectVersionFromBytes(firmwareBytes) ?? GetFirmwareVersion()} flashed to {boardName}! Device will reboot automatically.");
            }
            catch (IOException ex) when (ex.Message.Contains("being used"))
            {
                // Only IO errors whose message mentions "being used" land here; other IO errors go
                // to the general catch.
                return (false, "Drive is busy. Please try again.");
            }
            catch (Exception ex)
            {
                return (false, "Flash failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the board flavor for UF2 firmware package selection from the firmware version string alone.
        /// </summary>
        public BoardType InferBoardTypeFromFirmwareVersion(string? firmwareVersion)
        {
            return InferBoardType(firmwareVersion, null);
        }

        /// <summary>
        /// Resolves the board flavor for UF2 firmware package selection.
        /// Priority: firmware version string (-PM = v1) > device name; defaults to v1.
        /// </summary>
        public BoardType InferBoardType(string? firmwareVersion, string? deviceName)
        {
            // The version string wins over the device name: "2.7.10-PM" gives ProMicro whatever
            // the name. The match is a case-insensitive substring, so any version containing "pm"
            // counts.
            if (!string.IsNullOrEmpty(firmwareVersion))
            {
                if (firmwareVersion.Contains("PM", StringComparison.OrdinalIgnoreCase) ||
                    firmwareVersion.Contains("promicro", StringComparison.OrdinalIgnoreCase) ||
                    firmwareVersion.Contains("golfsim", StringComparison.OrdinalIgnoreCase))
                    return BoardType.ProMicro;
            }

            if (!string.IsNullOrEmpty(deviceName))
            {
                // Checked before the ProMicro names, so a name holding both "Itsy" and "GSPRO"
                // gives ItsyBitsy.
                if (deviceName.Contains("Itsy", StringComparison.OrdinalIgnoreCase))
                    return BoardType.ItsyBitsy;

                if (deviceName.Contains("Golfsim", StringComparison.OrdinalIgnoreCase) ||
                    deviceName.Contains("GSPRO", StringComparison.OrdinalIgnoreCase) ||
                    deviceName.Contains("Pro Micro", StringComparison.OrdinalIgnoreCase) ||
                    deviceName.Contains("nice", StringComparison.OrdinalIgnoreCase))
                    return BoardType.ProMicro;
            }

            // No match, or both inputs null or empty, gives ProMicro.
            return BoardType.ProMicro;
        }

        /// <summary>
        /// Returns the path to the extracted/embedded UF2 firmware for the given board type.
        /// </summary>
        public string? GetFirmwarePathForBoard(BoardType boardType)
        {
            return GetEmbeddedFirmwarePath(boardType);
        }

        /// <summary>
        /// Ensures the BLE OTA DFU package is available for Golfsimcontroller v1 (ProMicro) flashing.
        /// </summary>
        public Task<(bool success, string? packagePath, string? message)> EnsureDfuPackageAvailableAsync(
            BoardType boardType,
            IProgress<int>? progress = null)
        {
            progress?.Report(10);

            if (boardType != BoardType.ProMicro)
            {
                // Only ProMicro has a DFU package; any other board type fails here without looking
                // for files.
                return Task.FromResult<(bool success, string? packagePath, string? message)>((false, null, "Bluetooth OTA is currently available for Golfsimcontroller v1 only. Use USB Update Firmware for ItsyBitsy."));
            }

            // 1. Try local disk files first (dev builds + deploy output)
            var localPathCandidates = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware", ProMicroDfuPackageName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProMicroDfuPackageName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "firmware", ProMicroDfuPackageName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "..", "firmware", ProMicroDfuPackageName)
            };

            // The candidates are the firmware folder beside the executable, the executable folder,
            // and a firmware folder five or six levels up from the build output. GetFullPath
            // collapses the ".." segments, and the first existing file wins.
            foreach (var candidate in localPathCandidates)
            {
                var fullPath = Path.GetFullPath(candidate);
                if (File.Exists(fullPath))
                {
                    progress?.Report(100);
                    return Task.FromResult<(bool success, string? packagePath, string? message)>((true, fullPath, null));
                }
            }

            // 2. Try embedded resource (standalone exe path)
            progress?.Report(40);
            // Extraction rewrites the file on every call; the result is not cached.
            var embedded = ExtractEmbeddedResource(ProMicroDfuPackageName);
            if (!string.IsNullOrEmpty(embedded))
            {
                progress?.Report(100);
                return Task.FromResult<(bool success, string? packagePath, string? message)>((true, embedded, null));
            }

            return Task.FromResult<(bool success, string? packagePath, string? message)>((false, null, "Embedded DFU package not found (" + ProMicroDfuPackageName + ")."));
        }

        /// <summary>
        /// Extracts an embedded resource to local AppData and returns the path.
        /// </summary>
        private string? ExtractEmbeddedResource(string fileName)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Manifest resource names join the root namespace, the folder and the file name
                // with dots.
                var resourceName = "GSPROController.firmware." + fileName;
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                    return null;

                var tempFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GSPROController", "firmware");
                // Does nothing when the folder already exists.
                Directory.CreateDirectory(tempFolder);

                var tempPath = Path.Combine(tempFolder, fileName);
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(fileStream);
                }
                return tempPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the path to the embedded/downloaded firmware file for a board type.
        /// </summary>
        private string? GetEmbeddedFirmwarePath(BoardType boardType = BoardType.ItsyBitsy)
        {
            var firmwareName = GetFirmwareNameForBoard(boardType);

            // Check cache first
            if (_cachedFirmwarePaths.TryGetValue(boardType, out var cachedPath) && !string.IsNullOrEmpty(cachedPath) && File.Exists(cachedPath))
                return cachedPath;

            // First try local files
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // A cached path is used only while its file still exists, so a deleted extraction is
            // rebuilt. Once a path is cached, the local candidates below are not searched again.
            var candidatePaths = new[]
            {
                Path.Combine(baseDir, "firmware", firmwareName),
                Path.Combine(baseDir, firmwareName),
                Path.Combine(baseDir, "..", "..", "..", "..", "..", "firmware", firmwareName),
                Path.Combine(baseDir, "..", "..", "..", "..", "..", "..", "firmware", firmwareName)
            };

            foreach (var candidate in candidatePaths)
            {
                var fullPath = Path.GetFullPath(candidate);
                if (File.Exists(fullPath))
                    return fullPath;
            }

            // Then try embedded resource
            var embedded = ExtractEmbeddedFirmware(boardType);
            // Only the extracted path is cached; until then the local candidates are searched on
            // every call.
            if (!string.IsNullOrEmpty(embedded))
            {
                _cachedFirmwarePaths[boardType] = embedded;
                return embedded;
            }

            return null;
        }

        /// <summary>
        /// Extracts the embedded firmware to a temporary location.
        /// </summary>
        private string? ExtractEmbeddedFirmware(BoardType boardType = BoardType.ItsyBitsy)
        {
            try
            {
                var firmwareName = GetFirmwareNameForBoard(boardType);
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = $"GSPROController.firmware.{firmwareName}";

                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    _ = assembly.GetManifestResourceNames();
                    return null;
                }

                // Save to AppData for persistence
                var tempFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GSPROController", "firmware");
                Directory.CreateDirectory(tempFolder);

                var tempPath = Path.Combine(tempFolder, firmwareName);
                // Overwrites any earlier extraction of the same name.
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(fileStream);
                }

                return tempPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Ensures firmware is available - returns path to local file, or downloads it.
        /// </summary>
        public async Task<(bool success, string? firmwarePath, string? message)> EnsureFirmwareAvailableAsync(IProgress<int>? progress = null)
        {
            return await EnsureFirmwareAvailableAsync(BoardType.ItsyBitsy, progress);
        }

        /// <summary>
        /// Ensures firmware is available for specific board type.
        /// </summary>
        public async Task<(bool success, string? firmwarePath, string? message)> EnsureFirmwareAvailableAsync(
            BoardType boardType, 
            IProgress<int>? progress = null)
        {
            // First check if we have a local file (prefer local over download)
            var embeddedPath = GetEmbeddedFirmwarePath(boardType);
            // A local or embedded file always wins; Firestore is contacted only when neither
            // exists.
            if (!string.IsNullOrEmpty(embeddedPath) && File.Exists(embeddedPath))
                return (true, embeddedPath, null);

            progress?.Report(5);
            
            try
            {
                // Fetch release info from Firestore first
                var firebaseService = new FirebaseService();
                // Null on any Firestore failure, which leads to the hardcoded URL. Each call here
                // replaces the release kept for GetLatestReleaseInfoAsync.
                _latestRelease = await firebaseService.GetReleaseInfoAsync();
                
                // Use Firestore firmware URL or fallback to hardcoded value
                var firmwareUrl = _latestRelease?.FirmwareUrl ?? GitHubFirmwareUrl;
                var version = _latestRelease?.FirmwareVersion ?? GetFirmwareVersion();

                // A release document without firmwareUrl gives "" rather than null, so the ??
                // above does not catch it; this check does.
                if (string.IsNullOrEmpty(firmwareUrl))
                {
                    firmwareUrl = GitHubFirmwareUrl;
                    version = GetFirmwareVersion();
                }

                progress?.Report(15);

                var tempFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GSPROController", "firmware");
                Directory.CreateDirectory(tempFolder);

                // Cache filename by board type — non-ProMicro firmware is cached per version.
                var cacheFileName = boardType == BoardType.ProMicro
                    ? ProMicroFirmwareName
                    : "gspro_controller_v" + version + ".uf2";

                var firmwareFolder = Path.GetFullPath(tempFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var cachePath = Path.GetFullPath(Path.Combine(firmwareFolder, cacheFileName));
                // version comes from Firestore and goes into the file name: "2.7.10-PM" gives
                // gspro_controller_v2.7.10-PM.uf2, while a value holding separators or ".." would
                // leave the firmware folder and is rejected here. ProMicro always uses one fixed
                // name, so an existing ProMicro file is returned whatever the release version.
                if (!string.Equals(Path.GetDirectoryName(cachePath), firmwareFolder, StringComparison.OrdinalIgnoreCase))
                    return (false, null, "Invalid firmware version: " + version);

                // ProMicro fallback URL when no dedicated firmware URL is configured
                if (boardType == BoardType.ProMicro)
                {
                    // A release URL that points at the ItsyBitsy file is replaced, so ProMicro
                    // never downloads that image.
                    if (string.IsNullOrEmpty(_latestRelease?.FirmwareUrl) || firmwareUrl.Contains(ItsyBitsyFirmwareName, StringComparison.OrdinalIgnoreCase))
                        firmwareUrl = "https://downloads.example/firmware/gspro_controller_promicro.uf2";
                }

                // Check if already downloaded
                if (File.Exists(cachePath))
                {
                    // An earlier download is reused without contacting the server again.
                    _cachedFirmwarePaths[boardType] = cachePath;
                    return (true, cachePath, null);
                }

                // Download from URL (Firestore configured or hardcoded fallback)
                progress?.Report(20);
                
                // ResponseHeadersRead lets the body stream to disk instead of being buffered in
                // memory first.
                using (var response = await _httpClient.GetAsync(firmwareUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // Without Content-Length this is 0 and progress jumps from 20 straight to 100.
                    var totalBytes = response.Content.Headers.ContentLength ?? 0;
                    
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(cachePath + ".part", FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var buffer = new byte[8192];
                        long bytesRead = 0;
                        int read;
                        
                        while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, read);
                            bytesRead += read;
                            
                            if (totalBytes > 0)
                            {
                                // The download spans 20 to 95 percent: 4 MB of 8 MB reports 20 +
                                // 37 = 57.
                                var percent = 20 + (int)((bytesRead / (double)totalBytes) * 75);
                                progress?.Report(percent);
                            }
                        }
                    }
                }
                // The download goes to a .part file first, so a download that breaks off leaves no
                // cache file for later calls to take as firmware.
                File.Move(cachePath + ".part", cachePath, overwrite: true);
                
                progress?.Report(100);
                _cachedFirmwarePaths[boardType] = cachePath;
                return (true, cachePath, null);
            }
            catch (Exception ex)
            {
                return (false, null, "Failed to download firmware: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the latest release info from Firestore (version + download URL).
        /// </summary>
        public async Task<ReleaseInfo?> GetLatestReleaseInfoAsync()
        {
            // Fetched once per instance; a null result is not remembered, so a later call tries
            // again.
            _latestRelease ??= await new FirebaseService().GetReleaseInfoAsync();
            return _latestRelease;
        }

        /// <summary>
        /// Gets the firmware version matching the firmware's VERSION constant.
        /// Extracts it from the embedded firmware or a local file, or returns the fallback.
        /// </summary>
        public string GetFirmwareVersion()
        {
            if (!string.IsNullOrEmpty(_resolvedFirmwareVersion))
                return _resolvedFirmwareVersion;

            // Only ProMicro firmware is consulted, whatever board is attached: the embedded
            // resource, then a file on disk, then the fallback.
            _resolvedFirmwareVersion =
                DetectVersionFromEmbeddedResource(ProMicroFirmwareName) ??
                DetectVersionFromUf2Path(FindExistingFirmwareFile(BoardType.ProMicro)) ??
                FirmwareVersionFallback;
            return _resolvedFirmwareVersion;
        }

        /// <summary>
        /// Scans a UF2/bin file for a -PM or -MC version string.
        /// </summary>
        private static string? DetectVersionFromUf2Path(string? path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                return DetectVersionFromBytes(File.ReadAllBytes(path));
            }
            catch { return null; }
        }

        /// <summary>
        /// Scans an embedded firmware resource for a -PM or -MC version string.
        /// </summary>
        private static string? DetectVersionFromEmbeddedResource(string fileName)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream("GSPROController.firmware." + fileName);
                if (stream == null) return null;
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return DetectVersionFromBytes(ms.ToArray());
            }
            catch { return null; }
        }

        /// <summary>
        /// Matches strings like "2.7.10-PM"; a version without a -PM or -MC suffix is not found.
        /// </summary>
        private static readonly Regex BundledVersionRegex = new(@"\d+\.\d+\.\d+-(?:PM|MC)", RegexOptions.Compiled);

        private static string? DetectVersionFromBytes(byte[] bytes)
        {
            // Non-ASCII bytes decode to '?', so only a version stored as contiguous ASCII text is
            // found.
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            var matches = BundledVersionRegex.Matches(text);
            if (matches.Count == 0)
                return null;
            // The most frequent match wins. On a tie the value seen first in the file is kept,
            // since GroupBy keeps first-seen order and OrderByDescending is stable.
            return matches
                .Cast<Match>()
                .Select(m => m.Value)
                .GroupBy(v => v)
                .OrderByDescending(g => g.Count())
                .First()
                .Key;
        }

        /// <summary>
        /// Finds an existing firmware file on disk for the given board type (checks multiple locations).
        /// </summary>
        private string? FindExistingFirmwareFile(BoardType boardType)
        {
            var firmwareName = GetFirmwareNameForBoard(boardType);

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var candidatePaths = new[]
            {
                Path.Combine(baseDir, "firmware", firmwareName),
                Path.Combine(baseDir, firmwareName),
                Path.Combine(baseDir, "..", "..", "..", "..", "..", "firmware", firmwareName),
                Path.Combine(baseDir, "..", "..", "..", "..", "..", "..", "firmware", firmwareName)
            };

            foreach (var candidate in candidatePaths)
            {
                // A candidate that cannot form a valid path is skipped instead of ending the
                // search.
                try
                {
                    var fullPath = Path.GetFullPath(candidate);
                    if (File.Exists(fullPath))
                        return fullPath;
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Checks whether firmware is already available locally without downloading.
        /// </summary>
        public bool IsFirmwareAvailable()
        {
            // Only the ItsyBitsy image is checked.
            var path = GetEmbeddedFirmwarePath(BoardType.ItsyBitsy);
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        /// <summary>
        /// Gets the path to cached firmware if available. Returns empty string if not yet downloaded.
        /// </summary>
        public string GetFirmwarePath()
        {
            var path = GetEmbeddedFirmwarePath(BoardType.ItsyBitsy);
            return path ?? "";
        }
    }
}

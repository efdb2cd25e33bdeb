using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GSPROController.Services
{
    /// <summary>
    /// Handles firmware updates for GSPro Simulator Control via serial commands
    /// </summary>
    public class FirmwareUpdateService
    {
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// Each chunk is Base64-encoded before sending, so a full 512-byte chunk goes out as 684
        /// characters after the FW_CHUNK:index: prefix.
        /// </summary>
        private const int ChunkSize = 512;      // USB CDC buffer size
        /// <summary>
        /// 192 is a multiple of 3, so a full chunk encodes to exactly 256 Base64 characters with no
        /// padding.
        /// </summary>
        private const int BleChunkSize = 192;   // Base64 chunk that fits in 256 bytes
        private const int MaxRetries = 3;
        /// <summary>
        /// Applies to every attempt, so one unanswered command can take about 60.3 seconds: three
        /// 20-second tries plus 100 and 200 ms back-off.
        /// </summary>
        private const int TimeoutMs = 20000;

        public FirmwareUpdateService(IDeviceService deviceService)
        {
            _deviceService = deviceService;
        }

        /// <summary>
        /// Update firmware on the connected USB device
        /// </summary>
        /// <param name="firmwarePath">Path to the firmware binary file</param>
        /// <param name="progress">Progress reporter (0-100)</param>
        /// <param name="statusCallback">Status message callback</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="disconnectBleConnections">Whether to disconnect BLE devices before update (default: true for safety)</param>
        /// <param name="applyUpdate">Whether to apply the update and reboot (false = stay in update mode)</param>
        /// <returns>Success status and message</returns>
        public async Task<(bool success, string message)> UpdateFirmwareAsync(
            string firmwarePath,
            IProgress<int>? progress = null,
            Action<string>? statusCallback = null,
            CancellationToken cancellationToken = default,
            bool disconnectBleConnections = true,
            bool applyUpdate = true)
        {
            try
            {
                if (!File.Exists(firmwarePath))
                {
                    return (false, $"Firmware file not found: {firmwarePath}");
                }

                progress?.Report(0);

                // Step 0: Disconnect BLE connections before update (optional)
                // BLE radio can interfere with USB CDC communication during flash
                if (disconnectBleConnections)
                {
                    statusCallback?.Invoke("Disconnecting Bluetooth connections...");
                    // The result is ignored, so a failed or refused BLE_DISCONNECT does not stop
                    // the update.
                    await DisconnectBleAsync();
                    await Task.Delay(100, cancellationToken);
                }

                // Step 1: Read firmware file
                statusCallback?.Invoke("Reading firmware file...");
                progress?.Report(1);

                byte[] firmwareData = await File.ReadAllBytesAsync(firmwarePath, cancellationToken);
                // Rejecting an empty file also means totalChunks is at least 1, which the progress
                // division in the loop relies on.
                if (firmwareData.Length == 0)
                {
                    return (false, "Firmware file is empty");
                }

                // Step 2: Calculate checksum
                statusCallback?.Invoke("Calculating checksum...");
                progress?.Report(2);

                string checksum = CalculateSHA256(firmwareData);
                string version = ExtractVersionFromPath(firmwarePath);

                // Fallback: If version is unknown (0.0.0) and it's ProMicro, assume 2.6.1
                // This fixes the "downgrade" error for the known bad persistent state
                if (version == "0.0.0" && firmwarePath.Contains("promicro", StringComparison.OrdinalIgnoreCase))
                {
                    version = "2.6.1";
                }

                // Use smaller chunks for BLE mode to fit in 512-byte aggregated characteristic
                int transferChunkSize = disconnectBleConnections ? ChunkSize : BleChunkSize;
                // Ceiling division. A 1,000-byte file makes 2 chunks of 512 and 488 bytes, or 6
                // chunks (5 × 192 + 40) when the BLE flag is false.
                int totalChunks = (firmwareData.Length + transferChunkSize - 1) / transferChunkSize;

                statusCallback?.Invoke($"Firmware: {firmwareData.Length:N0} bytes, {totalChunks} chunks");
                progress?.Report(3);

                // Step 3: Start firmware update mode
                statusCallback?.Invoke("Initiating firmware update...");
                progress?.Report(5);

                // The version may be two-part, such as 1.2, because ExtractVersionFromPath accepts
                // that form.
                string startCommand = $"FW_START:{firmwareData.Length}:{checksum}:{version}";
                var (startSuccess, startResponse) = await SendCommandWithRetryAsync(startCommand, cancellationToken);

                // A DATA: reply passes the retry helper but is still rejected here, because only
                // OK:FW_READY counts as ready.
                if (!startSuccess || !startResponse.StartsWith("OK:FW_READY"))
                {
                    return (false, $"Device rejected update: {startResponse}");
                }

                statusCallback?.Invoke($"Device ready. Sending {totalChunks} chunks...");
                progress?.Report(10);

                // Step 4: Send firmware chunks
                for (int chunk = 0; chunk < totalChunks; chunk++)
                {
                    // Checked once per chunk, so a cancel takes effect between chunks and the
                    // catch below sends FW_CANCEL.
                    cancellationToken.ThrowIfCancellationRequested();

                    int offset = chunk * transferChunkSize;
                    int length = Math.Min(transferChunkSize, firmwareData.Length - offset);
                    byte[] chunkData = new byte[length];
                    Array.Copy(firmwareData, offset, chunkData, 0, length);

                    string base64Chunk = Convert.ToBase64String(chunkData);
                    // The chunk index travels with the data, so a retried send repeats the same
                    // index instead of advancing it.
                    string chunkCommand = $"FW_CHUNK:{chunk}:{base64Chunk}";

                    var (chunkSuccess, chunkResponse) = await SendCommandWithRetryAsync(chunkCommand, cancellationToken);

                    if (!chunkSuccess || !chunkResponse.StartsWith("OK:FW_ACK"))
                    {
                        return (false, $"Chunk {chunk} failed: {chunkResponse}");
                    }

                    // Update progress (10% to 90% for transfer)
                    int percentComplete = 10 + ((chunk + 1) * 80 / totalChunks);
                    // Integer arithmetic. With 3 chunks this reports 36, 63 and 90, ending at
                    // exactly 90 before validation reports 91.
                    progress?.Report(percentComplete);

                    // Update status every 10 chunks or on last chunk
                    if ((chunk + 1) % 10 == 0 || chunk == totalChunks - 1)
                    {
                        // Integer division truncates, so a 1,500-byte file shows 1KB / 1KB.
                        int bytesTransferred = (offset + length) / 1024;
                        int totalKB = firmwareData.Length / 1024;
                        statusCallback?.Invoke($"Uploading: {bytesTransferred}KB / {totalKB}KB ({chunk + 1}/{totalChunks} chunks)");
                    }
                }

                // Step 5: Validate firmware
                statusCallback?.Invoke("Validating firmware...");
                progress?.Report(91);

                // Sent only after every chunk got OK:FW_ACK. Any reply other than OK:FW_VALIDATED
                // ends the update before FW_APPLY.
                var (validateSuccess, validateResponse) = await SendCommandWithRetryAsync("FW_COMPLETE", cancellationToken);

                if (!validateSuccess || !validateResponse.StartsWith("OK:FW_VALIDATED"))
                {
                    return (false, $"Validation failed: {validateResponse}");
                }

                progress?.Report(95);
                statusCallback?.Invoke("Firmware validated successfully!");

                // If not applying update, stop here (for USB testing)
                if (!applyUpdate)
                {
                    progress?.Report(100);
                    return (true, "Firmware transferred and validated on device.");
                }

                // Step 6: Apply and reboot
                statusCallback?.Invoke("Applying update (device will reboot)...");
                // FW_APPLY is sent once, without the retry helper, and its reply is not checked.
                // An exception from it still lands in the general catch and is reported as
                // failure.
                progress?.Report(98);

                // Send FW_APPLY - device will reboot immediately and may not respond
                // We ignore the result since device reboots
                await _deviceService.SendCommandAsync("FW_APPLY", TimeoutMs);

                // Device is rebooting - connection will be lost
                await Task.Delay(500, cancellationToken);

                progress?.Report(100);
                statusCallback?.Invoke("Update complete! Device is rebooting...");

                return (true, "Firmware update successful! Device is rebooting with new firmware.");
            }
            catch (OperationCanceledException)
            {
                // Send FW_CANCEL to device to exit update mode
                try { await _deviceService.SendCommandAsync("FW_CANCEL", 2000); } catch { }
                // Cancellations from Task.Delay arrive here too, because TaskCanceledException
                // derives from OperationCanceledException.
                return (false, "Update cancelled");
            }
            catch (Exception ex)
            {
                // Send FW_CANCEL to device to exit update mode
                try { await _deviceService.SendCommandAsync("FW_CANCEL", 2000); } catch { }
                // Errors from FW_CANCEL are swallowed, so the original failure message is the one
                // returned.
                return (false, $"Update failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Query firmware update status from device
        /// </summary>
        public async Task<FirmwareUpdateStatus?> GetStatusAsync()
        {
            try
            {
                // Any exception, a non-DATA reply or malformed JSON yields null.
                var response = await _deviceService.SendCommandAsync("FW_STATUS", 2000);
                if (response?.StartsWith("DATA:") == true)
                {
                    // Substring(5) drops the DATA: prefix. Default options match names
                    // case-sensitively, so the JSON keys must be State, Progress, Received, Total
                    // and Error exactly.
                    return System.Text.Json.JsonSerializer.Deserialize<FirmwareUpdateStatus>(response.Substring(5));
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Cancel an in-progress firmware update
        /// </summary>
        public async Task CancelUpdateAsync()
        {
            // Unlike the other device calls here, exceptions from this one reach the caller.
            await _deviceService.SendCommandAsync("FW_CANCEL", 2000);
        }

        /// <summary>
        /// Disconnect all BLE connections on the device.
        /// Call this before update if re-flashing to clear any persistent state.
        /// </summary>
        public async Task<bool> DisconnectBleAsync()
        {
            try
            {
                var response = await _deviceService.SendCommandAsync("BLE_DISCONNECT", 2000);
                // True only for a reply starting with OK:. A null reply, any other reply or an
                // exception gives false.
                return response?.StartsWith("OK:") == true;
            }
            catch { }
            return false;
        }

        private static string CalculateSHA256(byte[] data)
        {
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(data);
            // Lowercase hex without separators: the 32-byte hash becomes 64 characters, and AB-CD
            // becomes abcd.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        private static string ExtractVersionFromPath(string path)
        {
            // Try to extract version from filename: gsprocontroller_v2.6.1.bin
            var filename = Path.GetFileNameWithoutExtension(path);
            // The first underscore or v followed by digits wins. gsprocontroller_v2.6.1 matches at
            // the v and yields 2.6.1, and fw_1.2 yields 1.2.
            var match = System.Text.RegularExpressions.Regex.Match(filename, @"[_v](\d+\.\d+\.?\d*)");
            return match.Success ? match.Groups[1].Value : "0.0.0";
        }

        private async Task<(bool success, string response)> SendCommandWithRetryAsync(
            string command,
            CancellationToken cancellationToken)
        {
            string lastError = "No response";

            for (int attempt = 0; attempt < MaxRetries; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    string? response = await _deviceService.SendCommandAsync(command, TimeoutMs);

                    if (!string.IsNullOrEmpty(response))
                    {
                        // OK: and DATA: count as success and ERROR: as a definite refusal. Both
                        // return at once without retrying.
                        if (response.StartsWith("OK:") || response.StartsWith("DATA:"))
                        {
                            return (true, response);
                        }
                        else if (response.StartsWith("ERROR:"))
                        {
                            return (false, response);
                        }
                        // Any other non-empty reply is retried, just like a timeout.
                        lastError = response;
                    }
                    else
                    {
                        lastError = "Empty response";
                    }
                }
                catch (TimeoutException)
                {
                    lastError = "Timeout";
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                }

                // Wait before retry (linear backoff)
                if (attempt < MaxRetries - 1)
                {
                    // Waits 100 ms, then 200 ms. No delay follows the last attempt.
                    await Task.Delay(100 * (attempt + 1), cancellationToken);
                }
            }

            // Always starts with ERROR:, so the callers' OK: prefix checks fail once retries are
            // exhausted.
            return (false, $"ERROR:{lastError} after {MaxRetries} attempts");
        }
    }

    /// <summary>
    /// Firmware update status from device
    /// </summary>
    public class FirmwareUpdateStatus
    {
        public string? State { get; set; }
        public int Progress { get; set; }
        public long Received { get; set; }
        public long Total { get; set; }
        public int Error { get; set; }
    }
}

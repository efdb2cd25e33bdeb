/*
 * Manages a separate FocusHelper executable for the current user. Install looks for a copy shipped
 * with the app, in three places: beside the running exe, in a sibling project's build output, or
 * as an embedded resource extracted to temp. It copies that file into a LocalApplicationData
 * folder. Start installs on demand and then launches the helper, and Stop ends every process with
 * its name. WriteFocusConfig writes a JSON file into the same folder and then sends "RELOAD" over
 * the local named pipe that PingHelperAsync uses. All paths are static, so every instance shares
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace GSPROController.Services
{
    public sealed class FocusHelperService
    {
        /// <summary>
        /// PingHelperAsync connects to a pipe of this name on the local machine, so a listener must
        /// use the same name for any command to arrive.
        /// </summary>
        public const string PipeName = "GolfSimController.FocusHelper";

        /// <summary>
        /// Per-user LocalApplicationData, not the roaming ApplicationData folder ProfileService
        /// uses, so the two services never share a directory.
        /// </summary>
        public static string ConfigDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GolfSimController");

        public static string InstallDirectory =>
            Path.Combine(ConfigDirectory, "FocusHelper");

        public static string ConfigPath =>
            Path.Combine(ConfigDirectory, "focus-helper.json");

        public static string InstalledExePath =>
            Path.Combine(InstallDirectory, "FocusHelper.exe");

        public bool IsInstalled => File.Exists(InstalledExePath);

        /// <summary>
        /// Matches by the name "FocusHelper" taken from the exe file name, so a process of that
        /// name started from any other path also counts as running.
        /// </summary>
        public bool IsRunning => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstalledExePath)).Length > 0;

        public (bool success, string message) Install()
        {
            try
            {
                Directory.CreateDirectory(InstallDirectory);

                var sourcePath = FindBundledHelperExe();
                if (sourcePath == null)
                {
                    return (false, "FocusHelper.exe was not found next to the app.\nRebuild/publish the app so the helper is included.");
                }

                // overwrite: true replaces an earlier copy. If the target cannot be written, for
                // example while that copy is running, the exception reaches the catch below and
                // its message is returned.
                File.Copy(sourcePath, InstalledExePath, overwrite: true);
                return (true, "Installed to:\n" + InstalledExePath);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public (bool success, string message) Start()
        {
            try
            {
                if (!IsInstalled)
                {
                    // On a failed install, Start hands back the install result unchanged.
                    var installResult = Install();
                    if (!installResult.success) return installResult;
                }

                // Checked after installing so a second instance is not launched; an already
                // running helper counts as success.
                if (IsRunning)
                {
                    return (true, "Focus Helper is already running.");
                }

                var psi = new ProcessStartInfo
                {
                    FileName = InstalledExePath,
                    UseShellExecute = true,
                    WorkingDirectory = InstallDirectory
                };

                Process.Start(psi);
                return (true, "Focus Helper started (beta). Check the system tray.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public (bool success, string message) Stop()
        {
            try
            {
                var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstalledExePath));
                if (processes.Length == 0)
                {
                    return (true, "Focus Helper is not running.");
                }

                string? failure = null;
                foreach (var process in processes)
                {
                    try
                    {
                        using (process)
                        {
                            // CloseMainWindow only asks. A process with no main window, or one
                            // that ignores the request, is killed together with its child
                            // processes after 1.5 seconds.
                            process.CloseMainWindow();
                            if (!process.WaitForExit(1500))
                            {
                                process.Kill(entireProcessTree: true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The other helpers are still stopped; the failure is reported after.
                        failure = ex.Message;
                    }
                }

                // Reports success only if no process threw; otherwise it returns the last failure
                // message, even though the others may have stopped.
                return failure == null ? (true, "Focus Helper stopped.") : (false, failure);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other members it has no catch, so folder and file errors reach the caller.
        /// </summary>
        public void WriteFocusConfig(bool enabled, string processName, string profileName, string? windowTitleContains = null)
        {
            Directory.CreateDirectory(ConfigDirectory);

            // Path.GetFileName drops any folder: "C:\Games\sim.exe" gives "sim.exe", a bare name
            // stays as it is, and null gives "".
            var normalizedProcess = Path.GetFileName(processName ?? string.Empty);
            // Enabled is forced false when no process name is left, even if the caller passed
            // true.
            var config = new FocusHelperConfigDto
            {
                Enabled = enabled && !string.IsNullOrWhiteSpace(normalizedProcess),
                ProcessName = normalizedProcess,
                WindowTitleContains = windowTitleContains ?? string.Empty,
                ProfileName = profileName ?? string.Empty
            };

            // Keys come from the JsonPropertyName attributes on the DTO, so the file uses
            // camelCase names.
            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigPath, json);

            // Not awaited, so the method returns before the ping ends; PingHelperAsync swallows
            // every error, so a helper that is not running does not fail the save.
            _ = PingHelperAsync("RELOAD");
        }

        /// <summary>
        /// Sends one newline-terminated UTF-8 command. Connecting waits at most 500 ms and any
        /// failure is swallowed, so the caller never learns whether the command arrived.
        /// </summary>
        public async Task PingHelperAsync(string command = "FOCUS")
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.Out,
                    PipeOptions.Asynchronous);

                await client.ConnectAsync(500);
                var bytes = Encoding.UTF8.GetBytes(command + "\n");
                await client.WriteAsync(bytes);
                await client.FlushAsync();
            }
            catch
            {
                // Fire-and-forget; helper may not be running
            }
        }

        private static string? FindBundledHelperExe()
        {
            var candidates = new List<string>();

            // 1. Alongside the main executable
            var mainExe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(mainExe))
            {
                var mainDir = Path.GetDirectoryName(mainExe);
                if (!string.IsNullOrWhiteSpace(mainDir))
                    candidates.Add(mainDir);
            }

            // 2. App base (single-file extract / build output)
            if (!string.IsNullOrWhiteSpace(AppContext.BaseDirectory))
                candidates.Add(AppContext.BaseDirectory);

            foreach (var baseDir in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var sameDir = Path.Combine(baseDir, "FocusHelper.exe");
                if (File.Exists(sameDir))
                    return sameDir;
            }

            // 3. Development: sibling helper project build output
            foreach (var config in new[] { "Release", "Debug" })
            {
                // Release output is tried before Debug, and within each, the publish folder is
                // tried before the plain build folders.
                foreach (var rel in new[]
                {
                    Path.Combine("FocusHelper", "bin", config, "net8.0-windows", "win-x64", "publish", "FocusHelper.exe"),
                    Path.Combine("FocusHelper", "bin", config, "net8.0-windows", "win-x64", "FocusHelper.exe"),
                    Path.Combine("FocusHelper", "bin", config, "net8.0-windows", "FocusHelper.exe")
                })
                {
                    // Goes up four levels from the app base. For example,
                    // "C:\src\App\bin\Release\net8.0-windows\" steps through Release, bin and App
                    // up to "C:\src", then into "C:\src\FocusHelper\bin\...".
                    var devPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", rel));
                    if (File.Exists(devPath))
                        return devPath;
                }
            }

            // 4. Embedded resource extract to temp
            var assembly = typeof(FocusHelperService).Assembly;
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("FocusHelper.exe", StringComparison.OrdinalIgnoreCase));

            if (resourceName != null)
            {
                // Fixed file name, so each call overwrites the previous extract, and Install then
                // copies from this temp file.
                var tempPath = Path.Combine(Path.GetTempPath(), "GolfSimController_FocusHelper.exe");
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                {
                    using var file = File.Create(tempPath);
                    stream.CopyTo(file);
                    return tempPath;
                }
            }

            return null;
        }

        private sealed class FocusHelperConfigDto
        {
            [JsonPropertyName("enabled")]
            public bool Enabled { get; set; }

            [JsonPropertyName("processName")]
            public string ProcessName { get; set; } = string.Empty;

            [JsonPropertyName("windowTitleContains")]
            public string WindowTitleContains { get; set; } = string.Empty;

            [JsonPropertyName("profileName")]
            public string ProfileName { get; set; } = string.Empty;
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace GSPROController.Services
{
    /// <summary>
    /// An app release newer than the running one.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string CurrentVersion { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public bool IsMandatory { get; set; }
    }

    /// <summary>
    /// Checks releases/latest in Firestore for a newer app, then downloads and starts its installer.
    /// </summary>
    public class UpdateService
    {
        private static readonly HttpClient HttpClient = new();
        private readonly FirebaseService _firebaseService = new();

        public event EventHandler<int>? DownloadProgress;
        public event EventHandler<string>? UpdateError;

        public static Version CurrentVersion => typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

        /// <summary>
        /// Null when the release info cannot be read, names no download, or is not newer.
        /// </summary>
        public async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            var release = await _firebaseService.GetReleaseInfoAsync();
            if (release == null || string.IsNullOrEmpty(release.AppDownloadUrl) ||
                !Version.TryParse(release.AppVersion, out var latest) || latest <= CurrentVersion)
                return null;

            return new UpdateInfo
            {
                Version = release.AppVersion,
                CurrentVersion = CurrentVersion.ToString(3),
                ReleaseNotes = release.ReleaseNotes ?? "",
                DownloadUrl = release.AppDownloadUrl
            };
        }

        /// <summary>
        /// Downloads the installer into the temp folder, reporting percent to both the event and
        /// progress, then starts it. On failure UpdateError is raised and false returned.
        /// </summary>
        public async Task<bool> DownloadAndInstallAsync(UpdateInfo updateInfo, IProgress<int>? progress = null)
        {
            try
            {
                var fileName = Path.GetFileName(new Uri(updateInfo.DownloadUrl).LocalPath);
                var installerPath = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "GSPROControllerSetup.exe" : fileName);

                using (var response = await HttpClient.GetAsync(updateInfo.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var totalBytes = response.Content.Headers.ContentLength ?? 0;

                    using var contentStream = await response.Content.ReadAsStreamAsync();
                    using var fileStream = File.Create(installerPath);
                    var buffer = new byte[81920];
                    long bytesRead = 0;
                    int read;
                    while ((read = await contentStream.ReadAsync(buffer)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, read));
                        bytesRead += read;
                        if (totalBytes > 0)
                            ReportProgress((int)(bytesRead * 100 / totalBytes), progress);
                    }
                }
                ReportProgress(100, progress);

                // The installer is a Windows program; elsewhere the download is where it ends.
                if (OperatingSystem.IsWindows())
                    Process.Start(new ProcessStartInfo { FileName = installerPath, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                UpdateError?.Invoke(this, "Update failed: " + ex.Message);
                return false;
            }
        }

        private void ReportProgress(int percent, IProgress<int>? progress)
        {
            DownloadProgress?.Invoke(this, percent);
            progress?.Report(percent);
        }
    }
}

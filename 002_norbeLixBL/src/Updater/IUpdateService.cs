using norbeLix.Updater.Models;

namespace norbeLix.Updater;

public interface IUpdateService
{
    /// <summary>
    /// The update manifest's content, or null when there is none.
    /// </summary>
    Task<UpdateInfo?> CheckForUpdateAsync();

    /// <summary>
    /// Streams the installer to filePath, reporting progress. False when the download failed or
    /// was cancelled.
    /// </summary>
    Task<bool> DownloadUpdateAsync(string url, string filePath, IProgress<DownloadProgress> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Starts the downloaded installer.
    /// </summary>
    void InstallUpdate(string filePath);
}

/*
 * Fetches a JSON manifest and resolves its installer address against the manifest's own address.
 * It streams the installer to disk with a progress report per chunk and launches the written file
 * through the shell. The methods share only a static HttpClient and hold no other state.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using norbeLix.Updater.Models;

namespace norbeLix.Updater;

/// <summary>
/// Reads the update manifest (latest.json) and downloads and starts the installer it names. The
/// manifest's address is NORBELIX_UPDATE_URL when set; a relative DownloadUrl is taken relative to it.
/// </summary>
public class UpdateService : IUpdateService
{
    private const string _defaultManifestUrl = "https://updates.example/norbelix/latest.json";
    private static readonly HttpClient _httpClient = new();

    /// <summary>
    /// Read on each use, so a change to the environment variable takes effect at the next call; an
    /// empty value falls back to the default.
    /// </summary>
    private static Uri ManifestUri => new(Environment.GetEnvironmentVariable("NORBELIX_UPDATE_URL") is { Length: > 0 } url
        ? url
        : _defaultManifestUrl);

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        using var response = await _httpClient.GetAsync(ManifestUri);
        // A failed status gives null, the same as no update; a network failure is not caught here
        // and throws to the caller.
        if (!response.IsSuccessStatusCode)
            return null;

        var updateInfo = await response.Content.ReadFromJsonAsync<UpdateInfo>();
        if (updateInfo != null)
            updateInfo.DownloadUrl = new Uri(ManifestUri, updateInfo.DownloadUrl).ToString();
        return updateInfo;
    }

    public async Task<bool> DownloadUpdateAsync(string url, string filePath, IProgress<DownloadProgress> progress, CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return false;

            // Null when the server sends no Content-Length; ProgressPercentage then stays 0 and
            // TotalMB is null.
            var totalBytes = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = File.Create(filePath);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                // One report per chunk read, each at most 81,920 bytes, with the running total.
                progress.Report(new DownloadProgress { BytesReceived = received, TotalBytes = totalBytes });
            }
            return true;
        }
        catch (Exception)
        {
            // A failed or cancelled download leaves no partial installer behind.
            if (File.Exists(filePath))
                File.Delete(filePath);
            return false;
        }
    }

    public void InstallUpdate(string filePath)
    {
        // UseShellExecute has the shell open the file by its type; Process.Start returns without
        // waiting for the installer.
        Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
    }
}

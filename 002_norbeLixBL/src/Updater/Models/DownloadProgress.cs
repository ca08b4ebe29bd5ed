/*
 * A snapshot of download progress, from which percentage and megabyte figures are derived.
 */
namespace norbeLix.Updater.Models;

public class DownloadProgress
{
    public long BytesReceived { get; init; }
    public long? TotalBytes { get; init; }

    /// <summary>
    /// 0–100; 0 while the total size is unknown.
    /// </summary>
    public double ProgressPercentage => TotalBytes is > 0 ? BytesReceived * 100.0 / TotalBytes.Value : 0;

    /// <summary>
    /// 1048576 is 2^20, so 5,242,880 bytes gives 5.0, rounded to two places.
    /// </summary>
    public double DownloadedMB => Math.Round(BytesReceived / 1048576.0, 2);
    public double? TotalMB => TotalBytes.HasValue ? Math.Round(TotalBytes.Value / 1048576.0, 2) : null;
}

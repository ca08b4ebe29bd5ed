/*
 * Content of the update manifest: version, installer address and name, and whether mandatory.
 */
namespace norbeLix.Updater.Models;

public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string InstallerName { get; set; } = "";
    public bool Mandatory { get; set; }
}

/*
 * Stores string settings under one subkey of HKEY_CURRENT_USER through a private getter and setter
 * pair. Each call opens and closes the key itself.
 */
using Microsoft.Win32;

namespace norbeLix.BL.Utils;

/// <summary>
/// The app's settings under the current user's registry key. A Get returns null when the value is
/// absent.
/// </summary>
public static class RegistryUtil
{
    private const string _appKey = @"Software\norbeLix";

    public static string? GetBaseStudyFolder() => GetValue("BaseStudyFolder");
    public static void SetBaseStudyFolder(string folder) => SetValue("BaseStudyFolder", folder);

    public static string? GetRInstallationFolder() => GetValue("RInstallationFolder");
    public static void SetRInstallationFolder(string folder) => SetValue("RInstallationFolder", folder);

    public static string? GetProductVersion() => GetValue("ProductVersion");
    public static void SetProductVersion(string version) => SetValue("ProductVersion", version);

    public static string? GetAnalyticsEnabled() => GetValue("AnalyticsEnabled");

    public static string? GetIgnoredUpdateVersion() => GetValue("IgnoredUpdateVersion");
    public static void SetIgnoredUpdateVersion(string version) => SetValue("IgnoredUpdateVersion", version);

    private static string? GetValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_appKey);
        // Null both when the subkey does not exist yet and when the value is missing; a non-string
        // value comes back through ToString.
        return key?.GetValue(name)?.ToString();
    }

    private static void SetValue(string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_appKey);
        // CreateSubKey opens the key or creates it on first write, so a set never needs the key to
        // exist beforehand.
        key.SetValue(name, value);
    }
}

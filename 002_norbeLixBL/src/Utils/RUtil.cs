using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace norbeLix.BL.Utils;

public static class RUtil
{
    private static readonly Version _minimumRVersion = new(4, 0);

    /// <summary>
    /// A folder is an R installation when it holds bin/R.exe.
    /// </summary>
    public static bool CheckRLocation(string? folder) =>
        !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, "bin", "R.exe"));

    public static bool IsRInstalled() => CheckRLocation(RegistryUtil.GetRInstallationFolder());

    /// <summary>
    /// The install path of the newest R that the R installer recorded under R-core\R, or null.
    /// </summary>
    public static string? FindLatestRVersionPath()
    {
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            using var rKey = hive.OpenSubKey(@"SOFTWARE\R-core\R");
            if (rKey == null)
                continue;
            var latest = rKey.GetSubKeyNames()
                .Select(name => (Name: name, Version: Version.TryParse(name, out var v) ? v : null))
                .Where(r => r.Version != null)
                .OrderByDescending(r => r.Version)
                .FirstOrDefault();
            if (latest.Name == null)
                continue;
            using var versionKey = rKey.OpenSubKey(latest.Name);
            var installPath = versionKey?.GetValue("InstallPath")?.ToString();
            if (!string.IsNullOrEmpty(installPath))
                return installPath;
        }
        return null;
    }

    /// <summary>
    /// Asks the R in the folder for its version and checks that it is 4.0 or newer.
    /// </summary>
    public static bool IsRVersionAtLeast(string folder)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(folder, "bin", "R.exe"),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("--version");
            using var process = Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            var match = Regex.Match(output, @"R version (\d+\.\d+(\.\d+)?)");
            return match.Success && Version.Parse(match.Groups[1].Value) >= _minimumRVersion;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

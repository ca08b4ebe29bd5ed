using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace norbeLix.Tests;

/// <summary>
/// Temp folders and a fresh registry stand-in file for each test.
/// </summary>
public static class TestEnv
{
    /// <summary>
    /// The host's UI thread with its MAUI dispatcher, shared by every test that builds views.
    /// </summary>
    public static readonly norbeLix.HeadlessHost.UiThread Ui = new();

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "norbelix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void FreshRegistry() =>
        Environment.SetEnvironmentVariable("NORBELIX_REGISTRY", Path.Combine(TempDir(), "registry.json"));

    /// <summary>
    /// An executable script at the path.
    /// </summary>
    public static void WriteScript(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "norbeLix.slnx")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>
    /// A small RCC file of one sample.
    /// </summary>
    public static string WriteRcc(string folder, string id, int scale, string cartridge = "CART1") 
    {
        var path = Path.Combine(folder, id + ".RCC");
        File.WriteAllText(path, $"""
            <Header>
            FileVersion,1.7
            </Header>
            <Sample_Attributes>
            ID,{id}
            GeneRLF,NS_Test_C1
            </Sample_Attributes>
            <Lane_Attributes>
            ID,1
            CartridgeID,{cartridge}
            </Lane_Attributes>
            <Code_Summary>
            CodeClass,Name,Accession,Count
            Positive,POS_A(128),ERCC_00117.1,{5000 * scale}
            Positive,POS_B(32),ERCC_00112.1,{1600 * scale}
            Negative,NEG_A(0),ERCC_00096.1,{7 + scale}
            Housekeeping,GAPDH,NM_002046.3,{2000 * scale}
            Housekeeping,ACTB,NM_001101.2,{3100 * scale}
            Endogenous,CD4,NM_000616.4,{120 + 40 * scale}
            Endogenous,IL6,NM_000600.1,{30 * scale + 5}
            </Code_Summary>
            """);
        return path;
    }

    /// <summary>
    /// Saves stubs/R as the R installation, as RAvailabilityAlertPopup does.
    /// </summary>
    public static void UseStubR() =>
        norbeLix.BL.Utils.RegistryUtil.SetRInstallationFolder(Path.Combine(RepoRoot, "stubs", "R"));
}

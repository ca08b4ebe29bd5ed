/*
 * Checks the static helpers on small inputs. It covers CsvUtil's header-keyed parsing, ValueUtil's
 * boolean normalisation for R, FileUtil's path comparison, RegistryUtil's stored settings, and
 * RUtil's lookup of an R installation and its version. Tests that touch the registry reset it
 * first. The R tests fake installations with scripts at bin/R.exe that print a version line.
 */
using norbeLix.BL.Utils;

namespace norbeLix.Tests.BL;

public class UtilsTests
{
    [Fact]
    public void CsvWithHeaders_ReadsQuotedFieldsAndRaggedRows()
    {
        // Covers a quoted comma, doubled quotes, a quoted field spanning two lines, a blank line
        // and a row with fewer fields than the header.
        string[] lines =
        [
            "unique_id,display_id,note",
            "S1,\"Sample, one\",\"said \"\"hi\"\"\"",
            "S2,\"two",
            "lines\"",
            "",
            "S3"
        ];

        var rows = CsvUtil.ParseCsvWithHeaders(lines);

        // Three records are expected: the split field is joined with \n, the blank line yields no
        // row, and short rows carry keys only for the fields they have.
        Assert.Equal(3, rows.Count);
        Assert.Equal("Sample, one", rows[0]["display_id"]);
        Assert.Equal("said \"hi\"", rows[0]["note"]);
        Assert.Equal("two\nlines", rows[1]["display_id"]);
        Assert.False(rows[1].ContainsKey("note"));
        Assert.Equal(["unique_id"], rows[2].Keys);
        Assert.Equal(["unique_id", "display_id", "note"], CsvUtil.ParseHeaders(lines)!);
    }

    [Fact]
    public void RccAndPipelineCsv_MapColumnsByHeader()
    {
        // The header lists filename before path, so the expected values show that columns are
        // matched by name, not by position.
        var rcc = CsvUtil.ParseRccCsv([
            "filename,path,id_from_rcc,cartridge,rlf,analyte,unique_sample_id,batch,is_reference,protein_prep_batch",
            "a.RCC,/d/a.RCC,ID1,C1,R1,mRNA,U1,1,FALSE,"
        ]);
        var pipeline = CsvUtil.ParsePipelineCsv([
            "Module,Name,Variables,Sample_Subset,Module_Specific,Plot_Type,Plot_Width_Factor,Plot_Height_Factor",
            "Normalization,norm,a::b,,mRNA_selectHKs,svg,1,2"
        ]);

        Assert.Equal(("/d/a.RCC", "a.RCC", "U1", ""), (rcc[0].Path, rcc[0].Filename, rcc[0].UniqueSampleId, rcc[0].ProteinPrepBatch));
        // Index 2 is the Variables column.
        Assert.Equal("a::b", pipeline[0].GetValueByIndex(2));
        Assert.Equal("2", pipeline[0].PlotHeightFactor);
        // A missing file gives null rather than an exception.
        Assert.Null(CsvUtil.LoadFile(Path.Combine(TestEnv.TempDir(), "missing.csv")));
    }

    /// <summary>
    /// True and false words are recognised after trimming and regardless of case; empty and null
    /// count as FALSE, and any unrecognised value comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("true", "TRUE")]
    [InlineData(" Yes ", "TRUE")]
    [InlineData("0", "FALSE")]
    [InlineData("", "FALSE")]
    [InlineData(null, "FALSE")]
    [InlineData("maybe", "maybe")]
    public void BooleansForR(string? value, string expected) =>
        Assert.Equal(expected, ValueUtil.ValidateAndNormalizeBooleansForR(value));

    [Fact]
    public void PathEquals_IgnoresCaseRelativePartsAndTrailingSeparator()
    {
        var dir = TestEnv.TempDir();

        // The second path goes into x and back out, and differs from the first only in case.
        Assert.True(FileUtil.PathEquals(Path.Combine(dir, "A.RCC"), Path.Combine(dir, "x", "..", "a.rcc")));
        Assert.True(FileUtil.PathEquals(dir + "/", dir));
        Assert.False(FileUtil.PathEquals(Path.Combine(dir, "a.RCC"), Path.Combine(dir, "b.RCC")));
        // A null path does not equal a real one.
        Assert.False(FileUtil.PathEquals(null, dir));
    }

    [Fact]
    public void Registry_SetValueReadsBack_AbsentIsNull()
    {
        TestEnv.FreshRegistry();

        // On a fresh registry nothing is set, and settings that were never written stay null.
        Assert.Null(RegistryUtil.GetBaseStudyFolder());
        RegistryUtil.SetBaseStudyFolder("/data/studies");
        RegistryUtil.SetIgnoredUpdateVersion("2.0.0");

        Assert.Equal("/data/studies", RegistryUtil.GetBaseStudyFolder());
        Assert.Equal("2.0.0", RegistryUtil.GetIgnoredUpdateVersion());
        Assert.Null(RegistryUtil.GetAnalyticsEnabled());
    }

    [Fact]
    public void RLocationAndVersion()
    {
        TestEnv.FreshRegistry();
        var empty = TestEnv.TempDir();
        var oldR = TestEnv.TempDir();
        var newR = TestEnv.TempDir();
        TestEnv.WriteScript(Path.Combine(oldR, "bin", "R.exe"), "echo 'R version 3.6.3 (2020-02-29) -- \"Holding the Windsock\"'");
        TestEnv.WriteScript(Path.Combine(newR, "bin", "R.exe"), "echo 'R version 4.3.1 (2023-06-16) -- \"Beagle Scouts\"'");

        // CheckRLocation accepts a folder with bin/R.exe whatever its version, so the 3.6.3 folder
        // passes it but fails the version check. 4.3.1 meets the required version, and a folder
        // without R.exe fails both checks.
        Assert.False(RUtil.CheckRLocation(empty));
        Assert.True(RUtil.CheckRLocation(oldR));
        Assert.False(RUtil.IsRVersionAtLeast(oldR));
        Assert.True(RUtil.IsRVersionAtLeast(newR));
        Assert.False(RUtil.IsRVersionAtLeast(empty));

        // IsRInstalled goes by the registered R folder and stays false until one is set.
        Assert.False(RUtil.IsRInstalled());
        RegistryUtil.SetRInstallationFolder(newR);
        Assert.True(RUtil.IsRInstalled());
    }

    [Fact]
    public void FindLatestRVersionPath_TakesNewestRecordedInstall()
    {
        TestEnv.FreshRegistry();
        Assert.Null(RUtil.FindLatestRVersionPath());

        // The R installer's records, as the registry stand-in keeps them.
        File.WriteAllText(Environment.GetEnvironmentVariable("NORBELIX_REGISTRY")!, """
            {
              "HKEY_LOCAL_MACHINE\\SOFTWARE\\R-core\\R\\4.2.0": { "InstallPath": "/r/4.2.0" },
              "HKEY_LOCAL_MACHINE\\SOFTWARE\\R-core\\R\\4.10.1": { "InstallPath": "/r/4.10.1" },
              "HKEY_LOCAL_MACHINE\\SOFTWARE\\R-core\\R\\3.6.3": { "InstallPath": "/r/3.6.3" }
            }
            """);

        // 4.10.1 wins over 4.2.0, so versions are compared as numbers; compared as text, "4.2.0"
        // would sort after "4.10.1".
        Assert.Equal("/r/4.10.1", RUtil.FindLatestRVersionPath());
    }
}

/*
 * Builds one DefaultPipeline per test on a fresh registry and the R stub, then runs its steps and
 * checks each step's artifact, the output and error callbacks, and the exceptions thrown. The
 * failures covered are a step called before Setup, a failing script, a script that leaves no
 * pipeline file, and an R folder without R. Setup comes before any DoAction, and the full run
 * calls RccParsing, SampleAnnotation, PreparePipeline and Execute in that order.
 */
using norbeLix.BL.Enums;
using norbeLix.BL.Services;
using norbeLix.BL.Services.Impl;
using norbeLix.BL.Utils;

namespace norbeLix.Tests.BL;

public class PipelineTests
{
    /// <summary>
    /// The executor and pipeline joined as MauiProgram and MainPage join them.
    /// </summary>
    private static async Task<IPipeline> NewPipeline(string? rFolder = null)
    {
        // The optional folder is written after UseStubR and before InitEnvironment, which reads
        // the R installation folder from the registry.
        TestEnv.FreshRegistry();
        TestEnv.UseStubR();
        if (rFolder != null)
            RegistryUtil.SetRInstallationFolder(rFolder);
        IRExecutor executor = new RScriptExecutor();
        await executor.InitEnvironment();
        IPipeline pipeline = new DefaultPipeline();
        pipeline.SetRExecutor(executor);
        return pipeline;
    }

    [Fact]
    public async Task FourSteps_LeaveEachStepsArtifact()
    {
        var pipeline = await NewPipeline();
        var data = TestEnv.TempDir();
        var rcc = new List<string> { TestEnv.WriteRcc(data, "S1", 1), TestEnv.WriteRcc(data, "S2", 2) };
        var annotation = Path.Combine(data, "annotation.csv");
        File.WriteAllText(annotation, "sample,display_id,group\nS1,First,ctrl\nS2,Second,treated\n");
        var basePath = TestEnv.TempDir();
        pipeline.Setup("Study1", basePath, rcc, [annotation]);
        var output = new List<string>();

        // RccParsing returns the path of the RCC annotation CSV and passes the script's output
        // lines to the callback.
        var rccCsv = await pipeline.DoAction(EPipelineStep.RccParsing, output.Add);
        var rows = CsvUtil.ParseRccCsv(File.ReadAllLines(rccCsv));
        Assert.Equal(["S1", "S2"], rows.Select(r => r.UniqueSampleId));
        Assert.All(rows, r => Assert.Equal(("CART1", "NS_Test_C1", "mRNA", "FALSE"), (r.Cartridge, r.Rlf, r.Analyte, r.IsReference)));
        Assert.Contains(output, line => line.Contains("Parsed 2 RCC files"));

        await pipeline.DoAction(EPipelineStep.SampleAnnotation);
        var samples = CsvUtil.ParseCsvWithHeaders(File.ReadAllLines(pipeline.GetStepArtifact(EPipelineStep.SampleAnnotation).FullPath));
        // The input's sample column is expected to become unique_id, with is_reference and
        // mRNA_discard added and the extra group column kept after them.
        Assert.Equal(["unique_id", "display_id", "is_reference", "mRNA_discard", "group"], samples[0].Keys);
        Assert.Equal(("Second", "treated"), (samples[1]["display_id"], samples[1]["group"]));

        await pipeline.DoAction(EPipelineStep.PreparePipeline);
        var modules = CsvUtil.ParsePipelineCsv(File.ReadAllLines(pipeline.GetStepArtifact(EPipelineStep.PreparePipeline).FullPath));
        Assert.Equal("load_rccs", modules[0].Module);
        Assert.Equal("mRNA_selectHKs", modules.Single(m => m.Module == "Normalization").ModuleSpecific);

        // Execute returns the study folder that holds the run's outputs.
        var studyFolder = await pipeline.DoAction(EPipelineStep.Execute);
        var normalized = File.ReadAllLines(Path.Combine(studyFolder, "normalization_mRNA_normalized.csv"));
        // Scaled to the positive controls, then the housekeeping genes, S2's doubled counts match S1's.
        var gapdh = normalized.Single(l => l.StartsWith("\"GAPDH\"")).Split(',');
        // After splitting on commas, field 0 is the gene and fields 1 and 2 are S1 and S2; the two
        // values only need to agree once rounded to one decimal place.
        Assert.Equal(double.Parse(gapdh[1]), double.Parse(gapdh[2]), 1);
        Assert.Contains("Study execution finished", File.ReadAllText(Path.Combine(studyFolder, "pipelinelog.txt")));
        Assert.True(File.Exists(Path.Combine(studyFolder, "RccParsing_studysetuplog.txt")));
    }

    [Fact]
    public async Task StepBeforeSetup_Throws()
    {
        var pipeline = await NewPipeline();

        // Without Setup the pipeline has no study, so the step throws and no artifact is recorded.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pipeline.DoAction(EPipelineStep.RccParsing));
        Assert.Null(pipeline.GetStepArtifact(EPipelineStep.RccParsing));
    }

    [Fact]
    public async Task FailingStep_ThrowsWithStderrPassedOn_AndLeavesNoArtifact()
    {
        var pipeline = await NewPipeline();
        var data = TestEnv.TempDir();
        var annotation = Path.Combine(data, "annotation.csv");
        File.WriteAllText(annotation, "sample\nS1\n");
        // The RCC path names a file that does not exist, so the parsing script fails.
        pipeline.Setup("Broken", TestEnv.TempDir(), [Path.Combine(data, "missing.RCC")], [annotation]);
        var errors = new List<string>();

        // Only the error callback is passed; the script's stderr lines arrive there before the
        // step throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pipeline.DoAction(EPipelineStep.RccParsing, onError: errors.Add));

        Assert.Contains(errors, line => line.Contains("Cannot read RCC file"));
        Assert.Null(pipeline.GetStepArtifact(EPipelineStep.RccParsing));
    }

    [Fact]
    public async Task PrepareStep_WhoseScriptWritesNoPipelineFile_Throws()
    {
        // An R whose scripts succeed and write nothing, on a study that has its sample annotation.
        var r = TestEnv.TempDir();
        TestEnv.WriteScript(Path.Combine(r, "bin", "R.exe"), "exit 0");
        TestEnv.WriteScript(Path.Combine(r, "bin", "Rscript.exe"), "exit 0");
        var pipeline = await NewPipeline(r);
        var basePath = TestEnv.TempDir();
        Directory.CreateDirectory(Path.Combine(basePath, "Study1"));
        File.WriteAllText(Path.Combine(basePath, "Study1", "sample_annotation.csv"), "unique_id\nS1\n");
        pipeline.Setup("Study1", basePath, ["S1.RCC"], ["annotation.csv"]);

        // A script that exits cleanly but leaves no pipeline.csv makes the step throw
        // FileNotFoundException, unlike the InvalidOperationException of a failing script.
        await Assert.ThrowsAsync<FileNotFoundException>(() => pipeline.DoAction(EPipelineStep.PreparePipeline));
    }

    [Fact]
    public async Task InitEnvironment_RefusesFolderWithoutR()
    {
        TestEnv.FreshRegistry();
        // A fresh, empty temp folder has no bin/R.exe, so InitEnvironment refuses it.
        RegistryUtil.SetRInstallationFolder(TestEnv.TempDir());

        await Assert.ThrowsAsync<InvalidOperationException>(() => new RScriptExecutor().InitEnvironment());
    }
}

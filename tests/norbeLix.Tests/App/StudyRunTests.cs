/*
 * Drives the whole app through an AppSession using text commands, dialog answers and waits on the
 * rendered screen, then checks the files a study leaves in the session's base folder. Two tests
 * take a study from its inputs through Create Study, the RCC, annotation and pipeline editors and
 * the run, or into a failed parse and a reset. Two more write a study named Test by hand, open its
 * pipeline.csv in the pipeline editor from the debug menu, and check which edits reach the file.
 * AddInputs has to run before Create Study, because it loads the files and names the study.
 */
using norbeLix.BL.Utils;

namespace norbeLix.Tests.App;

/// <summary>
/// Job 4, a study from Create Study to the finished run, and job 7, the pipeline editor's rules,
/// through MainPage as MauiProgram builds it, with stubs/R as the R installation.
/// </summary>
public class StudyRunTests
{
    /// <summary>
    /// Loads the RCC files and an annotation file through the page's file dialogs and types the
    /// study name. Each click is answered right away, and the RCC paths are joined by ';' into a
    /// single answer. The annotation is written beside the first RCC file, so at least one path
    /// must be given.
    /// </summary>
    private static void AddInputs(AppSession session, string name, params string[] rccFiles)
    {
        var annotation = Path.Combine(Path.GetDirectoryName(rccFiles[0])!, "annotation.csv");
        File.WriteAllText(annotation, "sample,display_id,group\nS1,First,ctrl\nS2,Second,treated\n");
        session.Do("click LoadRccButton");
        session.Answer(string.Join(';', rccFiles));
        session.Do("click LoadProbeAnnotationButton");
        session.Answer(annotation);
        session.Do($"type NewStudyName {name}");
    }

    [Fact]
    public void Study_RunsEachStepThroughItsEditor_ToTheFinishedRun()
    {
        using var session = new AppSession();
        var data = TestEnv.TempDir();
        AddInputs(session, "Study1", TestEnv.WriteRcc(data, "S1", 1), TestEnv.WriteRcc(data, "S2", 2));
        // The study's files are expected in a folder named after the study, inside the session's
        // base folder.
        var study = Path.Combine(session.BaseFolder, "Study1");

        session.Do("click CreateStudyButton");
        // Create Study parses the RCC files before the RCC editor opens, so its log must already
        // hold the count of both files.
        session.WaitFor("popup: RccEditorPopup");
        Assert.Contains("Parsed 2 RCC files", File.ReadAllText(Path.Combine(study, "RccParsing.log")));
        session.Do("click Save");
        session.WaitFor("popup: AnnotationEditorPopup");
        // Saving the RCC editor leads to the annotation editor, and the written annotation carries
        // an mRNA_discard column that the input file did not have.
        Assert.Contains("mRNA_discard", File.ReadAllText(Path.Combine(study, "sample_annotation.csv")));
        session.Do("click Save");
        // A picker reads as its selection followed by its options, so this waits for one with
        // Boxplot chosen. The next check expects no module picker to be left blank.
        session.WaitFor("picker \"Boxplot\" of Normalization");
        Assert.DoesNotContain("picker \"\" of Normalization", session.Show());
        session.Do("click Save");
        session.WaitFor("Pipeline file configured!");

        session.Do("click RunStudyButton");
        // The run gets up to 120 seconds, longer than any other wait here, because it executes
        // every step in R.
        session.WaitFor("Study execution finished!", 120);

        Assert.Contains("OpenStudyFolderButton", session.Show());
        // The saved pipeline keeps these eight columns in this order.
        Assert.Equal("Module,Name,Variables,Sample_Subset,Module_Specific,Plot_Type,Plot_Width_Factor,Plot_Height_Factor",
            File.ReadLines(Path.Combine(study, "pipeline.csv")).First());
        Assert.True(File.Exists(Path.Combine(study, "normalization_mRNA_normalized.csv")));
        Assert.Contains("Study execution finished", File.ReadAllText(Path.Combine(study, "pipelinelog.txt")));
    }

    [Fact]
    public void FailingStep_FailsTheStudyWithItsMessage_CancelResets()
    {
        using var session = new AppSession();
        var data = TestEnv.TempDir();
        // An RCC file holding arbitrary text makes the parsing script fail, and the popup is
        // expected to show the script's message.
        var broken = Path.Combine(data, "S1.RCC");
        File.WriteAllText(broken, "not an RCC file");
        AddInputs(session, "Broken", broken);

        session.Do("click CreateStudyButton");
        session.WaitFor("ClosePopupButton \"Close\"\n");
        Assert.Contains("no <Sample_Attributes> section", session.Show());
        session.Do("click ClosePopupButton");
        // Closing the output popup brings up an alert, answered OK, after which the page shows the
        // step's error.
        Assert.Contains("RCC parsing failed!", session.Answer("OK"));
        Assert.Contains("Error during RCC Parsing: RScript execution failed", session.Show());

        // Clearing asks for confirmation; after Yes the page is back to asking for inputs.
        session.Do("click ClearFilesButton");
        session.Answer("Yes");
        Assert.Contains("Add RCC files and an annotation file", session.Show());
    }

    /// <summary>
    /// The pipeline editor as the debug menu opens it on the study "Test" in the base folder.
    /// </summary>
    private static (AppSession Session, string PipelineFile) OpenPipelineEditor()
    {
        // The study holds only what the editor reads: a sample annotation, an RCC annotation and a
        // three-row pipeline whose Normalization row carries mRNA_selectHKs. The session is
        // returned undisposed, so each caller owns it and must dispose it.
        var session = new AppSession();
        var study = Path.Combine(session.BaseFolder, "Test");
        Directory.CreateDirectory(study);
        File.WriteAllText(Path.Combine(study, "sample_annotation.csv"), "unique_id,display_id,is_reference,mRNA_discard,treated\nS1,S1,FALSE,FALSE,TRUE\nS2,S2,FALSE,FALSE,FALSE\n");
        File.WriteAllText(Path.Combine(study, "RCC_annotation.csv"),
            "path,filename,id_from_rcc,cartridge,rlf,analyte,unique_sample_id,batch,is_reference,protein_prep_batch\n/a.RCC,a.RCC,S1,C1,R1,mRNA,S1,1,FALSE,\n");
        var pipelineFile = Path.Combine(study, "pipeline.csv");
        File.WriteAllText(pipelineFile, "Module,Name,Variables,Sample_Subset,Module_Specific,Plot_Type,Plot_Width_Factor,Plot_Height_Factor\n" +
                                        "load_rccs,load_rccs,,,,svg,1,1\nNormalization,normalization,,,mRNA_selectHKs,svg,1,1\nPCA,pca,,,,svg,1,1\n");
        // The debug menu is answered first with the editor's name and then with the file to open.
        session.Do("click DebugButton");
        session.Answer("Pipeline editor");
        session.Answer(pipelineFile);
        // The editor's pickers are enabled once it has loaded.
        session.WaitFor("picker \"PCA\" of Normalization|PCA|Heatmap|Boxplot\n");
        return (session, pipelineFile);
    }

    [Fact]
    public void PipelineEditor_RefusesDuplicateNamesAndBadPlotFactors()
    {
        var (session, pipelineFile) = OpenPipelineEditor();
        using var _ = session;
        // Both refused saves must leave the file byte for byte as it was.
        var before = File.ReadAllText(pipelineFile);

        // Entries by row: load_rccs 1-6, Normalization 7-10, PCA 11-14 (name, module specific, width, height).
        session.Do("type Entry#11 normalization");
        session.Do("click Save");
        Assert.Contains("Validation Error", session.Answer("OK"));
        session.Do("type Entry#11 pca");
        // A width that is not a number, and one ending in a bare decimal point, are both refused
        // as typed, so the cell keeps its 1.
        session.Do("type Entry#13 wide");
        Assert.Equal("1", session.Find<Entry>("Entry#13").Text);
        session.Do("type Entry#13 25.");
        Assert.Equal("1", session.Find<Entry>("Entry#13").Text);
        // One pasted line of comma-separated values fills the cells from the selected one rightwards.
        session.Do("tap Entry#13");
        session.Platform.Clipboard.SetTextAsync("2,1.5").Wait();
        session.Do("click Paste");
        Assert.Equal(("2", "1.5"), (session.Find<Entry>("Entry#13").Text, session.Find<Entry>("Entry#14").Text));
        // Emptying the width while the height stays set makes Save refuse with an alert about both
        // plot factors.
        session.Do("type Entry#13 ");
        session.Do("click Save");
        Assert.Contains("Plot Width Factor and Plot Height Factor must be", session.Answer("OK"));

        Assert.Equal(before, File.ReadAllText(pipelineFile));
    }

    [Fact]
    public void PipelineEditor_NormalizationOptionsRoundTrip_AndRowsAddedAndRemovedReachTheFile()
    {
        var (session, pipelineFile) = OpenPipelineEditor();
        using var _ = session;

        // The gear opens the options for the Normalization row's module-specific value. Unchecking
        // and applying, then checking again and applying, must give back mRNA_selectHKs in the
        // file.
        session.Do("click ⚙");
        Assert.Contains("checkbox MRnaSelectHksCheckBox [x]", session.Show());
        session.Do("tap MRnaSelectHksCheckBox");
        session.Do("click Apply");
        session.Do("click ⚙");
        Assert.Contains("checkbox MRnaSelectHksCheckBox [ ]", session.Show());
        session.Do("tap MRnaSelectHksCheckBox");
        session.Do("click Apply");

        // Two rows are added, and a cell of the first added row is selected and removed, leaving
        // four rows. Select All then counts 4 rows by 8 columns, which is 32 cells.
        session.Do("click Add Row");
        session.Do("click Add Row");
        session.Do("tap Entry#15");
        session.Do("click Remove Row");
        session.Do("click Select All");
        Assert.Contains("Selected: 32 cells", session.Show());
        // With four rows, the fourth row's entries are 15 to 18, so 17 and 18 are its width and
        // height.
        session.Do("type Entry#17 2");
        session.Do("type Entry#18 1.5");
        session.Do("click Save");

        // Read back, the new fourth row is expected to be a Heatmap row named Row4.
        var rows = CsvUtil.ParsePipelineCsv(File.ReadAllLines(pipelineFile));
        Assert.Equal(["load_rccs", "Normalization", "PCA", "Heatmap"], rows.Select(r => r.Module));
        Assert.Equal("mRNA_selectHKs", rows[1].ModuleSpecific);
        Assert.Equal(("Row4", "2", "1.5"), (rows[3].Name, rows[3].PlotWidthFactor, rows[3].PlotHeightFactor));
    }
}

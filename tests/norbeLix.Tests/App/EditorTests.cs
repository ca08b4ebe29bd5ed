/*
 * Opens the RCC or sample annotation editor in a new AppSession and drives its table with "web"
 * commands and its buttons with "click", then reads the saved file. OpenEditor writes the content
 * to a temp file, answers the debug menu's question with the item and the file question with its
 * path, and waits for one row's text. Each caller owns the returned session and disposes it
 * through using var _.
 */
using norbeLix.BL.Utils;
using norbeLix.UI.Popups;

namespace norbeLix.Tests.App;

/// <summary>
/// Jobs 5 and 6: the RCC and sample annotation editors as the debug menu opens them, their tables
/// hosted by the BlazorWebView stand-in in Chromium and worked through the page.
/// </summary>
public class EditorTests
{
    private static (AppSession Session, string File) OpenEditor(string menuItem, string fileName, string content, string shownText)
    {
        var session = new AppSession();
        var file = Path.Combine(TestEnv.TempDir(), fileName);
        File.WriteAllText(file, content);
        session.Do("click DebugButton");
        session.Answer(menuItem);
        session.Answer(file);
        session.WaitFor(shownText);
        return (session, file);
    }

    private const string RccCsv =
        "path,filename,id_from_rcc,cartridge,rlf,analyte,unique_sample_id,batch,is_reference,protein_prep_batch\n" +
        "/d/A.RCC,A.RCC,A,C1,R1,mRNA,SampleA,1,FALSE,\n" +
        "/d/B.RCC,B.RCC,B,C1,R1,mRNA,SampleB,2,FALSE,\n";

    /// <summary>
    /// The row number is the 1-based CSS nth-child position of the row, and field is the cell's
    /// tabulator-field attribute; Cell(2, "batch") clicks SampleB's batch cell.
    /// </summary>
    private static string Cell(int row, string field) => $"web click .tabulator-row:nth-child({row}) [tabulator-field={field}]";

    [Fact]
    public void RccEditor_ACellChangedInTheTableIsWhatSaveWrites()
    {
        var (session, file) = OpenEditor("RCC editor", "RCC_annotation.csv", RccCsv, "SampleB | 2 | FALSE");
        using var _ = session;

        session.Do(Cell(1, "isReference"));
        session.Do("web click .tabulator-edit-list-item:has-text(\"TRUE\")");
        session.Do(Cell(1, "batch"));
        session.Do("click Copy");
        // Copy puts row 1's batch "1" on the host clipboard; pasting it into row 2 turns SampleB's
        // batch from 2 to 1, and the shown row text confirms this before Save.
        Assert.Equal("1", session.Platform.Clipboard.GetTextAsync().Result);
        session.Do(Cell(2, "batch"));
        session.Do("click Paste");
        session.WaitFor("SampleB | 1 | FALSE");
        session.Do("click Save");
        session.WaitClosed<RccEditorPopup>();

        // Row 0 took TRUE from the list editor and kept batch 1; row 1 kept FALSE and took the
        // pasted 1.
        var rows = CsvUtil.ParseRccCsv(File.ReadAllLines(file));
        Assert.Equal(("TRUE", "1"), (rows[0].IsReference, rows[0].Batch));
        Assert.Equal(("FALSE", "1"), (rows[1].IsReference, rows[1].Batch));
    }

    [Fact]
    public void RccEditor_RefusesToSaveAnEmptyUniqueSampleId()
    {
        var (session, file) = OpenEditor("RCC editor", "RCC_annotation.csv", RccCsv, "SampleB | 2 | FALSE");
        using var _ = session;

        session.Do(Cell(2, "uniqueSampleId"));
        session.Do("web press Delete");
        session.Do("click Save");

        Assert.Contains("Some rows have empty Unique Sample ID", session.Answer("OK"));
        // The file text, with line endings normalized, must equal what OpenEditor wrote, so the
        // refused Save left the file untouched.
        Assert.Equal(RccCsv, File.ReadAllText(file).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void SampleEditor_ColumnsAddedRenamedAndDeletedReachTheFile_PredefinedOnesAreKept()
    {
        var (session, file) = OpenEditor("Sample editor", "sample_annotation.csv",
            "unique_id,display_id,is_reference,mRNA_discard,group\nS1,One,FALSE,FALSE,ctrl\nS2,Two,FALSE,FALSE,treated\n", "S2 | Two | FALSE");
        using var _ = session;

        session.Do("click Add Column");
        session.Answer("Dose");
        session.WaitFor("| Dose");
        // Judging by the expected file, the fields count from col_0 at unique_id: col_1 is
        // display_id (predefined, so deletion is refused), col_3 is mRNA_discard, col_4 is group
        // and col_5 is the added Dose column.
        session.Do(Cell(1, "col_1"));
        session.Do("click Delete Column");
        Assert.Contains("Only custom columns can be deleted.", session.Answer("OK"));
        session.Do(Cell(2, "col_3"));
        session.Do("web click .tabulator-edit-list-item:has-text(\"TRUE\")");
        session.Do(Cell(1, "col_4"));
        session.Do("click Rename Column");
        session.Answer("Treatment");
        session.WaitFor("| Treatment");
        session.Do(Cell(1, "col_5"));
        session.Do("click Delete Column");
        session.Answer("Yes");
        session.Do("click Save");
        session.WaitClosed<AnnotationEditorPopup>();

        // Dose is gone, group is renamed Treatment with its values kept, and only S2's
        // mRNA_discard changed.
        Assert.Equal(["unique_id,display_id,is_reference,mRNA_discard,Treatment", "S1,One,FALSE,FALSE,ctrl", "S2,Two,FALSE,TRUE,treated"],
            File.ReadAllLines(file));
    }

    [Fact]
    public void SampleEditor_AColumnThatCannotBeAdded_IsReportedInAnAlert()
    {
        var (session, _) = OpenEditor("Sample editor", "sample_annotation.csv",
            "unique_id,display_id,is_reference\nS1,One,FALSE\n", "S1 | One | FALSE");
        using var _ = session;

        // The rows already hold display_id under the header shown as "Display ID".
        session.Do("click Add Column");
        session.Answer("display_id");

        Assert.Contains("Failed to add column", session.Answer("OK"));
    }
}

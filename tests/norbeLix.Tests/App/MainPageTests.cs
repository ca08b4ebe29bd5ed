/*
 * Drives MainPage through AppSession with the host's text commands (click, tap, type, drop, show)
 * and answers its questions with Answer, whose return value is the question asked. The tests then
 * check the show dump, the registry through RegistryUtil and RUtil, and the platform's record of
 * opened links and quit requests. A session built with configured: false has neither R nor a base
 * folder saved, so the R popup comes first and the base folder popup follows it.
 */
using norbeLix.BL.Utils;

namespace norbeLix.Tests.App;

/// <summary>
/// Jobs 1, 2, 3 and 9 through MainPage as MauiProgram builds it, driven as a person would.
/// </summary>
public class MainPageTests
{
    [Fact]
    public void Start_AsksForRAndBaseFolder_RefusesAFolderWithoutR_AndSavesBoth()
    {
        using var session = new AppSession(configured: false);
        var baseFolder = TestEnv.TempDir();
        Assert.Contains("popup: RAvailabilityAlertPopup", session.Show());
        Assert.Contains("SaveButton \"Save\" (disabled)", session.Show());

        session.Do("click Select Directory");
        // An empty temp folder holds no R binary, so the app alerts and "OK" dismisses that alert;
        // the repository's stubs/R folder is then accepted and saved.
        session.Answer(TestEnv.TempDir());
        Assert.Contains("Could not locate R binary", session.Answer("OK"));
        session.Do("click Select Directory");
        session.Answer(Path.Combine(TestEnv.RepoRoot, "stubs", "R"));
        session.Do("click SaveButton");

        Assert.Contains("popup: StudyDirectoryPopup", session.Show());
        session.Do("click Select Directory");
        session.Answer(baseFolder);
        session.Do("click OK");

        Assert.Contains("== window: nCounter Data Analysis Pipeline v", session.Show());
        Assert.True(RUtil.IsRInstalled());
        Assert.Equal(baseFolder, RegistryUtil.GetBaseStudyFolder());
    }

    [Fact]
    public void AddInputs_ByButtonsTapAndDrop_SkipsDuplicates_RefusesWrongExtension_RemovesAndClears()
    {
        using var session = new AppSession();
        var data = TestEnv.TempDir();
        var a = TestEnv.WriteRcc(data, "A", 1);
        var b = TestEnv.WriteRcc(data, "B", 2);
        var annotation = Path.Combine(data, "annotation.csv");
        File.WriteAllText(annotation, "sample\nA\n");
        var notes = Path.Combine(data, "notes.txt");
        File.WriteAllText(notes, "");

        session.Do("tap EmptyDropArea");
        // One pick can hold several paths split by ';'. A is offered here, again by LoadRccButton
        // and again by the folder drop, yet the dump must list A.RCC once.
        session.Answer($"{a};{notes}");
        Assert.Contains("File type of file notes.txt not recognized", session.Answer("OK"));
        session.Do("click LoadRccButton");
        session.Answer($"{a};{b}");
        session.Do("click LoadProbeAnnotationButton");
        session.Answer(annotation);
        session.Do($"drop {data}");

        var shown = session.Show();
        Assert.Equal(1, Count(shown, "\"A.RCC\""));
        Assert.Equal(1, Count(shown, "\"B.RCC\""));
        Assert.Contains("\"annotation.csv\"", shown);

        // The suffix #1 picks one of the several DeleteRCCButton controls; the assertion shows it
        // is A.RCC's.
        session.Do("click DeleteRCCButton#1");
        Assert.DoesNotContain("\"A.RCC\"", session.Show());

        session.Do("click ClearFilesButton");
        // Answering No keeps the list, and the Yes below empties it and brings back the
        // empty-state hint.
        session.Answer("No");
        Assert.Contains("\"B.RCC\"", session.Show());
        session.Do("click ClearFilesButton");
        session.Answer("Yes");
        Assert.Contains("Add RCC files and an annotation file", session.Show());
        Assert.DoesNotContain("\"B.RCC\"", session.Show());
    }

    [Fact]
    public void StudyName_ShowsLocationAndMessages_CreateStudyOnlyWhenReady()
    {
        using var session = new AppSession();
        var data = TestEnv.TempDir();
        Directory.CreateDirectory(Path.Combine(session.BaseFolder, "Existing"));
        session.Do("click LoadRccButton");
        session.Answer(TestEnv.WriteRcc(data, "A", 1));

        Assert.Contains("A study name is required.", session.Show());
        session.Do("type NewStudyName Study1");
        // The location shown is the base folder joined with the typed name.
        Assert.Contains($"NewStudyLocation \"{Path.Combine(session.BaseFolder, "Study1")}\"", session.Show());
        Assert.Contains("CreateStudyButton \"Create Study\" (disabled)", session.Show());

        File.WriteAllText(Path.Combine(data, "A.csv"), "sample\nA\n");
        session.Do("click LoadProbeAnnotationButton");
        session.Answer(Path.Combine(data, "A.csv"));
        // The trailing \n requires the button's line to end after its label, so "(disabled)" must
        // not follow.
        Assert.Contains("CreateStudyButton \"Create Study\"\n", session.Show());

        session.Do("type NewStudyName Existing");
        Assert.Contains("A study folder with this name already exists.", session.Show());
        // Single also requires that the dump holds exactly one CreateStudyButton line.
        Assert.Contains("(disabled)", session.Show().Split('\n').Single(l => l.Contains("CreateStudyButton")));
        // The text typed is whitespace only, and the page must treat it as no name.
        session.Do("type NewStudyName  ");
        Assert.Contains("A study name is required.", session.Show());
    }

    [Fact]
    public void WithoutR_TheStartWarns_AndCreateStudyStaysDisabled()
    {
        using var session = new AppSession(configured: false);
        var data = TestEnv.TempDir();
        // Cancel on the R popup gives the "R folder not set" alert and then the base folder popup,
        // whose folder is picked next.
        session.Do("click Cancel");
        Assert.Contains("R folder not set", session.Answer("OK"));
        session.Do("click Select Directory");
        session.Answer(session.BaseFolder);
        session.Do("click OK");

        session.Do("click LoadRccButton");
        session.Answer(TestEnv.WriteRcc(data, "A", 1));
        File.WriteAllText(Path.Combine(data, "A.csv"), "sample\nA\n");
        session.Do("click LoadProbeAnnotationButton");
        session.Answer(Path.Combine(data, "A.csv"));
        session.Do("type NewStudyName Study1");

        // Files and a name are present, but without R the button stays disabled.
        Assert.Contains("CreateStudyButton \"Create Study\" (disabled)", session.Show());
    }

    [Fact]
    public void BaseFolderPopup_OkWithoutAFolder_SavesNone()
    {
        using var session = new AppSession(configured: false);
        session.Do("click Cancel");
        Assert.Contains("R folder not set", session.Answer("OK"));

        // With no folder picked, the popup shows NONE, and OK then leaves the registry without a
        // base folder.
        Assert.Contains("Selected Directory: NONE", session.Show());
        session.Do("click OK");

        Assert.Null(RegistryUtil.GetBaseStudyFolder());
    }

    [Fact]
    public void HelpExitThemeAndDebugMenu()
    {
        using var session = new AppSession();

        session.Do("click HelpButton");
        // The help button opens exactly one link, which the platform records instead of opening.
        Assert.Equal(["https://support.example/pipeline-support"], session.Platform.OpenedUris);

        session.Do("click ThemeButton");
        session.Answer("Dark");
        var dark = session.Show().Split('\n')[0];
        session.Do("click ThemeButton");
        session.Answer("Light");
        // The first dump line ends with the window background as six hex digits, and the dark and
        // light lines must differ.
        Assert.Matches("^== window: .* == background #[0-9A-F]{6}$", dark);
        Assert.NotEqual(dark, session.Show().Split('\n')[0]);

        session.Do("click DebugButton");
        // The debug menu's question lists its items, so it names "Fail study" while "Study folder
        // pop-up" is chosen.
        Assert.Contains("Fail study", session.Answer("Study folder pop-up"));
        Assert.Contains("popup: StudyDirectoryPopup", session.Show());
        session.Do("click Cancel");
        session.Do("click DebugButton");
        session.Answer("Fail study");
        Assert.Contains("CurrentStudyErrorMessage \"Test\"", session.Show());
        Assert.Contains("OpenStudyFolderButton", session.Show());

        session.Do("click ExitButton");
        session.Answer("No");
        // Answering No must leave the app running; only the Yes below asks the platform to quit.
        Assert.False(session.Platform.QuitRequested);
        session.Do("click ExitButton");
        session.Answer("Yes");
        Assert.True(session.Platform.QuitRequested);
    }

    /// <summary>
    /// This counts non-overlapping matches by splitting: "a,b,a" split on "a" gives three parts, so
    /// the count is 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;
}

/*
 * Builds the app through AppSession, which starts MauiProgram.CreateMauiApp on the headless host,
 * and checks that the window, the main page and nine popups come up. Every read of a page, control
 * or window goes through session.Ui, the same call that constructs the popups.
 */
using Microsoft.Extensions.DependencyInjection;
using norbeLix.BL.Services;
using norbeLix.Updater;
using norbeLix.Updater.Models;
using norbeLix.UI;
using norbeLix.UI.Popups;
using norbeLix.UI.Services;

namespace norbeLix.Tests.App;

public class AppBuildTests
{
    [Fact]
    public void App_OpensItsWindowOnMainPageFromTheAppsServices()
    {
        using var session = new AppSession();

        Assert.Same(session.Platform.MauiApp.Services.GetRequiredService<MainPage>(), session.Page);
        Assert.StartsWith("nCounter Data Analysis Pipeline v1.0.", session.Ui(() => ((ITitledElement)session.Platform.Window).Title));
        Assert.NotNull(session.Ui(() => session.Page.FindByName<Button>("CreateStudyButton")));
        // The range [..1] compares only the first character, so any location text starting with a
        // slash passes; an empty text would make the range throw rather than fail the assertion.
        Assert.Equal("/", session.Ui(() => session.Page.FindByName<Label>("NewStudyLocation").Text)[..1]);
    }

    [Fact]
    public void EachPopup_InflatesWithItsResources()
    {
        using var session = new AppSession();
        var services = session.Platform.MauiApp.Services;
        var folder = TestEnv.TempDir();
        var csv = Path.Combine(folder, "pipeline.csv");
        // A header row and a single load_rccs module row; the RCC, annotation and pipeline editor
        // popups all receive this one file path.
        File.WriteAllText(csv, "Module,Name,Variables,Sample_Subset,Module_Specific,Plot_Type,Plot_Width_Factor,Plot_Height_Factor\nload_rccs,load_rccs,,,,svg,1,1\n");

        // The list order fixes the indices read below: index 3 is the UpdaterPopup built with
        // version 2.0.0, and index 4 is the NormalizationOptionsPopup.
        var popups = session.Ui<List<Page>>(() =>
        [
            new StudyDirectoryPopup(),
            new RAvailabilityAlertPopup(),
            new RunningStudyPopup(),
            new UpdaterPopup(services.GetRequiredService<IUpdateService>(), new UpdateInfo { Version = "2.0.0" }, "1.0.0"),
            new NormalizationOptionsPopup(["mRNA"], "mRNA_selectHKs"),
            new RccEditorPopup(csv, services.GetRequiredService<IRccDataService>()),
            new AnnotationEditorPopup(csv, services.GetRequiredService<IAnnotationDataService>()),
            new PipelineEditorPopup(csv, null, null),
            new LoadingPopup()
        ]);

        Assert.All(popups, popup => Assert.NotNull(popup));
        Assert.Equal("New Version: 2.0.0", session.Ui(() => popups[3].FindByName<Label>("NewVersionLabel").Text));
        // The checkbox is expected to be checked for the arguments given above: the list ["mRNA"]
        // and the text "mRNA_selectHKs".
        Assert.True(session.Ui(() => popups[4].FindByName<CheckBox>("MRnaSelectHksCheckBox").IsChecked));
    }
}

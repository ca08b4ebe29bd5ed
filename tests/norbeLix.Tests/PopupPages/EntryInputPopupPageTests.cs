/*
 * Pushes an EntryInputPopupPage through MopupService on the shared UI thread, types into its one
 * Entry, clicks both buttons and checks what the view model receives, then checks that the back
 * button removes the page from the popup stack.
 */
using Mopups.PreBaked.PopupPages.EntryInput;
using Mopups.Services;

namespace norbeLix.Tests.PopupPages;

public class EntryInputPopupPageTests
{
    [Fact]
    public void TypedTextReachesViewModel_ButtonsRunTheirCommands_BackCloses() => TestEnv.Ui.Invoke(async () =>
    {
        var received = new List<string>();
        var viewModel = new EntryInputViewModel { PlaceHolderInput = "Study name" };
        // Each command reads TextInput only when clicked, so its record shows the text bound at
        // that moment.
        viewModel.LeftButtonCommand = new Command(() => received.Add("left:" + viewModel.TextInput));
        viewModel.RightButtonCommand = new Command(() => received.Add("right:" + viewModel.TextInput));
        var page = new EntryInputPopupPage();
        page.SetViewModel(viewModel);
        await MopupService.Instance.PushAsync(page);

        var entry = page.GetVisualTreeDescendants().OfType<Entry>().Single();
        // ToDictionary throws if two buttons share an AutomationId.
        var buttons = page.GetVisualTreeDescendants().OfType<Button>().ToDictionary(b => b.AutomationId);
        Assert.Equal("Study name", entry.Placeholder);
        entry.Text = "Study 7";
        buttons["RightButton"].SendClicked();
        buttons["LeftButton"].SendClicked();

        Assert.Equal("Study 7", viewModel.TextInput);
        // The right button was clicked first, so its record comes first.
        Assert.Equal(["right:Study 7", "left:Study 7"], received);
        Assert.Equal(("OK", "Cancel"), (buttons["RightButton"].Text, buttons["LeftButton"].Text));

        page.SendBackButtonPressed();
        Assert.DoesNotContain(page, MopupService.Instance.PopupStack);
    });
}

using System.Windows.Input;
using Mopups.Pages;
using Mopups.Services;

namespace Mopups.PreBaked.PopupPages.EntryInput;

/// <summary>
/// What EntryInputPopupPage shows and binds: colours, sizes, the entry's placeholder and text, and
/// each button's text, colours and command.
/// </summary>
public class EntryInputViewModel
{
    public Color MainPopupColour { get; set; } = Color.FromArgb("#343434");
    public double WidthRequest { get; set; } = 300;
    public double HeightRequest { get; set; } = 100;

    public string PlaceHolderInput { get; set; } = "";
    public string TextInput { get; set; } = "";

    public string LeftButtonText { get; set; } = "Cancel";
    public Color LeftButtonColour { get; set; } = Color.FromArgb("#FDFDFD");
    public Color LeftButtonTextColour { get; set; } = Colors.Green;
    public ICommand? LeftButtonCommand { get; set; }

    public string RightButtonText { get; set; } = "OK";
    public Color RightButtonColour { get; set; } = Color.FromArgb("#FDFDFD");
    public Color RightButtonTextColour { get; set; } = Colors.Red;
    public ICommand? RightButtonCommand { get; set; }

    /// <summary>
    /// Closes the topmost shown popup of the given type; does nothing when none is shown.
    /// </summary>
    public Task SafeCloseModal<TPopupPage>() where TPopupPage : PopupPage
    {
        var page = MopupService.Instance.PopupStack.OfType<TPopupPage>().LastOrDefault();
        return page == null ? Task.CompletedTask : MopupService.Instance.RemovePageAsync(page);
    }
}

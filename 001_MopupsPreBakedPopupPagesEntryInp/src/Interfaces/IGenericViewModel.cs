namespace Mopups.PreBaked.Interfaces;

/// <summary>
/// A popup page whose view model can be read and replaced.
/// </summary>
public interface IGenericViewModel<TViewModel>
{
    TViewModel GetViewModel();
    void SetViewModel(TViewModel viewModel);
}

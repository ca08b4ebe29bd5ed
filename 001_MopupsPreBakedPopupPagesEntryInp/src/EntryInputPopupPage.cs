/*
 * A popup page that stores its EntryInputViewModel as its BindingContext and exposes it through a
 * property and the IGenericViewModel get/set methods; pressing back calls the view model's
 * SafeCloseModal for this page type before the base back handling runs.
 */
using Mopups.Pages;
using Mopups.PreBaked.Interfaces;

namespace Mopups.PreBaked.PopupPages.EntryInput
{
    public partial class EntryInputPopupPage : PopupPage, IGenericViewModel<EntryInputViewModel>
    {
        public EntryInputViewModel ViewModel
        {
            // The as cast yields null, rather than throwing, when the binding context holds any
            // other type.
            get => BindingContext as EntryInputViewModel;
            set => BindingContext = value;
        }
        public EntryInputPopupPage()
        {
            InitializeComponent();
        }
        public EntryInputViewModel GetViewModel()
        {
            return ViewModel;
        }

        public void SetViewModel(EntryInputViewModel viewModel)
        {
            ViewModel = viewModel;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.SafeCloseModal<EntryInputPopupPage>();
            return base.OnBackButtonPressed();
        }
    }
}

/*
 * A small horizontal row of two buttons, rename then delete, that acts on one column of a
 * ResizableGrid. Each button asks the user through a dialog on the first window's page and then
 * calls the grid with the column index fixed at construction. Button colours come from app
 * resources for the theme current at construction, with plain red or green as fallback.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace norbeLix.UI.Controls
{
    internal class ColumnActionButtons : StackLayout
    {
        /// <summary>
        /// Fixed at construction and passed unchanged to RemoveColumn and RenameColumn.
        /// </summary>
        private readonly int _columnIndex;
        private readonly ResizableGrid _parentGrid;
        private readonly Button _deleteButton;
        private readonly Button _renameButton;

        private static Color GetDeleteButtonColor()
        {
            // The theme is read once, when the button is built, so a later theme switch does not
            // recolour it.
            var isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
            // The dark key is tried under a dark theme, else the light key; a missing key or no
            // current application falls back to plain red.
            var buttonColor = isDarkTheme
                ? Application.Current?.Resources.TryGetValue("DarkButtonRed", out var darkRed) == true ? (Color)darkRed : Colors.Red
                : Application.Current?.Resources.TryGetValue("ButtonRed", out var lightRed) == true ? (Color)lightRed : Colors.Red;

            // Alpha 180/255, about 0.71, keeps the colour's hue but makes the fill partly
            // transparent.
            return Color.FromRgba(buttonColor.Red, buttonColor.Green, buttonColor.Blue, 180f / 255f);
        }

        private static Color GetRenameButtonColor()
        {
            var isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
            var buttonColor = isDarkTheme
                ? Application.Current?.Resources.TryGetValue("DarkButtonGreen", out var darkGreen) == true ? (Color)darkGreen : Colors.Green
                : Application.Current?.Resources.TryGetValue("ButtonGreen", out var lightGreen) == true ? (Color)lightGreen : Colors.Green;

            return Color.FromRgba(buttonColor.Red, buttonColor.Green, buttonColor.Blue, 180f / 255f);
        }

        public ColumnActionButtons(int columnIndex, ResizableGrid parentGrid)
        {
            _columnIndex = columnIndex;
            _parentGrid = parentGrid;

            Orientation = StackOrientation.Horizontal;
            Spacing = 2;
            Margin = new Thickness(0, 2, 2, 0);


            // Delete button
            _deleteButton = new Button
            {
                Text = "×",
                FontSize = 12,
                WidthRequest = 20,
                HeightRequest = 20,
                Padding = new Thickness(0),
                CornerRadius = 2,
                BackgroundColor = GetDeleteButtonColor(),
                TextColor = Colors.White,
                FontAttributes = FontAttributes.Bold
            };
            _deleteButton.Clicked += OnDeleteClicked;

            // Rename button
            _renameButton = new Button
            {
                Text = "✎",
                FontSize = 10,
                WidthRequest = 20,
                HeightRequest = 20,
                Padding = new Thickness(0),
                CornerRadius = 2,
                BackgroundColor = GetRenameButtonColor(),
                TextColor = Colors.White,
                FontAttributes = FontAttributes.Bold
            };
            _renameButton.Clicked += OnRenameClicked;

            // Rename is added first, so it sits left of delete in the row.
            Children.Add(_renameButton);
            Children.Add(_deleteButton);

            // Opacity multiplies with the fills' own alpha: 0.7 × 0.71 leaves them at about half
            // strength.
            Opacity = 0.7;
        }

        /// <summary>
        /// An async void event handler; the catch keeps any exception from escaping onto the UI
        /// thread.
        /// </summary>
        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            try
            {
                // Confirm deletion
                var confirm = false;
                // Dialogs go to the page of the first open window; with no window or page, confirm
                // stays false and nothing is removed.
                var currentPage = Application.Current?.Windows.FirstOrDefault()?.Page;
                if (currentPage != null)
                {
                    // True only when the user picks the accept button, Delete.
                    confirm = await currentPage.DisplayAlert(
                        "Delete Column",
                        "Are you sure you want to delete this column?",
                        "Delete",
                        "Cancel");
                }

                if (confirm)
                {
                    _parentGrid.RemoveColumn(_columnIndex);
                }
            }
            catch (Exception)
            {
                // Fail silently
            }
        }

        private async void OnRenameClicked(object sender, EventArgs e)
        {
            try
            {
                string newName = null;
                var currentPage = Application.Current?.Windows.FirstOrDefault()?.Page;
                if (currentPage != null)
                {
                    // The arguments set the placeholder "Column Name", no length limit (-1), the
                    // default keyboard (null) and an empty initial value; Cancel gives null.
                    newName = await currentPage.DisplayPromptAsync(
                        "Rename Column",
                        "Enter new column name:",
                        "OK",
                        "Cancel",
                        "Column Name",
                        -1,
                        null,
                        "");
                }

                // Null, empty or whitespace-only names are ignored; others are trimmed, so " Age "
                // becomes "Age".
                if (!string.IsNullOrWhiteSpace(newName))
                {
                    _parentGrid.RenameColumn(_columnIndex, newName.Trim());
                }
            }
            catch (Exception)
            {
                // Fail silently
            }
        }
    }
}

// Stand-in for CommunityToolkit.Maui (not served here): the builder hook and the folder picker the
// app calls. A pick is answered by the host through FolderPicker.SetDefault; without a host it is
// unsuccessful.
using CommunityToolkit.Maui.Storage;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public record Folder(string Path, string Name);
}

namespace CommunityToolkit.Maui.Storage
{
    using CommunityToolkit.Maui.Core;

    public record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception == null && Folder != null;
    }

    public interface IFolderPicker
    {
        Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default);
    }

    public static class FolderPicker
    {
        public static IFolderPicker Default { get; private set; } = new NoFolderPicker();

        public static void SetDefault(IFolderPicker picker) => Default = picker;

        private sealed class NoFolderPicker : IFolderPicker
        {
            public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default) =>
                Task.FromResult(new FolderPickerResult(null, new InvalidOperationException("No folder picker on this platform.")));
        }
    }
}

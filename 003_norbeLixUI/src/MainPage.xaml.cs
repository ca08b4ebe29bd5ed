using CommunityToolkit.Maui.Storage;
using Mopups.Pages;
using Mopups.Services;
using norbeLix.BL.Enums;
using norbeLix.BL.Models;
using norbeLix.BL.Services;
using norbeLix.BL.Utils;
using norbeLix.Updater;
using norbeLix.Updater.Models;
using norbeLix.UI.Extensions;
using norbeLix.UI.Popups;
using norbeLix.UI.Services;
using norbeLix.UI.Platforms.Windows;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace norbeLix.UI;

/// <summary>
/// MainPage - Main User Interface
/// </summary>
public partial class MainPage : ContentPage
{
    #region Properties
    public BufferedObservableCollection<FileItem> RccFiles { get; set; } = [];
    public BufferedObservableCollection<FileItem> ProbeAnnotationFiles { get; set; } = [];

    private readonly IUpdateService _updateService;
    private readonly IRExecutor _executor;
    private readonly IPipeline _pipeline;
    private readonly IRccDataService _rccDataService;
    private readonly IAnnotationDataService _annotationDataService;

    private bool _isStudyRunning = false;
    private EPipelineStep _currentPipelineStep = EPipelineStep.None;

    private const string _supportUrl = "https://support.example/pipeline-support";
    private LoadingPopup? loadingPopup;
    private RAvailabilityAlertPopup? rAvailabilityAlertPopup;
    private StudyDirectoryPopup? studyDirectoryPopup;
    private RunningStudyPopup? runningStudyPopup;
    private RccEditorPopup? rccEditorPopup;
    private AnnotationEditorPopup? annotationEditorPopup;
    private PipelineEditorPopup? pipelineEditorPopup;

    private static readonly Dictionary<EPipelineStep, string> _actionTitles = new()
    {
        { EPipelineStep.None, "You should not be seeing this!" },
        { EPipelineStep.RccParsing, "RCC Parsing" },
        { EPipelineStep.SampleAnnotation, "Sample Annotation Generation" },
        { EPipelineStep.PreparePipeline, "Pipeline File Preparation" },
        { EPipelineStep.Execute, "Executing Pipeline..." },
        { EPipelineStep.Failure, "You should not be seeing this!" },
    };

    private static readonly Dictionary<EPipelineStep, string> _studyStepMessages = new()
    {
        { EPipelineStep.None, "You should not be seeing this!" },
        { EPipelineStep.RccParsing, "Study created. Click 'Continue Study Creation' to edit RCC annotations." },
        { EPipelineStep.SampleAnnotation, "RCC annotations configured. Click 'Continue Study Creation' to edit samples." },
        { EPipelineStep.PreparePipeline, "Pipeline file configured! Click 'Run Study' to run the study!" },
        { EPipelineStep.Execute, "..." },
        { EPipelineStep.Failure, "Pipeline failed. You may open the study directory to see its current state OR click Cancel to start anew." }
    };

    private static readonly Dictionary<EPipelineStep, EPipelineStep> _nextPipelineSteps = new()
    {
        { EPipelineStep.None, EPipelineStep.RccParsing },
        { EPipelineStep.RccParsing, EPipelineStep.SampleAnnotation },
        { EPipelineStep.SampleAnnotation, EPipelineStep.PreparePipeline },
        { EPipelineStep.PreparePipeline, EPipelineStep.Execute },
        { EPipelineStep.Execute, EPipelineStep.None },
        { EPipelineStep.Failure, EPipelineStep.None }
    };
    #endregion Properties
    #region Lifecycle
    /// <summary>
    /// Public constructor
    /// </summary>
    /// <param name="updateService"></param>
    /// <param name="rExecutor"></param>
    /// <param name="rccDataService"></param>
    /// <param name="annotationDataService"></param>
    public MainPage(IUpdateService updateService, IRExecutor rExecutor, IPipeline pipeline, IRccDataService rccDataService, IAnnotationDataService annotationDataService)
    {
        _updateService = updateService;
        _executor = rExecutor;
        _pipeline = pipeline;
        _rccDataService = rccDataService;
        _annotationDataService = annotationDataService;

        InitializeComponent();
        this.BindingContext = this;

        this.SizeChanged += OnSizeChanged;

        RccFiles.CollectionChanged += (s, e) => UpdateRccFilesUI();
        ProbeAnnotationFiles.CollectionChanged += (s, e) => UpdateAnnotationFilesUI();

        NewStudyLocation.Text = RegistryUtil.GetBaseStudyFolder() ?? "NONE";
    }
    #endregion Lifecycle

    #region UI Updates
    /// <summary>
    /// Update RCC files UI based on changes to the underlying list
    /// </summary>
    private void UpdateRccFilesUI()
    {
        RCCFilesContainer.Children.Clear();

        foreach (var fileItem in RccFiles)
        {
            var fileItemView = CreateRccFileItemView(fileItem);
            RCCFilesContainer.Children.Add(fileItemView);
        }

        // Force layout refresh in the next UI update cycle
        MainThread.BeginInvokeOnMainThread(() =>
        {
            RCCFilesContainer?.InvalidateMeasure();
            RCCFilesSection?.InvalidateMeasure();
        });
    }

    /// <summary>
    /// Update Annotation files UI based on changes to the underlying list
    /// </summary>
    private void UpdateAnnotationFilesUI()
    {
        AnnotationFilesContainer.Children.Clear();

        foreach (var fileItem in ProbeAnnotationFiles)
        {
            var fileItemView = CreateAnnotationFileItemView(fileItem);
            AnnotationFilesContainer.Children.Add(fileItemView);
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            AnnotationFilesContainer?.InvalidateMeasure();
            AnnotationFilesSection?.InvalidateMeasure();
        });
    }

    /// <summary>
    /// Create RCC file view based on file item
    /// </summary>
    /// <param name="fileItem">File item to base view on</param>
    /// <returns>Border containing the visual component of the file</returns>
    private Border CreateRccFileItemView(FileItem fileItem)
    {
        Border fileItemFrame = new()
        {
            StrokeThickness = 0.5,
            HeightRequest = 50,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Center,
        };

        ToolTipProperties.SetText(fileItemFrame, fileItem.FullPath);

        fileItemFrame.SetAppThemeColor(Border.StrokeProperty,
            (Color)Application.Current!.Resources["Gray300"],
            (Color)Application.Current!.Resources["Gray600"]);

        fileItemFrame.SetAppThemeColor(BackgroundColorProperty,
            (Color)Application.Current!.Resources["BackgroundGray"],
            (Color)Application.Current!.Resources["Gray950"]);

        var customGrid = new Grid
        {
            Padding = new Thickness(12, 8),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Center,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        var iconLabel = new Label
        {
            Text = "📊",
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 0, 12, 0)
        };

        iconLabel.SetAppThemeColor(Label.TextColorProperty,
           (Color)Application.Current!.Resources["Primary"],
           (Color)Application.Current!.Resources["PrimaryDark"]);

        var fileNameLabel = new Label
        {
            Text = fileItem.Name,
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };

        fileNameLabel.SetAppThemeColor(Label.TextColorProperty,
            (Color)Application.Current!.Resources["Black"],
            (Color)Application.Current!.Resources["White"]);

        fileNameLabel.LineBreakMode = LineBreakMode.TailTruncation;

        var removeButton = new Button
        {
            ClassId = "DeleteRCCButton",
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End,
            CommandParameter = fileItem,
            Text = "✕",
            FontSize = 14,
            BackgroundColor = Colors.Transparent,
            HeightRequest = 30,
            WidthRequest = 30,
            Padding = new Thickness(8)
        };

        removeButton.SetAppThemeColor(Button.TextColorProperty,
            (Color)Application.Current!.Resources["ButtonRed"],
            (Color)Application.Current!.Resources["DarkButtonRed"]);

        removeButton.Clicked += OnRemoveRCCFileClicked;
        CursorBehavior.SetCursor(removeButton, ECursorIcon.Hand);

        Grid.SetColumn(iconLabel, 0);
        Grid.SetColumn(fileNameLabel, 1);
        Grid.SetColumn(removeButton, 2);

        customGrid.Children.Add(iconLabel);
        customGrid.Children.Add(fileNameLabel);
        customGrid.Children.Add(removeButton);

        fileItemFrame.Content = customGrid;
        return fileItemFrame;
    }

    /// <summary>
    /// Create annotation file view based on file item
    /// </summary>
    /// <param name="fileItem">File item to base view on</param>
    /// <returns>Border containing the visual component of the file</returns>
    private Border CreateAnnotationFileItemView(FileItem fileItem)
    {
        Border fileItemFrame = new()
        {
            StrokeThickness = 0.5,
            HeightRequest = 50,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Center
        };

        ToolTipProperties.SetText(fileItemFrame, fileItem.FullPath);

        fileItemFrame.SetAppThemeColor(Border.StrokeProperty,
            (Color)Application.Current!.Resources["Gray300"],
            (Color)Application.Current!.Resources["Gray600"]);

        fileItemFrame.SetAppThemeColor(BackgroundColorProperty,
            (Color)Application.Current!.Resources["BackgroundGray"],
            (Color)Application.Current!.Resources["Gray950"]);

        var customGrid = new Grid
        {
            Padding = new Thickness(12, 8),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Center,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        var iconLabel = new Label
        {
            Text = "📄",
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 0, 12, 0)
        };

        iconLabel.SetAppThemeColor(Label.TextColorProperty,
            (Color)Application.Current!.Resources["ButtonGreen"],
            (Color)Application.Current!.Resources["DarkButtonGreen"]);

        var fileNameLabel = new Label
        {
            Text = fileItem.Name,
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };

        fileNameLabel.SetAppThemeColor(Label.TextColorProperty,
            (Color)Application.Current!.Resources["Black"],
            (Color)Application.Current!.Resources["White"]);

        fileNameLabel.LineBreakMode = LineBreakMode.TailTruncation;

        var removeButton = new Button
        {
            ClassId = "DeleteAnnotationButton",
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End,
            CommandParameter = fileItem,
            Text = "✕",
            FontSize = 14,
            BackgroundColor = Colors.Transparent,
            HeightRequest = 30,
            WidthRequest = 30,
            Padding = new Thickness(8)
        };

        removeButton.SetAppThemeColor(Button.TextColorProperty,
            (Color)Application.Current!.Resources["ButtonRed"],
            (Color)Application.Current!.Resources["DarkButtonRed"]);

        removeButton.Clicked += OnRemoveAnnotationFileClicked;
        CursorBehavior.SetCursor(removeButton, ECursorIcon.Hand);

        Grid.SetColumn(iconLabel, 0);
        Grid.SetColumn(fileNameLabel, 1);
        Grid.SetColumn(removeButton, 2);

        customGrid.Children.Add(iconLabel);
        customGrid.Children.Add(fileNameLabel);
        customGrid.Children.Add(removeButton);

        fileItemFrame.Content = customGrid;
        return fileItemFrame;
    }

    /// <summary>
    /// Find a button with the given class ID in the children of a visual element (WinUI only!)
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="classId"></param>
    /// <returns></returns>
    private static List<Button> FindButtonsByClassId(VisualElement parent, string classId)
    {
        List<Button> results = [];

        // Check if this element is a Layout with Children
        if (parent is Layout layout)
        {
            foreach (var child in layout.Children)
            {
                if (child is Border border)
                {
                    // For Border, check its Content
                    if (border.Content is VisualElement borderContent)
                    {
                        results.AddRange(FindButtonsByClassId(borderContent, classId));
                    }
                }
                // For Grid, check its Children
                if (child is Grid grid)
                {
                    results.AddRange(FindButtonsByClassId(grid, classId));
                }
                // Check the child itself
                else if (child is Button button && button.ClassId == classId)
                {
                    results.Add(button);
                }
            }
        }
        // Special case for ContentView or other parent types
        else if (parent is ContentView contentView && contentView.Content is VisualElement content)
        {
            results.AddRange(FindButtonsByClassId(content, classId));
        }

        return results;
    }
    #endregion UI Updates
    #region Events
    /// <summary>
    /// Handler for the Loaded event - checks for the base folder, R availability and updates.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnPageLoaded(object sender, EventArgs e)
    {
        Window.MinimumWidth = 1280;
        Window.MinimumHeight = 720;

        try
        {
            CheckBaseFolder();
            // The update check starts without waiting for R; the R check's errors reach the catch
            // below once it ends.
            var rAvailability = CheckForRAvailability();
            CheckForUpdates();
            await rAvailability;
        }
        catch (Exception ex)
        {
            DisplayAlert("Error", $"Error during initial checks: {ex.Message}. Program might not function as expected.", "OK");
        }
    }

    /// <summary>
    /// Reactive UI listener for page size changes to resize open popups to fit the whole page
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnSizeChanged(object sender, EventArgs e)
    {
        // Adjust the size of the loading popup if it's visible
        if (loadingPopup != null)
        {
            loadingPopup.WidthRequest = Width;
            loadingPopup.HeightRequest = Height;
        }

        // Handle AlertPopup resizing if needed
        if (rAvailabilityAlertPopup != null)
        {
            rAvailabilityAlertPopup.WidthRequest = Width;
            rAvailabilityAlertPopup.HeightRequest = Height;
        }

        // Handle StudyDirectoryPopup resizing if needed
        if (studyDirectoryPopup != null)
        {
            studyDirectoryPopup.WidthRequest = Width;
            studyDirectoryPopup.HeightRequest = Height;
        }

        // Handle RccEditorPopup resizing if needed
        if (rccEditorPopup != null)
        {
            rccEditorPopup.WidthRequest = Width;
            rccEditorPopup.HeightRequest = Height;
        }

        if (annotationEditorPopup != null)
        {
            annotationEditorPopup.WidthRequest = Width;
            annotationEditorPopup.HeightRequest = Height;
        }

        if (pipelineEditorPopup != null)
        {
            pipelineEditorPopup.WidthRequest = Width;
            pipelineEditorPopup.HeightRequest = Height;
        }

        // Force layout refresh of file containers
        ForceFileContainersLayout();
    }

    /// <summary>
    /// Forces layout refresh of file-related UI elements
    /// </summary>
    private void ForceFileContainersLayout()
    {
        try
        {
            RCCFilesContainer?.InvalidateMeasure();
            AnnotationFilesContainer?.InvalidateMeasure();
            (FilesListArea?.Content as FlexLayout)?.InvalidateMeasure();
        }
        catch (Exception)
        {
            // Suppress any layout refresh errors
        }
    }

    /// <summary>
    /// Ask the user for the base study folder if none is saved
    /// </summary>
    private async void CheckBaseFolder()
    {
        string? folderPath = RegistryUtil.GetBaseStudyFolder();
        // Ask user if nothing is saved and save answer or quit
        if (folderPath == null)
        {
            studyDirectoryPopup = new();
            await studyDirectoryPopup.ShowAsync();
        }
        // Reserialize if the current path ends with a directory separator
        else if (folderPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            RegistryUtil.SetBaseStudyFolder(folderPath.TrimEnd(Path.DirectorySeparatorChar));
        }
    }

    /// <summary>
    /// Check that R is available, ask the user for it if not, and initialize the R environment
    /// </summary>
    private async Task CheckForRAvailability()
    {
        // Check for and get an R folder location
        if (!RUtil.IsRInstalled())
        {
            rAvailabilityAlertPopup = new();
            await rAvailabilityAlertPopup.ShowAsync();
        }

        // Verify once more in case the user closed the picker without making a selection
        if (!RUtil.IsRInstalled())
        {
            await DisplayAlert("Error", "R folder not set. Application will not be functional!", "OK");
            return;
        }

        // If we have a valid path, proceed with initialization
        await _executor.InitEnvironment();
        _pipeline.SetRExecutor(_executor);
    }
    #endregion Events

    #region Overrides
#if WINDOWS
    /// <summary>
    /// Pick a folder using the native Windows picker
    /// </summary>
    /// <returns>Folder picker result</returns>
    private static async Task<FolderPickerResult?> PickFolder()
    {
        try
        {
            return await FolderPicker.Default.PickAsync();
        }
        catch
        {
            // Suppress any exception
        }
        return null;
    }

    /// <summary>
    /// Pick multiple files using the native Windows picker
    /// </summary>
    /// <returns>Picked files or null if picking failed</returns>
    private static async Task<IEnumerable<FileResult>?> PickMultipleFiles(IList<string> options)
    {
        try
        {
            Windows.Storage.Pickers.FileOpenPicker picker = new();
            picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.List;
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;

            // Add file types from the options list
            foreach (var fileType in options)
            {
                picker.FileTypeFilter.Add(fileType);
            }

            picker.FileTypeFilter.Add("*");

            // Pick multiple files
            var windowHandle = ((MauiWinUIWindow)Application.Current!.Windows[0].Handler.PlatformView!).WindowHandle;
            WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);

            var files = await picker.PickMultipleFilesAsync();
            return files.Select(f => new FileResult(f.Path));
        }
        catch
        {
            // Suppress any exception
        }
        return null;
    }

    /// <summary>
    /// Pick a single file using the native Windows picker
    /// </summary>
    /// <returns>Picked file or null if picking failed</returns>
    private static async Task<FileResult?> PickSingleFile(PickOptions options)
    {
        try
        {
            Windows.Storage.Pickers.FileOpenPicker picker = new();
            picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.List;
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;

            if (options.FileTypes?.Value != null)
            {
                var csvFileTypes = options.FileTypes.Value;
                foreach (var fileType in csvFileTypes)
                {
                    picker.FileTypeFilter.Add(fileType);
                }
            }
            else
            {
                // Default options or all files
                picker.FileTypeFilter.Add("*");
            }

            var windowHandle = ((MauiWinUIWindow)Application.Current!.Windows[0].Handler.PlatformView!).WindowHandle;
            WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);

            var file = await picker.PickSingleFileAsync();
            return new FileResult(file.Path);
        }
        catch
        {
            // Suppress any exception
        }
        return null;
    }
#endif

    /// <summary>
    /// Map RCC files button clicked - open file picker for RCC files
    /// </summary>
    /// <param name="sender">The object that triggered the event</param>
    /// <param name="e">Event arguments</param>
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("maccatalyst14.0")]
    private async void OnMapRCCsClicked(object? sender, EventArgs e)
    {
        var files = await PickMultipleFiles([".rcc", ".RCC"]);

        if (files == null)
            return;

        // Suppress notifications for batch processing
        RccFiles.SuppressNotifications = true;

        // Process files in parallel
        var tasks = new List<Task<bool>>();
        foreach (var file in files)
        {
            tasks.Add(ProcessAddedFile(file));
        }

        // Wait for all file processing to complete
        await Task.WhenAll(tasks);

        // Re-enable notifications
        RccFiles.SuppressNotifications = false;

        SwitchFileView();
    }

    /// <summary>
    /// Map annotation file button click - only allow one annotation file!
    /// </summary>
    /// <param name="sender">The object that triggered the event</param>
    /// <param name="e">Event arguments</param>
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("maccatalyst14.0")]
    private async void OnMapAnnotationClicked(object? sender, EventArgs e)
    {
        PickOptions options = new()
        {
            PickerTitle = "Select annotation files",
            FileTypes = new FilePickerFileType(
            new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, [ ".csv" ] },
            })
        };

        var fileResult = await PickSingleFile(options);
        if (fileResult != null)
        {
            // Clear previous collection if present
            ProbeAnnotationFiles.Clear();
            AddAnnotationFile(fileResult);
        }

        SwitchFileView();
    }

    /// <summary>
    /// Handles main frame click, opens file browser dialog
    /// </summary>
    /// <param name="sender">The object that triggered the event</param>
    /// <param name="e">Event arguments</param>
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("maccatalyst14.0")]
    private async void OnFrameTapped(object sender, EventArgs e)
    {
        if (!EmptyDropArea.IsVisible)
            return;

        var files = await PickMultipleFiles([".csv", ".rcc", ".CSV", ".RCC"]);
        if (files == null)
            return;

        // Suppress notifications for batch processing
        RccFiles.SuppressNotifications = true;
        ProbeAnnotationFiles.SuppressNotifications = true;

        // Process files in parallel
        var tasks = new List<Task<bool>>();
        foreach (var file in files)
        {
            tasks.Add(ProcessAddedFile(file));
        }

        // Wait for all file processing to complete
        await Task.WhenAll(tasks);

        // Re-enable notifications
        RccFiles.SuppressNotifications = false;
        ProbeAnnotationFiles.SuppressNotifications = false;

        SwitchFileView();
    }

    /// <summary>
    /// Handles file dropping on the page
    /// </summary>
    /// <param name="sender">The object that triggered the event</param>
    /// <param name="e">Drop event arguments</param>
    [SupportedOSPlatform("windows10.0.10240.0")]
    private async void OnDrop(object sender, DropEventArgs e)
    {
        if (_isStudyRunning)
            return;

        try
        {
            if (e.PlatformArgs != null)
            {
                // Handle file/folder drop
                var storageItems = await e.PlatformArgs.DragEventArgs.DataView.GetStorageItemsAsync();

                if (storageItems.Count > 0)
                {
                    // Suppress notifications for batch processing
                    RccFiles.SuppressNotifications = true;
                    ProbeAnnotationFiles.SuppressNotifications = true;

                    // Process files in parallel
                    var tasks = new List<Task<bool>>();

                    foreach (var item in storageItems)
                    {
                        if (item is Windows.Storage.StorageFile file)
                        {
                            // Check file extension before adding
                            var extension = Path.GetExtension(file.Path);
                            if (string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(extension, ".rcc", StringComparison.OrdinalIgnoreCase))
                            {
                                tasks.Add(ProcessAddedFile(new FileResult(file.Path)));
                            }
                        }
                        else if (item is Windows.Storage.StorageFolder folder)
                        {
                            var files = await folder.GetFilesAsync();

                            // Check if folder contains required file types
                            if (files.Any(f => f.FileType.Equals(".rcc", StringComparison.OrdinalIgnoreCase)))
                            {
                                var rccFiles = files.Where(f => f.FileType.Equals(".rcc", StringComparison.OrdinalIgnoreCase));

                                foreach (var rccFile in rccFiles)
                                {
                                    tasks.Add(ProcessAddedFile(new FileResult(rccFile.Path)));
                                }
                            }
                        }
                    }

                    // Wait for all file processing to complete
                    await Task.WhenAll(tasks);

                    // Re-enable notifications
                    RccFiles.SuppressNotifications = false;
                    ProbeAnnotationFiles.SuppressNotifications = false;

                    SwitchFileView();
                }
            }
        }
        catch (Exception)
        {
            // Suppress any errors to avoid unhandled exceptions in event handler! The files added
            // before the error are still shown.
            RccFiles.SuppressNotifications = false;
            ProbeAnnotationFiles.SuppressNotifications = false;
            SwitchFileView();
        }
    }
    #endregion Overrides

    #region File Processing
    /// <summary>
    /// Process selected file - takes FileResult and inserts it into the correct FileItemCollection
    /// </summary>
    /// <param name="fileResult">File result containing filepath</param>
    /// <returns>True if successfully processed, false otherwise</returns>
    private async Task<bool> ProcessAddedFile(FileResult fileResult)
    {
        string? extension = Path.GetExtension(fileResult.FileName)?.ToLower();
        if (extension == null)
        {
            await DisplayAlert("Error", $"File {fileResult.FileName} has no extension!! RCC files should have the .RCC extension, while probe annotations should have the .CSV extension (case insensitive)!", "OK");
            return false;
        }
        switch (extension)
        {
            case ".rcc":
                await AddRccFile(fileResult);
                break;
            case ".csv":
                AddAnnotationFile(fileResult);
                break;
            default:
                await DisplayAlert("Error", $"File type of file {fileResult.FileName} not recognized! RCC files should have the .RCC extension, while probe annotations should have the .CSV extension (case insensitive)!", "OK");
                return false;
        }

        SwitchFileView();

        return true;
    }

    private async Task AddRccFile(FileResult fileResult)
    {
        // Skip if already in list
        if (!RccFiles.Any(f => FileUtil.PathEquals(f.FullPath, fileResult.FullPath)))
        {
            RccFiles.Add(new FileItem
            {
                Name = fileResult.FileName,
                Extension = Path.GetExtension(fileResult.FileName)?.TrimStart('.').ToUpperInvariant() ?? string.Empty,
                Size = FileUtil.GetFileSize(fileResult.FullPath),
                FullPath = FileUtil.NormalizePath(fileResult.FullPath)
            });
        }

        // Check if the run button should be enabled
        CreateStudyButton.IsEnabled = CheckStudyReadiness();
    }

    private void AddAnnotationFile(FileResult fileResult)
    {
        // Skip if already in list
        if (!ProbeAnnotationFiles.Any(f => FileUtil.PathEquals(f.FullPath, fileResult.FullPath)))
        {
            ProbeAnnotationFiles.Add(new FileItem
            {
                Name = fileResult.FileName,
                Extension = Path.GetExtension(fileResult.FileName)?.TrimStart('.').ToUpperInvariant() ?? string.Empty,
                Size = FileUtil.GetFileSize(fileResult.FullPath),
                FullPath = FileUtil.NormalizePath(fileResult.FullPath)
            });
        }

        // Check if the run button should be enabled
        CreateStudyButton.IsEnabled = CheckStudyReadiness();
    }
    #endregion File Processing

    #region View Management
    /// <summary>
    /// Switch between different main page view states
    /// </summary>
    private void SwitchFileView()
    {
        bool noFiles = RccFiles.Count == 0 && ProbeAnnotationFiles.Count == 0;
        bool hasRccFiles = RccFiles.Count > 0;
        bool hasAnnotationFiles = ProbeAnnotationFiles.Count > 0;

        // Visibility handling
        FilesListArea.IsVisible = !noFiles;
        EmptyDropArea.IsVisible = noFiles;

        StudyNoFilesView.IsVisible = noFiles;

        StudyCreateView.IsVisible = !noFiles;

        RCCEmptyPlaceholder.IsVisible = !hasRccFiles && !noFiles;
        RCCFilesContainer.IsVisible = hasRccFiles;

        AnnotationEmptyPlaceholder.IsVisible = !hasAnnotationFiles && !noFiles;
        AnnotationFilesContainer.IsVisible = hasAnnotationFiles;

        ClearFilesButton.IsEnabled = !noFiles;
    }

    /// <summary>
    /// Clear all selected files
    /// </summary>
    private async void OnClearFilesClicked(object? sender, EventArgs e)
    {
        if (await DisplayAlert("Confirm Cancel", "Are you sure you want to cancel the current study? This will delete all progress.", "Yes", "No"))
        {
            CancelStudy();
        }
    }

    /// <summary>
    /// Remove button clicked - remove from RCC collection
    /// </summary>
    private void OnRemoveRCCFileClicked(object? sender, EventArgs e)
    {
        if (sender is Button button && button.CommandParameter is FileItem fileItem)
        {
            RccFiles.Remove(fileItem);
            SwitchFileView();
            CreateStudyButton.IsEnabled = CheckStudyReadiness();
        }
    }

    /// <summary>
    /// Remove button clicked - remove from annotation collection
    /// </summary>
    private void OnRemoveAnnotationFileClicked(object? sender, EventArgs e)
    {
        if (sender is Button button && button.CommandParameter is FileItem fileItem)
        {
            ProbeAnnotationFiles.Remove(fileItem);
            SwitchFileView();
            CreateStudyButton.IsEnabled = CheckStudyReadiness();
        }
    }

    /// <summary>
    /// Debug editor button enables to test editing a single file (requires its path or uses the studies folder)
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnDebugEditorClicked(object? sender, EventArgs e, EPipelineStep step)
    {
        string path;
        PickOptions options = new()
        {
            PickerTitle = $"Select test {step} file",
            FileTypes = new FilePickerFileType(
            new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, [ ".csv" ] },
            })
        };
        // Initialize empty pipeline
        _pipeline.Setup("Test", RegistryUtil.GetBaseStudyFolder(), [], []);
        path = (await PickSingleFile(options))?.FullPath ?? _pipeline.GetStepArtifact(step).FullPath;
        if (File.Exists(path))
        {
            FileItem fileItem = new()
            {
                Name = Path.GetFileName(path),
                FullPath = path,
                IsFolder = false,
                Size = FileUtil.GetFileSize(path),
                Extension = Path.GetExtension(path).ToLower()
            };
            await EditFile(fileItem, step);
        }

    }

    /// <summary>
    /// Debug button clicked - display different debug functions
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnDebugButtonClicked(object? sender, EventArgs e)
    {
        string? response = await DisplayActionSheet(
            "Debug Actions",
            "Cancel",
            null,
            "Change theme",
            "R script pop-up",
            "Open missing R pop-up",
            "Study folder pop-up",
            "RCC editor",
            "Sample editor",
            "Pipeline editor",
            "Test updater popup",
            "Fail study"
        );
        switch (response)
        {
            case "Change theme":
                OnChangeThemeClicked(sender, e);
                break;
            case "R script pop-up":
                runningStudyPopup = new RunningStudyPopup(Path.Join(RegistryUtil.GetBaseStudyFolder(), CurrentStudyName.Text, Enum.GetName(_currentPipelineStep) + ".log"));
                runningStudyPopup.SetMessage(_actionTitles.GetValueOrDefault(_currentPipelineStep, "Unknown Step"));
                await MopupService.Instance.PushAsync(runningStudyPopup);
                break;
            case "Open missing R pop-up":
                rAvailabilityAlertPopup = new();
                await rAvailabilityAlertPopup.ShowAsync();
                break;
            case "Study folder pop-up":
                studyDirectoryPopup = new();
                await studyDirectoryPopup.ShowAsync();
                break;
            case "RCC editor":
                OnDebugEditorClicked(sender, e, EPipelineStep.RccParsing);
                break;
            case "Sample editor":
                OnDebugEditorClicked(sender, e, EPipelineStep.SampleAnnotation);
                break;
            case "Pipeline editor":
                OnDebugEditorClicked(sender, e, EPipelineStep.PreparePipeline);
                break;
            case "Test updater popup":
                await TestUpdaterPopup();
                break;
            case "Fail study":
                _isStudyRunning = true;
                StudyNoFilesView.IsVisible = false;
                StudyCreateView.IsVisible = false;
                StudyInProgressView.IsVisible = true;
                CurrentStudyName.Text = "Test";
                CurrentStudyErrorMessage.IsVisible = false;
                CurrentStudyStepMessage.IsVisible = true;
                ClearFilesButton.IsEnabled = true;
                FailStudy("Test");
                break;
        }
    }

    private async Task TestUpdaterPopup()
    {
        var testInfo = new UpdateInfo
        {
            Version = "9.9.9",
            DownloadUrl = "https://httpbin.org/bytes/10485760", // Test download from httpbin
            InstallerName = "test-installer.exe",
            Mandatory = false
        };

        var popup = new UpdaterPopup(_updateService, testInfo, "1.0.0");
        var result = await popup.ShowAsync();

        await DisplayAlert("Debug", $"Updater result: {result}", "OK");

    }

    private async void OnChangeThemeClicked(object? sender, EventArgs e)
    {
        var result = await DisplayActionSheet(
            "Change Theme",
            "Cancel",
            null,
            "Light",
            "Dark",
            "System Default"
        );

        switch (result)
        {
            case "Light":
                Application.Current!.UserAppTheme = AppTheme.Light;
                break;
            case "Dark":
                Application.Current!.UserAppTheme = AppTheme.Dark;
                break;
            case "System Default":
                Application.Current!.UserAppTheme = AppTheme.Unspecified;
                break;
        }
    }

    private async void OnExitClicked(object? sender, EventArgs e)
    {
        if (await DisplayAlert("Confirm Exit", "Are you sure you want to exit?", "Yes", "No"))
        {
            Application.Current?.Quit();
        }
    }

    /// <summary>
    /// Open current study folder to inspect partial results after a crash/cancel
    /// </summary>
    private async void OnOpenStudyFolderButtonClicked(object? sender, EventArgs e)
    {
        var studyPath = Path.Join(RegistryUtil.GetBaseStudyFolder(), CurrentStudyName.Text?.Trim());
        try
        {
            if (Directory.Exists(studyPath))
            {
                // Use Process to open the folder in Windows Explorer
                Process.Start(new ProcessStartInfo()
                {
                    FileName = studyPath,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            else
            {
                await DisplayAlert("Error", $"Study folder does not exist: {studyPath}", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Could not open study folder: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Handler for Help button clicked - opens the support URL in the default browser
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnHelpButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            await Browser.Default.OpenAsync(_supportUrl);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Could not open the browser: {ex.Message}!", "OK");
        }
    }
    #endregion View Management

    #region Study Execution
    /// <summary>
    /// Open a modal for running a study
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnCreateStudyClicked(object? sender, EventArgs e)
    {
        if (CheckStudyReadiness())
        {
            StartStudy();
        }
        else
        {
            // Show warning message about needing both file types
            await DisplayAlert("Readyness check failure", "Please make sure you have all of the required files selected!", "OK");
        }
    }

    /// <summary>
    /// Special handler for starting the R pipeline after all steps are confirmed
    /// </summary>
    private async void OnRunStudyClicked(object? sender, EventArgs e)
    {
        try
        {
            // Start first step
            await StartNextPipelineStep();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Could not start the next pipeline step: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Execute next step of the study
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnContinueStudyClicked(object? sender, EventArgs e)
    {
        await EditFile(_currentPipelineStep);
    }

    /// <summary>
    /// Start execution of the next pipeline step
    /// </summary>
    /// <returns>Task object</returns>
    /// <exception cref="InvalidOperationException"></exception>
    private async Task StartNextPipelineStep()
    {
        if (_nextPipelineSteps.TryGetValue(_currentPipelineStep, out var nextStep))
        {
            _currentPipelineStep = nextStep;
            SetCurrentStudyMessage();
            // Dispatch based on the enum stored in the field
            switch (_currentPipelineStep)
            {
                case EPipelineStep.RccParsing:
                    await StartRccParsing();
                    break;
                case EPipelineStep.SampleAnnotation:
                    await StartProbeAnnotations();
                    break;
                case EPipelineStep.PreparePipeline:
                    await StartPipelinePreparation();
                    break;
                case EPipelineStep.Execute:
                    await StartFinalExecution();
                    break;
                default:
                    await DisplayAlert("Error", "Unknown pipeline step.", "OK");
                    throw new InvalidOperationException("Unknown pipeline step.");
            }
        }
        else
        {
            await DisplayAlert("Error", "No next pipeline step defined.", "OK");
            throw new InvalidOperationException("No next pipeline step defined.");
        }
    }

    /// <summary>
    /// Special handler for starting RCC parsing
    /// </summary>
    private async Task StartRccParsing()
    {
        if (await RunScriptAction() == null)
        {
            await DisplayAlert("Error", "RCC parsing failed! Please check the logs for more information.", "OK");
            return;
        }
        else
        {
            await EditFile(_currentPipelineStep);
        }
    }

    /// <summary>
    /// Special handler for starting probe annotations processing
    /// </summary>
    private async Task StartProbeAnnotations()
    {
        if (await RunScriptAction() == null)
        {
            await DisplayAlert("Error", "Probe annotations processing failed! Please check the logs for more information.", "OK");
            return;
        }
        else
        {
            await EditFile(_currentPipelineStep);
        }
    }

    /// <summary>
    /// Special handler for starting pipeline preparation
    /// </summary>
    private async Task StartPipelinePreparation()
    {
        if (await RunScriptAction() == null)
        {
            await DisplayAlert("Error", "Pipeline file generation failed! Please check the logs for more information.", "OK");
            return;
        }
        else
        {
            await EditFile(_currentPipelineStep);
        }
    }

    private async Task StartFinalExecution()
    {
        RunStudyButton.IsEnabled = false;

        // Start the action - no editing
        await RunScriptAction();

        CurrentStudyStepMessage.Text = "Study execution finished!";

        OpenStudyFolderButton.IsVisible = true;
    }

    /// <summary>
    /// Actually start the study after confirming the user's choices
    /// </summary>
    private async void StartStudy()
    {
        _isStudyRunning = true;
        var rccFilePaths = RccFiles.Select(f => f.FullPath).ToList();
        var probeAnnotationPaths = ProbeAnnotationFiles.Select(f => f.FullPath).ToList();

        _pipeline.Setup(NewStudyName.Text?.Trim(), RegistryUtil.GetBaseStudyFolder(), rccFilePaths, probeAnnotationPaths);

        ContinueStudyButton.IsVisible = true;

        // Disable mapping buttons once the study has started
        LoadRccButton.IsEnabled = false;
        LoadProbeAnnotationButton.IsEnabled = false;

        StudyCreateView.IsVisible = false;
        StudyInProgressView.IsVisible = true;
        CurrentStudyName.Text = NewStudyName.Text?.Trim();
        CreateStudyButton.IsEnabled = false;
        CurrentStudyErrorMessage.IsVisible = false;
        CurrentStudyStepMessage.IsVisible = true;

        // Hide all delete buttons on the main page
        MainThread.BeginInvokeOnMainThread(() =>
        {
            FindButtonsByClassId(AnnotationFilesContainer, "DeleteAnnotationButton")
                .ForEach(b => b.IsVisible = false);

            FindButtonsByClassId(RCCFilesContainer, "DeleteRCCButton")
                .ForEach(b => b.IsVisible = false);
        });

        try
        {
            await StartNextPipelineStep();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Could not start the study: {ex.Message}.", "OK");
        }
    }

    /// <summary>
    /// Cancel the current study and reset the UI
    /// </summary>
    private void CancelStudy()
    {
        RccFiles.Clear();
        ProbeAnnotationFiles.Clear();
        _isStudyRunning = false;
        _currentPipelineStep = EPipelineStep.None;

        MainThread.BeginInvokeOnMainThread(() => { ContinueStudyButton.IsVisible = false; });

        // Re-enable the file mapping buttons
        LoadRccButton.IsEnabled = true;
        LoadProbeAnnotationButton.IsEnabled = true;

        // Reset study creation inputs and warnings
        NewStudyName.Text = string.Empty;
        NewStudyLocation.Text = RegistryUtil.GetBaseStudyFolder();
        StudyNameRequiredMessage.IsVisible = true;
        StudyFolderExistsMessage.IsVisible = false;

        StudyCreateView.IsVisible = true;
        StudyInProgressView.IsVisible = false;
        CreateStudyButton.IsEnabled = false;
        CurrentStudyErrorMessage.IsVisible = false;
        OpenStudyFolderButton.IsVisible = false;

        RunStudyButton.IsEnabled = false;

        _pipeline.Reset();

        SwitchFileView();
    }

    /// <summary>
    /// Mark the current study as failed
    /// </summary>
    private void FailStudy(string error)
    {
        _isStudyRunning = false;
        _currentPipelineStep = EPipelineStep.Failure;

        ContinueStudyButton.IsVisible = false;

        CurrentStudyErrorMessage.IsVisible = true;
        CurrentStudyStepMessage.IsVisible = false;

        OpenStudyFolderButton.IsVisible = true;

        CurrentStudyErrorMessage.Text = error;
    }

    /// <summary>
    /// Set current study message to be the appropriate Step message
    /// </summary>
    private void SetCurrentStudyMessage()
    {
        CurrentStudyStepMessage.Text = _studyStepMessages.GetValueOrDefault(_currentPipelineStep, "Unknown study step.");
    }

    /// <summary>
    /// Event handler for study name entry completion - update the default folder path
    /// </summary>
    private void OnChangeStudyName(object? sender, EventArgs e)
    {
        string? newStudyName = NewStudyName.Text?.Trim();

        // Get base folder from registry
        string? baseFolder = RegistryUtil.GetBaseStudyFolder();

        // Update the folder path based on the new study name
        if (string.IsNullOrEmpty(baseFolder))
        {
            NewStudyLocation.Text = @"C:\" + newStudyName;
        }
        else
        {
            NewStudyLocation.Text = baseFolder + Path.DirectorySeparatorChar + newStudyName;
        }

        StudyNameRequiredMessage.IsVisible = string.IsNullOrEmpty(newStudyName);

        StudyFolderExistsMessage.IsVisible =
            !StudyNameRequiredMessage.IsVisible &&
            Directory.Exists(NewStudyLocation.Text?.Trim());

        // Check if study readiness has changed
        CreateStudyButton.IsEnabled = CheckStudyReadiness();
    }

    /// <summary>
    /// Run the current pipeline step in the background while showing its progress popup
    /// </summary>
    private async Task<FileItem?> RunScriptAction()
    {
        if (_currentPipelineStep == EPipelineStep.None)
            throw new InvalidOperationException("No current pipeline step set.");

        string? outputFilePath = null;

        runningStudyPopup = new RunningStudyPopup(Path.Join(RegistryUtil.GetBaseStudyFolder(), CurrentStudyName.Text, Enum.GetName(_currentPipelineStep) + ".log"));

        runningStudyPopup.SetMessage(_actionTitles.GetValueOrDefault(_currentPipelineStep, "Unknown Step"));

        _ = Task.Run(async () =>
        {
            try
            {
                // Wait for the popup to be entirely loaded - otherwise we're trying to set a message on a missing popup
                await Task.Delay(500);

                outputFilePath = await _pipeline.DoAction(
                    _currentPipelineStep,
                    output => MainThread.BeginInvokeOnMainThread(() => runningStudyPopup.AddLog(output)),
                    error => MainThread.BeginInvokeOnMainThread(() => runningStudyPopup.AddLog("Error: " + error)));
            }
            catch (Exception ex)
            {
                MainThread.BeginInvokeOnMainThread(() => runningStudyPopup.AddLog("Error: " + ex.Message));
                MainThread.BeginInvokeOnMainThread(() => FailStudy($"Error during {_actionTitles.GetValueOrDefault(_currentPipelineStep, "Unknown Step")}: {ex.Message} See log files in the study directory for more details!"));
            }
            finally
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    if (outputFilePath == null)
                        runningStudyPopup.EnableCloseButton();
                    runningStudyPopup.FinishRun();
                    
                    if (outputFilePath != null)
                    {
                        await runningStudyPopup.GoToNextStep();
                        // Waiter to allow the user to see the completion results
                        await Task.Delay(800);
                    }
                });
            }
        });

        await runningStudyPopup.ShowAsync(null);

        // Clean up reference as it's already closed!
        runningStudyPopup = null;

        return _pipeline.GetStepArtifact(_currentPipelineStep);
    }

    /// <summary>
    /// A method that checks whether all necessary elements for study run are present (R installed, Study name is set, RCC and annotations are not empty, base folder is set)
    /// </summary>
    /// <returns>True if readiness conditions are satisfied, false if not</returns>
    private bool CheckStudyReadiness()
    {
        if (RUtil.IsRInstalled() &&
            !string.IsNullOrEmpty(NewStudyName.Text?.Trim()) &&
            !string.IsNullOrEmpty(NewStudyLocation.Text?.Trim()) &&
            !Directory.Exists(NewStudyLocation.Text?.Trim()) &&
            RccFiles.Count > 0 &&
            ProbeAnnotationFiles.Count > 0)
        {
            return true;
        }

        return false;
    }
    #endregion Study Execution

    #region Editors
    /// <summary>
    /// Open a specific file editor based on the artifact of the study step
    /// </summary>
    /// <param name="pipelineStep">The study step</param>
    /// <returns>Async task</returns>
    private async Task EditFile(EPipelineStep pipelineStep)
    {
        var fileItem = _pipeline.GetStepArtifact(pipelineStep);
        if (fileItem != null)
        {
            await EditFile(fileItem, pipelineStep);
        }
        else
        {
            await DisplayAlert("Error", "No file found for the selected pipeline step.", "OK");
        }
    }

    /// <summary>
    /// Open a specific file editor based on the file name and study step
    /// </summary>
    /// <param name="fileItem">The selected file</param>
    /// <param name="pipelineStep">The study step</param>
    /// <returns>Async task</returns>
    private async Task EditFile(FileItem fileItem, EPipelineStep pipelineStep)
    {
        loadingPopup = new();
        // Show loading popup
        await MopupService.Instance.PushAsync(loadingPopup, false);

        try
        {
            // Verify the file exists
            if (!File.Exists(fileItem.FullPath))
            {
                throw new Exception($"File `{fileItem.Name}` not found!");
            }

            // Determine editor based on pipeline step
            switch (pipelineStep)
            {
                case EPipelineStep.RccParsing:
                    rccEditorPopup = new RccEditorPopup(fileItem.FullPath, _rccDataService);

                    rccEditorPopup.SaveCompleted += async () =>
                    {
                        await StartNextPipelineStep();
                    };

                    rccEditorPopup.Closed += async () =>
                    {
                        MainThread.BeginInvokeOnMainThread(() => { rccEditorPopup = null; });
                    };

                    await MopupService.Instance.PushAsync(rccEditorPopup);
                    break;
                case EPipelineStep.SampleAnnotation:
                    annotationEditorPopup = new AnnotationEditorPopup(fileItem.FullPath, _annotationDataService);

                    annotationEditorPopup.SaveCompleted += async () =>
                    {
                        await StartNextPipelineStep();
                    };

                    annotationEditorPopup.Closed += async () =>
                    {
                        MainThread.BeginInvokeOnMainThread(() => { annotationEditorPopup = null; });
                    };

                    await MopupService.Instance.PushAsync(annotationEditorPopup);
                    break;
                case EPipelineStep.PreparePipeline:
                    pipelineEditorPopup = new PipelineEditorPopup(fileItem.FullPath,
                        _pipeline.GetStepArtifact(EPipelineStep.SampleAnnotation)?.FullPath,
                        _pipeline.GetStepArtifact(EPipelineStep.RccParsing)?.FullPath);

                    pipelineEditorPopup.SaveCompleted += async () =>
                    {
                        RunStudyButton.IsEnabled = true;
                        ContinueStudyButton.IsVisible = false;
                    };

                    pipelineEditorPopup.Closed += async () =>
                    {
                        MainThread.BeginInvokeOnMainThread(() => { pipelineEditorPopup = null; });
                    };

                    await MopupService.Instance.PushAsync(pipelineEditorPopup);
                    break;
                case EPipelineStep.Execute:
                    await DisplayAlert("Error", "This step does not have an editable artifact.", "OK");
                    break;
                default:
                    await DisplayAlert("Error", "Editing this file type is not supported yet.", "OK");
                    break;
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
        finally
        {
            await MopupService.Instance.RemovePageAsync(loadingPopup, false);
            loadingPopup = null;
        }
    }
    #endregion Editors

    #region Update Dialog
    /// <summary>
    /// Check for updates and show dialog if available
    /// </summary>
    private async void CheckForUpdates()
    {
        try
        {
            var updateInfo = await _updateService.CheckForUpdateAsync();
            if (updateInfo == null)
                return;

            var currentVersion = RegistryUtil.GetProductVersion();
            if (currentVersion == null)
            {
                currentVersion = AppInfo.VersionString;
                RegistryUtil.SetProductVersion(currentVersion);
            }
            Version current = new(currentVersion);

            if (updateInfo?.Version != null)
            {
                Version newVersion = Version.Parse(updateInfo.Version);

                // Check if this version was ignored - do not alert the user as they explicitly ignored the update
                var ignoredVersionStr = RegistryUtil.GetIgnoredUpdateVersion();
                if (!string.IsNullOrEmpty(ignoredVersionStr) && Version.Parse(ignoredVersionStr) == newVersion)
                    return;

                // Only prompt on start if the version is newer than the current one
                if (current < newVersion)
                {
                    var action = await ShowUpdateDialogAsync(updateInfo, currentVersion);

                    switch (action)
                    {
                        case EUpdateAction.UpdateNow:
                            Application.Current?.Quit();
                            break;
                        case EUpdateAction.Ignore:
                            RegistryUtil.SetIgnoredUpdateVersion(updateInfo.Version);
                            break;
                    }
                }
            }
        }
        // Suppress errors silently! Update checks are a secondary function of the app
        catch (Exception)
        {
            // Silently handle update check failures
        }
    }

    private async Task<EUpdateAction?> ShowUpdateDialogAsync(UpdateInfo updateInfo, string currentVersion)
    {
        try
        {
            var popup = new UpdaterPopup(_updateService, updateInfo, currentVersion);
            return await popup.ShowAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error showing custom popup: {ex.Message}");

            // Fallback to basic dialog
            var result = await DisplayAlert(
                "Update Available",
                $"A new version ({updateInfo.Version}) is available. Current version: {currentVersion}. Would you like to update now?",
                "Update Now",
                "Later");

            return result ? EUpdateAction.UpdateNow : EUpdateAction.RemindMeLater;
        }
    }
    #endregion Update Dialog
}

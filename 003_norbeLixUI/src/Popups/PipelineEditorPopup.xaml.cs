/*
 * Edits a pipeline CSV as a grid of typed cells inside a popup. The constructor reads two optional
 * annotation CSVs to build the dropdown choices and read-only flags, then sizes the columns,
 * builds the header and loads the pipeline rows into PipelineData. Each row is drawn as a Grid of
 * bordered cells in DataContainer and every cell is registered with HeaderGrid. Edits flow back
 * into the shared PipelineModuleRow objects through validator callbacks and OnCellValueChanged.
 * Adding and removing rows keeps PipelineData, the row views and the HeaderGrid registrations
 * aligned by index. Saving checks names and plot sizes, writes the CSV, pops the popup and then
 * raises SaveCompleted and Closed.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Mopups.Pages;
using Mopups.Services;
using norbeLix.BL.Models;
using norbeLix.BL.Utils;
using norbeLix.UI.Controls;
using norbeLix.UI.Extensions;
using norbeLix.UI.Services;
using static norbeLix.UI.Services.GridInitializationHelper;
using static norbeLix.UI.Services.GridValidationHelper;

namespace norbeLix.UI.Popups;

public partial class PipelineEditorPopup : PopupPage
{
    /// <summary>
    /// Pipeline CSV path; LoadCsv reads it at construction and SaveCsv overwrites it.
    /// </summary>
    private readonly string _filePath;

    // Colors
    private Color _textColor;
    private Color _headerTextColor;
    private Color _rowBackgroundColor;
    private Color _borderColor;

    // Column configuration
    private List<double> _columnWidths;
    /// <summary>
    /// Written as the CSV header row by SaveCsv, in the same 0–7 column order that
    /// CreateCellContent and OnCellValueChanged switch on.
    /// </summary>
    private readonly List<string> _columnNames = ["Module", "Name", "Variables", "Sample_Subset",
        "Module_Specific", "Plot_Type", "Plot_Width_Factor", "Plot_Height_Factor"];

    /// <summary>
    /// Display labels; their count of eight drives the column loops in header building, row
    /// building, width calculation and saving.
    /// </summary>
    private readonly List<string> _headerTexts = ["Module", "Name", "Variable(s)",
        "Sample Subset", "Module Specific", "Plot Type", "Plot Width Factor", "Plot Height Factor"];

    /// <summary>
    /// All columns start editable; ParseSampleAnnotationFile sets index 3 (Sample Subset) to true
    /// when no subset column qualifies, so this must be settled before the header and rows are
    /// built.
    /// </summary>
    private readonly List<bool> _isColumnReadOnly = [false, false, false, false, false, false, false, false];
    /// <summary>
    /// Passed to InitializeGrid and InitializeResizableColumns; every column is non-resizable.
    /// </summary>
    private readonly List<bool> _isColumnResizeable = [false, false, false, false, false, false, false, false];
    /// <summary>
    /// The Module dropdown offers only the entries from index 3 on.
    /// </summary>
    private readonly List<string> _knownModules = PipelineModuleRow.KnownModules();
    /// <summary>
    /// Rows whose Module matches one of these (HashSet default, case-sensitive comparison) get
    /// read-only Module and Variables cells and are skipped by row removal.
    /// </summary>
    private readonly HashSet<string> _protectedModules = ["Updater", "load_rccs"];

    /// <summary>
    /// Choices for the Plot Type column (index 5).
    /// </summary>
    private readonly List<string> _supportedPlotTypes = ["svg", "png", "tiff"];
    /// <summary>
    /// Header keys found after "is_reference" in the sample annotation file; they are the Variables
    /// choices and the candidates for Sample Subset.
    /// </summary>
    private readonly List<string> _customSampleAnnotationColumns = [];
    /// <summary>
    /// Custom columns whose values are all boolean-like, with a leading "" when at least one
    /// qualifies.
    /// </summary>
    private List<string> _sampleSubsetColumns;
    /// <summary>
    /// Distinct non-empty analyte names from the RCC annotation file; a non-empty set turns the
    /// Normalization row's Module Specific cell into an options control.
    /// </summary>
    private HashSet<string> _analyteTypes;
    /// <summary>
    /// Empty unless the RCC file maps one analyte to several RLFs; then it holds "merge" or "join"
    /// and "merge".
    /// </summary>
    private List<string> _loadRccOptions;

    /// <summary>
    /// True from construction until InitializeGrid calls back OnInitializationComplete; it is
    /// handed to every cell factory and makes OnPopupSizeChanged return early.
    /// </summary>
    private bool _isInitializing;

    /// <summary>
    /// Item i corresponds to child i of DataContainer and to row i registered with HeaderGrid; the
    /// add and remove code keeps the three aligned.
    /// </summary>
    private BufferedObservableCollection<PipelineModuleRow> PipelineData { get; set; }

    // Clipboard service
    private readonly GridClipboardService _clipboardService;

    // Events
    public event Func<Task> SaveCompleted;
    /// <summary>
    /// Raised after both Save and Cancel, once the popup is popped; SaveCompleted fires only after
    /// a successful save and before Closed.
    /// </summary>
    public event Func<Task> Closed;

    /// <summary>
    /// Annotation paths may be null or point to missing files; the dropdowns that depend on them
    /// then get no choices from that source.
    /// </summary>
    public PipelineEditorPopup(string filePath, string? sampleAnnotationFilePath, string? rccAnnotationFilePath)
    {
        InitializeComponent();

        // A click outside does not dismiss the popup; the Save and Cancel handlers pop it and
        // raise Closed.
        CloseWhenBackgroundIsClicked = false;
        _filePath = filePath;
        _isInitializing = true;
        _sampleSubsetColumns = [];
        _analyteTypes = [];
        _loadRccOptions = [];
        _columnWidths = [];
        PipelineData = [];

        // ThemeColor looks up the dark or the light resource key and falls back to gray when the
        // key is absent or there is no Application.
        var isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
        Color ThemeColor(string lightKey, string darkKey) =>
            Application.Current?.Resources.TryGetValue(isDarkTheme ? darkKey : lightKey, out var value) == true ? (Color)value : Colors.Gray;
        _textColor = ThemeColor("Black", "White");
        _headerTextColor = ThemeColor("MainTextGray", "White");
        _rowBackgroundColor = ThemeColor("BackgroundGray", "DarkBackgroundGray");
        _borderColor = ThemeColor("Border", "DarkBorder");

        // Both annotation files decide the dropdowns' choices and read-only columns, so they are
        // read before the header and rows are built.
        ParseSampleAnnotationFile(sampleAnnotationFilePath);
        ParseRccAnnotationFile(rccAnnotationFilePath);

        // The clipboard service is bound to HeaderGrid before InitializeGrid and before any rows
        // are registered.
        _clipboardService = new GridClipboardService(HeaderGrid);
        // Fills _columnWidths, which InitializeGrid reads on the next line.
        CalculateColumnWidths();
        // OnInitializationComplete is the callback that clears _isInitializing and enables the
        // editable cells.
        InitializeGrid(HeaderGrid, _columnWidths, _isColumnReadOnly, _isColumnResizeable, OnInitializationComplete);
        InitializeHeaderGrid();
        HeaderGrid.SelectionChanged += OnSelectionChanged;
        HeaderGrid.CellValueChanged += OnCellValueChanged;
        HeaderGrid.HeaderClicked += OnHeaderClicked;
        // LoadCsv rethrows its exceptions, so an unreadable pipeline file makes the constructor
        // throw.
        LoadCsv(filePath);
        // Runs last, starting keyboard monitoring once the grid and rows exist.
        SetupServices();
    }

    #region File I/O

    /// <summary>
    /// Example: header id,is_reference,Treated,Batch gives custom columns Treated and Batch; if any
    /// row has Batch = "A", Batch is dropped and _sampleSubsetColumns becomes "", "Treated".
    /// Exceptions are swallowed, and columns collected before the failure are kept.
    /// </summary>
    private void ParseSampleAnnotationFile(string sampleAnnotationFilePath)
    {
        // With no file, column 3 stays flagged editable, but CreateCellContent still makes the
        // Sample Subset dropdown read-only because the list is empty.
        if (string.IsNullOrEmpty(sampleAnnotationFilePath) || !File.Exists(sampleAnnotationFilePath))
            return;

        try
        {
            var rows = CsvUtil.ParseCsvWithHeaders(CsvUtil.LoadFile(sampleAnnotationFilePath) ?? []);
            
            if (rows.Count > 0)
            {
                // Only the first parsed row's keys are scanned; with no data rows, or no
                // is_reference key, no custom columns are found.
                var firstRow = rows[0];
                var foundIsRef = false;

                foreach (var key in firstRow.Keys)
                {
                    if (foundIsRef)
                    {
                        // Every key after is_reference in enumeration order is taken as a custom
                        // column.
                        _customSampleAnnotationColumns.Add(key);
                    }
                    else if (string.Equals(key, "is_reference", StringComparison.OrdinalIgnoreCase))
                    {
                        foundIsRef = true;
                    }
                }
            }

            // A copy, so dropping non-boolean columns leaves _customSampleAnnotationColumns intact
            // for the Variables dropdown.
            var candidateColumns = _customSampleAnnotationColumns.ToList();

            // Allowed values: "", "0", "1", "NA", "true", "false" (case-insensitive, whitespace-trimmed).
            var allowedValues = new HashSet<string>(
                ["", "0", "1", "NA", "true", "false"], StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                // Iterates a snapshot because the loop removes from candidateColumns.
                foreach (var column in candidateColumns.ToList())
                {
                    // A row that lacks the column does not disqualify it.
                    if (!row.TryGetValue(column, out var rawValue)) continue;

                    // A null value counts as empty, which is allowed.
                    var normalized = (rawValue ?? string.Empty).Trim();
                    if (!allowedValues.Contains(normalized))
                    {
                        candidateColumns.Remove(column);
                    }
                }
            }

            _sampleSubsetColumns = candidateColumns;
            
            if (_sampleSubsetColumns.Count == 0)
            {
                _isColumnReadOnly[3] = true;
            }
            else
            {
                // The leading empty entry lets a row choose no subset.
                _sampleSubsetColumns.Insert(0, "");
            }
        }
        catch (Exception)
        {
            // Error parsing sample annotation file
        }
    }
    
    /// <summary>
    /// Has no try/catch, so a parse failure here propagates out of the constructor.
    /// </summary>
    private void ParseRccAnnotationFile(string rccAnnotationFilePath)
    {
        if (string.IsNullOrEmpty(rccAnnotationFilePath) || !File.Exists(rccAnnotationFilePath))
            return;

        var rows = CsvUtil.ParseRccCsv(CsvUtil.LoadFile(rccAnnotationFilePath) ?? []);
        var analytes = new HashSet<string>();
        // Distinct and the HashSet both compare ordinally, so names differing only in case are
        // kept as separate analytes.
        foreach (var analyte in rows.Select(a => a.Analyte).Where(t => !string.IsNullOrEmpty(t)).Distinct())
            analytes.Add(analyte);
        _analyteTypes = analytes;

        // Trimmed analyte/RLF pairs, keeping only those where both are non-empty.
        var analyteRlfIdx = rows.Select(a => new { Analyte = (a.Analyte ?? string.Empty).Trim(), Rlf = (a.Rlf ?? string.Empty).Trim()})
            .Where(a => a.Analyte.Length > 0 && a.Rlf.Length > 0).ToList();
        // Example: pairs (mRNA, A) and (MRNA, b) group under one analyte with two RLFs, so the
        // state is a conflict; the grouping and the RLF comparison both ignore case.
        var conflictState = analyteRlfIdx.GroupBy(a => a.Analyte, StringComparer.OrdinalIgnoreCase)
            .Any(g => g.Select(x => x.Rlf).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1);
        
        if (conflictState)
        {
            // Null sample ids count as one distinct value.
            var differentUniqueIds = rows.Select(a => a.UniqueSampleId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            
            // Example: four rows with ids s1..s4 give 4 == 4, so only "merge" is offered; ids s1,
            // s1, s2, s3 give 3, so "join" and "merge" are both offered.
            if (differentUniqueIds == rows.Count)
            {
                _loadRccOptions.Add("merge");
            }
            else
            {
                _loadRccOptions.AddRange(["join", "merge"]);
            }
        }
    }

    #endregion

    #region Initialization

    /// <summary>
    /// Callback handed to InitializeGrid; it clears _isInitializing and enables the editable cells
    /// in DataContainer.
    /// </summary>
    private void OnInitializationComplete()
    {
        _isInitializing = false;
        EnableEditableCells(this.FindByName<StackLayout>("DataContainer"));
    }

    /// <summary>
    /// Marks the method as Windows-only for the platform analyzer.
    /// </summary>
    [SupportedOSPlatform("windows10.0.10240.0")]
    private void SetupServices()
    { 
        try
        {
            _clipboardService?.StartKeyboardMonitoring();
            // Monitoring stops and the service is disposed when the popup disappears; the handler
            // is attached once per instance.
            Disappearing += (s, e) =>
            {
                _clipboardService?.StopKeyboardMonitoring();
                _clipboardService?.Dispose();
            };
        }
        catch (Exception)
        {
            // Error setting up services
        }
    }
    
    /// <summary>
    /// Adds one header border per column at grid column i and subscribes to width changes so the
    /// data rows follow header resizing.
    /// </summary>
    private void InitializeHeaderGrid()
    {
        try
        {
            HeaderGrid.ColumnWidthsChanged += OnColumnWidthsChanged;

            var currentTheme = Application.Current?.RequestedTheme ?? AppTheme.Light;

            for (var i = 0; i < _headerTexts.Count; i++)
            {
                // Each click lambda needs its own copy; capturing the shared loop variable i would
                // give every header the final value 8.
                var idxCpy = i;
                // Create header container
                var headerBorder = CreateStandardHeaderBorder(_headerTexts[i], _headerTextColor, _borderColor,
                _isColumnReadOnly[i], currentTheme, () => { HeaderGrid.OnHeaderClick(idxCpy); });

                Grid.SetColumn(headerBorder, i);
                HeaderGrid.Children.Add(headerBorder);
            }
        }
        catch (Exception)
        {
            // Rethrows with the original stack, so header failures reach the constructor.
            throw;
        }
    }
    
    private void LoadCsv(string filePath)
    {
        try
        {
            // Clears the previous collection before the new one replaces it.
            PipelineData.Clear();
            var tempList = new BufferedObservableCollection<PipelineModuleRow>();

            foreach (var row in CsvUtil.ParsePipelineCsv(CsvUtil.LoadFile(filePath) ?? []))
            {
                tempList.Add(row);
            }

            // The freshly parsed collection replaces the field, so earlier references to
            // PipelineData do not see the loaded rows.
            PipelineData = tempList;
            // Rebuilds every row view from the new data.
            UpdateDataRows();
        }
        catch (Exception)
        {
            throw;
        }
    }

    #endregion
    
    #region Data Row Management
    
    /// <summary>
    /// Clears DataContainer and redraws each row in PipelineData order, refreshing column widths
    /// from HeaderGrid first; RegisterCell is called again for each row index.
    /// </summary>
    private void UpdateDataRows()
    {
        var dataContainer = this.FindByName<StackLayout>("DataContainer");
        if (dataContainer == null || HeaderGrid == null) return;
        
        dataContainer.Children.Clear();
        _columnWidths = HeaderGrid.GetColumnWidths();

        var currentTheme = Application.Current?.RequestedTheme ?? AppTheme.Light;
        
        for (var rowIndex = 0; rowIndex < PipelineData.Count; rowIndex++)
        {
            var row = PipelineData[rowIndex];
            var currentRowIndex = rowIndex;

            AddSingleDataRow(currentRowIndex, row, dataContainer, currentTheme);
        }
    }

    /// <summary>
    /// Example: five rows, indices 3 then 1 removed from PipelineData, rowId 1. The surplus loop
    /// removes views at index 1 twice, leaving old rows 0, 3 and 4. The rebuild loop then replaces
    /// them with old 0, new 1 and new 2. rowId must not exceed PipelineData.Count.
    /// </summary>
    private void UpdatePartialDataRows(int rowId)
    {
        var dataContainer = this.FindByName<StackLayout>("DataContainer");
        if (dataContainer == null || HeaderGrid == null) return;

        _columnWidths = HeaderGrid.GetColumnWidths();
        
        var currentTheme = Application.Current?.RequestedTheme ?? AppTheme.Light;
        
        // drop the surplus rows first; the remaining ones are shifted up
        while (dataContainer.Children.Count > PipelineData.Count)
            dataContainer.Children.RemoveAt(rowId);
        
        // Each pass removes the view at rowId and appends a fresh one at the end. After Count −
        // rowId passes, every row from rowId on has been rebuilt in order with its new index. This
        // requires the container to hold exactly PipelineData.Count rows when the loop starts.
        for (var rowIndex = rowId; rowIndex < PipelineData.Count; rowIndex++)
        {
            dataContainer.Children.RemoveAt(rowId);
            var row = PipelineData[rowIndex];
            var currentRowIndex = rowIndex;

            AddSingleDataRow(currentRowIndex, row, dataContainer, currentTheme);
        }
    }

    /// <summary>
    /// Picks a control by column index; each validator lambda captures the row object, so edits go
    /// to that row whatever its current position.
    /// </summary>
    private View CreateCellContent(PipelineModuleRow row, int colIndex, bool isReadOnly)
    {
        switch (colIndex)
        {
            case 0: // Module (dropdown) — skips the first three known modules
            {
                var selectableModules = _knownModules;
                // Needs at least three known modules; with ten, entries 3–9 are offered. The row's
                // current Module is passed as the selection even if it is not among them.
                return CreateDropdown(selectableModules.Slice(3, selectableModules.Count - 3), _textColor, row.Module ?? "", isReadOnly, 12, _isInitializing,
                    CreateDropdownValidator(value => { row.Module = value; }, HeaderGrid, FindCellPositionByControl));
            }

            case 1: // Name (entry)
                return CreateStandardEntry(row.Name, _textColor, isReadOnly, "", 12, _isInitializing,
                    CreateSimpleValidator(value => { row.Name = value; }, HeaderGrid, FindCellPositionByControl));

            case 2: // Variable(s) – multi-select dropdown
                return CreateMultiSelectCellContent(row, isReadOnly);

            case 3: // Sample Subset (dropdown)
                // Read-only whenever no subset column qualified, whatever the column flag says.
                return CreateDropdown(_sampleSubsetColumns, _textColor, row.SampleSubset ?? "", isReadOnly || _sampleSubsetColumns.Count == 0, 12, _isInitializing,
                CreateDropdownValidator(value => { row.SampleSubset = value; }, HeaderGrid, FindCellPositionByControl));

            case 4: // Module Specific (dropdown)
                return CreateModuleSpecificCellContent(row, isReadOnly);

            case 5: // Plot Type (Dropdown)
                return CreateDropdown(_supportedPlotTypes, _textColor, row.PlotType ?? "", isReadOnly, 12, _isInitializing,
                    CreateDropdownValidator(value => 
                    {
                        row.PlotType = value;
                    }, HeaderGrid, FindCellPositionByControl));

            case 6 or 7: // PlotSize (entry)
                // The cast gives the conditional a delegate type, since a lambda with an untyped
                // parameter has none of its own.
                var setter = colIndex == 6 ? (Action<string>)(value => { row.PlotWidthFactor = value; }) : 
                    value => { row.PlotHeightFactor = value; };
                var plotFactor = colIndex == 6 ? row.PlotWidthFactor : row.PlotHeightFactor;
                // Width and height share this path; the getter re-reads the current row value, and
                // 0.1 and 20 are handed to the validator as the bounds.
                return CreateStandardEntry(plotFactor, _textColor, isReadOnly, "", 12, _isInitializing,
                    CreateRangedNumericValidator(
                        () => colIndex == 6 ? row.PlotWidthFactor ?? "" : row.PlotHeightFactor ?? "",
                        setter, 0.1, 20, true, HeaderGrid, FindCellPositionByControl));

            default:
                // Indices outside 0–7 get an empty label.
                return new Label { Text = "" };
        }
    }

    /// <summary>
    /// Stored values use "::" as the separator and are shown with ", ", so "Treated::Batch"
    /// displays as "Treated, Batch"; the validator's output is written back as given.
    /// </summary>
    private View CreateMultiSelectCellContent(PipelineModuleRow row, bool isReadOnly)
    {
        var currentValue = string.IsNullOrEmpty(row.Variables) || !row.Variables.Contains("::")
            ? (row.Variables ?? "")
            : row.Variables.Replace("::", ", ");

        return CreateMultiSelectDropdown(
            _customSampleAnnotationColumns ?? [],
            _textColor, currentValue, isReadOnly,
            "Select variables...", 12, _isInitializing,
            CreateMultiSelectValidator(value =>
            {
                row.Variables = value;
            }, HeaderGrid, FindMultiSelectPosition)
        );
    }

    #region module-specific cell
    
    /// <summary>
    /// Order of choice: a load_rccs row with options gets the options dropdown, an editable
    /// Normalization row with analytes gets the options control, and every other row gets a text
    /// entry. Module names are compared ignoring case here.
    /// </summary>
    private View CreateModuleSpecificCellContent(PipelineModuleRow row, bool isReadOnly)
    {
        var isNormalization = string.Equals(row.Module, "Normalization", StringComparison.OrdinalIgnoreCase);
        var isLoadRcc = string.Equals(row.Module, "load_rccs", StringComparison.OrdinalIgnoreCase);
        var hasAnalytes = _analyteTypes.Count > 0;
        
        if (isLoadRcc && _loadRccOptions.Count > 0)
        {
            // isReadOnly is not forwarded, so a load_rccs row gets its dropdown whatever the
            // column or protection flags say.
            return CreateLoadRccsOptionsDropdown(row);
        }
    
        if (isNormalization && hasAnalytes && !isReadOnly)
        {
            return CreateNormalizationOptionsButton(row);
        }
        
        return CreateStandardEntry(row.ModuleSpecific, _textColor,
            isReadOnly, "", 12, _isInitializing,
            CreateSimpleValidator(value => { row.ModuleSpecific = value; }, HeaderGrid, FindCellPositionByControl));
    }
    
    /// <summary>
    /// Also writes the chosen option back to the row while rendering. Example: with options join
    /// and merge and an empty ModuleSpecific, "join" is stored. The dropdown is read-only when only
    /// one option exists. Callers must ensure _loadRccOptions is non-empty.
    /// </summary>
    private View CreateLoadRccsOptionsDropdown(PipelineModuleRow row, bool isReadOnly = false)
    {
        var selectedOption = !string.IsNullOrWhiteSpace(row.ModuleSpecific) && _loadRccOptions.Contains(row.ModuleSpecific)
            ? row.ModuleSpecific
            : _loadRccOptions[0];

        row.ModuleSpecific = selectedOption;

        return CreateDropdown(_loadRccOptions, _textColor, selectedOption, _loadRccOptions.Count == 1, 12, _isInitializing,
            CreateDropdownValidator(value =>
            {
                row.ModuleSpecific = value;
            }, HeaderGrid, FindCellPositionByControl));
    }
    
    #endregion
    
    /// <summary>
    /// Scans every row Grid in DataContainer and returns (row index, child index). The child index
    /// equals the column because AddSingleDataRow adds one border per column in order. The control
    /// matches as the border's content or as a direct child of a Grid content; null is returned
    /// when nothing matches.
    /// </summary>
    private CellPosition FindCellPositionByControl(View control)
    {
        var dataContainer = this.FindByName<StackLayout>("DataContainer");
        if (dataContainer == null || control == null) return null;

        for (var rowIndex = 0; rowIndex < dataContainer.Children.Count; rowIndex++)
        {
            if (dataContainer.Children[rowIndex] is not Grid grid) continue;

            for (var cellIndex = 0; cellIndex < grid.Children.Count; cellIndex++)
            {
                if (grid.Children[cellIndex] is not Border border) continue;
                if (border.Content != control)
                {
                    if (border.Content is not Grid innerGrid || !innerGrid.Children.Any(c => c == control))
                    {
                        continue;
                    }
                }
                return new CellPosition(rowIndex, cellIndex);
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the header from _columnNames and then each row's eight values, escaped, overwriting
    /// _filePath. It returns false on any exception, so OnSaveClicked keeps the popup open.
    /// </summary>
    private bool SaveCsv()
    {
        try
        {
            // The header row joins the column names.
            var lines = new List<string> { string.Join(",", _columnNames) };

            foreach (var row in PipelineData)
            {
                var values = new List<string>();

                for (var i = 0; i < _headerTexts.Count; i++)
                {
                    var value = row.GetValueByIndex(i);
                    values.Add(EscapeCsvValue(value));
                }

                var line = string.Join(",", values);
                lines.Add(line);
            }

            File.WriteAllLines(_filePath, lines);
            return true;
        }
        catch (Exception ex)
        {
            // The alert is not awaited; the method returns false at once.
            DisplayAlert("Error", $"Failed to save CSV file: {ex.Message}", "OK");
            return false;
        }
    }

    /// <summary>
    /// Example: He said "hi", ok becomes "He said ""hi"", ok". Null and empty values become an
    /// empty field, and values without comma, quote, CR or LF are left as they are.
    /// </summary>
    private static string EscapeCsvValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        if (value.Contains(',') || value.Contains('\n') || value.Contains('\r') || value.Contains('"'))
        {
            var escaped = value.Replace("\"", "\"\"");
            return $"\"{escaped}\"";
        }

        return value;
    }

    #endregion
    
    #region data validation

    /// <summary>
    /// Returns true when no row is invalid, including when there are no rows. Parsing uses
    /// NumberStyles.Float with invariant culture, so "1e1" (10) passes while "1,5" fails because
    /// thousands separators are not allowed.
    /// </summary>
    private bool ValidateValidPlotSizes()
    {
        var invalidRows = PipelineData
            .Where(row =>
            {
                // A row is invalid if either factor is blank, fails invariant-culture parsing, is
                // 0 or below, or is above 20. Values between 0 and 0.1 pass this check.
                if (string.IsNullOrWhiteSpace(row.PlotHeightFactor) || string.IsNullOrWhiteSpace(row.PlotWidthFactor))
                    return true;

                var heightValid = double.TryParse(row.PlotHeightFactor,
                    NumberStyles.Float,
                    NumberFormatInfo.InvariantInfo,
                    out var h);
                var widthValid = double.TryParse(row.PlotWidthFactor,
                    NumberStyles.Float,
                    NumberFormatInfo.InvariantInfo,
                    out var w);

                return !heightValid || !widthValid || h <= 0 || h > 20 || w <= 0 || w > 20;
            })
            .ToList();

        // An empty list means every row passed.
        return invalidRows.Count <= 0;
    }

    /// <summary>
    /// Returns null when names are fine, else one message with 1-based row numbers. Example: names
    /// "A", "" and " a " give "Row 2 is missing a name. Duplicate name found: 'A' (rows 1, 3)."
    /// followed by the closing sentence; the group key is the first trimmed name seen.
    /// </summary>
    private string GetNameValidationError()
    {
        var errorMessages = new List<string>();
        
        // check for missing names
        var missingRows = new List<int>();
        for (var row = 0; row < PipelineData.Count; row++)
        {
            if (string.IsNullOrWhiteSpace(PipelineData[row].Name))
                missingRows.Add(row + 1);
        }

        if (missingRows.Count > 0)
        {
            var rowsText = string.Join(", ", missingRows);
            var suffix = missingRows.Count == 1
                ? $"Row {rowsText} is missing a name."
                : $"Rows {rowsText} are missing names.";
            errorMessages.Add(suffix);
        }

        // check for duplicates (case-insensitive, trimmed)
        var nameDuplicates = PipelineData
            .Select((row, index) => new { Name = row.Name?.Trim(), RowIndex = index + 1 })
            .Where(item => !string.IsNullOrWhiteSpace(item.Name))
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .ToList();
        
        if (nameDuplicates.Count > 0)
        {
            var duplicateDetails = new List<string>();
            foreach (var group in nameDuplicates)
            {
                var rowNumbers = string.Join(", ", group.Select(item => item.RowIndex));
                duplicateDetails.Add($"'{group.Key}' (rows {rowNumbers})");
            }

            var duplicateText = duplicateDetails.Count == 1
                ? $"Duplicate name found: {duplicateDetails[0]}."
                : $"Duplicate names found: {string.Join("; ", duplicateDetails)}.";
            errorMessages.Add(duplicateText);
        }

        if (errorMessages.Count > 0)
        {
            return string.Join(" ", errorMessages) + " Please ensure all rows have unique names before saving.";
        }

        return null;
    }
    
    #endregion
    
    #region Event Handlers
    
    /// <summary>
    /// Checks run in order (names, then plot sizes, then the write); the popup is popped only after
    /// SaveCsv succeeds, and SaveCompleted is awaited before Closed.
    /// </summary>
    private async void OnSaveClicked(object sender, EventArgs e)
    {
        var validationError = GetNameValidationError();
        if (validationError != null)
        {
            await DisplayAlert("Validation Error", validationError, "OK");
            return;
        }

        if (!ValidateValidPlotSizes())
        {
            await DisplayAlert("Validation Error", "Plot Width Factor and Plot Height Factor must be " +
                                                   "greater than 0 but smaller than 20.", "OK");
            return;
        }

        if (SaveCsv())
        {
            await MopupService.Instance.PopAsync();

            if (SaveCompleted != null)
                await SaveCompleted();
            if (Closed != null)
                await Closed();
        }
    }

    /// <summary>
    /// Pops without saving, so edits held in PipelineData are dropped and the file is left as it
    /// was.
    /// </summary>
    private async void OnCancelClicked(object sender, EventArgs e)
    {
        await MopupService.Instance.PopAsync();
        if (Closed != null)
            await Closed();
    }

    /// <summary>
    /// Status shows 1-based coordinates for a single cell and a count for several.
    /// </summary>
    private void OnSelectionChanged(object sender, HashSet<CellPosition> selectedCells)
    {
        var statusLabel = this.FindByName<Label>("SelectionStatusLabel");
        if (statusLabel != null)
        {
            if (selectedCells.Count == 0)
            {
                statusLabel.Text = "";
            }
            else if (selectedCells.Count == 1)
            {
                var cell = selectedCells.First();
                statusLabel.Text = $"Selected: Row {cell.Row + 1}, Column {cell.Column + 1}";
            }
            else
            {
                statusLabel.Text = $"Selected: {selectedCells.Count} cells";
            }
        }
    }

    /// <summary>
    /// Maps the column index to a row property; rows outside PipelineData and columns outside 0–7
    /// are ignored. NormalizationOptionsControl's handler also calls this method directly.
    /// </summary>
    private void OnCellValueChanged(object sender, CellValueChangedEventArgs e)
    {
        // Update the data model
        if (e.Position.Row >= 0 && e.Position.Row < PipelineData.Count)
        {
            var row = PipelineData[e.Position.Row];
            switch (e.Position.Column)
            {
                case 0: // Module
                    row.Module = e.NewValue;
                    break;
                case 1: // Name
                    row.Name = e.NewValue;
                    break;
                case 2: // Variable(s)
                    row.Variables = e.NewValue;
                    break;
                case 3: // Sample Subset
                    row.SampleSubset = e.NewValue;
                    break;
                case 4: // Module Specific
                    row.ModuleSpecific = e.NewValue;
                    break;
                case 5: // Plot Type
                    row.PlotType = e.NewValue;
                    break;
                case 6: // PlotSize
                    row.PlotWidthFactor = e.NewValue;
                    break;
                case 7: // PlotSize
                    row.PlotHeightFactor = e.NewValue;
                    break;
            }
        }
    }

    /// <summary>
    /// Keeps the data-row column widths in step with the header after a resize.
    /// </summary>
    private void OnColumnWidthsChanged(object sender, EventArgs e)
    {
        UpdateDataRowColumnWidths();
    }

    /// <summary>
    /// Re-reads the header widths into _columnWidths, so rows added later use the new sizes too.
    /// </summary>
    private void UpdateDataRowColumnWidths()
    {
        if (HeaderGrid == null) return;

        _columnWidths = HeaderGrid.GetColumnWidths();
        var dataContainer = this.FindByName<StackLayout>("DataContainer");
        if (dataContainer != null)
        {
            GridInitializationHelper.UpdateDataRowColumnWidths(dataContainer, _columnWidths);
        }
    }
    
    /// <summary>
    /// The status cell count is the number of data rows, since a column holds one cell per row.
    /// </summary>
    private void OnHeaderClicked(object sender, int columnIndex)
    {
        // Handle column selection
        HeaderGrid?.SelectColumn(columnIndex);

        // Update status
        var statusLabel = this.FindByName<Label>("SelectionStatusLabel");
        if (statusLabel != null)
        {
            var columnName = _headerTexts[columnIndex];
            var cellCount = PipelineData.Count;
            statusLabel.Text = $"Selected column: {columnName} ({cellCount} cells)";
        }
    }
    
    /// <summary>
    /// Copies only when cells are selected, otherwise it shows a two-second hint; any exception is
    /// swallowed.
    /// </summary>
    private async void OnCopyClicked(object sender, EventArgs e)
    {
        try
        {
            if (_clipboardService == null) return;

            // Check if there are cells selected
            var selectedCells = HeaderGrid?.GetSelectedCells();
            if (selectedCells == null || selectedCells.Count == 0)
            {
                SetTemporaryStatusText("Select cells to copy", 2000);
                return;
            }

            await _clipboardService.CopySelectedCellsAsync();
        }
        catch (Exception)
        {
            // Error copying cells
        }
    }

    /// <summary>
    /// Does nothing when there are no rows.
    /// </summary>
    private void OnSelectAllClicked(object sender, EventArgs e)
    {
        try
        {
            if (PipelineData.Count == 0) return;

            HeaderGrid.SelectAll();
        }
        catch (Exception)
        {
            // Error selecting all cells
        }
    }

    private void OnClearSelectionClicked(object sender, EventArgs e)
    {
        try
        {
            HeaderGrid.ClearSelection();
        }
        catch (Exception)
        {
            // Error clearing selection
        }
    }

    /// <summary>
    /// Pastes only when cells are selected, otherwise it shows a two-second hint; any exception is
    /// swallowed.
    /// </summary>
    private async void OnPasteClicked(object sender, EventArgs e)
    {
        try
        {
            if (_clipboardService == null) return;

            // Check if there are cells selected
            var selectedCells = HeaderGrid?.GetSelectedCells();
            if (selectedCells == null || selectedCells.Count == 0)
            {
                SetTemporaryStatusText("Select cells to paste", 2000);
                return;
            }

            await _clipboardService.PasteFromClipboardAsync();
        }
        catch (Exception)
        {
            // Error pasting from clipboard
        }
    }
    
    /// <summary>
    /// The name uses the count before adding, so with four rows the new one is "Row4". Plot factors
    /// start blank, which ValidateValidPlotSizes rejects, so they must be filled before saving.
    /// </summary>
    private void OnAddRowClicked(object sender, EventArgs e)
    {
        try
        {
            var newRow = new PipelineModuleRow  // "Module", "Name", "Variables", "SampleSubset", "ModuleSpecific", "PlotType", "PlotWidthFactor", "PlotHeightFactor"
            {
                Module = "Heatmap",
                Name = $"Row{PipelineData.Count}",
                Variables = "",
                SampleSubset = "",
                ModuleSpecific = "",
                PlotType = "svg",
                PlotWidthFactor = "",
                PlotHeightFactor = ""
            };

            // Data is appended first so the new view is drawn at index Count − 1 and lines up with
            // it; no other row is rebuilt.
            PipelineData.Add(newRow);
            AddSingleDataRow(PipelineData.Count - 1, newRow);
            SetTemporaryStatusText($"Added new row. Total: {PipelineData.Count} rows", 2000);
        }
        catch (Exception)
        {
            SetTemporaryStatusText("Error adding row", 2000);
        }
    }

    /// <summary>
    /// Resolves the container and theme and refreshes the header widths, then delegates to the
    /// four-argument overload.
    /// </summary>
    private void AddSingleDataRow(int rowIndex, PipelineModuleRow row)
    {
        var dataContainer = this.FindByName<StackLayout>("DataContainer");
        if (dataContainer == null || HeaderGrid == null) return;

        var currentTheme = Application.Current?.RequestedTheme ?? AppTheme.Light;
        _columnWidths = HeaderGrid.GetColumnWidths();

        AddSingleDataRow(rowIndex, row, dataContainer, currentTheme);
    }

    /// <summary>
    /// Builds one row Grid with the current column widths. For each column it adds a border at that
    /// column, fills it from CreateCellContent and registers the content with HeaderGrid under
    /// rowIndex. The view is always appended, so rowIndex must equal its final position in
    /// DataContainer.
    /// </summary>
    private void AddSingleDataRow(int rowIndex, PipelineModuleRow row, StackLayout dataContainer, AppTheme currentTheme)
    {
        var dataRow = new Grid { BackgroundColor = _rowBackgroundColor, ColumnDefinitions = [] };

        for (var i = 0; i < _columnWidths.Count; i++)
        {
            dataRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_columnWidths[i]) });
        }

        for (var colIndex = 0; colIndex < _headerTexts.Count; colIndex++)
        {
            var isReadOnly = _isColumnReadOnly[colIndex];
            // Module and Variables cells are locked for protected modules, judged by the row's
            // Module at the time the row is built.
            if (!isReadOnly && (colIndex == 0 || colIndex == 2))
            {
                var rowModule = row.Module ?? "";
                if (_protectedModules.Contains(rowModule))
                    isReadOnly = true;
            }

            var cellBorder = CreateStandardCellBorder(_borderColor, isReadOnly, currentTheme);
            Grid.SetColumn(cellBorder, colIndex);
            dataRow.Children.Add(cellBorder);

            var cellContent = CreateCellContent(row, colIndex, isReadOnly);
            cellBorder.Content = cellContent;

            // Register cell with HeaderGrid
            var valueString = row.GetValueByIndex(colIndex) ?? "";
            HeaderGrid.RegisterCell(rowIndex, colIndex, cellContent, valueString, isReadOnly);
        }

        dataContainer.Children.Add(dataRow);
    }

    /// <summary>
    /// Removes the distinct rows of the selected cells and skips protected modules. Example: if
    /// rows 1 and 3 are selected and row 3 is load_rccs, only row 1 is removed and the status names
    /// the skipped module.
    /// </summary>
    private void OnRemoveRowClicked(object sender, EventArgs e)
    {
        try
        {
            if (PipelineData.Count == 0)
            {
                SetTemporaryStatusText("No rows to remove", 2000);
                return;
            }

            var selectedCells = HeaderGrid?.GetSelectedCells();
            if (selectedCells == null || selectedCells.Count == 0)
            {
                SetTemporaryStatusText("Select rows to remove", 2000);
                return;
            }

            // Descending order lets RemoveDataRowsIncrementally remove by index without earlier
            // removals shifting the later ones.
            var selectedRows = selectedCells.Select(cell => cell.Row).Distinct().OrderByDescending(row => row).ToList();
            var protectedIndices = new List<int>();
            var removableIndices = new List<int>();
            foreach (var row in selectedRows)
            {
                if (row < 0 || row >= PipelineData.Count)
                    continue;

                var module = PipelineData[row];
                if (_protectedModules.Contains(module.Module ?? string.Empty))
                    protectedIndices.Add(row);
                else
                    removableIndices.Add(row);
            }

            if (protectedIndices.Count > 0)
            {
                // Built before removal, while the indices still point at the protected rows.
                var protectedModules = string.Join(", ",
                    protectedIndices.Select(idx => PipelineData[idx].Module).Distinct());
                if (removableIndices.Count == 0)
                {
                    SetTemporaryStatusText($"Cannot remove protected modules: {protectedModules}", 3000);
                    return;
                }

                // The reported count is the planned removal count, taken before the rows are
                // removed.
                SetTemporaryStatusText($"Skipped protected modules: {protectedModules}. Removed {removableIndices.Count} rows.", 3000);
            }

            RemoveDataRowsIncrementally(removableIndices);

            if (removableIndices.Count > 0)
            {
                HeaderGrid?.ClearSelection();
                if (protectedIndices.Count == 0)
                {
                    SetTemporaryStatusText($"Removed {removableIndices.Count} row(s). Total: {PipelineData.Count} rows", 2000);
                }
            }
            else if (protectedIndices.Count == 0)
            {
                SetTemporaryStatusText("No valid rows selected for removal", 2000);
            }
        }
        catch (Exception)
        {
            SetTemporaryStatusText("Error removing rows", 2000);
        }
    }

    /// <summary>
    /// Expects indices in descending order. After the data removals it asks HeaderGrid to drop rows
    /// from the new count on, then redraws. Example: 10 rows with 4 removed leaves 6, and 4 &gt;
    /// 1.8 forces a full rebuild; 20 rows with 2 removed leaves 18, and 2 ≤ 5.4 rebuilds only from
    /// the lowest removed index.
    /// </summary>
    private void RemoveDataRowsIncrementally(List<int> rowIndicesToRemove)
    {
        if (rowIndicesToRemove.Count == 0) return;

        var dataContainer = this.FindByName<StackLayout>("DataContainer");
        if (dataContainer == null) return;

        foreach (var rowIndex in rowIndicesToRemove)
        {
            if (rowIndex < 0 || rowIndex >= PipelineData.Count)
                continue;
            PipelineData.RemoveAt(rowIndex);
        }
        HeaderGrid?.RemoveRowsFrom(PipelineData.Count);

        // remove rows
        if (rowIndicesToRemove.Count > PipelineData.Count * 0.3)
        {
            UpdateDataRows();
        }
        else
        {
            var first = rowIndicesToRemove.Min();
            UpdatePartialDataRows(first);
        }
    }
    
    #endregion

    #region CalculateColumnWidths
    
    /// <summary>
    /// Takes the popup width minus 70. Each column's minimum is the larger of 60 and 8 × header
    /// length, for a sum of 784. Below 784 the minimums are used; otherwise each column gets its
    /// percentage, floored at its minimum. Example: with 1000 available, widths are 100, 120, 150,
    /// 120, 150, 100, 136 and 144. Any exception yields a fixed set of widths.
    /// </summary>
    private void CalculateColumnWidths()
    {
        try
        {
            var popupWidth = GetPopupContainerWidth();
            var availableWidth = popupWidth - 40 - 30;

            List<double> widthPercentages = [0.1, 0.12, 0.15, 0.12, 0.15, 0.10, 0.04, 0.04 ];

            var minimumWidths = new List<double>();
            for (var i = 0; i < _headerTexts.Count; i++)
            {
                var minWidth = Math.Max(60, _headerTexts[i].Length * 8);
                minimumWidths.Add(minWidth);
            }

            var totalMinimumWidth = minimumWidths.Sum();

            _columnWidths.Clear();
            if (availableWidth < totalMinimumWidth)
            {
                _columnWidths.AddRange(minimumWidths);
            }
            else
            {
                for (var i = 0; i < _headerTexts.Count; i++)
                {
                    var percentageWidth = availableWidth * widthPercentages[i];
                    var finalWidth = Math.Max(minimumWidths[i], percentageWidth);
                    _columnWidths.Add(finalWidth);
                }
            }
        }
        catch (Exception)
        {
            _columnWidths = [150, 120, 120, 100, 100, 80, 70, 70];
        }
    }
    
    /// <summary>
    /// Tries, in order: the popup's Border content with a positive width; then the first window's
    /// page width, or the window width when that is not positive, as max(400, width − 100); then
    /// the main display's width in device units × 0.8 − 100, at least 400. Example: a page 1200
    /// wide gives 1100. Any exception, including having no window, returns 800.
    /// </summary>
    private double GetPopupContainerWidth()
    {
        try
        {
            if (Content is Border { Width: > 0 } border)
            {
                return border.Width;
            }

            if (Application.Current?.Windows[0]?.Page != null)
            {
                var containerWidth = Application.Current?.Windows[0]?.Page?.Width ?? 720;

                if (containerWidth <= 0)
                {
                    if ((Application.Current?.Windows.Count ?? 0) > 0)
                        containerWidth = Application.Current.Windows[0].Width;
                }

                if (containerWidth > 0)
                {
                    return Math.Max(400, containerWidth - 100);
                }
            }

            var displayInfo = DeviceDisplay.Current.MainDisplayInfo;
            var defaultWidth = (displayInfo.Width / displayInfo.Density) * 0.80 - 100;
            return Math.Max(400, defaultWidth);
        }
        catch (Exception)
        {
            return 800;
        }
    }

    /// <summary>
    /// Recomputes the widths and reapplies them only when some column moved by more than 10, so
    /// small size jitter does not relayout the grid. It is skipped while initializing or when there
    /// are no rows.
    /// </summary>
    private void OnPopupSizeChanged(object sender, EventArgs e)
    {
        try
        {
            if (_isInitializing || PipelineData.Count == 0 || HeaderGrid == null)
                return;

            var oldWidths = _columnWidths.ToList();
            CalculateColumnWidths();

            var widthChanged = false;
            for (var i = 0; i < Math.Min(oldWidths.Count, _columnWidths.Count); i++)
            {
                if (Math.Abs(oldWidths[i] - _columnWidths[i]) > 10)
                {
                    widthChanged = true;
                    break;
                }
            }

            if (widthChanged)
            {
                HeaderGrid.InitializeResizableColumns(_columnWidths, _isColumnReadOnly, _isColumnResizeable);
                UpdateDataRowColumnWidths();
            }
        }
        catch (Exception)
        {
            // Error adjusting column widths for popup size
        }
    }
    
    #endregion

    #region Auxiliary functions
    
    /// <summary>
    /// Shows a message and, after durationMs, restores the text captured at call time using a
    /// one-shot timer that posts to the main thread. Example: with text X, messages A then B shown
    /// within the window leave A once both timers fire, because B captured A as its original.
    /// </summary>
    private void SetTemporaryStatusText(string message, int durationMs = 2000)
    {
        var statusLabel = this.FindByName<Label>("SelectionStatusLabel");
        if (statusLabel == null) return;

        var originalText = statusLabel.Text ?? "";
        statusLabel.Text = message;

        // Declared before assignment so the callback can dispose its own timer after firing once.
        Timer timer = null;
        timer = new Timer(_ =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (statusLabel != null)
                {
                    statusLabel.Text = originalText;
                }
            });
            timer?.Dispose();
        }, null, durationMs, Timeout.Infinite);
    }
    
    /// <summary>
    /// Editor for a Normalization row's Module Specific value, offering the analyte set. A change
    /// writes the row, then locates the cell and updates HeaderGrid and the model through the usual
    /// cell-change path.
    /// </summary>
    private View CreateNormalizationOptionsButton(PipelineModuleRow row)
    {
        var control = new NormalizationOptionsControl
        {
            CurrentValue = row.ModuleSpecific ?? "",
            AnalyteTypes = _analyteTypes,
            TextColor = _textColor,
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Fill
        };

        control.ValueChanged += (sender, newValue) =>
        {
            // Update the row data
            row.ModuleSpecific = newValue;

            // Find and update cell position (reuse existing cell update logic)
            var currentPosition = FindCellPosition(control);
            if (currentPosition != null && HeaderGrid != null)
            {
                HeaderGrid.UpdateCellData(currentPosition, newValue);
                OnCellValueChanged(this, new CellValueChangedEventArgs(currentPosition, newValue));
            }
        };

        return control;
    }

    /// <summary>
    /// Matches only a MultiSelectDropdown that is the border's direct content; the child index is
    /// the column, as in FindCellPositionByControl.
    /// </summary>
    private CellPosition FindMultiSelectPosition(MultiSelectDropdown multiSelect)
    {
        var dataContainer = this.FindByName<StackLayout>("DataContainer");
        if (dataContainer == null) return null;

        for (var rowIndex = 0; rowIndex < dataContainer.Children.Count; rowIndex++)
        {
            if (dataContainer.Children[rowIndex] is not Grid grid) continue;
            
            for (var colIndex = 0; colIndex < grid.Children.Count; colIndex++)
            {
                if (grid.Children[colIndex] is not Border border) continue;
                
                if (border.Content == multiSelect)
                {
                    return new CellPosition(rowIndex, colIndex);
                }
            }
        }
        
        return null;
    }

    /// <summary>
    /// Same scan as FindCellPositionByControl but accepts any Element, matching the border content
    /// or a direct child of a Grid content; returns null when nothing matches.
    /// </summary>
    private CellPosition FindCellPosition(Element cellContent)
    {
        var dataContainer = this.FindByName<StackLayout>("DataContainer");
        if (dataContainer == null || cellContent == null) return null;
        
        for (var rowIndex = 0; rowIndex < dataContainer.Children.Count; rowIndex++)
        {
            if (dataContainer.Children[rowIndex] is not Grid grid) continue;
            
            for (var colIndex = 0; colIndex < grid.Children.Count; colIndex++)
            {
                if (grid.Children[colIndex] is not Border border) continue;
                
                if (border.Content != cellContent)
                {
                    if (border.Content is not Grid innerGrid || !innerGrid.Children.Any(c => c == cellContent))
                    {
                        continue;
                    }
                }

                return new CellPosition(rowIndex, colIndex);
            }
        }

        return null;
    }
    #endregion
}

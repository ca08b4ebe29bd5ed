/*
 * Shows a popup of normalization choices for the analyte types present and turns the chosen ones
 * into a '::'-joined option string. The constructor shows only the sections for mRNA, Protein and
 * miRNA found in the given set, then restores the controls from an existing option string; that
 * order matters because the default radio choices depend on section visibility. A caller awaits
 * WaitForCompletionAsync, which Apply completes with true after storing the built string in
 * ResultModuleSpecific, and which Cancel completes with false.
 */
using Mopups.Pages;

namespace norbeLix.UI.Popups;

public partial class NormalizationOptionsPopup : PopupPage
{
    private readonly HashSet<string> _availableAnalyteTypes;
    private readonly string _currentModuleSpecific;

    /// <summary>
    /// Stays null until WaitForCompletionAsync is called; Apply and Cancel skip completing it when
    /// null, so the popup still closes but no waiter is told.
    /// </summary>
    private TaskCompletionSource<bool>? _completionSource;

    public bool WasApplied { get; private set; }
    public string ResultModuleSpecific { get; private set; } = string.Empty;

    public NormalizationOptionsPopup(
        HashSet<string> availableAnalyteTypes,
        string currentModuleSpecific = "")
    {
        InitializeComponent();

        _availableAnalyteTypes = availableAnalyteTypes ?? [];
        _currentModuleSpecific = currentModuleSpecific ?? string.Empty;

        InitializeUI();
        LoadCurrentSettings();

        CloseWhenBackgroundIsClicked = false;
    }

    // ─── Public async entry point ─────────────────────────────────────────────
    public Task<bool> WaitForCompletionAsync()
    {
        // A new source is made on each call, so only the task from the latest call gets the
        // result; it must be obtained before Apply or Cancel is tapped.
        _completionSource = new TaskCompletionSource<bool>();
        return _completionSource.Task;
    }

    // ─── UI setup ─────────────────────────────────────────────────────────────

    private void InitializeUI()
    {
        // Type names match case-insensitively, so 'MRNA' or 'protein' still show their sections;
        // names other than these three have no section.
        bool hasMRna = _availableAnalyteTypes.Any(t =>
            t.Equals("mRNA", StringComparison.OrdinalIgnoreCase));

        bool hasProtein = _availableAnalyteTypes.Any(t =>
            t.Equals("Protein", StringComparison.OrdinalIgnoreCase));

        bool hasMiRna = _availableAnalyteTypes.Any(t =>
            t.Equals("miRNA", StringComparison.OrdinalIgnoreCase));

        MRnaOptionsSection.IsVisible = hasMRna;
        ProteinOptionsSection.IsVisible = hasProtein;
        MiRnaOptionsSection.IsVisible = hasMiRna;

        NoOptionsLabel.IsVisible = !hasMRna && !hasProtein && !hasMiRna;
    }

    // ─── Restore previously chosen settings ───────────────────────────────────

    private void LoadCurrentSettings()
    {
        // With no saved string nothing is restored, including the Adaptive and Ligation defaults
        // below, so the radio buttons keep their initial state.
        if (string.IsNullOrEmpty(_currentModuleSpecific))
            return;

        // Only key presence is checked below, so values after '=' are ignored, and key case does
        // not matter because the parser builds a case-insensitive dictionary.
        Dictionary<string, string> settings = ParseModuleSpecific(_currentModuleSpecific);

        // mRNA
        if (settings.ContainsKey("mRNA_selectHKs"))
            MRnaSelectHksCheckBox.IsChecked = true;

        // Protein — default to Adaptive if none set
        if (settings.ContainsKey("protein_norm_igg_adaptive"))
            ProteinIggAdaptiveRadio.IsChecked = true;
        else if (settings.ContainsKey("protein_norm_igg"))
            ProteinIggRadio.IsChecked = true;
        else if (settings.ContainsKey("protein_norm_hk"))
            ProteinHkRadio.IsChecked = true;
        else if (settings.ContainsKey("protein_norm_q9"))
            ProteinQ9Radio.IsChecked = true;
        else if (ProteinOptionsSection.IsVisible)
            ProteinIggAdaptiveRadio.IsChecked = true;   // sensible default
        if (settings.ContainsKey("protein_estimate_background_by_batch"))
            ProteinEstimateBackgroundByBatchCheckBox.IsChecked = true;

        if (settings.ContainsKey("protein_center_by_batch"))
            ProteinCenterByBatchCheckBox.IsChecked = true;

        // miRNA
        if (settings.ContainsKey("miRNA_ligation"))
            MiRnaLigationRadio.IsChecked = true;
        else if (settings.ContainsKey("mirna_ligation_plus_hk"))
            MiRnaLigationPlusHkRadio.IsChecked = true;
        else if (settings.ContainsKey("mirna_top100"))
            MiRnaTop100Radio.IsChecked = true;
        else if (MiRnaOptionsSection.IsVisible)
            MiRnaLigationRadio.IsChecked = true;  // sensible default
    }

    // Shared parser
    private static Dictionary<string, string> ParseModuleSpecific(string moduleSpecific)
    {
        // Segments split on '::', ';' or ','; 'k=v' is split at the first '=' only, and a bare
        // flag becomes 'true'. E.g. 'mRNA_selectHKs::protein_norm_hk;x=a=b' gives
        // mRNA_selectHKs=true, protein_norm_hk=true and x='a=b'. A later duplicate key overwrites
        // an earlier one.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrEmpty(moduleSpecific))
            return result;

        foreach (string segment in moduleSpecific.Split(
                     new[] { "::", ";", "," },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // A segment of only spaces survives RemoveEmptyEntries and trims to an empty key,
            // which is stored as 'true'.
            string trimmed = segment.Trim();

            if (trimmed.Contains('='))
            {
                string[] kv = trimmed.Split('=', 2);
                if (kv.Length == 2)
                    result[kv[0].Trim()] = kv[1].Trim();
            }
            else
            {
                // Flag without value → treat as "true"
                result[trimmed] = "true";
            }
        }

        return result;
    }

    // ─── Build module_specific string from UI ─────────────────────────────────

    private string BuildModuleSpecific()
    {
        // Hidden sections add nothing even if their controls are checked. E.g. with only Protein
        // shown, HK chosen and center-by-batch ticked, the result is
        // 'protein_norm_hk::protein_center_by_batch'; with nothing selected it is an empty string.
        List<string> parts = [];

        // mRNA — only add the key if the checkbox is checked; absence = unchecked
        if (MRnaOptionsSection.IsVisible && MRnaSelectHksCheckBox.IsChecked)
            parts.Add("mRNA_selectHKs");

        // Protein
        if (ProteinOptionsSection.IsVisible)
        {
            // At most one protein method is written, taken from the first checked radio in this
            // order.
            if (ProteinIggAdaptiveRadio.IsChecked)
                parts.Add("protein_norm_igg_adaptive");

            else if (ProteinIggRadio.IsChecked)
                parts.Add("protein_norm_igg");

            else if (ProteinHkRadio.IsChecked)
                parts.Add("protein_norm_hk");

            else if (ProteinQ9Radio.IsChecked)
                parts.Add("protein_norm_q9");

            if (ProteinEstimateBackgroundByBatchCheckBox.IsChecked)
                parts.Add("protein_estimate_background_by_batch");

            if (ProteinCenterByBatchCheckBox.IsChecked)
                parts.Add("protein_center_by_batch");
        }

        // miRNA
        if (MiRnaOptionsSection.IsVisible)
        {
            if (MiRnaLigationRadio.IsChecked)
                parts.Add("miRNA_ligation");

            else if (MiRnaLigationPlusHkRadio.IsChecked)
                parts.Add("mirna_ligation_plus_hk");

            else if (MiRnaTop100Radio.IsChecked)
                parts.Add("mirna_top100");
        }

        return string.Join("::", parts);
    }

    // ─── Event handlers ───────────────────────────────────────────────────────

    private async void OnApplyClicked(object sender, EventArgs e)
    {
        try
        {
            // Results are stored before the task completes, so an awaiting caller finds them
            // already set. SetResult throws if a result was already set, e.g. on a second tap; the
            // catch then calls TrySetResult, which leaves the first result in place.
            ResultModuleSpecific = BuildModuleSpecific();
            WasApplied = true;
            _completionSource?.SetResult(true);
            await Mopups.Services.MopupService.Instance.PopAsync();
        }
        catch (Exception)
        {
            _completionSource?.TrySetResult(false);
        }
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        try
        {
            // Cancel leaves ResultModuleSpecific as it was and completes with false.
            WasApplied = false;
            _completionSource?.SetResult(false);
            await Mopups.Services.MopupService.Instance.PopAsync();
        }
        catch (Exception)
        {
            _completionSource?.TrySetResult(false);
        }
    }

    // Tap labels to toggle their checkbox
    private void OnMRnaSelectHksLabelTapped(object sender, TappedEventArgs e)
    {
        // Each label tap flips its checkbox; the three handlers differ only in the checkbox they
        // toggle.
        MRnaSelectHksCheckBox.IsChecked = !MRnaSelectHksCheckBox.IsChecked;
    }
    private void OnProteinEstimateBackgroundLabelTapped(object sender, TappedEventArgs e)
    {
        ProteinEstimateBackgroundByBatchCheckBox.IsChecked = !ProteinEstimateBackgroundByBatchCheckBox.IsChecked;
    }
    private void OnProteinCenterByBatchLabelTapped(object sender, TappedEventArgs e)
    {
        ProteinCenterByBatchCheckBox.IsChecked = !ProteinCenterByBatchCheckBox.IsChecked;
    }
}

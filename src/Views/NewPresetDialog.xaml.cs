using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using TheBoardOfEarrape.Services;

namespace TheBoardOfEarrape.Views;

/// <summary>
/// Dialog that asks for a new preset's name and grid size.
/// PresetName, Rows and Cols are bound through the DataContext; MaxRows and MaxCols
/// come from the license tier.</summary>
public partial class NewPresetDialog : Window, INotifyPropertyChanged
{
    private readonly HashSet<string> existingNames;

    public NewPresetDialog(IEnumerable<string> existingPresetNames, int maxRows, int maxCols, int defaultRows, int defaultCols, bool licensed)
    {
        existingNames = new HashSet<string>(existingPresetNames, System.StringComparer.OrdinalIgnoreCase);
        MaxRows = maxRows;
        MaxCols = maxCols;
        // Math.Clamp throws if maxRows or maxCols is below 1, so callers must pass a limit of at
        // least 1.
        Rows = System.Math.Clamp(defaultRows, 1, maxRows);
        Cols = System.Math.Clamp(defaultCols, 1, maxCols);
        TierHint = licensed
            ? LocalizationService.T("NewPreset.TierLicensedFmt", maxRows, maxCols)
            : LocalizationService.T("NewPreset.TierFreeFmt", maxRows, maxCols);

        // Everything the bindings read (Rows, Cols, MaxRows, MaxCols, TierHint) is set before
        // InitializeComponent and DataContext, so the first binding pass sees final values.
        InitializeComponent();
        DataContext = this;

        // Suggest a default name that does not collide with an existing preset
        string defaultName = LocalizationService.T("NewPreset.DefaultName");
        PresetName = SuggestDefaultName(defaultName);

        // Focus and select wait for Loaded because NameInput cannot take focus before the window
        // is shown; selecting all lets typing replace the suggested name.
        Loaded += (_, _) =>
        {
            NameInput.Focus();
            NameInput.SelectAll();
        };
    }

    /// <summary>
    /// Returns baseName, else "baseName 2", "baseName 3" … up to 998; if all are taken it falls
    /// back to baseName, which OnCreate then rejects as a duplicate.
    /// </summary>
    private string SuggestDefaultName(string baseName)
    {
        if (!existingNames.Contains(baseName)) return baseName;
        for (int i = 2; i < 999; i++)
        {
            string candidate = $"{baseName} {i}";
            if (!existingNames.Contains(candidate)) return candidate;
        }
        return baseName;
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        // The name is trimmed before the checks, so " Live " collides with an existing "live"
        // because the set ignores case.
        string name = (PresetName ?? "").Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = LocalizationService.T("NewPreset.NameEmpty");
            return;
        }
        if (existingNames.Contains(name))
        {
            StatusText.Text = LocalizationService.T("NewPreset.NameExistsFmt", name);
            return;
        }
        // Reject names containing control characters
        if (name.Any(char.IsControl))
        {
            StatusText.Text = LocalizationService.T("NewPreset.NameInvalidChars");
            return;
        }

        // Rows and Cols are copied without a new clamp; the sliders are the only thing keeping
        // them within 1..MaxRows and 1..MaxCols.
        ResultName = name;
        ResultRows = Rows;
        ResultCols = Cols;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public string ResultName { get; private set; } = "";
    public int ResultRows { get; private set; } = 4;
    public int ResultCols { get; private set; } = 8;

    private string presetName = "";
    public string PresetName
    {
        get => presetName;
        set { presetName = value; OnPC(); }
    }

    private int rows = 4;
    public int Rows
    {
        get => rows;
        set { rows = value; OnPC(); }
    }

    private int cols = 8;
    public int Cols
    {
        get => cols;
        set { cols = value; OnPC(); }
    }

    public int MaxRows { get; }
    public int MaxCols { get; }
    public string TierHint { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPC([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

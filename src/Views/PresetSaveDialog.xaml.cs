using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TheBoardOfEarrape.Views;

/// <summary>
/// "Save preset" dialog. Three modes:
///
///   1. If a preset is active, the dialog opens in "Overwrite [preset name]"
///      mode with that option pre-selected, plus a second option to save as
///      a new name.
///
///   2. If no preset is active, the dialog only offers the "save with this
///      name" option.
///
///   3. The user can switch between modes.
///
/// Result is communicated via <see cref="Window.DialogResult"/> +
/// <see cref="ResultAction"/> + <see cref="ResultName"/>. Caller reads these
/// after ShowDialog() returns true.
/// </summary>
public partial class PresetSaveDialog : Window, INotifyPropertyChanged
{
    public enum SaveAction { Overwrite, New }

    /// <summary>What the user chose. Read after DialogResult==true.</summary>
    public SaveAction ResultAction { get; private set; } = SaveAction.New;

    /// <summary>The name to save under. For Overwrite, equals activePresetName.</summary>
    public string ResultName { get; private set; } = "";

    private readonly string activePresetName;
    private readonly HashSet<string> existingNames;
    private string presetName = "";

    /// <param name="currentPresetName">Active preset name, or null if none.</param>
    /// <param name="existingPresetNames">All preset names already on disk.</param>
    public PresetSaveDialog(string? currentPresetName, IEnumerable<string> existingPresetNames)
    {
        activePresetName = currentPresetName ?? "";
        // Comparison ignores case, so "Party" counts as taken when "party" already exists, both
        // for the suggested name and for the duplicate check on save.
        existingNames = new HashSet<string>(existingPresetNames, StringComparer.OrdinalIgnoreCase);
        InitializeComponent();
        // DataContext is set after InitializeComponent, so bindings such as OverwriteLabel resolve
        // only from here on.
        DataContext = this;

        // Default name: the localized base name, or the first free numbered variant of it.
        PresetName = SuggestDefaultName();

        // Pre-select overwrite mode if there's an active preset.
        if (!string.IsNullOrEmpty(activePresetName))
        {
            ModeOverwrite.Visibility = Visibility.Visible;
            // Checking this button unchecks ModeNew through the shared group, and OnModeChanged
            // then hides the name box.
            ModeOverwrite.IsChecked = true;
        }

        // Focus the text box when the dialog opens, select all text.
        Loaded += (_, _) =>
        {
            // Deferred to Loaded because focus and selection have no effect before the window is
            // shown.
            NameInput.Focus();
            NameInput.SelectAll();
        };
    }

    public string PresetName
    {
        get => presetName;
        set { presetName = value; OnPC(nameof(PresetName)); }
    }

    public string OverwriteLabel =>
        string.IsNullOrEmpty(activePresetName)
        ? TheBoardOfEarrape.Services.LocalizationService.T("PresetSave.OverwriteCurrent")
        : TheBoardOfEarrape.Services.LocalizationService.T("PresetSave.OverwriteNamedFmt", activePresetName.ToUpperInvariant());

    private string SuggestDefaultName()
    {
        var baseName = TheBoardOfEarrape.Services.LocalizationService.T("PresetSave.DefaultName");
        if (!existingNames.Contains(baseName)) return baseName;
        // Tries "Name 2" through "Name 998"; if all are taken it falls back to the base name,
        // which OnSave will then reject as a duplicate.
        for (int i = 2; i < 999; i++)
        {
            var candidate = $"{baseName} {i}";
            if (!existingNames.Contains(candidate)) return candidate;
        }
        return baseName;
    }

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, because ModeNew is declared with
        // IsChecked="True", before NameBox has been assigned.
        if (NameBox == null) return;  // InitializeComponent has not finished yet.
        NameBox.Visibility = (ModeNew?.IsChecked == true)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // The empty-name guard matches the constructor: the overwrite option is only shown when an
        // active name exists.
        if (ModeOverwrite.IsChecked == true && !string.IsNullOrEmpty(activePresetName))
        {
            ResultAction = SaveAction.Overwrite;
            ResultName = activePresetName;
            DialogResult = true;
            Close();
            return;
        }

        // The trimmed name is both checked and returned, so surrounding spaces never reach
        // ResultName.
        var name = (PresetName ?? "").Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = TheBoardOfEarrape.Services.LocalizationService.T("NewPreset.NameEmpty");
            return;
        }
        // Checked against names on disk case-insensitively; an exact match of the active preset is
        // refused here and must go through the overwrite option.
        if (existingNames.Contains(name))
        {
            StatusText.Text = TheBoardOfEarrape.Services.LocalizationService.T("NewPreset.NameExistsFmt", name);
            return;
        }
        // Only control characters are refused here; other characters are passed to the caller as
        // typed.
        if (name.Any(c => char.IsControl(c)))
        {
            StatusText.Text = TheBoardOfEarrape.Services.LocalizationService.T("NewPreset.NameInvalidChars");
            return;
        }

        ResultAction = SaveAction.New;
        ResultName = name;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPC([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

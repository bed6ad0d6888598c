using System.Text.Json.Serialization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TheBoardOfEarrape.Models;

/// <summary>
/// One row of a hotkey binding: an action + its assigned key chord and/or MIDI note.
/// </summary>
public partial class HotkeyBinding : ObservableObject
{
    /// <summary>
    /// Every generated property below raises its own change notification; the partial On...Changed
    /// hooks at the bottom also raise it for the computed labels.
    /// </summary>
    [ObservableProperty] private HotkeyActionType action;

    /// <summary>Target pad index for the action; -1 = none.</summary>
    [ObservableProperty] private int padIndex = -1;

    /// <summary>Primary key. <see cref="Key.None"/> = unbound.</summary>
    [ObservableProperty] private Key key = Key.None;

    /// <summary>Modifier chord required alongside <see cref="Key"/>. Empty = bare key.</summary>
    [ObservableProperty] private ModifierKeys modifiers = ModifierKeys.None;

    /// <summary>
    /// MIDI note number (0..127) bound to this action, or null when unbound.
    /// </summary>
    [ObservableProperty] private int? midiNote;

    /// <summary>True when the user clicked <c>bind</c> and we're waiting for the next keypress.</summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool isCapturing;

    /// <summary>True when the user clicked the MIDI bind button and we're waiting for a note.</summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool isCapturingMidi;

    /// <summary>
    /// Only the keyboard key decides IsBound; a binding with just a MIDI note reports false here
    /// and true for IsMidiBound.
    /// </summary>
    [JsonIgnore] public bool IsBound => Key != Key.None;
    [JsonIgnore] public bool IsMidiBound => MidiNote.HasValue;

    /// <summary>Human-readable MIDI label, e.g. "NOTE 60" or "—" when unbound.</summary>
    [JsonIgnore] public string MidiDisplayString => MidiNote.HasValue ? $"NOTE {MidiNote}" : "—";

    /// <summary>Human-readable key label, e.g. "F4", "CTRL+SHIFT+K", "—" when unbound.</summary>
    [JsonIgnore]
    public string DisplayString
    {
        get
        {
            if (Key == Key.None) return "—";
            var sb = new System.Text.StringBuilder();
            // Modifier prefixes are always emitted in the fixed order CTRL, SHIFT, ALT, WIN
            // whatever order they were pressed in, e.g. "CTRL+SHIFT+K".
            if (Modifiers.HasFlag(ModifierKeys.Control)) sb.Append("CTRL+");
            if (Modifiers.HasFlag(ModifierKeys.Shift))   sb.Append("SHIFT+");
            if (Modifiers.HasFlag(ModifierKeys.Alt))     sb.Append("ALT+");
            if (Modifiers.HasFlag(ModifierKeys.Windows)) sb.Append("WIN+");
            sb.Append(FormatKey(Key));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Labels are only for display; two different keys can share one label, e.g. D5 and any key
    /// whose name upper-cases to "5".
    /// </summary>
    public static string FormatKey(Key k)
    {
        // Digits / numpad / function / named keys get pretty labels. Fall back to Key.ToString().
        if (k >= Key.D0 && k <= Key.D9)    return ((int)k - (int)Key.D0).ToString();
        if (k >= Key.NumPad0 && k <= Key.NumPad9) return "NUM" + ((int)k - (int)Key.NumPad0);
        return k switch
        {
            Key.Space      => "SPACE",
            Key.Enter      => "ENTER",
            Key.Escape     => "ESC",
            Key.Tab        => "TAB",
            Key.Back       => "BACKSPACE",
            Key.Delete     => "DEL",
            Key.Insert     => "INS",
            Key.Home       => "HOME",
            Key.End        => "END",
            Key.PageUp     => "PGUP",
            Key.PageDown   => "PGDN",
            Key.Up         => "↑",
            Key.Down       => "↓",
            Key.Left       => "←",
            Key.Right      => "→",
            Key.OemPlus    => "=",
            Key.OemMinus   => "-",
            Key.OemComma   => ",",
            Key.OemPeriod  => ".",
            Key.OemQuestion=> "/",
            Key.OemSemicolon => ";",
            Key.OemQuotes  => "'",
            Key.OemTilde   => "`",
            Key.OemPipe    => "\\",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.Add        => "NUM+",
            Key.Subtract   => "NUM-",
            Key.Multiply   => "NUM*",
            Key.Divide     => "NUM/",
            Key.Decimal    => "NUM.",
            Key.CapsLock   => "CAPS",
            _              => k.ToString().ToUpperInvariant(),
        };
    }

    /// <summary>
    /// DisplayString and IsBound are computed from Key, so they have no change events of their own;
    /// without these calls bound UI labels would go stale.
    /// </summary>
    partial void OnKeyChanged(Key value)
    {
        OnPropertyChanged(nameof(DisplayString));
        OnPropertyChanged(nameof(IsBound));
    }

    /// <summary>
    /// IsBound ignores modifiers, so only DisplayString needs refreshing here.
    /// </summary>
    partial void OnModifiersChanged(ModifierKeys value)
    {
        OnPropertyChanged(nameof(DisplayString));
    }

    /// <summary>
    /// MidiDisplayString and IsMidiBound are computed from MidiNote and must be re-announced
    /// whenever it changes, including when it is cleared to null.
    /// </summary>
    partial void OnMidiNoteChanged(int? value)
    {
        OnPropertyChanged(nameof(MidiDisplayString));
        OnPropertyChanged(nameof(IsMidiBound));
    }
}

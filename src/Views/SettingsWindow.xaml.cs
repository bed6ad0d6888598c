/*
 * Lets the user edit audio devices, volumes, grid size, language, MIDI device, hotkey bindings and
 * the license, copying values out of the main view model when it opens and writing them back only
 * in OnApply. Hotkey bindings are cloned into editable rows; a capture button installs a one-shot
 * callback on the live keyboard or MIDI service, which fills the chosen binding when the next
 * input arrives. Language and MIDI device changes reach the live services before Apply, so Cancel
 * and the title-bar close both run UndoLiveChanges to end captures and restore the saved language
 * and MIDI config. License state, refreshed after activate or deactivate, drives the grid and MIDI
 * limits through derived properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;
using TheBoardOfEarrape.Audio;
using TheBoardOfEarrape.Models;
using TheBoardOfEarrape.Services;
using TheBoardOfEarrape.ViewModels;

namespace TheBoardOfEarrape.Views
{
    /// <summary>An editable per-pad binding row, paired with a display label.</summary>
    public class PadHotkeyRow
    {
        /// <summary>
        /// Keeps the binding object itself rather than a copy, so a capture that mutates Binding
        /// changes what OnApply later collects from PadHotkeys.
        /// </summary>
        public PadHotkeyRow(HotkeyBinding binding, string label)
        {
            Binding = binding;
            Label = label;
        }

        public HotkeyBinding Binding { get; }
        public string Label { get; }
    }

    /// <summary>Settings dialog: audio devices, soundboard, grid size, hotkeys.</summary>
    public partial class SettingsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Both the source of the initial values and the target of OnApply; it also supplies the
        /// live Hotkeys, Midi and License services that capture and activation act on.
        /// </summary>
        private readonly MainViewModel main;

        public MainViewModel Main => main;

        /// <summary>Semantic app version (e.g. 1.0.1).</summary>
        public string AppVersionText
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
            }
        }

        /// <summary>
        /// Both lists are filled once in the constructor; the Selected* properties are looked up in
        /// them by Id and stay null when a saved Id is not among the current devices.
        /// </summary>
        public List<AudioDevice> InputDevices { get; }
        public List<AudioDevice> OutputDevices { get; }

        private AudioDevice selectedInput;
        public AudioDevice SelectedInput
        {
            get => selectedInput;
            set { selectedInput = value; OnPC(); }
        }

        private AudioDevice selectedOutput;
        public AudioDevice SelectedOutput
        {
            get => selectedOutput;
            set { selectedOutput = value; OnPC(); }
        }

        private AudioDevice selectedCable;
        public AudioDevice SelectedCable
        {
            get => selectedCable;
            set { selectedCable = value; OnPC(); }
        }

        private AudioDevice selectedSecondary;
        public AudioDevice SelectedSecondary
        {
            get => selectedSecondary;
            set { selectedSecondary = value; OnPC(); }
        }

        private bool secondaryEnabled;
        public bool SecondaryEnabled
        {
            get => secondaryEnabled;
            set { secondaryEnabled = value; OnPC(); }
        }

        private float micVolume;
        public float MicVolume
        {
            get => micVolume;
            set { micVolume = value; OnPC(); }
        }

        private float soundboardVolume;
        public float SoundboardVolume
        {
            get => soundboardVolume;
            set { soundboardVolume = value; OnPC(); }
        }

        /// <summary>
        /// Rows and Cols hold whatever the UI sets; they are clamped to 1..MaxRows and 1..MaxCols
        /// only in OnApply.
        /// </summary>
        private int rows;
        public int Rows
        {
            get => rows;
            set { rows = value; OnPC(); }
        }

        private int cols;
        public int Cols
        {
            get => cols;
            set { cols = value; OnPC(); }
        }

        private string licenseKeyInput = "";
        public string LicenseKeyInput
        {
            get => licenseKeyInput;
            set { licenseKeyInput = value; OnPC(); }
        }

        private string licenseStatus = "";
        public string LicenseStatus
        {
            get => licenseStatus;
            set { licenseStatus = value; OnPC(); }
        }

        private string licenseKeyMasked = "";
        public string LicenseKeyMasked
        {
            get => licenseKeyMasked;
            set { licenseKeyMasked = value; OnPC(); }
        }

        private string licenseActivatedAt = "";
        public string LicenseActivatedAt
        {
            get => licenseActivatedAt;
            set { licenseActivatedAt = value; OnPC(); }
        }

        private string licenseMachineFp = "";
        public string LicenseMachineFp
        {
            get => licenseMachineFp;
            set { licenseMachineFp = value; OnPC(); }
        }

        private string licenseMessage = "";
        public string LicenseMessage
        {
            get => licenseMessage;
            set { licenseMessage = value; OnPC(); }
        }

        private string machineFpReadout = "";
        public string MachineFpReadout
        {
            get => machineFpReadout;
            set { machineFpReadout = value; OnPC(); }
        }

        private bool licenseValid;
        public bool LicenseValid
        {
            get => licenseValid;
            set
            {
                // MaxRows, MaxCols, GridLocked, MidiAvailable and MidiLocked have no backing
                // fields, so the bindings learn of their change only through the extra
                // notifications raised here.
                licenseValid = value;
                OnPC();
                OnPC(nameof(MaxRows));
                OnPC(nameof(MaxCols));
                OnPC(nameof(GridLocked));
                OnPC(nameof(MidiAvailable));
                OnPC(nameof(MidiLocked));
            }
        }

        /// <summary>
        /// With no valid license a stored Rows of 10 becomes 4 at Apply; with one, the cap is 16.
        /// </summary>
        public int MaxRows => licenseValid ? 16 : 4;

        /// <summary>
        /// The column cap does not depend on the license; it is the view model's own constant.
        /// </summary>
        public int MaxCols => MainViewModel.MaxCols;

        public bool GridLocked => !licenseValid;

        public bool MidiAvailable => licenseValid;

        public bool MidiLocked => !licenseValid;

        /// <summary>
        /// Each holds the binding awaiting a key or a MIDI note; both click handlers cancel both
        /// captures before starting, so at most one of the two is set at a time.
        /// </summary>
        private HotkeyBinding? capturing;
        private HotkeyBinding? capturingMidi;
        private bool isAnyCapturing;
        public bool IsAnyCapturing
        {
            get => isAnyCapturing;
            set { isAnyCapturing = value; OnPC(); }
        }

        /// <summary>
        /// These initial bindings are replaced in the constructor by clones of the saved ones, so a
        /// maintainer should not rely on their defaults.
        /// </summary>
        public HotkeyBinding RecordHotkey { get; private set; } = new HotkeyBinding { Action = HotkeyActionType.StartStopRecording };

        public HotkeyBinding StopAllHotkey { get; private set; } = new HotkeyBinding { Action = HotkeyActionType.StopAllSounds };

        public ObservableCollection<PadHotkeyRow> PadHotkeys { get; } = new();

        private string captureHeader = "";
        public string CaptureHeader
        {
            get => captureHeader;
            set { captureHeader = value; OnPC(); }
        }

        private string captureActionTitle = "";
        public string CaptureActionTitle
        {
            get => captureActionTitle;
            set { captureActionTitle = value; OnPC(); }
        }

        private string captureHint = "";
        public string CaptureHint
        {
            get => captureHint;
            set { captureHint = value; OnPC(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a plain OnPC() in a setter
        /// announces that property.
        /// </summary>
        private void OnPC([System.Runtime.CompilerServices.CallerMemberName] string p = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        /// <summary>MIDI device list: the first entry (empty name) is the auto-find mode.</summary>
        public List<string> MidiDevices { get; }

        private string selectedMidiDevice;
        public string SelectedMidiDevice
        {
            get => selectedMidiDevice;
            set { selectedMidiDevice = value; OnPC(); }
        }

        private string selectedLanguage = "en";
        private readonly string initialLanguage;

        /// <summary>
        /// The getter and setter keep selectedLanguage and initialLanguage apart, because switching
        /// the culture is live and has to be undone if the dialog is cancelled.
        /// </summary>
        public string SelectedLanguage
        {
            get => selectedLanguage;
            set
            {
                // Same or empty values are ignored; any other value switches the culture at once,
                // before Apply.
                if (selectedLanguage == value || string.IsNullOrEmpty(value)) return;
                selectedLanguage = value;
                OnPC();
                LocalizationService.SetCulture(selectedLanguage);
            }
        }

        public SettingsWindow(MainViewModel main)
        {
            this.main = main;
            // Sets the field directly rather than the property, so opening the dialog does not
            // call SetCulture.
            selectedLanguage = string.IsNullOrEmpty(main.Config.Language) ? "en" : main.Config.Language;
            initialLanguage = selectedLanguage;
            InputDevices = DeviceEnumerator.EnumInputs();
            OutputDevices = DeviceEnumerator.EnumOutputs();

            SelectedInput = InputDevices.FirstOrDefault(d => d.Id == main.Config.InputMicId);
            SelectedOutput = OutputDevices.FirstOrDefault(d => d.Id == main.Config.OutputDeviceId);
            // If the saved cable Id is missing, the first output whose friendly name contains the
            // fixed substring is taken, ignoring case; if none match, SelectedCable stays null.
            var savedCable = OutputDevices.FirstOrDefault(d => d.Id == main.Config.VirtualCableDeviceId);
            savedCable ??= OutputDevices.FirstOrDefault(d => d.FriendlyName.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase));
            SelectedCable = savedCable;
            SelectedSecondary = InputDevices.FirstOrDefault(d => d.Id == main.Config.SecondaryInputId);
            SecondaryEnabled = main.Config.SecondaryInputEnabled;
            MicVolume = main.MicVolume;
            SoundboardVolume = main.SoundboardVolume;
            Rows = main.Rows;
            Cols = main.Cols;

            // Bindings are cloned so edits never touch main.Config.Hotkeys until Apply; Cancel
            // just discards the clones.
            var bindings = main.Config.Hotkeys;
            RecordHotkey = CloneOrNew(bindings, HotkeyActionType.StartStopRecording, -1);
            StopAllHotkey = CloneOrNew(bindings, HotkeyActionType.StopAllSounds, -1);
            // One row per pad, keyed by its index i; the label uses a plain numbered format for
            // unnamed pads and a number-plus-label format otherwise, both one-based.
            for (int i = 0; i < main.Pads.Count; i++)
            {
                var hk = CloneOrNew(bindings, HotkeyActionType.PlayPad, i);
                string label = main.Pads[i].Pad.Label;
                string name = string.IsNullOrEmpty(label)
                    ? LocalizationService.T("Pad.DefaultFmt", i + 1)
                    : LocalizationService.T("Pad.DefaultLabelFmt", i + 1, label);
                PadHotkeys.Add(new PadHotkeyRow(hk, name));
            }

            // The empty first entry stands for auto-find; a null or empty saved name maps onto it.
            MidiDevices = new List<string> { "" };
            MidiDevices.AddRange(main.Midi.ListInputDevices());
            SelectedMidiDevice = string.IsNullOrEmpty(main.Config.MidiDeviceName) ? "" : main.Config.MidiDeviceName;

            // All bound properties are set before the XAML loads and DataContext is assigned;
            // RefreshLicenseState then sets LicenseValid, which raises the derived-limit
            // notifications.
            InitializeComponent();
            DataContext = this;
            RefreshLicenseState();
        }

        /// <summary>
        /// Takes the first saved binding with the same action, matching PadIndex only for PlayPad,
        /// since other actions ignore the index. The new binding gets the requested padIndex (-1
        /// for non-pad actions) and copies Key, Modifiers and MidiNote; with no match it comes back
        /// unbound.
        /// </summary>
        private static HotkeyBinding CloneOrNew(IEnumerable<HotkeyBinding> src, HotkeyActionType type, int padIndex)
        {
            var existing = src.FirstOrDefault(h => h.Action == type && (type != HotkeyActionType.PlayPad || h.PadIndex == padIndex));
            var hk = new HotkeyBinding { Action = type, PadIndex = padIndex };
            if (existing != null)
            {
                hk.Key = existing.Key;
                hk.Modifiers = existing.Modifiers;
                hk.MidiNote = existing.MidiNote;
            }
            return hk;
        }

        /// <summary>
        /// Status is "activated" only when the license is valid and a key exists; otherwise it is
        /// "unverified" if a license is present and "not activated" if not. The masked key,
        /// activation time and fingerprint fields are written only in the activated branch.
        /// </summary>
        private void RefreshLicenseState()
        {
            var client = main.License;
            LicenseValid = client.IsValid();
            MachineFpReadout = LocalizationService.T("Settings.License.MachineFpFmt", client.MachineFp);
            if (LicenseValid && !string.IsNullOrEmpty(client.Key))
            {
                LicenseStatus = LocalizationService.T("Settings.License.StatusActivated");
                LicenseKeyMasked = MaskKey(client.Key);
                // A missing activation time shows as a dash.
                LicenseActivatedAt = client.ActivatedAt?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? "—";
                LicenseMachineFp = client.MachineFp;
            }
            else
            {
                LicenseStatus = client.HasLicense
                    ? LocalizationService.T("Settings.License.StatusUnverified")
                    : LocalizationService.T("Settings.License.StatusNotActivated");
            }
        }

        /// <summary>
        /// A key of five dash-separated groups keeps groups one, two and five and masks the middle
        /// two, so "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE" becomes "AAAAA-BBBBB-•••••-•••••-EEEEE"; any
        /// other shape is returned unchanged.
        /// </summary>
        private static string MaskKey(string key)
        {
            var parts = key.Split('-');
            return parts.Length == 5 ? $"{parts[0]}-{parts[1]}-•••••-•••••-{parts[4]}" : key;
        }

        /// <summary>
        /// The button stays disabled while the request is awaited, so repeated clicks cannot start
        /// a second activation, and finally re-enables it even if the call throws. The input is
        /// cleared only on success, but the state is refreshed either way.
        /// </summary>
        private async void OnActivateClicked(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(LicenseKeyInput))
            {
                LicenseMessage = LocalizationService.T("Settings.License.EnterKeyFirst");
                return;
            }
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            LicenseMessage = LocalizationService.T("Settings.License.Activating");
            try
            {
                var result = await main.License.ActivateAsync(LicenseKeyInput);
                LicenseMessage = result.Message;
                if (result.Ok) LicenseKeyInput = "";
                RefreshLicenseState();
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private async void OnDeactivateClicked(object sender, RoutedEventArgs e)
        {
            // The confirmation comes first; anything but OK returns before the button or the
            // license is touched.
            var result = MessageBox.Show(this,
                LocalizationService.T("Settings.License.DeactivateConfirm"),
                LocalizationService.T("Settings.License.DeactivateConfirmTitle"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result != MessageBoxResult.OK) return;
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            LicenseMessage = LocalizationService.T("Settings.License.Deactivating");
            try
            {
                var dres = await main.License.DeactivateAsync();
                LicenseMessage = dres.Message;
                RefreshLicenseState();
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// The binding comes from the button's Tag. Clicking the binding already being captured
        /// toggles the capture off; any other click ends both captures before starting this one.
        /// </summary>
        private void OnCaptureClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.Tag is not HotkeyBinding hk) return;

            if (capturing == hk)
            {
                CancelCapture();
                return;
            }

            CancelCapture();
            CancelMidiCapture();

            capturing = hk;
            hk.IsCapturing = true;
            ShowOverlay(LocalizationService.T("Settings.Capture.PressKey"), ActionTitle(hk),
                LocalizationService.T("Settings.Capture.PressKeyHint"));

            // One-shot callback: Escape clears the binding to no key and no modifiers instead of
            // cancelling, any other key is stored with its modifiers, and the handler then removes
            // itself and hides the overlay.
            main.Hotkeys.CaptureHandler = (key, mods) =>
            {
                if (capturing == null) return;
                if (key == Key.Escape)
                {
                    capturing.Key = Key.None;
                    capturing.Modifiers = ModifierKeys.None;
                }
                else
                {
                    capturing.Key = key;
                    capturing.Modifiers = mods;
                }
                capturing.IsCapturing = false;
                capturing = null;
                main.Hotkeys.CaptureHandler = null;
                HideOverlay();
            };
        }

        /// <summary>
        /// Clears the service handler even when nothing was capturing, and hides the overlay only
        /// when no MIDI capture is still showing it.
        /// </summary>
        private void CancelCapture()
        {
            if (capturing != null)
            {
                capturing.IsCapturing = false;
                capturing = null;
            }
            main.Hotkeys.CaptureHandler = null;
            if (capturingMidi == null) HideOverlay();
        }

        /// <summary>
        /// MIDI capture requires a valid license; without one the user gets a notice and nothing
        /// else changes.
        /// </summary>
        private void OnMidiCaptureClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.Tag is not HotkeyBinding hk) return;
            if (!main.License.IsValid())
            {
                MessageBox.Show(this, LocalizationService.T("Settings.License.MidiRequired"),
                    LocalizationService.T("Settings.License.MidiRequiredTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (capturingMidi == hk)
            {
                CancelMidiCapture();
                return;
            }

            CancelCapture();
            CancelMidiCapture();

            // Capturing needs an open input; use the configured device if auto-find hasn't one yet.
            if (string.IsNullOrEmpty(main.Midi.ActiveDeviceName))
            {
                // With no open input and auto-find selected there is no device to open, so the
                // user is asked to pick one.
                if (string.IsNullOrEmpty(SelectedMidiDevice))
                {
                    MessageBox.Show(this, LocalizationService.T("Settings.License.PickDeviceFirst"),
                        LocalizationService.T("Settings.License.NoDeviceTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // This opens the device live, before Apply; UndoLiveChanges puts back the saved
                // MIDI config if the dialog is cancelled.
                main.Midi.Open(SelectedMidiDevice);
            }

            capturingMidi = hk;
            hk.IsCapturingMidi = true;
            ShowOverlay(LocalizationService.T("Settings.Capture.HitMidi"), ActionTitle(hk),
                LocalizationService.T("Settings.Capture.HitMidiHint"));

            // One-shot callback: the first note received is stored on the binding, then the
            // handler removes itself and hides the overlay.
            main.Midi.CaptureHandler = note =>
            {
                if (capturingMidi == null) return;
                capturingMidi.MidiNote = note;
                capturingMidi.IsCapturingMidi = false;
                capturingMidi = null;
                main.Midi.CaptureHandler = null;
                HideOverlay();
            };
        }

        /// <summary>
        /// Mirrors CancelCapture: it clears the MIDI handler and hides the overlay only when no key
        /// capture is still running.
        /// </summary>
        private void CancelMidiCapture()
        {
            if (capturingMidi != null)
            {
                capturingMidi.IsCapturingMidi = false;
                capturingMidi = null;
            }
            main.Midi.CaptureHandler = null;
            if (capturing == null) HideOverlay();
        }

        /// <summary>
        /// The texts are set before IsAnyCapturing so the overlay shows the new wording as soon as
        /// it appears.
        /// </summary>
        private void ShowOverlay(string header, string action, string hint)
        {
            CaptureHeader = header;
            CaptureActionTitle = action;
            CaptureHint = hint;
            IsAnyCapturing = true;
        }

        private void HideOverlay()
        {
            IsAnyCapturing = false;
        }

        /// <summary>
        /// Pad numbers are shown one-based, so PadIndex 0 reads as pad 1.
        /// </summary>
        private static string ActionTitle(HotkeyBinding hk) => hk.Action switch
        {
            HotkeyActionType.StartStopRecording => LocalizationService.T("Settings.Capture.ActionRec"),
            HotkeyActionType.StopAllSounds => LocalizationService.T("Settings.Capture.ActionStopAll"),
            HotkeyActionType.PlayPad => LocalizationService.T("Settings.Capture.ActionPadFmt", hk.PadIndex + 1),
            _ => LocalizationService.T("Settings.Capture.ActionBinding")
        };

        /// <summary>
        /// A click on the backdrop ends whichever capture is running.
        /// </summary>
        private void OnOverlayBackdropClick(object sender, MouseButtonEventArgs e)
        {
            CancelCapture();
            CancelMidiCapture();
        }

        private void OnOverlayCardClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled stops it from bubbling on to further handlers.
            e.Handled = true;
        }

        private void OnOverlayCancelClick(object sender, RoutedEventArgs e)
        {
            CancelCapture();
            CancelMidiCapture();
        }

        /// <summary>
        /// Escape here ends only a MIDI capture; during a key capture it is passed on to the base
        /// class and not consumed here.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (IsAnyCapturing && e.Key == Key.Escape && capturingMidi != null)
            {
                CancelMidiCapture();
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        private void OnMidiClearClick(object sender, RoutedEventArgs e)
        {
            // Clears only the MIDI note; the keyboard binding stays.
            if (sender is Button b && b.Tag is HotkeyBinding hk) hk.MidiNote = null;
        }

        private void OnMidiDeviceChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing auto-find closes the MIDI input and any other entry opens it at once,
            // before Apply.
            if (string.IsNullOrEmpty(SelectedMidiDevice))
                main.Midi.Close();
            else
                main.Midi.Open(SelectedMidiDevice);
        }

        /// <summary>
        /// The order of writes matters: config fields first, then live view-model values, then the
        /// grid and hotkeys, so ApplyHotkeys sees the final bindings.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            main.Config.Language = SelectedLanguage;
            main.Config.InputMicId = SelectedInput?.Id;
            main.Config.OutputDeviceId = SelectedOutput?.Id;
            main.Config.VirtualCableDeviceId = SelectedCable?.Id;
            main.Config.SecondaryInputId = SelectedSecondary?.Id;
            // Stays disabled when no secondary device is selected, even if the box was ticked.
            main.Config.SecondaryInputEnabled = SecondaryEnabled && SelectedSecondary != null;
            main.SecondaryInputEnabled = main.Config.SecondaryInputEnabled;
            main.MicVolume = MicVolume;
            main.SoundboardVolume = SoundboardVolume;

            // Out-of-range sizes are pulled in, so Rows 0 becomes 1 and Rows 20 becomes 16 with a
            // license; ResizeGrid runs only when a dimension changes.
            int newRows = Math.Clamp(Rows, 1, MaxRows);
            int newCols = Math.Clamp(Cols, 1, MaxCols);
            if (newRows != main.Rows || newCols != main.Cols)
                main.ResizeGrid(newRows, newCols);

            // Only bindings with a key or a MIDI note are kept, so the saved list holds no empty
            // entries.
            var bindings = new List<HotkeyBinding>();
            if (RecordHotkey.IsBound || RecordHotkey.IsMidiBound) bindings.Add(RecordHotkey);
            if (StopAllHotkey.IsBound || StopAllHotkey.IsMidiBound) bindings.Add(StopAllHotkey);
            foreach (var row in PadHotkeys)
                if (row.Binding.IsBound || row.Binding.IsMidiBound) bindings.Add(row.Binding);
            main.Config.Hotkeys = bindings;

            // Auto-find is stored as null rather than an empty name.
            main.Config.MidiDeviceName = string.IsNullOrEmpty(SelectedMidiDevice) ? null : SelectedMidiDevice;

            // Captures are ended after the bindings are applied so no handler stays on the live
            // services; DialogResult true also tells OnClosing not to undo.
            main.ApplyHotkeys();
            CancelCapture();
            CancelMidiCapture();
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false afterwards keeps OnClosing from running
            // UndoLiveChanges a second time.
            UndoLiveChanges();
            DialogResult = false;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The title bar's close button leaves DialogResult unset; it cancels like the Cancel
            // button, so no capture handler stays on the live services and the live language and
            // MIDI device go back to the saved ones.
            if (DialogResult == null) UndoLiveChanges();
            base.OnClosing(e);
        }

        /// <summary>Ends the captures and takes back what the dialog changed before Apply.</summary>
        private void UndoLiveChanges()
        {
            // The language is restored only when it was changed; ApplyMidiConfig reapplies the
            // saved MIDI settings, undoing any device opened from this dialog.
            CancelCapture();
            CancelMidiCapture();
            if (SelectedLanguage != initialLanguage)
                LocalizationService.SetCulture(initialLanguage);
            main.ApplyMidiConfig();
        }

        /// <summary>Opens the mix-check / wizard window (non-modal).</summary>
        private void OnLaunchMixCheck(object sender, RoutedEventArgs e)
        {
            var dlg = new AudioSetupWizardDialog(main);
            // The mix check's Apply writes the main view model's volumes; Settings takes them over,
            // so its own Apply does not write back the values it copied when it opened.
            dlg.Closed += (_, _) =>
            {
                MicVolume = main.MicVolume;
                SoundboardVolume = main.SoundboardVolume;
            };
            // The wizard is owned by the main window only when one exists and is loaded; Show
            // keeps it non-modal.
            var owner = Application.Current?.MainWindow;
            if (owner != null && owner.IsLoaded) dlg.Owner = owner;
            dlg.Show();
        }

        /// <summary>
        /// The link handlers all go through OpenUrl.
        /// </summary>
        private void OnOpenCableDownload(object sender, RoutedEventArgs e) =>
            OpenUrl(VirtualCableDetector.DownloadUrl);

        private void OnOpenMelnebex(object sender, RoutedEventArgs e) =>
            OpenUrl("https://melnebex.nl");

        private void OnOpenVbAudio(object sender, RoutedEventArgs e) =>
            OpenUrl("https://vb-audio.com/");

        /// <summary>
        /// Shell execution hands the address to the system's default handler; any exception is
        /// swallowed, so a failure to open shows nothing to the user.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }
}

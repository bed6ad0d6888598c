/*
 * Connects a MainViewModel to the waveform control, keyboard, mouse wheel and drag-and-drop. The
 * constructor subscribes to recorder peaks, view-model property changes and waveform seek and cut
 * events. A per-frame rendering handler pushes crop bounds into the player and copies its position
 * and playing state back to the waveform and view model. Closing unhooks that handler before
 * shutting the view model down. Drags out of the recorder carry only a flag, while pad drops carry
 * a Guid string that selects the pad to load.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TheBoardOfEarrape.ViewModels;
using TheBoardOfEarrape.Views;

namespace TheBoardOfEarrape;

public partial class MainWindow : Window
{
    private readonly MainViewModel vm;
    /// <summary>
    /// The data stored under this format is just true, so a receiver learns that the drag came from
    /// the recorder but not which file.
    /// </summary>
    public const string RecordingDragFormat = "TheBoardOfEarrape.Recording";

    public MainWindow()
    {
        InitializeComponent();
        vm = new MainViewModel();
        DataContext = vm;

        // Initialization waits for Loaded rather than running in the constructor.
        Loaded += (_, _) => vm.Initialize();
        Closing += OnClosing;

        // While recording, each peak from the recorder is appended to the waveform as it arrives.
        vm.Recorder.PeakAdded += peak => Waveform.Push(peak);

        vm.PropertyChanged += OnVmPropertyChanged;

        Waveform.Seek += pos => vm.SeekRecording(pos);
        Waveform.CutRequested += () => vm.ConfirmCutCommand.Execute(null);

        // The view model can call this to redraw the static waveform; it does nothing when no
        // recording path is set.
        vm.RefreshWaveformFromLastRecording = () =>
        {
            if (!string.IsNullOrEmpty(vm.LastRecordingPath))
            {
                var peaks = WaveformView.ComputePeaks(vm.LastRecordingPath);
                Waveform.SetStaticPeaks(peaks);
            }
        };

        // Keys that act as cut actions — only when a cut segment is placed.
        PreviewKeyDown += (_, e) =>
        {
            // Preview events tunnel down from the window, so these keys are caught before focused
            // child controls see them, but only while a cut segment is placed.
            if (!vm.HasCutSegmentPlaced) return;

            if (e.Key == System.Windows.Input.Key.Delete)
            {
                vm.ConfirmCutCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                vm.CancelCutCommand.Execute(null);
                e.Handled = true;
            }
        };

        // This fires once per rendered frame, so the handler is removed again in OnClosing.
        CompositionTarget.Rendering += OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var player = vm.Player;
        player.CropStart01 = vm.CropStart;
        player.CropEnd01 = vm.CropEnd;
        // Crop values are copied every frame before enforcing, so playback stays inside the
        // current crop range.
        player.EnforceCropBounds();

        var pos = player.Position01;
        // The tolerance skips tiny changes; for example, 0.50003 against 0.5 leaves the waveform
        // untouched.
        if (Math.Abs(Waveform.Position - pos) > 0.0001)
            Waveform.Position = pos;

        if (vm.IsPlayingBack != player.IsPlaying)
            vm.IsPlayingBack = player.IsPlaying;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Unhooking first means no later frame reads the player after the view model shuts down.
        CompositionTarget.Rendering -= OnRendering;
        vm.Shutdown();
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsRecording):
                // Only entering recording switches modes; after stopping, the static peaks arrive
                // through the HasRecording or LastRecordingPath cases.
                if (vm.IsRecording)
                {
                    Waveform.SetLiveMode();
                }
                break;

            case nameof(MainViewModel.HasRecording):
            case nameof(MainViewModel.LastRecordingPath):
                if (vm.HasRecording && !string.IsNullOrEmpty(vm.LastRecordingPath))
                {
                    // Reduces the recording to one peak per waveform slot, as the refresh callback
                    // does.
                    var peaks = WaveformView.ComputePeaks(vm.LastRecordingPath);
                    Waveform.SetStaticPeaks(peaks);
                }
                break;
        }
    }

    private void OnPadIndexWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // A positive delta means the wheel moved up; a zero delta counts as a decrement.
        if (e.Delta > 0)
            vm.IncrementAssignTargetCommand.Execute(null);
        else
            vm.DecrementAssignTargetCommand.Execute(null);
        e.Handled = true;
    }

    private void OnRecToggle(object sender, RoutedEventArgs e)
    {
        if (vm.IsRecording)
        {
            vm.StopRecording();
        }
        else
        {
            // Live mode is set before recording starts, so the first pushed peaks land in live
            // mode.
            Waveform.SetLiveMode();
            vm.StartRecording();
        }
    }

    // =========================================================================
    // Drag support — recorder → pad (start drag)
    // =========================================================================

    private Point dragStart;
    /// <summary>
    /// This is set on mouse down and cleared on mouse up or when a drag begins, so one press starts
    /// at most one drag.
    /// </summary>
    private bool dragArmed;

    private void OnDragHandleMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(this);
        dragArmed = true;
    }

    private void OnDragHandleMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        dragArmed = false;
    }

    private void OnDragHandleMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!dragArmed || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;

        var pos = e.GetPosition(this);
        var dx = Math.Abs(pos.X - dragStart.X);
        var dy = Math.Abs(pos.Y - dragStart.Y);

        // A drag begins once either axis passes its system threshold; a 2-pixel move against a
        // 4-pixel threshold keeps waiting.
        if (dx < SystemParameters.MinimumHorizontalDragDistance &&
            dy < SystemParameters.MinimumVerticalDragDistance)
            return;

        // With no recording, the handle stays armed and the check repeats on later moves.
        if (string.IsNullOrEmpty(vm.LastRecordingPath))
            return;

        dragArmed = false;

        var data = new DataObject();
        data.SetData(RecordingDragFormat, true);

        if (sender is DependencyObject source)
            DragDrop.DoDragDrop(source, data, DragDropEffects.Copy);
    }

    // =========================================================================
    // Drag support — pad → recorder (accept drops)
    // =========================================================================

    private void OnRecorderDragOver(object sender, DragEventArgs e)
    {
        // Only pad-swap drags get the copy effect; every other drag is marked None and handled.
        if (e.Data.GetDataPresent(PadButtonView.PadSwapDragFormat))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
    }

    private void OnRecorderDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(PadButtonView.PadSwapDragFormat))
            return;

        var idStr = e.Data.GetData(PadButtonView.PadSwapDragFormat) as string;
        if (idStr == null) return;
        // A payload that is not a string or does not parse as a Guid is silently ignored.
        if (!System.Guid.TryParse(idStr, out var slotId)) return;

        vm.LoadPadIntoRecorder(slotId);
        e.Handled = true;
    }
}

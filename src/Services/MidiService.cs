using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using NAudio;
using NAudio.Midi;
using TheBoardOfEarrape.Models;

namespace TheBoardOfEarrape.Services;

/// <summary>
/// One MIDI input through winmm. A note-on goes to CaptureHandler while one is set (Settings'
/// capture overlay), otherwise to the binding whose MidiNote it is. MIDI control is part of the
/// licence: without a valid one no input opens.
///
/// While no device is named, auto-find opens the first input there is whenever none is open,
/// checking again each second, so a device plugged in later is found too.
/// </summary>
public sealed class MidiService : IDisposable
{
    private readonly Func<bool> licensed;
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer autoFind;
    private MidiIn? input;
    private bool auto = true;

    public MidiService(Func<bool> licensed)
    {
        this.licensed = licensed;
        autoFind = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            if (auto && input == null && MidiIn.NumberOfDevices > 0) Open(null);
        }, dispatcher);
    }

    /// <summary>Takes the next note number instead of the bindings while set.</summary>
    public Action<int>? CaptureHandler { get; set; }

    public IReadOnlyList<HotkeyBinding> Bindings { get; set; } = Array.Empty<HotkeyBinding>();

    /// <summary>The open input's name, or null when none is open.</summary>
    public string? ActiveDeviceName { get; private set; }

    /// <summary>A binding's note was played; raised on the UI thread.</summary>
    public event Action<HotkeyBinding>? ActionRequested;

    public List<string> ListInputDevices()
        => Enumerable.Range(0, MidiIn.NumberOfDevices).Select(i => MidiIn.DeviceInfo(i).ProductName).ToList();

    /// <summary>
    /// Opens the named input in place of the one open before; no name hands over to auto-find,
    /// which opens the first input there is. Naming a device ends auto-find.
    /// </summary>
    public void Open(string? name)
    {
        CloseInput();
        auto = string.IsNullOrEmpty(name);
        if (!licensed()) return;
        if (auto) name = ListInputDevices().FirstOrDefault();
        int index = name == null ? -1 : ListInputDevices().IndexOf(name);
        if (index < 0) return;
        try
        {
            input = new MidiIn(index);
            input.MessageReceived += OnMessage;
            input.Start();
            ActiveDeviceName = name;
        }
        // Another program may hold the device.
        catch (MmException) { CloseInput(); }
    }

    /// <summary>Closes the input; auto-find takes over until a device is named.</summary>
    public void Close()
    {
        CloseInput();
        auto = true;
    }

    private void CloseInput()
    {
        input?.Stop();
        input?.Dispose();
        input = null;
        ActiveDeviceName = null;
    }

    public void Dispose()
    {
        autoFind.Stop();
        Close();
    }

    private void OnMessage(object? sender, MidiInMessageEventArgs e)
    {
        // Many devices send a note-off as a note-on with velocity 0.
        if (e.MidiEvent is not NoteOnEvent { Velocity: > 0 } noteOn) return;
        int note = noteOn.NoteNumber;
        dispatcher.InvokeAsync(() =>
        {
            if (CaptureHandler is { } capture)
            {
                capture(note);
                return;
            }
            var binding = Bindings.FirstOrDefault(b => b.MidiNote == note);
            if (binding != null) ActionRequested?.Invoke(binding);
        });
    }
}

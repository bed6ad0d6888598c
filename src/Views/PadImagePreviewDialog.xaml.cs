/*
 * Shows an image file on a mock 240-pixel pad and lets the user drag it to set an offset,
 * returning a choice of Use, Remove or Cancel. The constructor clamps the starting offset and
 * scale, decodes the image into a frozen bitmap, and then builds the UI. Mouse down records where
 * the drag started and captures the mouse, move applies the pixel distance as an offset, and up
 * releases the capture. Each button sets Action before closing, and Action stays Cancel if the
 * window is closed any other way.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TheBoardOfEarrape.Views;

/// <summary>
/// Preview dialog shown when the user picks an image for a pad.
/// Renders a mock 240×240 pad so the user can see how the image will
/// appear, and lets them drag to adjust the anchor point. The outcome is
/// exposed through <see cref="Action"/> because there are three choices
/// (Use / Remove / Cancel).
/// </summary>
public partial class PadImagePreviewDialog : Window, INotifyPropertyChanged
{
    public string ImagePath { get; }
    public string Label { get; }
    public System.Windows.Media.Color LedColor { get; }

    /// <summary>
    /// Decoded image, or null when the file is missing or cannot be read.
    /// </summary>
    public System.Windows.Media.ImageSource? ImageSource { get; }

    // Offsets in -1..1 range.
    private double imageOffsetX;
    /// <summary>
    /// The setter clamps to -1..1 and also notifies ImagePixelOffsetX, because that value is
    /// derived from this one; for example, 1.3 is stored as 1.0, which is 240 px.
    /// </summary>
    public double ImageOffsetX
    {
        get => imageOffsetX;
        set
        {
            imageOffsetX = ClampOffset(value);
            OnPC(nameof(ImageOffsetX));
            OnPC(nameof(ImagePixelOffsetX));
        }
    }

    private double imageOffsetY;
    public double ImageOffsetY
    {
        get => imageOffsetY;
        set
        {
            imageOffsetY = ClampOffset(value);
            OnPC(nameof(ImageOffsetY));
            OnPC(nameof(ImagePixelOffsetY));
        }
    }

    private double imageScale = 1.0;
    public double ImageScale
    {
        get => imageScale;
        set
        {
            // Scale is held between 1 and 5, so 0.5 becomes 1.0 and 7 becomes 5.0.
            imageScale = Math.Clamp(value, 1.0, 5.0);
            OnPC(nameof(ImageScale));
        }
    }

    // Bindable pixel offsets for the mock pad render.
    // 240 px = typical pad size, visual approximation only.
    private const double MockPadPx = 240.0;
    /// <summary>
    /// A normalized offset of -0.25 becomes -60 px on the mock pad.
    /// </summary>
    public double ImagePixelOffsetX => ImageOffsetX * MockPadPx;
    public double ImagePixelOffsetY => ImageOffsetY * MockPadPx;

    private static double ClampOffset(double v) => v < -1.0 ? -1.0 : v > 1.0 ? 1.0 : v;

    public PadImagePreviewDialog(string imagePath, string? label, System.Windows.Media.Color ledColor,
                                 double initialOffsetX = 0.0, double initialOffsetY = 0.0, double initialScale = 1.0)
    {
        ImagePath = imagePath;
        Label = string.IsNullOrWhiteSpace(label)
              ? TheBoardOfEarrape.Services.LocalizationService.T("PadPreview.DefaultLabel")
              : label;
        LedColor = ledColor;
        imageOffsetX = ClampOffset(initialOffsetX);
        imageOffsetY = ClampOffset(initialOffsetY);
        // The backing fields are set directly here, using the same bounds as the setters, so no
        // change events fire before the UI exists.
        imageScale   = initialScale < 1.0 ? 1.0 : initialScale > 5.0 ? 5.0 : initialScale;

        // With an empty path or a missing file, ImageSource stays null and dragging is turned off.
        if (!string.IsNullOrEmpty(imagePath) && System.IO.File.Exists(imagePath))
        {
            // If decoding throws for any reason, ImageSource is left null rather than failing the
            // dialog.
            try
            {
                var b = new System.Windows.Media.Imaging.BitmapImage();
                b.BeginInit();
                // OnLoad reads the whole file during EndInit, and IgnoreImageCache makes a path
                // that was loaded before be read again from disk.
                b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                b.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                b.UriSource = new Uri(imagePath);
                b.EndInit();
                b.Freeze();
                ImageSource = b;
            }
            catch { ImageSource = null; }
        }

        // ImageSource is get-only and raises no change event, so it must be set before the
        // bindings are created here.
        InitializeComponent();
    }

    public enum ResultAction { Cancel, Use, Remove }
    public ResultAction Action { get; private set; } = ResultAction.Cancel;

    // ---------- drag handling ----------
    private bool isDragging;
    private System.Windows.Point dragStartMouse;
    private double dragStartOffX, dragStartOffY;

    private void OnPadMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ImageSource == null) return;
        isDragging = true;
        // The start point and starting offsets are saved so each move is measured from the drag
        // start rather than added step by step.
        dragStartMouse = e.GetPosition(MockGrid);
        dragStartOffX = ImageOffsetX;
        dragStartOffY = ImageOffsetY;
        MockGrid.CaptureMouse();
    }

    private void OnPadMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!isDragging) return;
        var cur = e.GetPosition(MockGrid);
        // A drag of 60 px to the right from offset 0 gives dx = 0.25, so the new offset is 0.25.
        var dx = (cur.X - dragStartMouse.X) / MockPadPx;
        var dy = (cur.Y - dragStartMouse.Y) / MockPadPx;
        ImageOffsetX = dragStartOffX + dx;
        ImageOffsetY = dragStartOffY + dy;
    }

    private void OnPadMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!isDragging) return;
        isDragging = false;
        MockGrid.ReleaseMouseCapture();
    }

    private void OnReset(object sender, System.Windows.RoutedEventArgs e)
    {
        ImageOffsetX = 0.0;
        ImageOffsetY = 0.0;
        ImageScale = 1.0;
    }

    private void OnConfirm(object sender, System.Windows.RoutedEventArgs e)
    {
        Action = ResultAction.Use;
        // Use and Remove both return true, so the caller must check Action to tell them apart.
        DialogResult = true;
        Close();
    }

    private void OnRemove(object sender, System.Windows.RoutedEventArgs e)
    {
        Action = ResultAction.Remove;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
    {
        Action = ResultAction.Cancel;
        DialogResult = false;
        Close();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPC([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

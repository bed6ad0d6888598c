using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NAudio.Vorbis;
using NAudio.Wave;
using TheBoardOfEarrape.Models;

namespace TheBoardOfEarrape.Views;

public partial class PadConfigDialog : Window, INotifyPropertyChanged
{
    private readonly PadButton pad;

    public PadConfigDialog(PadButton pad, string? droppedFilePath)
    {
        this.pad = pad;
        // A dropped file takes priority over the pad's saved path; an empty or null drop keeps the
        // current file.
        AudioFilePath = string.IsNullOrEmpty(droppedFilePath)
            ? (pad.AudioFilePath ?? "")
            : droppedFilePath;
        Label        = pad.Label;
        Volume       = pad.Volume;
        FadeOutMs    = pad.FadeOutMs;
        // Load the pad's image settings into the dialog
        ImagePath    = pad.ImagePath;
        // Offsets and scale go into the fields and not through properties, so loading them raises
        // no change notifications; a scale of 0 or less becomes 1.0 so the preview is never drawn
        // at zero or negative size.
        imageOffsetX = pad.ImageOffsetX;
        imageOffsetY = pad.ImageOffsetY;
        imageScale   = pad.ImageScale <= 0 ? 1.0 : pad.ImageScale;
        var c        = pad.LedColor;
        ColorR = c.R; ColorG = c.G; ColorB = c.B;

        InitializeComponent();
        ModePlayPause.IsChecked = pad.PlaybackMode == PlaybackMode.PlayPause;
        ModeSpam.IsChecked      = pad.PlaybackMode == PlaybackMode.Spam;

        // The auto label runs after InitializeComponent and only when the pad has no label, so an
        // existing label is never overwritten; MaybeAutoLabel also ran during the AudioFilePath
        // assignment, but the pad's label then replaced the result.
        if (string.IsNullOrEmpty(Label) && !string.IsNullOrEmpty(AudioFilePath))
            Label = Path.GetFileNameWithoutExtension(AudioFilePath);

        // Sync the image button: thumbnail, path label and glyph visibility
        RefreshImageUi();
    }

    private void RefreshImageUi()
    {
        // ImagePath is set in the constructor before InitializeComponent, when ImagePickerBtn is
        // still null; the constructor calls this again once the button exists.
        if (ImagePickerBtn is null) return;
        try
        {
            // Template FindName resolves only after ApplyTemplate
            ImagePickerBtn.ApplyTemplate();
            var tpl = ImagePickerBtn.Template;
            if (tpl is null) return;
            var thumb = tpl.FindName("thumb", ImagePickerBtn) as Image;
            var glyph = tpl.FindName("glyph", ImagePickerBtn) as System.Windows.Shapes.Path;
            if (!string.IsNullOrEmpty(ImagePath) && File.Exists(ImagePath))
            {
                if (thumb is not null) thumb.Source = LoadBitmapSafe(ImagePath);
                if (glyph is not null) glyph.Visibility = Visibility.Collapsed;
                if (ImagePathLabel is not null) ImagePathLabel.Text = Path.GetFileName(ImagePath);
            }
            else
            {
                if (thumb is not null) thumb.Source = null;
                if (glyph is not null) glyph.Visibility = Visibility.Visible;
                if (ImagePathLabel is not null) ImagePathLabel.Text = "";
            }
        }
        catch { /* defensive */ }
    }

    private static BitmapImage? LoadBitmapSafe(string path)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad with IgnoreImageCache reads the whole file at once and releases it, so the
            // image file is not locked and a file replaced under the same path loads fresh; Freeze
            // makes the bitmap read-only.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    private void OnPickImage(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Services.LocalizationService.T("PadConfig.ImageFilesFilter"),
            Title  = Services.LocalizationService.T("PadConfig.SelectImageTitle"),
        };

        // If an image is already set, the button edits the existing one
        string startPath = ImagePath ?? "";
        // A missing file counts as no image, so the user is asked to browse again and the stored
        // placement is not used.
        if (string.IsNullOrEmpty(startPath) || !File.Exists(startPath))
        {
            // No image yet: browse for one first
            if (dlg.ShowDialog(this) != true) return;
            startPath = dlg.FileName;
        }

        // ===== Show preview dialog before applying =====
        // Use existing offset/scale if the path is unchanged (edit case)
        double ox = System.String.Equals(startPath, ImagePath, StringComparison.OrdinalIgnoreCase) ? imageOffsetX : 0;
        double oy = System.String.Equals(startPath, ImagePath, StringComparison.OrdinalIgnoreCase) ? imageOffsetY : 0;
        double sc = System.String.Equals(startPath, ImagePath, StringComparison.OrdinalIgnoreCase) ? imageScale : 1.0;
        var preview = new PadImagePreviewDialog(startPath, Label, PreviewColor, ox, oy, sc)
        {
            Owner = this,
        };
        preview.ShowDialog();
        // Image changes live only in the dialog until Save; Cancel on the preview leaves them as
        // they were.
        switch (preview.Action)
        {
            case PadImagePreviewDialog.ResultAction.Use:
                ImagePath    = startPath;
                imageOffsetX = preview.ImageOffsetX;
                imageOffsetY = preview.ImageOffsetY;
                imageScale   = preview.ImageScale;
                break;
            case PadImagePreviewDialog.ResultAction.Remove:
                ImagePath    = null;
                imageOffsetX = 0;
                imageOffsetY = 0;
                imageScale   = 1.0;
                break;
            // Cancel: nothing is applied
        }
    }

    private void MaybeAutoLabel()
    {
        // Fills the label only while it is blank, so a label the user typed survives later file
        // changes.
        if (string.IsNullOrWhiteSpace(Label) && !string.IsNullOrWhiteSpace(AudioFilePath))
            Label = Path.GetFileNameWithoutExtension(AudioFilePath);
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Services.LocalizationService.T("PadConfig.AudioFilesFilter"),
            Title  = Services.LocalizationService.T("PadConfig.SelectAudioTitle"),
        };
        if (dlg.ShowDialog(this) == true) AudioFilePath = dlg.FileName;
    }

    private void OnPreset(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string hex)
        {
            try
            {
                // The hex comes from the button Tag; if it cannot be parsed, the current color
                // stays.
                PreviewColor = (Color)ColorConverter.ConvertFromString(hex);
            }
            catch { }
        }
    }

    private void OnMagicPick(object sender, RoutedEventArgs e)
    {
        var picker = new ColorPickerDialog(PreviewColor)
        {
            Owner = this,
        };
        if (picker.ShowDialog() == true)
            PreviewColor = picker.SelectedColor;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Save needs an existing audio file; nothing on the pad changes until this check passes.
        if (string.IsNullOrWhiteSpace(AudioFilePath) || !File.Exists(AudioFilePath))
        {
            MessageBox.Show(this,
                Services.LocalizationService.T("PadConfig.NoFileBody"),
                Services.LocalizationService.T("PadConfig.NoFile"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        pad.AudioFilePath = AudioFilePath;
        // A blank label falls back to the file name without extension, e.g. "C:\sfx\horn.wav"
        // becomes "horn".
        pad.Label        = string.IsNullOrWhiteSpace(Label) ? Path.GetFileNameWithoutExtension(AudioFilePath) : Label;
        pad.PlaybackMode = ModeSpam.IsChecked == true ? PlaybackMode.Spam : PlaybackMode.PlayPause;
        pad.LedColor     = PreviewColor;
        pad.Volume       = Volume;
        pad.FadeOutMs    = FadeOutMs;
        // An empty image path is stored as null, so "no image" is always null on the pad.
        pad.ImagePath    = string.IsNullOrEmpty(ImagePath) ? null : ImagePath;
        pad.ImageOffsetX = imageOffsetX;
        pad.ImageOffsetY = imageOffsetY;
        pad.ImageScale   = imageScale;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    // Properties
    public string AudioFilePath { get => audioFilePath; set { audioFilePath = value; OnPC(nameof(AudioFilePath)); MaybeAutoLabel(); } }
    public string Label         { get => label;          set { label = value;         OnPC(nameof(Label)); } }
    public byte ColorR          { get => colorR;         set { colorR = value;        OnPC(nameof(ColorR)); OnPC(nameof(PreviewColor)); } }
    public byte ColorG          { get => colorG;         set { colorG = value;        OnPC(nameof(ColorG)); OnPC(nameof(PreviewColor)); } }
    public byte ColorB          { get => colorB;         set { colorB = value;        OnPC(nameof(ColorB)); OnPC(nameof(PreviewColor)); } }
    public double Volume        { get => volume;         set { volume = value;        OnPC(nameof(Volume)); } }
    public int FadeOutMs        { get => fadeOutMs;      set { fadeOutMs = value;     OnPC(nameof(FadeOutMs)); } }
    /// <summary>Absolute path of the image file, or null if there is none.</summary>
    public string? ImagePath    { get => imagePath;      set { imagePath = value;     OnPC(nameof(ImagePath)); RefreshImageUi(); } }

    public Color PreviewColor
    {
        get => Color.FromRgb(ColorR, ColorG, ColorB);
        set
        {
            // Writes the fields directly and raises every notification once, instead of three
            // setters each raising PreviewColor.
            colorR = value.R; colorG = value.G; colorB = value.B;
            OnPC(nameof(ColorR)); OnPC(nameof(ColorG)); OnPC(nameof(ColorB)); OnPC(nameof(PreviewColor));
        }
    }

    private string audioFilePath = "";
    private string label = "";
    private byte colorR, colorG, colorB;
    private double volume = 1.0;
    private int fadeOutMs;
    private double imageScale = 1.0;
    private string? imagePath;
    private double imageOffsetX;
    private double imageOffsetY;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPC([CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

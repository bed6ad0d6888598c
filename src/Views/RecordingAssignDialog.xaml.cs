using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace TheBoardOfEarrape.Views;

/// <summary>
/// Small dialog shown after a recording finishes, lets the user give the new
/// sound a file name, a button label, an LED color, an optional image and a
/// playback mode.
/// </summary>
public partial class RecordingAssignDialog : Window, INotifyPropertyChanged
{
    // File name WITHOUT extension. Bound two-way so the user can edit the
    // file name and the caption separately.
    private string fileNameStem = "";
    public string FileNameStem
    {
        get => fileNameStem;
        // Every write goes through sanitising, including the constructor's, so the stem never
        // holds characters invalid in a file name; an emptied stem is caught by OnSave.
        set { fileNameStem = SanitizeFileName(value); OnPC(nameof(FileNameStem)); }
    }

    private string label = "";
    public string Label
    {
        get => label;
        set { label = value; OnPC(nameof(Label)); }
    }

    private string targetTitle = "";
    public string TargetTitle
    {
        get => targetTitle;
        set { targetTitle = value; OnPC(nameof(TargetTitle)); }
    }

    /// <summary>
    /// colorR starts at 0, so the default preview colour is (0, 240, 255) until the constructor
    /// overwrites all three.
    /// </summary>
    private byte colorR, colorG = 240, colorB = 255;
    public byte ColorR
    {
        get => colorR;
        // PreviewColor is derived from the three channels, so each setter must announce it as
        // well.
        set { colorR = value; OnPC(nameof(ColorR)); OnPC(nameof(PreviewColor)); }
    }

    public byte ColorG
    {
        get => colorG;
        set { colorG = value; OnPC(nameof(ColorG)); OnPC(nameof(PreviewColor)); }
    }

    public byte ColorB
    {
        get => colorB;
        set { colorB = value; OnPC(nameof(ColorB)); OnPC(nameof(PreviewColor)); }
    }

    /// <summary>
    /// Optional image file for the pad. Null/empty shows the picker glyph instead of a thumbnail.
    /// </summary>
    private string? imagePath;
    public string? ImagePath
    {
        get => imagePath;
        set { imagePath = value; OnPC(nameof(ImagePath)); RefreshImageUi(); }
    }

    private double imageOffsetX = 0, imageOffsetY = 0;
    public double ImageOffsetX
    {
        get => imageOffsetX;
        set { imageOffsetX = value; OnPC(nameof(ImageOffsetX)); }
    }
    public double ImageOffsetY
    {
        get => imageOffsetY;
        set { imageOffsetY = value; OnPC(nameof(ImageOffsetY)); }
    }

    private double imageScale = 1.0;
    public double ImageScale
    {
        get => imageScale;
        set { imageScale = value; OnPC(nameof(ImageScale)); }
    }

    public System.Windows.Media.Color PreviewColor =>
        System.Windows.Media.Color.FromRgb(ColorR, ColorG, ColorB);

    private double modeSliderValue;
    public double ModeSliderValue
    {
        get => modeSliderValue;
        set
        {
            modeSliderValue = value;
            OnPC(nameof(ModeSliderValue));
            OnPC(nameof(ModeText));
            // ModeText and SelectedMode both derive from the slider value and must be refreshed
            // with it.
            OnPC(nameof(SelectedMode));
        }
    }

    /// <summary>
    /// The 0.5 threshold matches the snap-to-tick slider in the XAML, which only yields 0 or 1.
    /// </summary>
    public string ModeText => ModeSliderValue < 0.5
        ? TheBoardOfEarrape.Services.LocalizationService.T("RecAssign.ModeSwitch")
        : TheBoardOfEarrape.Services.LocalizationService.T("RecAssign.ModeSpam");

    public TheBoardOfEarrape.Models.PlaybackMode SelectedMode =>
        ModeSliderValue < 0.5
        ? TheBoardOfEarrape.Models.PlaybackMode.PlayPause
        : TheBoardOfEarrape.Models.PlaybackMode.Spam;

    public RecordingAssignDialog(string defaultFileName, string defaultLabel, string targetTitle,
                                 System.Windows.Media.Color initialColor,
                                 TheBoardOfEarrape.Models.PlaybackMode initialMode,
                                 string? initialImagePath = null)
    {
        // Strip the extension (if any) so the input box shows just the
        // human-friendly name.
        FileNameStem = System.IO.Path.GetFileNameWithoutExtension(defaultFileName);
        Label = defaultLabel;
        TargetTitle = targetTitle;
        ColorR = initialColor.R; ColorG = initialColor.G; ColorB = initialColor.B;
        // Any mode other than Spam starts on the PlayPause side of the slider.
        ModeSliderValue = initialMode == TheBoardOfEarrape.Models.PlaybackMode.Spam ? 1.0 : 0.0;
        // Set before InitializeComponent, so RefreshImageUi returns early here and is called again
        // at the end of the constructor.
        ImagePath = initialImagePath;

        InitializeComponent();
        DataContext = this;
        RefreshImageUi();
    }

    /// <summary>
    /// The picker button's control template carries named visuals
    /// (<c>thumb</c> Image and <c>glyph</c> Path). Once the template is
    /// applied they are updated via FindName.
    /// </summary>
    private void RefreshImageUi()
    {
        if (ImagePickerBtn == null) return;
        try
        {
            // Forcing the template to apply lets FindName locate the named parts even before the
            // button has been laid out.
            ImagePickerBtn.ApplyTemplate();
            var tmpl = ImagePickerBtn.Template;
            if (tmpl == null) return;

            if (tmpl.FindName("thumb", ImagePickerBtn) is System.Windows.Controls.Image thumb)
            {
                // A path whose file no longer exists is treated the same as no image: no
                // thumbnail, glyph shown, empty label.
                if (!string.IsNullOrEmpty(ImagePath) && System.IO.File.Exists(ImagePath))
                    thumb.Source = LoadBitmapSafe(ImagePath!);
                else
                    thumb.Source = null;
            }
            if (tmpl.FindName("glyph", ImagePickerBtn) is System.Windows.Shapes.Path glyph)
            {
                glyph.Visibility = !string.IsNullOrEmpty(ImagePath) && System.IO.File.Exists(ImagePath)
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
            }
            // Update the inline path-name TextBlock too, so the user has
            // immediate feedback about which file they picked.
            if (ImagePathLabel != null)
            {
                ImagePathLabel.Text = !string.IsNullOrEmpty(ImagePath) && System.IO.File.Exists(ImagePath)
                    ? System.IO.Path.GetFileName(ImagePath)
                    : "";
            }
        }
        catch { /* template not realised yet, ignore */ }
    }

    private static System.Windows.Media.Imaging.BitmapImage? LoadBitmapSafe(string path)
    {
        try
        {
            var b = new System.Windows.Media.Imaging.BitmapImage();
            b.BeginInit();
            b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            b.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            b.UriSource = new Uri(path);
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch { return null; }
    }

    /// <summary>
    /// Open a file picker when no image is set yet, then show
    /// PadImagePreviewDialog so the user can nudge the offset before
    /// committing. Reusing the current image keeps the existing offset /
    /// scale as starting values.
    /// </summary>
    private void OnPickImage(object sender, RoutedEventArgs e)
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = TheBoardOfEarrape.Services.LocalizationService.T("PadConfig.ImageFilesFilter"),
            Title  = TheBoardOfEarrape.Services.LocalizationService.T("PadConfig.SelectImageTitle"),
        };
        // An image that already exists skips the file picker and goes straight to the preview; the
        // picker only opens when no usable file is set.
        var file = ImagePath;
        if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
        {
            if (ofd.ShowDialog(this) != true) return;
            file = ofd.FileName;
        }
        // Offset and scale carry over only when the previewed file is the current one, compared
        // case-insensitively; a new file starts centred at scale 1.
        bool sameFile = string.Equals(file, ImagePath, StringComparison.OrdinalIgnoreCase);
        var initOffX = sameFile ? imageOffsetX : 0;
        var initOffY = sameFile ? imageOffsetY : 0;
        var initScale = sameFile ? imageScale : 1.0;

        var dlg = new PadImagePreviewDialog(file, Label, PreviewColor, initOffX, initOffY, initScale)
        { Owner = this };
        dlg.ShowDialog();
        // Cancel matches no case, so the current image, offsets and scale stay as they were.
        switch (dlg.Action)
        {
            case PadImagePreviewDialog.ResultAction.Use:
                ImagePath = file;
                ImageOffsetX = dlg.ImageOffsetX;
                ImageOffsetY = dlg.ImageOffsetY;
                ImageScale   = dlg.ImageScale;
                break;
            case PadImagePreviewDialog.ResultAction.Remove:
                ImagePath = null;
                // Removing the image also resets placement, so a later image starts centred and
                // unscaled.
                ImageOffsetX = 0; ImageOffsetY = 0; ImageScale = 1.0;
                break;
        }
    }

    private void OnPreset(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button b && b.Tag is string hex)
        {
            try
            {
                // Tags are "#RRGGBB" strings; a tag that fails to parse leaves the colour
                // unchanged.
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                ColorR = c.R; ColorG = c.G; ColorB = c.B;
            }
            catch { }
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Reject empty stems up-front so a space-only string doesn't sneak through and save nothing
        // useful. The dialog stays open if the user hits OK with a blank name.
        if (string.IsNullOrWhiteSpace(FileNameStem))
        {
            System.Windows.MessageBox.Show(this, TheBoardOfEarrape.Services.LocalizationService.T("RecAssign.FilenameEmpty"),
                TheBoardOfEarrape.Services.LocalizationService.T("RecAssign.FilenameTitle"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Replace path-illegal chars with nothing. Preserves spaces, accents, punctuation.</summary>
    private static string SanitizeFileName(string? input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Characters are dropped, not replaced, so "a:b" becomes "ab".
        return new string(input.Where(c => !invalid.Contains(c)).ToArray());
    }

    // Standard MVVM plumbing.
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPC([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

/*
 * Wraps a colour picker in a modal window that starts at a given colour and, on Cancel, puts the
 * picker back to that colour, so a caller reading SelectedColor afterwards gets the initial
 * colour.
 */
using System.Windows;
using System.Windows.Media;

namespace TheBoardOfEarrape.Views
{
    public partial class ColorPickerDialog : Window
    {
        private readonly Color originalColor;

        public Color SelectedColor
        {
            get => Picker.SelectedColor;
            set => Picker.SelectedColor = value;
        }

        public ColorPickerDialog(Color initial)
        {
            originalColor = initial;
            InitializeComponent();
            Picker.SelectedColor = initial;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Restoring the colour before closing makes SelectedColor equal the initial colour
            // after a cancel.
            Picker.SelectedColor = originalColor;
            DialogResult = false;
            Close();
        }
    }
}

/*
 * A dialog that lists the sound output devices, preselects the current one and returns the chosen
 * name in Value once the user saves with a device selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace DraneLia
{
    public partial class SoundCardOptions : Window
    {
        public string Value { get; private set; }

        public SoundCardOptions(string Value, string[] AllValues)
        {
            InitializeComponent();
            _soundOutput.ItemsSource = AllValues;
            // If Value is null or not in AllValues, nothing is selected and OnSave refuses to
            // close.
            _soundOutput.SelectedItem = Value;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (_soundOutput.SelectedIndex == -1)
            {
                MessageBox.Show("Please select sound output device!");
                return;
            }
            // Value stays null until a save succeeds.
            this.Value = _soundOutput.SelectedItem as string;
            DialogResult = true;
        }
    }
}

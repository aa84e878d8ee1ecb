/*
 * A small dialog that asks for a preset name, such as for a new, renamed or copied preset. The
 * constructor fills in the title, label and starting name. OnSave trims the entry, rejects empty
 * input and names already in ExistingValues, and accepts the original name unchanged before
 * closing with the new Value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DraneLia
{
    public partial class PresetOptions : Window
    {
        public string Value { get; private set; }
        private string [] ExistingValues;

        /// <summary>
        /// Value is the name being edited, or null for a new one; OnSave uses it to let the
        /// original name through the duplicate check.
        /// </summary>
        public PresetOptions(string Title, string Label, string Value, string[] ExistingValues)
        {
            InitializeComponent();
            this.Title = Title;
            this.Value = Value;
            this.ExistingValues = ExistingValues;
            _presetNameLabel.Text = String.Format("{0}:", Label);
            if (Value != null)
            {
                _presetName.Text = Value;
            }
            _presetName.Focus();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            string sPresetName = _presetName.Text.Trim();
            // Trimming first means input made only of spaces is also rejected.
            if (sPresetName == "")
            {
                MessageBox.Show("Value cannot be empty!");
                return;
            }
            // check if name already exists
            if (ExistingValues != null)
            {
                foreach (string s in ExistingValues)
                {
                    // Plain string equality is case-sensitive, so "Bass" and "bass" count as
                    // different names.
                    if (s == sPresetName)
                    {
                        // ok, if it is the same preset as before
                        if (Value == null || Value != s)
                        {
                            MessageBox.Show("There is already a preset with this name!");
                            return;
                        }
                    }
                }
            }
            Value = sPresetName;
            // Setting DialogResult closes the window, and the caller reads Value afterwards.
            DialogResult = true;
        }
    }
}

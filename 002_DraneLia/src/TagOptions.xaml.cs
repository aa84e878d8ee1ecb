/*
 * A dialog for entering one tag name and value. The caller sets the public tagname and tagvalue
 * fields before the window loads, and OnLoaded puts them into the controls. After a true
 * DialogResult the fields hold what was typed. In edit mode the name is fixed, and a saved name
 * may hold only letters, digits, '-', '_' and spaces.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DraneLia
{
	/// <summary>
	/// Interaction logic for TagOptions.xaml
	/// </summary>
	public partial class TagOptions : Window
	{
        public string tagname;
        public string tagvalue;
        private bool edit;


        public TagOptions( bool bEdit )
		{
            edit = bEdit;
			this.InitializeComponent();
		}

        /// <summary>
        /// Fixed name suggestions, added in this order to the name list on load.
        /// </summary>
        private static string[] tags = new string[]{
            "album",
            "artist",
            "band",
            "comment",
            "composer",
            "conductor",
            "contenttype",
            "contentgroup",
            "copyright",
            "date",
            "encodedby",
            "encodersettings",
            "filetype",
            "lyricist",
            "mediatype",
            "mixartist",
            "netradioowner",
            "netratiostation",
            "originalartist",
            "originalfilename",
            "originallyricist",
            "partinset",
            "publisher",
            "subtitle",
            "time",
            "title",
            "tracknum",
            "usertext",
            "wwwartist",
            "wwwaudiofile",
            "wwwaudiosource",
            "wwwcommercialinfo",
            "wwwcopyright",
            "wwwpayment",
            "wwwpublisher",
            "wwwradiopage",
            "wwwuser",
            "year"            
        };

        private void LoadDefaultTags()
        {
            for (int i = 0; i < TagOptions.tags.Length; i++)
            {
                this._tagname.Items.Add(TagOptions.tags[i]);
            }

        }

        /// <summary>
        /// Inserts the item's Tag text at the caret, replacing any selection, then puts the caret
        /// after it with nothing selected, so a second insert follows the first. A null Tag inserts
        /// an empty string.
        /// </summary>
        private void OnAddTag(object sender, MenuItem item)
        {
            if (item != null)
            {
                this._tagvalue.SelectedText = String.Concat(item.Tag);
                this._tagvalue.SelectionStart += this._tagvalue.SelectedText.Length;
                this._tagvalue.SelectionLength = 0;
            }
        }

        /// <summary>
        /// The list is filled before the stored name and value are placed in the boxes.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (this.edit)
            {
                this._tagname.IsEnabled = false;
                this._tagvalue.Focus();
            }
            else
            {
                this._tagname.Focus();
            }

            this.LoadDefaultTags();

            this._tagname.Text = this.tagname;
            this._tagvalue.Text = this.tagvalue;
        }


        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Each character must be a Unicode letter or digit (so accented letters pass), '-',
            // '_' or a space. The first other character stops the save and returns focus to the
            // name. An empty name passes because there is nothing to check.
            for (int i = 0; i < this._tagname.Text.Length; i++)
            {
                if (!Char.IsLetterOrDigit(this._tagname.Text[i]) 
                    && this._tagname.Text[i] != '-' 
                    && this._tagname.Text[i] != '_'
                    && this._tagname.Text[i] != ' ')
                {
                    MessageBox.Show("The name should only contain alphanumeric characters!");
                    this._tagname.Focus();
                    return;
                }
            }

            this.tagname = this._tagname.Text;
            this.tagvalue = this._tagvalue.Text;

            this.DialogResult = true;
        }



    }
}

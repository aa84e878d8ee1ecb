using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Ink;
using System.Windows.Media;

namespace DraneLia
{
    public class Loaders
    {
        /// <param name="strName">File name of the Image</param>
        /// <returns>Image product</returns>
        public static ImageSource LoadImageSource(String strName)
        {
            // Get a resource uri of the image stored as a resource
            Uri u = new Uri("pack://application:,,,/UI_images/" + strName);
            // Create a bitmap image and set it to the image element
            BitmapImage bImg = new BitmapImage(u);
            return bImg;
        }

        public static FontFamily LoadFontFamily(String strFontName)
        {
            // strFontName must include the path and family, for example "./Fonts/#Name", relative
            // to the application root.
            return new FontFamily(new Uri("pack://application:,,,/"), strFontName);
        }

        /// <summary>
        /// Shows one message box per font family found in the Fonts folder.
        /// </summary>
        public static void ListResourceFonts()
        {
            // Listing all the fonts in Font folder, Font folder and it's contents are kept in Root/Fonts
            ICollection<System.Windows.Media.FontFamily> fonts = System.Windows.Media.Fonts.
                GetFontFamilies(new Uri("pack://application:,,,/"), "./Fonts/");

            foreach (FontFamily item in fonts)
            {
                System.Windows.MessageBox.Show(item.Source);
            }
        }
    }
}

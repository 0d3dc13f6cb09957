/*
 * A Xamarin.Forms image that fills and expands horizontally, and whose SourceName property loads a
 * PNG from a "Background" folder under the current working directory. Its decode helpers pass
 * paths to MainPage.methods, either built from a folder and file name or passed through as given.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Xamarin.Forms;

namespace SF3Patcher.Views
{
    [DesignTimeVisible(false)]
    public partial class Image : Xamarin.Forms.Image
    {
        /// <summary>
        /// Holds the last name set through SourceName. It is not updated when Source is assigned
        /// directly.
        /// </summary>
        string _sourceName;
        public Image()
        {
            this.HorizontalOptions = new LayoutOptions()
            {
                Alignment = LayoutAlignment.Fill,
                Expands = true
            };
        }
        public string SourceName
        {
            get
            {
                return _sourceName;
            }
            set
            {
                // Source is assigned before the name is stored, so if decoding throws, _sourceName
                // keeps its previous value. Example: "a.png" with working directory /app loads
                // /app/Background/a.png.
                this.Source = DecodePNGAsStream("Background", value);
                _sourceName = value;
            }
        }
        public ImageSource DecodePNGAsStream(string folder, string filename)
        {
            // If filename is an absolute path, Path.Combine discards the working directory and
            // folder parts.
            return MainPage.methods.DecodePNGAsStream(Path.Combine(Directory.GetCurrentDirectory(), folder, filename));
        }
        public ImageSource DecodeBMPAsStream(string folder, string filename)
        {
            return MainPage.methods.DecodeBMPAsStream(Path.Combine(Directory.GetCurrentDirectory(), folder, filename));
        }
        public List<ImageSource> DecodeGIFAsStream(string folder, string filename)
        {
            return MainPage.methods.DecodeGIFAsStream(Path.Combine(Directory.GetCurrentDirectory(), folder, filename));
        }
        /// <summary>
        /// These overloads pass filename unchanged, with no folder or working-directory prefix.
        /// </summary>
        public ImageSource DecodePNGAsStream(string filename)
        {
            return MainPage.methods.DecodePNGAsStream(filename);
        }
        public ImageSource DecodeBMPAsStream(string filename)
        {
            return MainPage.methods.DecodeBMPAsStream(filename);
        }
        public List<ImageSource> DecodeGIFAsStream(string filename)
        {
            return MainPage.methods.DecodeGIFAsStream(filename);
        }
    }
}

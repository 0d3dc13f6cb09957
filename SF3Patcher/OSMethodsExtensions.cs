/*
 * Adapts the byte-array results of OSMethods to Xamarin.Forms ImageSource values. Each method
 * wraps the bytes in a MemoryStream inside the factory that ImageSource.FromStream calls whenever
 * it loads the image, so every load gets a fresh stream over the same data. The drawing methods
 * turn a null result into a null ImageSource.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using System.IO;
using Xamarin.Forms.Xaml.Diagnostics;

namespace SF3Patcher
{
    public static class OSMethodsExtensions
    {
        /// <summary>
        /// Returns one ImageSource per byte array from DecodeGIF, in the same order.
        /// </summary>
        public static List<ImageSource> DecodeGIFAsStream(this OSMethods methods,string filename)
        {
            return methods.DecodeGIF(filename).Select(s => ImageSource.FromStream(()=>new MemoryStream(s))).ToList();
        }
        public static ImageSource DecodePNGAsStream(this OSMethods methods,string filename)
        {
            // DecodePNG runs inside the factory, so the file is decoded on each load rather than
            // once here.
            return ImageSource.FromStream(()=>new MemoryStream(methods.DecodePNG(filename)));
        }
        public static ImageSource DecodeBMPAsStream(this OSMethods methods,string filename)
        {
            return ImageSource.FromStream(()=>new MemoryStream(methods.DecodePNG(filename)));
        }
        public static ImageSource DrawBackgroundBoxAsStream(this OSMethods methods,int width,int height)
        {
            var result = methods.DrawBackgroundBox(width, height);
            if (result != null)
            {
                return ImageSource.FromStream(()=>new MemoryStream(result));
            }

            return null;
        }

        public static (int, int, ImageSource) DrawMessageBoxAsStream(this OSMethods methods,string characters,double scale=2,Color? color=null)
        {
            // The two integers from DrawMessageBox pass through unchanged; only the bytes are
            // wrapped.
            var (a, b, result) = methods.DrawMessageBox(characters, scale, color);
            return (a, b, result == null ? null : ImageSource.FromStream(() => new MemoryStream(result)));
        }
        public static ImageSource DrawMessageBoxAsStream(this OSMethods methods,string characters,int width,int height,double scale=2,Color? color=null)
        {
            // A width or height of -1 returns null without drawing.
            if(width==-1||height==-1)
                return null;
            var result = methods.DrawMessageBox(characters, width, height, scale, color);
            if (result != null)
            {
                return ImageSource.FromStream(()=>new MemoryStream(result));
            }

            return null;
        }
        public static (int,int,ImageSource) DrawTextAsStream(this OSMethods methods,string characters,double scale=2,Color? color=null)
        {
            // Same pass-through as DrawMessageBoxAsStream, for plain text drawn by Draw.
            var (a, b, result) = methods.Draw(characters, scale, color);
            return (a, b, result == null ? null : ImageSource.FromStream(() => new MemoryStream(result)));
        }
    }
}

/*
 * Interface for platform services that each host supplies: a save-file dialog, decoding GIF, PNG
 * and BMP files into bytes, rendering text into message or background box images, and reading a
 * password. One DrawMessageBox overload returns the size it chose, and the other draws into a
 * caller-given width and height.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SF3Patcher
{
    public interface OSMethods
    {
        bool EnablePassword { get; set; }
        string SaveFileDialog(string defaultFileName);
        List<byte[]> DecodeGIF(string filename);
        byte[] DecodePNG(string filename);
        byte[] DecodeBMP(string filename);
        (int width, int height, byte[] data) DrawMessageBox(string characters, double scale = 2.0f, Color? color = null);
        byte[] DrawMessageBox(string characters, int width, int height, double scale = 2.0f, Color? color = null);
        (int width, int height, byte[] data) Draw(string characters, double scale = 2.0f, Color? color = null);
        byte[] DrawBackgroundBox(int width, int height);
        string GetPassword();
        Task<bool> EnterKeyPressed();
    }
}

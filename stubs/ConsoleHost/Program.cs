// STAND-IN: the program's WPF window (XamarinFormsWPF/MainWindow), which does not run on
// this machine. It hosts the shared app as MainWindow does, with a plain renderer that prints the
// text it is asked to draw, and turns typed words into the keys MainWindow passes on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FormsPlatform;
using SF3Patcher;
using Xamarin.Forms;

namespace ConsoleHost
{
    class Program : OSMethods
    {
        /// <summary>
        /// The WPF Key enum values MainWindow passes as (char)e.Key.
        /// </summary>
        static readonly Dictionary<string, char> Keys = new Dictionary<string, char>
        {
            { "enter", (char)6 }, { "escape", (char)13 }, { "space", (char)18 },
            { "left", (char)23 }, { "up", (char)24 }, { "right", (char)25 }, { "down", (char)26 },
        };

        readonly object printLock = new object();
        string lastPrinted;
        TaskCompletionSource<bool> keyPressed = new TaskCompletionSource<bool>();
        TaskCompletionSource<string> savePath;

        static void Main()
        {
            LibSystem.UseLibc(typeof(App).Assembly);
            StandInPlatformServices.Init();
            var host = new Program();
            var app = StandInPlatformServices.OnMainThread(() => new App(host));
            Application.Current = app;
            var page = (SF3Patcher.Views.MainPage)app.MainPage;
            StandInPlatformServices.Render(page, new Rectangle(0, 0, 960, 720));
            Task.Run(() => host.ReadInput(app));
            page.alive.Wait();
        }

        void ReadInput(App app)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var pending = savePath;
                if (pending != null)
                {
                    savePath = null;
                    pending.SetResult(line.Trim());
                }
                else if (Keys.TryGetValue(line.Trim().ToLowerInvariant(), out var key))
                {
                    keyPressed.TrySetResult(true);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        app.OnKeyDown(this, key);
                        app.OnKeyUp(this, key);
                    });
                }
                else
                    Console.WriteLine("Type one of: " + string.Join(", ", Keys.Keys));
            }
        }

        void Print(string characters, Color? color)
        {
            var text = (color == Color.Red ? "! " : color == Color.Yellow ? "> " : "") + characters;
            lock (printLock)
            {
                if (string.IsNullOrWhiteSpace(characters) || text == lastPrinted)
                    return;
                lastPrinted = text;
                Console.WriteLine(text);
            }
        }

        (int width, int height, byte[] data) Measure(string characters, double scale)
        {
            if (characters == null || characters.Length < 2)
                return (0, 0, null);
            var lines = characters.Split('\n');
            int longest = 0;
            foreach (var line in lines)
                longest = Math.Max(longest, line.Length);
            return ((int)(longest * 8 * scale), (int)(lines.Length * 16 * scale), null);
        }

        public bool EnablePassword { get; set; }

        public string GetPassword() => "";

        /// <summary>
        /// Stands in for the save dialog: an empty line cancels, and a name without .bin or .iso
        /// gets .bin, the dialog's first filter.
        /// </summary>
        public string SaveFileDialog(string defaultFileName)
        {
            var pending = new TaskCompletionSource<string>();
            savePath = pending;
            Console.WriteLine($"Save as ({defaultFileName}.bin or .iso, empty line cancels):");
            var file = pending.Task.Result;
            if (file == "" || file.EndsWith(".bin") || file.EndsWith(".iso"))
                return file;
            return file + ".bin";
        }

        public List<byte[]> DecodeGIF(string filename) => new List<byte[]> { File.ReadAllBytes(filename) };

        public byte[] DecodePNG(string filename) => File.ReadAllBytes(filename);

        public byte[] DecodeBMP(string filename) => File.ReadAllBytes(filename);

        public (int width, int height, byte[] data) DrawMessageBox(string characters, double scale = 2, Color? color = null)
        {
            Print(characters, color);
            var (width, height, _) = Measure(characters, scale);
            return (width + 32, height + 32, null);
        }

        public byte[] DrawMessageBox(string characters, int width, int height, double scale = 2, Color? color = null)
        {
            Print(characters, color);
            return null;
        }

        public (int width, int height, byte[] data) Draw(string characters, double scale = 2, Color? color = null)
        {
            Print(characters, color);
            return Measure(characters, scale);
        }

        public byte[] DrawBackgroundBox(int width, int height) => null;

        public Task<bool> EnterKeyPressed()
        {
            keyPressed = new TaskCompletionSource<bool>();
            return keyPressed.Task;
        }
    }
}

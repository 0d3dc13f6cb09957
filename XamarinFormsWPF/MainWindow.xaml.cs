/*
 * Hosts the patcher's cross-platform App inside a WPF window and serves it as its OSMethods
 * bridge, so the shared code can call back here for file dialogs, image decoding, rendered text,
 * message boxes and waiting for input. The constructor builds a lookup of 16-pixel-high glyphs
 * that every text-drawing method reads, then loads the App and forwards keyboard and mouse events
 * to it, rescaling mouse positions for DPI. Text is drawn in two passes: one measures the wrapped
 * size, and one paints each glyph with a drop shadow. The result can be laid over a framed
 * background drawn from corner and edge images. Images cross the bridge as encoded byte arrays,
 * mostly PNG.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using SF3Patcher;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Xamarin.Forms.WPF
{
    using Image = System.Drawing.Image;
    using Rectangle = System.Drawing.Rectangle;

    public partial class MainWindow : Xamarin.Forms.Platform.WPF.FormsApplicationPage, OSMethods
    {
        #region Constructors

        public MainWindow()
        {
            // Keeps one glyph per code point: grouping by Unicode and taking the first entry stops
            // ToDictionary from throwing on duplicate code points. The glyph objects themselves
            // are shared by every later drawing call.
            glyphs = (from g in SF3Patcher.GlyphManager.GetAllGlyphs()
                      where g.Height == 16
                      orderby g.Unicode
                      group g by g.Unicode into s
                      select s.First()).ToDictionary(d => d.Unicode, d => d);

            // Only registers the handler here; it fires once the window has a native handle, which
            // is after this constructor has assigned app, and the handler reads app.MainPage.
            SourceInitialized += new EventHandler(Window_SourceInitialized);
            InitializeComponent();
            Forms.Init();

            WindowStyle = System.Windows.WindowStyle.ToolWindow;

            // The version in the title is read only when Data/data.json exists under the current
            // directory; otherwise the title set by the XAML stays.
            if (File.Exists(System.IO.Directory.GetCurrentDirectory() + "/Data/data.json"))
            {
                dynamic info = JsonConvert.DeserializeObject(File.ReadAllText(System.IO.Directory.GetCurrentDirectory() + "/Data/data.json"));
                Title = String.Format("Shining Force 3 Translation Patch V{0}", info.version);
            }

            // The App receives this window as its OSMethods, so its calls into the methods below
            // come back to this instance.
            app = new SF3Patcher.App(this);
            LoadApplication(app);

            // Every input event is passed on to the App; the key and mouse-button handlers also
            // set KeyPressed, which EnterKeyPressed waits on.
            KeyDown += new KeyEventHandler(OnKeyDown);
            KeyUp += new KeyEventHandler(OnKeyUp);
            MouseDown += new MouseButtonEventHandler(OnMouseDown);
            MouseUp += new MouseButtonEventHandler(OnMouseUp);
            MouseMove += new MouseEventHandler(OnMouseMove);
            MouseWheel += new MouseWheelEventHandler(OnMouseWheel);
        }

        #endregion

        #region OS Methods

        public bool EnablePassword { get; set; }

        /// <summary>
        /// This window has no password entry, so there is no password to give.
        /// </summary>
        public string GetPassword()
        {
            return "";
        }

        /// <summary>
        /// Returns an empty string when the dialog is cancelled, and the chosen path otherwise.
        /// </summary>
        public string SaveFileDialog(string defaultFileName)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "CUE/BIN file (*.bin)|*.bin|CUE/ISO file (*.iso)|*.iso";
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.FileName = defaultFileName;

            bool? response = saveFileDialog.ShowDialog();

            if (response == false)
                return "";

            // FilterIndex counts from 1, so 2 is the ISO filter. A name typed without an extension
            // gets the one matching the chosen filter: "game" with the ISO filter becomes
            // "game.iso", and with the BIN filter "game.bin".
            if (!saveFileDialog.FileName.EndsWith(".bin") && !saveFileDialog.FileName.EndsWith(".iso"))
                saveFileDialog.FileName += saveFileDialog.FilterIndex == 2 ? ".iso" : ".bin";

            return saveFileDialog.FileName;
        }
        /// <summary>
        /// These frame pieces load from the Background folder under the current directory when the
        /// class is first initialized; a missing file makes Image.FromFile throw at that point.
        /// _DrawBackground reads them.
        /// </summary>
        private static readonly Image TopLeftCorner = DecodeImage(Path.Combine(Directory.GetCurrentDirectory(), "Background", "topleft.png"));
        private static readonly Image BottomLeftCorner = DecodeImage(Path.Combine(Directory.GetCurrentDirectory(), "Background", "bottomleft.png"));
        private static readonly Image TopRightCorner = DecodeImage(Path.Combine(Directory.GetCurrentDirectory(), "Background", "topright.png"));
        private static readonly Image BottomRightCorner = DecodeImage(Path.Combine(Directory.GetCurrentDirectory(), "Background", "bottomright.png"));
        private static readonly Image TopStraight = DecodeImage(Path.Combine(Directory.GetCurrentDirectory(), "Background", "top.png"));
        private static readonly Image LeftStraight = DecodeImage(Path.Combine(Directory.GetCurrentDirectory(), "Background", "left.png"));
        private static readonly Image RightStraight = DecodeImage(Path.Combine(Directory.GetCurrentDirectory(), "Background", "right.png"));
        private static readonly Image BottomStraight = DecodeImage(Path.Combine(Directory.GetCurrentDirectory(), "Background", "bottom.png"));
        /// <summary>
        /// Splits a GIF into frames along its first frame dimension and returns each frame as
        /// TIFF-encoded bytes, after MakeTransparent is applied to the frame's copy.
        /// </summary>
        public List<byte[]> DecodeGIF(string filename)
        {
            List<byte[]> bmps = new List<byte[]>();
            var gif = Image.FromFile(filename);
            var dimension = new FrameDimension(gif.FrameDimensionsList[0]);
            for (int i = 0; i < gif.GetFrameCount(dimension); i++)
            {
                gif.SelectActiveFrame(dimension, i);
                // Copies the active frame into a new Bitmap, so the frame that gets saved is the
                // one chosen by SelectActiveFrame.
                Bitmap bmp = new Bitmap(gif);
                MemoryStream ms = new MemoryStream();
                bmp.MakeTransparent();
                bmp.Save(ms, ImageFormat.Tiff);
                bmps.Add(ms.ToArray());
                bmp.Dispose();
                ms.Dispose();
            }
            gif.Dispose();
            return bmps;
        }
        public byte[] DecodeBMP(string filename)
        {
            return DecodeImageToByteArray(filename);
        }
        public byte[] DecodePNG(string filename)
        {
            return DecodeImageToByteArray(filename);
        }
        public (int width, int height, byte[] data) Draw(string characters, double scale = 2, Color? color = null)
        {
            // Strings shorter than two characters give (0, 0, null), the same cut-off that
            // DrawString uses.
            if (characters == null || characters.Length < 2)
                return (0, 0, null);
            using (Image bmp = DrawString(characters, scale, color))
            using (var s = new MemoryStream())
            {
                bmp.Save(s, ImageFormat.Png);
                return (bmp.Width, bmp.Height, s.ToArray());
            }
        }

        /// <summary>
        /// The box size comes from the measured text plus the frame border; a null or empty string
        /// gives (0, 0, null).
        /// </summary>
        public (int width, int height, byte[] data) DrawMessageBox(string characters, double scale = 2, Color? color = null)
        {
            Image bmp = DrawMessage(characters, scale, color);

            if (bmp == null)
                return (0, 0, null);

            using (bmp)
            using (var s = new MemoryStream())
            {
                bmp.Save(s, ImageFormat.Png);
                return (bmp.Width, bmp.Height, s.ToArray());
            }
        }

        /// <summary>
        /// Fits the text into a box of the given size rather than sizing the box to the text;
        /// returns null when there is nothing to draw.
        /// </summary>
        public byte[] DrawMessageBox(string characters, int width, int height, double scale = 2, Color? color = null)
        {
            Image bmp = DrawMessage(characters, width, height, scale, color);

            if (bmp == null)
                return null;

            using (bmp)
            using (var s = new MemoryStream())
            {
                bmp.Save(s, ImageFormat.Png);
                return s.ToArray();
            }
        }

        public byte[] DrawBackgroundBox(int width, int height)
        {
            using (Image bmp = DrawBackground(width, height, null))
            using (var s = new MemoryStream())
            {
                bmp.Save(s, ImageFormat.Png);
                return s.ToArray();
            }
        }

        /// <summary>
        /// Resets the flag first, then spins on a pool thread until a key or mouse-button handler
        /// sets it. Clicks count as well as keys, and an event that came before this call is
        /// ignored.
        /// </summary>
        public Task<bool> EnterKeyPressed()
        {
            KeyPressed = false;
            return Task.Run(() =>
            {
                SpinWait.SpinUntil(() => KeyPressed);
                return true;
            });
        }
        #endregion

        #region Methods

        private static Image DecodeImage(string filename)
        {
            return Image.FromFile(filename);
        }
        private static byte[] DecodeImageToByteArray(string filename)
        {
            using (Image bmp = DecodeImage(filename))
            using (var s = new MemoryStream())
            {
                bmp.Save(s, ImageFormat.Png);
                return s.ToArray();
            }
        }
        /// <summary>
        /// Casts the WPF Key enum value to char, so the App gets the key code's number, not the
        /// character that was typed.
        /// </summary>
        protected void OnKeyDown(object sender, KeyEventArgs e)
        {
            base.OnKeyDown(e);

            KeyPressed = true;
            app.OnKeyDown(e, (char)e.Key);
        }

        protected void OnKeyUp(object sender, KeyEventArgs e)
        {
            base.OnKeyUp(e);

            KeyPressed = true;
            app.OnKeyUp(e, (char)e.Key);
        }

        protected void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            KeyPressed = true;

            // The gap between the window height and the page height is removed from Y, so
            // positions are measured from the page's top rather than the window's.
            var adjustY = (int)(WindowHeight - app.MainPage.Height);

            // Both X and Y are scaled by the horizontal device transform, turning WPF
            // device-independent units into the device pixels the page is laid out in.
            var dpiScale = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;

            app.OnMouseDown(sender, (float)e.GetPosition(this).X * (float)dpiScale, (float)e.GetPosition(this).Y * (float)dpiScale - adjustY);
        }

        protected void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            KeyPressed = true;

            var adjustY = (int)(WindowHeight - app.MainPage.Height);
            var dpiScale = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
            app.OnMouseUp(sender, (float)e.GetPosition(this).X * (float)dpiScale, (float)e.GetPosition(this).Y * (float)dpiScale - adjustY);
        }

        protected void OnMouseMove(object sender, MouseEventArgs e)
        {
            base.OnMouseMove(e);

            var adjustY = (int)(WindowHeight - app.MainPage.Height);
            var dpiScale = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
            app.OnMouseMove(sender, (float)e.GetPosition(this).X * (float)dpiScale, (float)e.GetPosition(this).Y * (float)dpiScale - adjustY);
        }

        /// <summary>
        /// Passes on the wheel delta unchanged; scrolling does not set KeyPressed.
        /// </summary>
        protected void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            app.OnMouseWheel(sender, e.Delta);
        }

        #endregion

        #region GlyphDrawing

        #region Defining the Glyphs

        /// <summary>
        /// Measuring pass: walks each line, looks ahead to the end of the current word and wraps
        /// when that word would reach the width limit (forcedWidth if given, else 960). Each glyph
        /// advances by NNRight + NNImageScale. At scale 2 lines are 32 pixels tall and x starts at
        /// 2. The minimum size is one 16*scale cell, and a forced size replaces the measured one.
        /// </summary>
        private Image DrawString(string characters, double scale, Color? color, int forcedWidth = 0, int forcedHeight = 0)
        {
            if (characters == null || characters.Length < 2)
                return null;
            characters = characters.Replace("\r\n", "\n");
            int width = (int)(16 * scale);
            int height = (int)(16 * scale);
            if (forcedWidth > 0)
                width = forcedWidth;
            if (forcedHeight > 0)
                height = forcedHeight;

            int x_start = (int)scale;
            int y_start = 0;
            var lines = characters.Split('\n');
            foreach(var line in lines)
            {
                var linePassed = line;
                // Only the last line has trailing whitespace trimmed, and it is used only to test
                // whether the word position has passed the end of the text.
                if (line == lines.Last())
                    linePassed = linePassed.TrimEnd();
                int pos = 0;
                foreach (char c in line.ToCharArray())
                {
                    int lookahead_x_start = x_start;

                   
                    // Spaces at the start of a line, where x_start still equals scale, are skipped
                    // so wrapped lines do not start with a space.
                    if (lookahead_x_start == scale && c == ' ')
                    {
                        pos++;
                        continue;
                    }
                    // Adds up the advances of the remaining characters of the current word to see
                    // if it would overrun the width limit.
                    for (int i = pos; i < line.Length && line[i] != ' ' && line[i] != '\n'; i++)
                    {
                        if (glyphs.ContainsKey(line[i]))
                        {
                            Glyph glyph = glyphs[line[i]];
                            // The scale is set on the shared glyph before its scaled metrics are
                            // read, because a glyph object keeps the last scale set on it.
                            glyph.SetNNScale((uint)scale);
                            lookahead_x_start += (int)(glyph.NNRight + glyph.NNImageScale);
                        }
                    }

                    if ((forcedWidth <= 0 && lookahead_x_start >= MainWindowWidth) || (forcedWidth > 0 && lookahead_x_start >= forcedWidth))
                    {
                        x_start = (int)scale;
                        if (pos >= linePassed.Length)
                            break;
                        y_start += (int)(16 * scale);
                    }
                    if (c != '\n' || (c == ' ' && lookahead_x_start != x_start))
                    {
                        if (glyphs.ContainsKey(c))
                        {
                            Glyph glyph = glyphs[c];
                            glyph.SetNNScale((uint)scale);
                            x_start += (int)(glyph.NNRight + glyph.NNImageScale);
                        }
                    }


                    // Checks the limit again after the character's own advance, so a glyph that
                    // itself crosses the edge also starts a new line.
                    if ((forcedWidth <= 0 && (x_start >= MainWindowWidth || lookahead_x_start >= MainWindowWidth)) || forcedWidth > 0 && (x_start >= forcedWidth || lookahead_x_start >= forcedWidth))
                    {
                        x_start = (int)scale;
                        if (pos >= linePassed.Length)
                            break;
                        y_start += (int)(16 * scale);
                    }
                    if (forcedWidth <= 0)
                        width = Math.Max(x_start, width);
                    if (forcedHeight <= 0)
                        height = Math.Max(y_start, height);
                    pos++;
                }
                // Each source line ends with a line break, so height grows by one line per line of
                // text even when it held no glyphs.
                x_start = (int)scale;
                y_start += (int)(16 * scale);
                if (forcedWidth <= 0)
                    width = Math.Max(x_start, width);
                if (forcedHeight <= 0)
                    height = Math.Max(y_start, height);
            }

            // With no forced width, the width is padded to a multiple of four: 130 becomes 132
            // (130 & 3 = 2), and a width already divisible by four gains a full four.
            if (forcedWidth == 0)
                width += 4 - (width & 3);

            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics context = Graphics.FromImage(bitmap))
                {
                    context.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    context.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    int x = 0;
                    int y = 0;
                    int pos = -1;
                    // The drawing pass and the lookahead both walk the normalized text.
                    foreach (char c in characters.ToCharArray())
                    {
                        pos++;
                        int lookahead_x = x;
                        // Repeats the measuring pass's word lookahead, so words wrap in the same
                        // places in this pass as when the size was measured.
                        for (int i = pos; i < characters.Length && characters[i] != ' ' && characters[i] != '\n'; i++)
                        {
                            if (glyphs.ContainsKey(characters[i]))
                            {
                                Glyph glyph = glyphs[characters[i]];
                                glyph.SetNNScale((uint)scale);
                                lookahead_x += (int)(glyph.NNRight + glyph.NNImageScale);
                            }
                        }

                        // On a wrap the line moves down by 16*scale pixels, and drawing stops once
                        // y passes the bitmap height; a space at the wrap is dropped.
                        if ((forcedWidth <= 0 && lookahead_x >= MainWindowWidth) || (forcedWidth > 0 && lookahead_x >= forcedWidth))
                        {
                            y += (int)(16 * scale);
                            x = 0;
                            if (y > height)
                                break;
                            if (c == ' ')
                                continue;
                        }

                        

                        if (c == '\n')
                        {
                            y += (int)(16 * scale);
                            x = 0;
                            if (y > height)
                                break;
                            continue;
                        }


                        if (glyphs.ContainsKey(c))
                        {
                            Glyph glyph = glyphs[c];
                            // Spaces are not drawn at the start of a line or where they would
                            // cross the right edge.
                            if (c == ' ' && (x == 0 || (x + glyph.NNRight + glyph.NNImageScale > width)))
                                continue;
                            // A glyph that still does not fit wraps by its own scaled bitmap
                            // height rather than by the fixed line height.
                            if (x + glyph.NNRight + glyph.NNImageScale > width)
                            {
                                y += (int)glyph.NNBMPHeight;
                                x = 0;
                                if (y > height)
                                    break;
                            }
                            DrawChar(context, glyph, x, y, color);

                            x += (int)(glyph.NNRight + glyph.NNImageScale);
                        }
                    }

                    // Returns a copy because the original bitmap is disposed when the using block
                    // ends.
                    return new Bitmap(bitmap);
                }
            }

        }

        /// <summary>
        /// Renders one glyph pixel by pixel from its one-byte-per-pixel, row-major bitmap, sampling
        /// every NNImageScale pixels so each set source pixel becomes a square of that size. At
        /// scale 2 a set pixel at i=4, j=6 puts a black 2x2 square at (x+6, y+8), then a colored
        /// 2x2 square at (x+4, y+6). The shadow goes first so the colored square covers it where
        /// they overlap. Color defaults to white.
        /// </summary>
        private void DrawChar(Graphics context, Glyph glyph, int x, int y, Color? color=null)
        {
            if (color == null)
                color = Color.White;
            Rectangle dst = new Rectangle(0, 0, (int)glyph.NNImageScale, (int)glyph.NNImageScale);

            byte[] data = glyph.NNByteArray;


            SolidBrush brushBlack = new SolidBrush(System.Drawing.Color.Black);
            SolidBrush brushColor = new SolidBrush(color.Value);

            for (int j = 0; j <= glyph.NNBMPHeight - 1; j += (int)glyph.NNImageScale)
            {
                for (int i = 0; i <= glyph.NNBMPWidth - 1; i += (int)glyph.NNImageScale)
                {
                    if (data[j * glyph.NNBMPWidth + i] != 0)
                    {
                        dst.X = x + i + (int)glyph.NNImageScale;
                        dst.Y = y + j + (int)glyph.NNImageScale;
                        context.FillRectangle(brushBlack, dst);

                        dst.X = x + i;
                        dst.Y = y + j;
                        context.FillRectangle(brushColor, dst);
                    }
                }
            }
            brushBlack.Dispose();
            brushColor.Dispose();
        }
        #endregion


        #region Create the Message Box

        /// <summary>
        /// SourceCopy makes each frame piece replace the pixels under it instead of blending. The
        /// order of drawing matters: interior fill, then stretched edges, then corners at their
        /// natural size over the edge ends. The overlay is drawn last.
        /// </summary>
        private Image _DrawBackground(int width, int height, Image image = null)
        {
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (SolidBrush backgroundBrush = new SolidBrush(Color.FromRgba(32, 72, 152, 192)))
                using (Graphics context = Graphics.FromImage(bitmap))
                {
                    context.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    context.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    context.RenderingOrigin = new System.Drawing.Point(0, 0);
                    context.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Default;
                    context.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    context.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                    // The interior leaves a 16-pixel band on every side for the frame images; on a
                    // 200 by 100 box it covers 168 by 68 starting at (16, 16).
                    context.FillRectangle(backgroundBrush, new Rectangle(16, 16, width - 16 - 16, height - 16 - 16));
                    context.DrawImage(LeftStraight, new Rectangle(0, 16, LeftStraight.Size.Width, height - 12));
                    context.DrawImage(RightStraight, new Rectangle(width - 16, 16, RightStraight.Size.Width, height - 12));
                    context.DrawImage(TopStraight, new Rectangle(16, 0, width, TopStraight.Size.Height));
                    context.DrawImage(BottomStraight, new Rectangle(16, height - 16, width, BottomStraight.Size.Height));
                    context.DrawImage(TopLeftCorner, new Rectangle(new System.Drawing.Point(0, 0), TopLeftCorner.Size));
                    context.DrawImage(TopRightCorner, new Rectangle(new System.Drawing.Point(width - 16, 0), TopRightCorner.Size));
                    context.DrawImage(BottomLeftCorner, new Rectangle(new System.Drawing.Point(0, height - 16), BottomLeftCorner.Size));
                    context.DrawImage(BottomRightCorner, new Rectangle(new System.Drawing.Point(width - 16, height - 16), BottomRightCorner.Size));
                    if (image != null)
                    {
                        // The text image is blended with SourceOver so its transparent pixels let
                        // the background show through.
                        context.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                        context.DrawImage(image, new Rectangle(16, 16, width - 16 -16, height - 16 - 16));
                    }
                    return new Bitmap(bitmap);
                }
            }
        }

        /// <summary>
        /// Draws directly on a foreground, non-pool, live STA thread; any other thread posts the
        /// work to the main thread and blocks until it finishes, then returns the bitmap assigned
        /// inside the lambda.
        /// </summary>
        private Image DrawBackground(int width, int height, Image image = null)
        {
            Image bmp = null;
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA && !Thread.CurrentThread.IsBackground && !Thread.CurrentThread.IsThreadPoolThread && Thread.CurrentThread.IsAlive)
            {
                bmp = _DrawBackground(width, height, image);
            }
            else
                Device.InvokeOnMainThreadAsync(() =>
                {
                    bmp = _DrawBackground(width, height, image);
                }).Wait();
            return bmp;
        }

        /// <summary>
        /// Will build a Message Box based on the characters passed and color it using color
        /// </summary>
        /// <param name="characters">The characters you want to include in the message</param>
        /// <param name="color">The color you want the message to be rendered in. If null, will be white</param>
        /// <returns>Returns a 32bpp bitmap containing a rendered Message Box. Will be null if characters is null or empty</returns>
        private Image DrawMessage(string characters, int width, int height, double scale, Color? color = null)
        {
            if (string.IsNullOrEmpty(characters))
                return null;

            // The text area is the box size minus a 16-pixel border on each side; on a 400 by 200
            // box text is laid out in 368 by 168.
            Image image = DrawString(characters, scale, color, width - 32, height - 32);
            if (image == null)
                return null;
            // The text bitmap is disposed once DrawBackground has composited it into the new
            // image.
            using (image)
                return DrawBackground(width, height, image);
        }

        private Image DrawMessage(string characters, double scale, Color? color = null)
        {
            if (string.IsNullOrEmpty(characters))
                return null;

            Image image = DrawString(characters, scale, color);
            if (image == null)
                return null;
            // The box grows by the 16-pixel border on each side: 300 by 64 text gives a 332 by 96
            // box.
            int width = image.Width + 32;
            int height = image.Height + 32;
            using (image)
                return DrawBackground(width, height, image);
        }
        #endregion

        /// <summary>
        /// Clears the maximize-box style bit on the native window.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            System.Windows.Window window = (System.Windows.Window)sender;            
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            var value = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, value & ~WS_MAXIMIZEBOX);

            var dpiScale = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;

            // Sizes the window so the 960 by 720 device-pixel area fits after dividing by the DPI
            // factor, with a fixed extra allowance added to each dimension.
            window.Width = MainWindowWidth / dpiScale + 2;
            window.Height = MainWindowHeight / dpiScale + 37;

            // Scaling the page by the inverse DPI factor, anchored at the top-left, lets the page
            // be laid out in device pixels while WPF applies the DPI scale again.
            app.MainPage.Scale = 1.0 / dpiScale;
            app.MainPage.AnchorX = 0;
            app.MainPage.AnchorY = 0;
        }
        #endregion

        #region PrivateData

        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// WindowWidth and WindowHeight expose WPF's Width and Height in device-independent units;
        /// the mouse handlers read WindowHeight.
        /// </summary>
        public double WindowWidth { get { return Width; } }
        public double WindowHeight { get { return Height; } }
        /// <summary>
        /// The text wrap limit and the window's target size in device pixels.
        /// </summary>
        private const int MainWindowWidth = 960;
        private const int MainWindowHeight = 720;

        private readonly SF3Patcher.App app;
        private readonly Dictionary<ushort, Glyph> glyphs;
        /// <summary>
        /// volatile so the pool thread spinning in EnterKeyPressed sees the input handlers' writes.
        /// </summary>
        private volatile bool KeyPressed;

        #endregion
    }
}

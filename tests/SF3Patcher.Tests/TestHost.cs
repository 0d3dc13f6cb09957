/*
 * Host services for tests. Every draw request is recorded with its text and colour in Drawn, which
 * tests read from other threads under a lock. Image decoders return one-byte results. Press runs a
 * key's down and up handlers on the main thread. Before doing so, it completes the task handed out
 * by the latest EnterKeyPressed call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FormsPlatform;
using Xamarin.Forms;

namespace SF3Patcher.Tests
{
    /// <summary>
    /// The host's part for tests: records what it is asked to draw, and presses keys as
    /// MainWindow does, on the main thread.
    /// </summary>
    public class TestHost : OSMethods
    {
        /// <summary>
        /// Filled from the main thread and read by test threads, so every access locks it.
        /// </summary>
        public readonly List<(string text, Color? color)> Drawn = new List<(string, Color?)>();
        TaskCompletionSource<bool> keyPressed = new TaskCompletionSource<bool>();

        public TestHost()
        {
            // Init runs once per process, so every host shares one main thread.
            StandInPlatformServices.Init();
        }

        public int Count(Func<string, bool> match)
        {
            // Texts that are null are skipped before the match is applied.
            lock (Drawn) return Drawn.Count(d => d.text != null && match(d.text));
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            // Polls for up to 60 s. On timeout, it lists every drawn text so the failure shows
            // what the app displayed.
            if (!SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(60)))
                lock (Drawn) throw new TimeoutException($"Timed out waiting for {what}; drawn: {string.Join(" | ", Drawn.Select(d => d.text))}");
        }

        public void WaitForText(string text) => WaitFor(() => Count(t => t == text) > 0, text);

        public void Press(Action<object, char> onKeyDown, Action<object, char> onKeyUp, int key)
        {
            // TrySetResult does nothing if this source was already completed. A key only satisfies
            // a wait that EnterKeyPressed started after the previous press.
            keyPressed.TrySetResult(true);
            StandInPlatformServices.OnMainThread(() =>
            {
                onKeyDown(this, (char)key);
                onKeyUp(this, (char)key);
                return true;
            });
        }

        (int, int, byte[]) Record(string characters, Color? color)
        {
            lock (Drawn) Drawn.Add((characters, color));
            // The reported size is one unit per character by 16 high, with no pixel data.
            return (characters?.Length ?? 0, 16, null);
        }

        public bool EnablePassword { get; set; }
        public string GetPassword() => "";
        public string SaveFileDialog(string defaultFileName) => "";
        public List<byte[]> DecodeGIF(string filename) => new List<byte[]> { new byte[1] };
        public byte[] DecodePNG(string filename) => new byte[1];
        public byte[] DecodeBMP(string filename) => new byte[1];
        public (int width, int height, byte[] data) DrawMessageBox(string characters, double scale = 2, Color? color = null) => Record(characters, color);
        public byte[] DrawMessageBox(string characters, int width, int height, double scale = 2, Color? color = null) => Record(characters, color).Item3;
        public (int width, int height, byte[] data) Draw(string characters, double scale = 2, Color? color = null) => Record(characters, color);
        public byte[] DrawBackgroundBox(int width, int height) => null;

        public Task<bool> EnterKeyPressed()
        {
            // A fresh source per call, so a press made before this call cannot satisfy it.
            keyPressed = new TaskCompletionSource<bool>();
            return keyPressed.Task;
        }
    }
}

/*
 * Tests for the patch list. Each test makes patch folders under its own temp directory, with a
 * file per path whose text is the patch name. It then passes the entries to ListBox.Setup for
 * product "T-1" and version "V1". Some tests open the list on a worker thread as the app does,
 * then drive it through TestHost with key presses or mouse calls on the main thread. They wait
 * until Show's task finishes, which happens when the list closes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FormsPlatform;
using SF3Patcher.Views;
using Xamarin.Forms;
using Xunit;

namespace SF3Patcher.Tests
{
    /// <summary>
    /// The "Views" collection keeps these tests from running in parallel with SessionTests, because
    /// MainPage.methods is a static that every test replaces.
    /// </summary>
    [Collection("Views")]
    public class ListBoxTests
    {
        /// <summary>
        /// Key codes the list's key handlers receive, cast to char by TestHost.Press.
        /// </summary>
        const int Return = 6, Left = 23, Right = 25, Down = 26;
        readonly TestHost host = new TestHost();
        readonly string root = Directory.CreateTempSubdirectory().FullName;
        readonly ListBox listBox;

        public ListBoxTests()
        {
            MainPage.methods = host;
            // The ListBox is built on the Forms main thread, like every other touch of the views
            // here.
            listBox = StandInPlatformServices.OnMainThread(() => new ListBox());
        }

        ListBoxModel Patch(string name, bool enabled, params string[] files)
        {
            foreach (var file in files)
            {
                var path = Path.Combine(root, name, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
            }
            return new ListBoxModel { Text = name, Description = name + " text", Enabled = enabled, Path = Path.Combine(root, name) };
        }

        void Setup(params ListBoxModel[] entries)
        {
            // The first entry goes in the first list and the rest in the second. "T-1" and "V1"
            // match Patch's folder names: files under T-1 are product files, files under T-1/V1
            // are version files, and T-2 belongs to another product.
            listBox.Setup(entries.Take(1).ToList(), entries.Skip(1).ToList(), new List<ListBoxModel>(), new List<ListBoxModel>(), "T-1", "V1");
        }

        /// <summary>
        /// Shows the list on a worker thread as MainPage does, and lays it out as the renderer does.
        /// </summary>
        Task Show()
        {
            // Show blocks until the list closes, so it runs on a worker. Layout waits until the
            // list is visible, so that Render lays out what Show set up.
            var shown = Task.Run(listBox.Show);
            host.WaitFor(() => listBox.IsVisible, "the list");
            StandInPlatformServices.Render(listBox, new Rectangle(0, 0, 960, 720));
            return shown;
        }

        void Press(int key) => host.Press(listBox.OnKeyDown, listBox.OnKeyUp, key);

        [Fact]
        public void EnabledEntriesSupplyingTheSameFileConflict()
        {
            var product = Patch("product", true, "T-1/FILE.BIN");
            var version = Patch("version", true, "T-1/V1/file.bin");
            var other = Patch("other", true, "T-1/OTHER.BIN", "T-2/FILE.BIN");
            Setup(product, version, other);

            // FILE.BIN and file.bin clash even though they differ in case and one is a version
            // file. other's T-2/FILE.BIN is ignored, so other stays clear. The clash is drawn in
            // red under the entry's name.
            Assert.True(listBox.ErrorCheck());
            Assert.True(product.Error && version.Error && !other.Error);
            lock (host.Drawn) Assert.Contains(("product", Color.Red), host.Drawn);

            // A disabled entry no longer counts, so the same files stop clashing.
            version.Enabled = false;
            Assert.False(listBox.ErrorCheck());
            Assert.False(product.Error || version.Error || other.Error);
        }

        [Fact]
        public void KeysSwitchTheHighlightedEntryAndReturnCloses()
        {
            var first = Patch("first", false, "T-1/A.BIN");
            var second = Patch("second", false, "T-1/B.BIN");
            Setup(first, second);
            var shown = Show();

            // The highlight starts on the first entry. Down moves it to the second, Right switches
            // that one on, and Return closes the list.
            Press(Down);
            Press(Right);
            Press(Return);

            host.WaitFor(() => shown.IsCompleted, "the list to close");
            Assert.False(first.Enabled);
            Assert.True(second.Enabled);
            lock (host.Drawn) Assert.Contains(("second text", (Color?)null), host.Drawn);
        }

        [Fact]
        public void AHeldClickOnASwitchSwitchesItOnce()
        {
            var entry = Patch("entry", false, "T-1/A.BIN");
            Setup(entry);
            var shown = Show();
            var choice = entry.ChoiceBoxControl;
            Rect? cache = null;
            // Clicks are aimed at the centre of the entry's "Choice" element, in the list's own
            // coordinates.
            var bounds = StandInPlatformServices.OnMainThread(() => choice.AbsolutePoint(choice.FindByName<VisualElement>("Choice"), ref cache));
            float x = (float)bounds.Center.X, y = (float)bounds.Center.Y;

            StandInPlatformServices.OnMainThread(() => { listBox.OnMouseDown(host, x, y); return true; });
            // The button is held for 300 ms between down and up. The entry must switch once,
            // ending enabled.
            System.Threading.Thread.Sleep(300);
            StandInPlatformServices.OnMainThread(() => { listBox.OnMouseUp(host, x, y); return true; });
            Press(Return);

            host.WaitFor(() => shown.IsCompleted, "the list to close");
            Assert.True(entry.Enabled);
        }

        [Fact]
        public void ListStaysOpenWhileAConflictRemains()
        {
            var first = Patch("first", true, "T-1/A.BIN");
            var second = Patch("second", true, "T-1/V1/A.BIN");
            Setup(first, second);
            var shown = Show();

            // While both enabled entries supply A.BIN, Return leaves the list open and marks both
            // in error.
            Press(Return);
            System.Threading.Thread.Sleep(500);
            Assert.False(shown.IsCompleted);
            Assert.True(first.Error && second.Error);

            // Left switches the still-highlighted first entry off, which clears the clash so
            // Return can close.
            Press(Left);
            Press(Return);
            host.WaitFor(() => shown.IsCompleted, "the list to close");
            Assert.False(first.Enabled);
            Assert.True(second.Enabled);
        }
    }
}

/*
 * Shows the patch choices of every category as one scrolling list, where keys or the mouse move a
 * highlight and switch entries. It refuses to close while two switched-on entries supply the same
 * file for the disc. Setup binds the rows, and then a worker thread calls Show, which blocks until
 * Close succeeds. Only then does Show copy each switch into its entry's Enabled. Conflict checks
 * read Enabled before Show has run and the live switches from then on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace SF3Patcher.Views
{
    /// <summary>
    /// The patch list: one row per entry with its on/off switch, the highlighted row's description
    /// below, and a closing "Done" line.
    /// </summary>
    [DesignTimeVisible(false)]
    public partial class ListBox : ContentView
    {
        List<ListBoxModel> entries = new List<ListBoxModel>();
        string product;
        string version;
        /// <summary>
        /// Index into entries of the row drawn as selected. Setup resets it to 0, and every move
        /// goes through Highlight.
        /// </summary>
        int highlighted;
        /// <summary>
        /// Set by Show and never cleared, so once the list has been shown, IsOn reads the switches
        /// instead of Enabled.
        /// </summary>
        bool shown;
        /// <summary>
        /// Written by Close in the input handlers and polled by Show's spin on another thread.
        /// </summary>
        volatile bool closed;

        /// <summary>
        /// Milliseconds for each fade in and out when EnableFading is set.
        /// </summary>
        private uint FadeTime { get { return 150; } }
        public bool EnableFading { get; set; }
        public bool AlwaysCenterX { get; set; }
        public bool AlwaysCenterY { get; set; }

        public ListBox()
        {
            InitializeComponent();
            BackgroundImage.Source = MainPage.methods.DrawBackgroundBoxAsStream((int)ListLayout.WidthRequest, (int)ListLayout.HeightRequest);
            LayoutChanged += OnLayoutChanged;
        }

        /// <summary>
        /// Makes one row per entry, the categories in order; product and version name the disc's
        /// folders in each patch.
        /// </summary>
        public void Setup(List<ListBoxModel> general, List<ListBoxModel> bugfixes, List<ListBoxModel> qol, List<ListBoxModel> mods, string product, string version)
        {
            this.product = product;
            this.version = version;
            // This order decides the row indexes: general entries come first and mods last, so
            // highlighted also indexes Rows.Children.
            entries = general.Concat(bugfixes).Concat(qol).Concat(mods).ToList();
            highlighted = 0;
            shown = false;
            // Blocks until the main thread has bound the rows, one child per entry in this order.
            Device.InvokeOnMainThreadAsync(() => BindableLayout.SetItemsSource(Rows, entries)).Wait();
        }

        /// <summary>
        /// Switched-on entries that supply a file of the same name for this disc conflict: each is
        /// marked with Error and drawn red. Returns whether any conflict exists.
        /// </summary>
        public bool ErrorCheck()
        {
            // An entry that is off maps to an empty set, so it can neither conflict nor cause a
            // conflict. The same entry object listed twice would make ToDictionary throw.
            var files = entries.ToDictionary(e => e, e => IsOn(e) ? SuppliedFiles(e) : new HashSet<string>());
            foreach (var entry in entries)
            {
                // For example, if A and B are both on and both supply x.bin, both are marked
                // (names are compared ignoring case). Switch B off and neither is marked.
                bool error = files[entry].Any(name => files.Any(other => other.Key != entry && other.Value.Contains(name)));
                // The row view is touched only when the flag changes and the control exists, so a
                // check made before the rows are built still sets Error.
                if (entry.Error != error && entry.ChoiceBoxControl?.MessageImageBox != null)
                    entry.ChoiceBoxControl.MessageImageBox.Error = error;
                entry.Error = error;
            }
            return entries.Any(e => e.Error);
        }

        bool IsOn(ListBoxModel entry) => shown ? entry.ChoiceBoxControl.Selected : entry.Enabled;

        HashSet<string> SuppliedFiles(ListBoxModel entry)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the disc's product folder and its version subfolder count, and a name found in
            // both is counted once.
            foreach (var folder in new[] { Path.Combine(entry.Path, product), Path.Combine(entry.Path, product, version) })
                if (Directory.Exists(folder))
                    names.UnionWith(Directory.GetFiles(folder).Select(Path.GetFileName));
            return names;
        }

        /// <summary>
        /// Blocks the calling worker thread until the list is closed, then sets each entry's
        /// Enabled from its switch.
        /// </summary>
        public void Show()
        {
            closed = false;
            shown = true;
            // Queued rather than run here, because this method spins below. If it were called on
            // the main thread, neither this work nor the handlers that set closed could ever run.
            Device.BeginInvokeOnMainThread(async () =>
            {
                IsVisible = true;
                Highlight(0);
                if (EnableFading)
                {
                    // Drops opacity to 0 at once, so the fade-in always starts from invisible.
                    await this.FadeTo(0, 0, Easing.SinOut);
                    await this.FadeTo(1, FadeTime, Easing.SinIn);
                }
                else
                    Opacity = 1;
            });

            SpinWait.SpinUntil(() => closed);

            // Switches reach Enabled only after a close that passed ErrorCheck, so a conflicting
            // set of choices is never copied.
            foreach (var entry in entries)
                entry.Enabled = entry.ChoiceBoxControl.Selected;

            Device.BeginInvokeOnMainThread(async () =>
            {
                if (EnableFading)
                    await this.FadeTo(0, FadeTime, Easing.SinOut);
                IsVisible = false;
            });
            // Waits for the fade-out to finish and hide the view, so the caller's next step starts
            // with the list gone.
            SpinWait.SpinUntil(() => !IsVisible);
        }

        /// <summary>
        /// The list stays open while a conflict remains.
        /// </summary>
        void Close()
        {
            if (!ErrorCheck())
                closed = true;
        }

        void Highlight(int index)
        {
            // With no rows there is nothing to select. This also absorbs the -1 that Down computes
            // on an empty list.
            if (entries.Count == 0)
                return;
            // The old row is cleared first. Setup reset highlighted to 0, so it is a valid index
            // for the current entries.
            entries[highlighted].ChoiceBoxControl.MessageImageBox.Selected = false;
            highlighted = index;
            entries[index].ChoiceBoxControl.MessageImageBox.Selected = true;
            DescriptionBox.Text = entries[index].Description ?? "";
            // The scroll is requested without animation and not awaited, so the method returns at
            // once.
            ListScroll.ScrollToAsync(Rows.Children[index], ScrollToPosition.MakeVisible, false);
        }

        public void CenterX()
        {
            // Shifts left by half the requested width, so X marks the centre. It uses
            // WidthRequest, not the laid-out Width.
            TranslationX = -WidthRequest / 2;
        }

        public void CenterY()
        {
            TranslationY = -HeightRequest / 2;
        }

        public void OnLayoutChanged(object sender, EventArgs e)
        {
            // Runs on every layout change and re-applies the shift only when centring is switched
            // on.
            if (AlwaysCenterX)
                CenterX();
            if (AlwaysCenterY)
                CenterY();
        }

        public void OnKeyDown(object sender, char keycode)
        {
            // Pass
        }

        /// <summary>
        /// Up and Down move the highlight; Left switches the entry off, Right on, Space toggles it;
        /// Return closes the list.
        /// </summary>
        public void OnKeyUp(object sender, char keycode)
        {
            // Null when the list is empty, so the switch cases below do nothing; Up and Down still
            // reach Highlight.
            var choice = entries.Count == 0 ? null : entries[highlighted].ChoiceBoxControl;
            switch ((byte)keycode)
            {
                case 0x6:
                    Close();
                    break;
                case 0x18:
                    // Clamped to the list: Up on row 0 stays on row 0, and Down on the last row
                    // stays there.
                    Highlight(Math.Max(highlighted - 1, 0));
                    break;
                case 0x1A:
                    Highlight(Math.Min(highlighted + 1, entries.Count - 1));
                    break;
                case 0x17:
                    // Left clicks a switch only when it is on, and Right only when it is off, so
                    // each forces one state while Space flips it.
                    if (choice?.Selected == true)
                        choice.BarGestureRecognizer_Clicked(sender, null);
                    break;
                case 0x19:
                    if (choice?.Selected == false)
                        choice.BarGestureRecognizer_Clicked(sender, null);
                    break;
                case 0x12:
                    choice?.BarGestureRecognizer_Clicked(sender, null);
                    break;
                default:
                    break;
            }
        }

        public void OnMouseDown(object sender, float x, float y)
        {
            foreach (var entry in entries)
                entry.ChoiceBoxControl.OnMouseDown(sender, x, y);
        }

        public void OnMouseUp(object sender, float x, float y)
        {
            foreach (var entry in entries)
                entry.ChoiceBoxControl.OnMouseUp(sender, x, y);
            // A release over the Done line closes the list, subject to ErrorCheck just as Return
            // is.
            if (Contains(DoneBox, x, y))
                Close();
        }

        public void OnMouseMove(object sender, float x, float y)
        {
            foreach (var entry in entries)
                if (entry.ChoiceBoxControl.OnMouseMove(sender, x, y))
                    DescriptionBox.Text = entry.Description ?? "";
        }

        public void OnMouseWheel(object sender, int delta)
        {
            // A positive delta scrolls up, with the target clamped at 0; for example, ScrollY 50
            // and delta 120 scroll to 0.
            ListScroll.ScrollToAsync(0, Math.Max(ListScroll.ScrollY - delta, 0), false);
        }

        /// <summary>
        /// Whether the point lies in the view, its position summed up the parent chain.
        /// </summary>
        static bool Contains(VisualElement view, float x, float y)
        {
            var bounds = new Rect(0, 0, view.Width, view.Height);
            // Adds each ancestor's position and translation; for example, a view at X 10 in a
            // parent at X 100 with TranslationX -50 starts at 60. The walk stops at the first
            // parent that is not a VisualElement.
            for (var element = view; element != null; element = element.Parent as VisualElement)
                bounds = bounds.Offset(element.X + element.TranslationX, element.Y + element.TranslationY);
            return bounds.Contains(x, y);
        }
    }
}

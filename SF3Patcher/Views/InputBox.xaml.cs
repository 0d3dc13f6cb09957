/*
 * A yes/no prompt drawn inside the page rather than as a system dialog. Show sets the message
 * through Text, which fades the view in on the main thread, then blocks its caller until a key
 * release, a mouse release or a click handler stores an answer in result. Clearing Text fades the
 * view out again. The highlighted choice is whichever animated GIF is playing, so IsPlaying also
 * serves as the selection state for the keyboard handler. Each layout change recomputes the sizes
 * so the message and the Yes/No row share one width.
 */
using SF3Patcher.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using IO = System.IO;

namespace SF3Patcher.Views
{
    [DesignTimeVisible(false)]
    public partial class InputBox : ContentView
    {
        /// <summary>
        /// Backing value of Text. The queued fade work reads it when it runs, so a later assignment
        /// made before then changes what is shown.
        /// </summary>
        string _text;

        /// <summary>
        /// Null while a Show call waits; the key and click handlers set it to true or false, which
        /// ends the wait.
        /// </summary>
        public bool? result;

        /// <summary>
        /// Length in milliseconds of both the fade-in and the fade-out.
        /// </summary>
        private uint FadeTime { get { return 150; } }

        public InputBox()
        {
            InitializeComponent();
            LoadGraphics();
            LayoutChanged += OnLayoutChanged;
        }

        /// <summary>
        /// A non-empty value shows the box and fades it in; null or empty fades it out and hides
        /// it.
        /// </summary>
        public string Text { get { return _text; } set { _text = value; Device.BeginInvokeOnMainThread( async () => {
                    if (!string.IsNullOrEmpty(_text))
                    {
                        DisplayBox.Text = _text;
                        IsVisible = true;

                        // Opacity drops to zero at once, so the view that was just made visible
                        // does not flash at full opacity before the fade.
                        await this.FadeTo(0, 0, Easing.SinOut);

                        InvalidateLayout();

                        // A zero-length layout to a 1x1 rectangle, followed by forced layout,
                        // makes the box re-measure for the new message before it fades in.
                        await this.LayoutTo(new Rectangle(0, 0, 1, 1), 0);
                        ForceLayout();
                        UpdateChildrenLayout();

                        await this.FadeTo(1, FadeTime, Easing.SinIn);
                    }
                    else
                    {
                        // Opacity jumps to 1 first so the fade-out always starts fully visible;
                        // the old message stays in DisplayBox until the view is hidden.
                        await this.FadeTo(1, 0, Easing.SinIn);
                        await this.FadeTo(0, FadeTime, Easing.SinOut);
                        IsVisible = false;
                        DisplayBox.Text = _text;
                    }
            }); } }

        public bool AlwaysCenterX { get; set; } = false;
        public bool AlwaysCenterY { get; set; } = false;

        /// <summary>
        /// Paths are resolved against the working directory: folder "Background" with "a.png" gives
        /// &lt;cwd&gt;/Background/a.png, which MainPage.methods then decodes.
        /// </summary>
        public ImageSource DecodePNGAsStream(string folder, string filename)
        {
            return MainPage.methods.DecodePNGAsStream(IO.Path.Combine(IO.Directory.GetCurrentDirectory(), folder, filename));
        }

        public ImageSource DecodeBMPAsStream(string folder, string filename)
        {
            return MainPage.methods.DecodeBMPAsStream(IO.Path.Combine(IO.Directory.GetCurrentDirectory(), folder, filename));
        }

        public List<ImageSource> DecodeGIFAsStream(string folder, string filename)
        {
            return MainPage.methods.DecodeGIFAsStream(IO.Path.Combine(IO.Directory.GetCurrentDirectory(), folder, filename));
        } 

        /// <summary>
        /// Aborts the pulse by its "Scale" name, which Animate also uses, then snaps the scale back
        /// to 1 with a zero-length animation.
        /// </summary>
        public void StopAnimate(AnimatedGIF owner)
        {
            owner.AbortAnimation("Scale");
            owner.Reset();
            new Animation(
                (d) => owner.Scale = d,
                owner.Scale,
                1,
                Easing.SinOut).Commit(owner, "Scale", 16, 0, repeat: () => false); 
        }

        /// <summary>
        /// Plays the GIF and pulses its scale 1 → 1.5 → 1 every 500 ms, reaching 1.5 at 250 ms. The
        /// parent animation's callback does nothing; it only hosts the two halves.
        /// </summary>
        public void Animate(AnimatedGIF owner)
        {
            owner.Play();
            Animation growOut = new Animation(
                (d) => d.ToString(),
                0,
                2);
            Animation grow = new Animation(
                (d) => owner.Scale = d,
                1,
                1.5,
                Easing.SinIn);
            Animation shrink = new Animation(
                (d) => owner.Scale = d,
                1.5,
                1,
                Easing.SinOut);
            growOut.Add(0, 0.5, grow);
            growOut.Add(0.5, 1, shrink);
            // Repeats while owner.IsPlaying stays true.
            growOut.Commit(owner, "Scale", 16, length: 500, easing: null, finished: null, repeat: () => owner.IsPlaying);
        }

        /// <summary>
        /// Shifts left by half the requested width: a WidthRequest of 300 moves the view 150 units
        /// left.
        /// </summary>
        public void CenterX()
        {
            TranslationX = -WidthRequest / 2;
        }

        public void CenterY()
        {
            TranslationY = -HeightRequest / 2;
        }

        /// <summary>
        /// The other GIF is stopped first so that IsPlaying marks only the highlighted choice.
        /// </summary>
        public void AnimateYes()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                StopAnimate(NoButton);
                Animate(YesButton);
                // Both labels are five characters, so the text width stays the same when the
                // selection moves.
                YesNoBox.Text = " Yes ";
            });
        }

        public void AnimateNo()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                StopAnimate(YesButton);
                Animate(NoButton);
                YesNoBox.Text = " No  ";
            });
        }

        public void LayoutInvalidate()
        {
            InvalidateLayout();
            ForceLayout();
            UpdateChildrenLayout();
        }

        /// <summary>
        /// Blocks until a key or click handler sets result, so it must run off the thread that
        /// delivers those events. Yes starts highlighted.
        /// </summary>
        public bool Show(string message)
        {
            result = null;

            AnimateYes();
            Text = message;

            // A plain loop on the field may never see it set once the JIT keeps it in a register.
            System.Threading.SpinWait.SpinUntil(() => result.HasValue);

            // Read once and then cleared, so the answer does not outlive this call.
            bool value = result.Value;

            result = null;

            // Empty text starts the fade-out; the loop below waits until it sets IsVisible to
            // false, so the next Show starts from a hidden box.
            Text = "";

            while (IsVisible);

            return value;
        }

        public void OnKeyDown(object sender, char keycode)
        {
            // Pass
        }

        /// <summary>
        /// Either code of the first case confirms the highlighted choice. The other two move the
        /// highlight only from the opposite side, so repeating a key does not restart the pulse.
        /// </summary>
        public void OnKeyUp(object sender, char keycode)
        {
            switch ((byte)keycode)
            {
                case 0x6:
                case 0x12:
                    // True when Yes is highlighted, since only the highlighted GIF plays.
                    result = YesButton.IsPlaying;
                    StopAnimate(YesButton);
                    StopAnimate(NoButton);
                    break;
                case 0x17:
                    if (NoButton.IsPlaying)
                        AnimateYes();
                    break;
                case 0x19:
                    if (YesButton.IsPlaying)
                        AnimateNo();
                    break;
                default:
                    break;
            }
        }

        void LoadGraphics()
        {
            YesButton.Source = IO.Path.Combine(IO.Directory.GetCurrentDirectory(), "Background", "yes.gif");
            NoButton.Source = IO.Path.Combine(IO.Directory.GetCurrentDirectory(), "Background", "no.gif");
        }

        public void OnLayoutChanged(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                InvalidateLayout();
                // Width follows the wider of the message and the Yes/No row.
                InputLayout.WidthRequest = Math.Max(DisplayBox.Width, TotalYesNoBlock.Width);
                // Rounded up: heights of 40.2 and 20.5 give 60.7, stored as 61.
                InputLayout.HeightRequest = (int)Math.Ceiling(DisplayBox.Height + YesNoBox.Height);
                // The padding gets the parent's height minus the box height and 2 more.
                HeightPadding.HeightRequest = ParentView.Height - InputLayout.HeightRequest - 2;
                // Centres the message within the requested width: a width of 300 with a 200-wide
                // message gives an offset of 50.
                DisplayBox.TranslationX = (WidthRequest - DisplayBox.Width) / 2;
                InvalidateLayout();
                if (AlwaysCenterX)
                    CenterX();
                if (AlwaysCenterY)
                    CenterY();
                ForceLayout();
                UpdateChildrenLayout();
            });
        }
        public void OnMouseDown(object sender, float x, float y)
        {
        }

        /// <summary>
        /// Hit-tests the release point as a 1x1 rectangle against each button's bounds. The two
        /// tests are independent, so where both hit, No runs last and its false stands.
        /// </summary>
        public void OnMouseUp(object sender, float x, float y)
        {
            var yesButtonBounds = AbsolutePoint(YesButton);
            var noButtonBounds = AbsolutePoint(NoButton);

            if (yesButtonBounds.IntersectsWith(new Rect(x, y, 1, 1)))
            {
                YesClickGestureRecognizer_Clicked(sender, null);
            }

            if (noButtonBounds.IntersectsWith(new Rect(x, y, 1, 1)))
            {
                NoClickGestureRecognizer_Clicked(sender, null);
            }
        }

        public void OnMouseMove(object sender, float x, float y)
        {
            if (IsVisible)
            {

            }
        }

        /// <summary>
        /// Adds each ancestor's position and translation to the view's own: a button at X 10 inside
        /// a parent at 100 inside a root at 0 gives 110. Scale is ignored, so a pulsing button is
        /// tested at its unscaled size.
        /// </summary>
        public Rect AbsolutePoint(VisualElement view)
        {
            double x = view.X + view.TranslationX;
            double y = view.Y + view.TranslationY;

            var pView = view.ParentView;
            while (pView != null)
            {
                x += pView.X + pView.TranslationX;
                y += pView.Y + pView.TranslationY;
                pView = pView.ParentView;
            }

            return new Rect(x, y, view.Width, view.Height);
        }

        /// <summary>
        /// A click on Yes gives true, whichever choice is highlighted.
        /// </summary>
        public void YesClickGestureRecognizer_Clicked(object sender, EventArgs e)
        {
            result = true;
            StopAnimate(YesButton);
            StopAnimate(NoButton);
        }

        /// <summary>
        /// Mirrors the Yes handler: a click on No gives false.
        /// </summary>
        public void NoClickGestureRecognizer_Clicked(object sender, EventArgs e)
        {
            result = false;
            StopAnimate(YesButton);
            StopAnimate(NoButton);
        }

    }
}

/*
 * Displays a message as a drawn image rather than as a label. Changes to Text, Selected or Error
 * ask MainPage.methods to render the current text, either plain or inside a bordered box and
 * tinted yellow or red, and the resulting image source is assigned to MessageImageBox on the main
 * thread. The bindable properties feed binding updates into plain properties backed by private
 * fields, and those setters do the redrawing. The Text setter also sizes, centres and shows or
 * hides the view, with an optional fade. Show blocks its caller for a timed or Enter-ended
 * display, and Animate pulses the scale while the view is visible.
 */
using SF3Patcher;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SF3Patcher.Views
{

    [DesignTimeVisible(false)]
    public partial class MessageBox : ContentView
    {

        /// <summary>
        /// Each bindable property's change callback copies the new value into the matching plain
        /// property. For Text, Selected and Error, that copy triggers a redraw.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(
            propertyName: "Text",
            returnType: typeof(string),
            declaringType: typeof(MessageBox),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnTextChanged);

        public static readonly BindableProperty SelectedProperty = BindableProperty.Create(
            propertyName: "Selected",
            returnType: typeof(bool),
            declaringType: typeof(MessageBox),
            defaultValue: false,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnSelectedChanged);

        public static readonly BindableProperty ErrorProperty = BindableProperty.Create(
            propertyName: "Error",
            returnType: typeof(bool),
            declaringType: typeof(MessageBox),
            defaultValue: false,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnErrorChanged);

        /// <summary>
        /// The property is registered under the name "ResizeBox" to match the plain property it
        /// feeds.
        /// </summary>
        public static readonly BindableProperty ResizeProperty = BindableProperty.Create(
            propertyName: "ResizeBox",
            returnType: typeof(bool),
            declaringType: typeof(MessageBox),
            defaultValue: false,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnResizeChanged);

        public static readonly BindableProperty TextScaleProperty = BindableProperty.Create(
            propertyName: "TextScale",
            returnType: typeof(double),
            declaringType: typeof(MessageBox),
            defaultValue: 0.0,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnTextScaleChanged);

        /// <summary>
        /// These backing fields are read by the drawing calls, so TextScale and ResizeBox take
        /// effect only on the next redraw.
        /// </summary>
        private double _textScale = 0;
        private bool _resize = false;
        private bool _selected = false;
        private bool _error = false;
        private string _text = null;

        /// <summary>
        /// Text is drawn at scale 2, the default of every OSMethods drawing call.
        /// </summary>
        public MessageBox()
        {
            InitializeComponent();
            TextScale = 2;
        }

        private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as MessageBox).Text = newValue?.ToString();
        }

        private static void OnSelectedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as MessageBox).Selected = (bool)newValue;
        }

        private static void OnErrorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as MessageBox).Error = (bool)newValue;
        }

        private static void OnResizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as MessageBox).ResizeBox = (bool)newValue;
        }

        private static void OnTextScaleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as MessageBox).TextScale = (double)newValue;
        }

        /// <summary>
        /// Fade duration in milliseconds, used for both fading in and fading out.
        /// </summary>
        private uint FadeTime { get { return 150; }}
        public bool EnableFading { get; set; }
        public bool BottomMount { get; set; }
        public bool BorderEnabled { get; set; }

        public double TextScale {
            get{ return _textScale; }
            set { _textScale = value; }
        }

        public bool ResizeBox
        {
            get { return _resize; }
            set { _resize = value; }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                // The highlight colour is chosen so that Error outranks Selected: selected with no
                // error gives yellow, any error gives red, and otherwise no colour is passed. The
                // box is redrawn at its existing size and never resized here.
                _selected = value;
                (_, _, var iSource) = !BorderEnabled ? MainPage.methods.DrawTextAsStream(_text, TextScale, (Selected && !Error) ? Color.Yellow : (Error ? Color.Red : null)) : MainPage.methods.DrawMessageBoxAsStream(_text, TextScale, (Selected && !Error) ? Color.Yellow : (Error ? Color.Red : null));
                Device.BeginInvokeOnMainThread(() => { MessageImageBox.Source = iSource; });
            }
        }
        public bool Error
        {
            get { return _error; }
            set
            {
                // Only the red error tint is considered here, so clearing Error on a selected box
                // draws it uncoloured until Selected or Text is set again.
                _error = value;
                (_, _, var iSource) = !BorderEnabled ? MainPage.methods.DrawTextAsStream(_text, TextScale, Error ? Color.Red : null) : MainPage.methods.DrawMessageBoxAsStream(_text, TextScale, Error ? Color.Red : null);
                Device.BeginInvokeOnMainThread(() => { MessageImageBox.Source = iSource; });
            }
        }
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                // There are three drawing cases. With ResizeBox and BorderEnabled, the box is
                // sized to fit the text and the drawing call returns the size. With BorderEnabled
                // alone, the box is drawn at the view's current Width and Height truncated to int
                // (for example 300.7 becomes 300). Without a border, plain text is drawn and
                // reports its own size.
                var (width, height, iSource) = (ResizeBox && BorderEnabled) ? MainPage.methods.DrawMessageBoxAsStream(_text, TextScale, (Selected && !Error) ? Color.Yellow : (Error ? Color.Red : null)) : (BorderEnabled ? (Width, Height, MainPage.methods.DrawMessageBoxAsStream(_text, (int)Width, (int)Height, TextScale, (Selected && !Error) ? Color.Yellow : (Error ? Color.Red : null))) : MainPage.methods.DrawTextAsStream(_text, TextScale, (Selected && !Error) ? Color.Yellow : (Error ? Color.Red : null)));
                var textExists = !string.IsNullOrEmpty(_text);
                // When fading, a message with text is installed and sized first and then faded in,
                // while an empty message is faded out first and only then hidden and replaced.
                if (EnableFading)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (textExists)
                        {
                            MessageImageBox.Source = iSource;
                            WidthRequest = width;
                            HeightRequest = height;
                            if (AlwaysCenterX)
                                CenterX();
                            if (AlwaysCenterY)
                                CenterY();
                            // Opacity is first set to 0 at once, then the box is shown and faded
                            // to 1 over FadeTime, so every new message fades in, even if the box
                            // was already showing.
                            await this.FadeTo(0, 0, Easing.SinOut);
                            IsVisible = true;
                            await this.FadeTo(1.0, FadeTime, Easing.SinIn);
                        }
                        else
                        {
                            // Opacity is forced to 1 at once so the fade-out always starts from
                            // fully shown.
                            await this.FadeTo(1.0, 0, Easing.SinIn);
                            await this.FadeTo(0, FadeTime, Easing.SinOut);
                            IsVisible = false;
                            MessageImageBox.Source = iSource;
                            WidthRequest = width;
                            HeightRequest = height;
                            if (AlwaysCenterX)
                                CenterX();
                            if (AlwaysCenterY)
                                CenterY();
                        }
                    });
                }
                else
                {
                    // Without fading, the new size is applied only when ResizeBox is set, and
                    // visibility simply follows whether any text exists.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MessageImageBox.Source = iSource;
                        if (ResizeBox)
                        {
                            WidthRequest = width;
                            HeightRequest = height;
                        }
                        if (AlwaysCenterX)
                            CenterX();
                        if (AlwaysCenterY)
                            CenterY();
                        IsVisible = textExists;
                    });
                }
            }
        }
        public bool AlwaysCenterX { get; set; }
        public bool AlwaysCenterY { get; set; }


        /// <summary>
        /// These helpers resolve the file as the current directory, then folder, then filename, and
        /// hand the path to the matching decoder.
        /// </summary>
        public ImageSource DecodePNGAsStream(string folder, string filename)
        {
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
        /// Shifts the view left by half its requested width. For example, a WidthRequest of 200
        /// gives a TranslationX of -100, so the view is centred on its layout position.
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
        /// When not resizing to fit the text, the view takes its parent's size (or keeps its own
        /// when the parent is not a VisualElement) and lays itself out again. Reassigning Text then
        /// reruns the setter, so a bordered box is redrawn at the new Width and Height.
        /// </summary>
        public void OnLayoutChanged(object sender, EventArgs e)
        {
            if (!ResizeBox)
            {
                WidthRequest = (Parent as VisualElement)?.Width ?? Width;
                HeightRequest = (Parent as VisualElement)?.Height ?? Height;
                InvalidateLayout();
                ForceLayout();
                UpdateChildrenLayout();
                Text = Text;
            }
        }

        /// <summary>
        /// A length of zero or more is a delay in milliseconds, and a negative length waits for
        /// Enter instead. Wait() blocks the calling thread until the whole sequence, including the
        /// hide, has finished.
        /// </summary>
        public void Show(string message, int length)
        {
            Text = message;
            Task.Run(async () =>
            {
                if (length >= 0)
                    await Task.Delay(length);
                else
                    await MainPage.methods.EnterKeyPressed();
                // Setting empty text hides the view, either at once or after the fade-out, through
                // a callback queued to the main thread.
                Text = "";
                // Spins until that queued main-thread callback has actually set IsVisible to
                // false.
                await Task.Run(() => { while (IsVisible) ; });
            }).Wait();
        }

        /// <summary>
        /// Cancels any running "Scale" animation, then commits a zero-length animation that snaps
        /// the scale back to 1.
        /// </summary>
        public void StopAnimate()
        {
            this.AbortAnimation("Scale");
            var a = new Animation(d => Scale = d, Scale, 1, Easing.SinOut);
            a.Commit(this, "Scale", length: 0, repeat: () => false);
        }
        public void Animate()
        {
            // This parent animation's own callback has no effect and only groups the two child
            // animations.
            var a = new Animation(d => d.ToString(), 0, 2, null, null);
            var in1 = new Animation(d => Scale = d, 0.75, 1, Easing.SinIn);
            var out1 = new Animation(d => Scale = d, 1, 0.75, Easing.SinOut);
            // Within each 500 ms cycle, the first half shrinks the scale from 1 to 0.75 and the
            // second half grows it back to 1.
            a.Add(0, 0.5, out1);
            a.Add(0.5, 1, in1);
            a.Commit(this, "Scale", length: 500);
            // The pulse repeats for as long as IsVisible is true, so hiding the view ends it after
            // the current cycle.
            this.Animate("Scale", a, length: 500, repeat: () => IsVisible);
        }

    }

}

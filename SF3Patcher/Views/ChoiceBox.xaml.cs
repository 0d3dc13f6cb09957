/*
 * A two-position on/off toggle view: a knob image slides along a bar image, and the OffBox and
 * OnBox Selected flags record which end it rests on. Binding a ListBoxModel gives the model a
 * back-reference to this control and sets the starting side from the model's Enabled flag. Mouse
 * events arrive with window coordinates and are hit-tested against screen rectangles built by
 * walking the parent chain; each computed rectangle is also written to one of two nullable cache
 * fields. Releasing the button over the toggle animates the knob to the other end. Moving the
 * pointer over the StackLayout four levels up sets the Selected flag of a MessageBox found by
 * name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Xamarin.Forms;

namespace SF3Patcher.Views
{
    [DesignTimeVisible(false)]
    public partial class ChoiceBox : ContentView
    {
        public bool? result = null;
        public MessageBox MessageImageBox;

        // Absolute Point Caches
        public Rect? AbsolutePointCache = null;
        public Rect? AbsolutePointParentCache = null;

        public ChoiceBox()
        {
            InitializeComponent();
            LoadGraphics();
            LayoutChanged += OnLayoutChanged;
        }

        public bool Selected => OnBox.Selected;
        public static readonly BindableProperty SourceProperty =
          BindableProperty.Create("Source", typeof(ListBoxModel), typeof(ListBoxModel), null, BindingMode.OneWay, null, OnSourceChanged);
        public ListBoxModel Source { get { return (ListBoxModel)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        public bool AlwaysCenterX { get; set; }
        public bool AlwaysCenterY { get; set; }
        /// <summary>
        /// Expects a non-null ListBoxModel, since it is cast and dereferenced without a check.
        /// </summary>
        private static void OnSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = ((ChoiceBox)bindable);
            ((ListBoxModel)newValue).ChoiceBoxControl = control;
            // Requires Choice to sit exactly four parents below an element whose name scope
            // contains MessageImageBox; OnMouseMove writes to the result unconditionally.
            control.MessageImageBox = (MessageBox)control.Choice.Parent.Parent.Parent.Parent.FindByName("MessageImageBox");
            // A disabled model starts on the left: Enabled false gives goLeft true, so OffBox is
            // selected and OnBox is not.
            bool goLeft = !((ListBoxModel)newValue).Enabled;
            Device.BeginInvokeOnMainThread(() =>
            {
                control.OffBox.Selected = goLeft;
                control.OnBox.Selected = !goLeft;
            });
            control.AbsolutePointParentCache = null;
            control.AbsolutePointCache = null;
        }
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
        public void CenterX()
        {
            // Shifts left by half the requested width, so with WidthRequest 200 the view moves by
            // -100 and its X marks its center.
            TranslationX = -WidthRequest / 2;
        }
        public void CenterY()
        {
            TranslationY = -HeightRequest / 2;
        }
        public void LayoutInvalidate()
        {
            InvalidateLayout();
            ForceLayout();
            UpdateChildrenLayout();
            // Reset Absolute Point Caches
            AbsolutePointCache = null;
            AbsolutePointParentCache = null;
        }
        public void OnKeyDown(object sender, Char keycode)
        {
        }
        public void OnKeyUp(object sender, Char keycode)
        {
        }
        private void LoadGraphics()
        {
            InvalidateLayout();

            bar.Source = Path.Combine(Directory.GetCurrentDirectory(), "Background", "bar.png");
            knob.Source = Path.Combine(Directory.GetCurrentDirectory(), "Background", "knob.png");

            ForceLayout();
            UpdateChildrenLayout();
        }
        public void OnLayoutChanged(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                InvalidateLayout();
                if (AlwaysCenterX) { CenterX(); }
                if (AlwaysCenterY) { CenterY(); }
                ForceLayout();
                UpdateChildrenLayout();
                // Set View Absolute Values
                AbsolutePoint(Choice, ref AbsolutePointCache);
                AbsolutePoint((StackLayout)Choice.Parent.Parent.Parent.Parent, ref AbsolutePointParentCache);

                // The knob rests at 0 when OffBox is selected and at slBar.Width otherwise;
                // BarGestureRecognizer_Clicked acts only at exactly these two positions.
                knob.TranslationX = OffBox.Selected ? 0 : slBar.Width;
            });
        }
        public bool OnMouseDown(object sender, float x, float y)
        {
            // A 1x1 rectangle at the pointer turns the hit test into a point-in-rectangle check.
            // Only the release switches, so a held click switches once.
            if (AbsolutePoint(Choice, ref AbsolutePointCache).IntersectsWith(new Rect(x, y, 1, 1)))
            {
                return true;
            }
            return false;
        }
        public bool OnMouseUp(object sender, float x, float y)
        {
            if (AbsolutePoint(Choice, ref AbsolutePointCache).IntersectsWith(new Rect(x, y, 1, 1)))
            {
                BarGestureRecognizer_Clicked(sender, null);
                return true;
            }
            return false;
        }
        public bool OnMouseMove(object sender, float x, float y)
        {
            var bounds = AbsolutePoint((StackLayout)Choice.Parent.Parent.Parent.Parent, ref AbsolutePointParentCache);
            bool hover = bounds.IntersectsWith(new Rect(x, y, 1, 1));
            // The flag is written only when hover differs, so repeated moves inside or outside set
            // it once.
            if (MessageImageBox.Selected != hover)
                MessageImageBox.Selected = hover;
            return hover;
        }
        /// <summary>
        /// Adds X plus TranslationX for the view and for each ancestor, and subtracts the scroll
        /// offset of each ScrollView ancestor. Example: view X 10, StackLayout parent X 50,
        /// ScrollView grandparent X 0 scrolled by 30 gives 10 + 50 - 30 + 0 = 30. The size comes
        /// from the view's own Width and Height, and the cache is overwritten on every call.
        /// </summary>
        public Rect AbsolutePoint(VisualElement view, ref Rect? cache)
        {
            var x = view.X + view.TranslationX;
            var y = view.Y + view.TranslationY;
            var parent = view.ParentView;
            while (parent != null)
            {
                if (parent is ScrollView scroll)
                {
                    x -= scroll.ScrollX;
                    y -= scroll.ScrollY;
                }
                x += parent.X + parent.TranslationX;
                y += parent.Y + parent.TranslationY;
                parent = parent.ParentView;
            }
            cache = new Rect(x, y, view.Width, view.Height);
            return ((Rect)cache);
        }
        public void BarGestureRecognizer_Clicked(object sender, EventArgs e)
        {
            // If slBar.Width is 0, both tests match and goLeft takes precedence.
            bool goLeft = knob.TranslationX == slBar.Width;
            bool goRight = knob.TranslationX == 0;
            // While the animation is running the knob lies between the two ends, so clicks made
            // then are ignored.
            if (!goLeft && !goRight) { return; }
            OffBox.Selected = goLeft;
            OnBox.Selected = !goLeft;
            // d runs from 0 to 1 over 125 ms with a 16 ms step. Going left moves the knob from
            // slBar.Width to 0, and going right moves it from 0 to slBar.Width.
            this.Animate("Translate", new Animation(d => knob.TranslationX = goLeft ? slBar.Width - slBar.Width * d : slBar.Width * d), 16, 125, Easing.CubicInOut);
        }
    }
}

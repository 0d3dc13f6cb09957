/*
 * Shows an animated GIF inside a Xamarin.Forms image by decoding a file source into frames and
 * swapping the displayed source one frame at a time. Setting Source to a file source loads the
 * frames, and Play starts a Forms animation whose progress value chooses the current frame.
 * Looping plays until Reset, while non-looping playback counts repeats through a shared counter.
 * Reset stops the animation and shows the first frame again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SF3Patcher.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [System.ComponentModel.DesignTimeVisible(false)]
    public partial class AnimatedGIF : Xamarin.Forms.Image
    {
        List<byte[]> frames = new List<byte[]>();
        /// <summary>
        /// When true, the repeat counter is never checked, so the animation runs until Reset stops
        /// it.
        /// </summary>
        public bool Looping { get; set; } = true;
        public uint AnimationRate { get; set; } = 100;

        public AnimatedGIF()
        {
            this.InputTransparent = true;
        }
        /// <summary>
        /// Only false has an effect. It calls Reset, and true is ignored.
        /// </summary>
        public bool Playing { set { if (!value) Reset(); } }
        public int RepeatCount { get; set; }
        int _repeatCount { get; set; }
        [TypeConverter(typeof(ImageSourceConverter))]
        public new ImageSource Source
        {
            get
            {
                return base.Source;
            }

            set
            {
                // Only file sources are decoded into frames.
                if (value is FileImageSource source)
                    LoadFrames(source.File);
                // Frames are loaded before the base source changes, so they are ready when the
                // image updates.
                base.Source = value;
            }
        }
        public bool IsPlaying { get; private set; }
        public void Play(Action<double, bool> finished = null)
        {
            // Repeats are added to any that remain, even if already playing.
            if (_repeatCount < 0) _repeatCount = 0;
            _repeatCount += RepeatCount;
            if (IsPlaying)
                return;

            IsPlaying = true;
            Animate(finished);
        }
        public void Reset()
        {
            IsPlaying = false;
            this.AbortAnimation("Animate GIF");
            // Needs at least one decoded frame. This is a stream source, so it does not reload
            // frames.
            Source = ImageSource.FromStream(() => { return new MemoryStream(frames[0]); });
        }
        protected List<ImageSource> list => frames.Select(f => ImageSource.FromStream(() => { return new MemoryStream(f); }  )).ToList();
        void Animate(Action<double, bool> finished = null)
        {
            bool ended = false;
            this.AbortAnimation("Animated GIF");
            this.Animate("Animate GIF", d =>
             {
                 // Maps progress d (0 to 1) to a frame index, clamped to the last frame. With 5
                 // frames, d = 0.5 gives 2 and d = 1 gives 4.
                 var frm = (int)Math.Min(d * list.Count, list.Count - 1);
                 var s = list[frm];

                 if (Source != s)
                 {
                     // Source is a bindable property, so it is changed on the UI thread.
                     Device.BeginInvokeOnMainThread(() => Source = s);
                 }
                 // The ended flag stops one pass from being counted twice while d stays at 1.
                 if (d >= 1 && !Looping && !ended)
                 {
                     // Each finished pass lowers the counter. Playback continues while it was
                     // non-negative and stops at the first pass end that finds it below zero.
                     IsPlaying = _repeatCount >= 0;
                     _repeatCount--;
                 }
                 ended = (d == 1);
                 }, AnimationRate, AnimationRate * (uint)list.Count, null, finished, () => IsPlaying);
        }
        void LoadFrames(string filename)
        {
            frames = MainPage.methods.DecodeGIF(filename);  
        }
    }
}

// STAND-IN: Xamarin.Forms' platform services (what Forms.Init of a real platform package sets up),
// for running the shared Forms app on .NET without WPF: one main thread that runs what is posted
// to it, the animation ticker, timers and the system resources Application asks for.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    public class StandInPlatformServices : IPlatformServices, ISystemResourcesProvider
    {
        static StandInPlatformServices instance;
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread mainThread;

        StandInPlatformServices()
        {
            mainThread = new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                }
            }) { IsBackground = true, Name = "Main thread" };
            mainThread.Start();
        }

        /// <summary>
        /// Sets up the stand-in once per process, as Forms.Init does.
        /// </summary>
        public static void Init()
        {
            lock (typeof(StandInPlatformServices))
            {
                if (instance != null) return;
                instance = new StandInPlatformServices();
                Device.PlatformServices = instance;
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(instance);
            }
        }

        /// <summary>
        /// Runs the function on the main thread and waits for its result.
        /// </summary>
        public static T OnMainThread<T>(Func<T> function) => Device.InvokeOnMainThreadAsync(function).Result;

        /// <summary>
        /// Plays a renderer's part on the main thread: marks the view and every view added below it
        /// as having a platform, which Forms needs before it lays views out, then lays it out. Its
        /// scroll views answer scroll requests.
        /// </summary>
        public static void Render(VisualElement view, Rectangle bounds)
        {
            OnMainThread(() =>
            {
                EnablePlatform(view);
                view.DescendantAdded += (sender, e) => EnablePlatform(e.Element);
                view.Layout(bounds);
                return view;
            });
        }

        static void EnablePlatform(Element element)
        {
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            if (element is IScrollViewController scroll)
            {
                scroll.ScrollToRequested -= OnScrollToRequested;
                scroll.ScrollToRequested += OnScrollToRequested;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                EnablePlatform(child);
        }

        /// <summary>
        /// Answers a scroll request as a renderer does: the element's position or the requested
        /// one, kept within the content.
        /// </summary>
        static void OnScrollToRequested(object sender, ScrollToRequestedEventArgs e)
        {
            var view = (ScrollView)sender;
            var controller = (IScrollViewController)view;
            var point = e.Mode == ScrollToMode.Element ? controller.GetScrollPositionForElement((VisualElement)e.Element, e.Position) : new Point(e.ScrollX, e.ScrollY);
            controller.SetScrolledPosition(Math.Max(0, Math.Min(point.X, view.ContentSize.Width - view.Width)), Math.Max(0, Math.Min(point.Y, view.ContentSize.Height - view.Height)));
            controller.SendScrollFinished();
        }

        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;
        public string RuntimePlatform => "WPF";
        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action) => queue.Add(action);

        public Ticker CreateTicker() => new StandInTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        /// <summary>
        /// Nothing is rendered natively, so a view without a size request measures as empty.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException(uri.ToString());

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => Console.WriteLine(uri);

        public void QuitApplication() { }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        /// <summary>
        /// Sends the animation signal every 16 ms on the main thread while animations run.
        /// </summary>
        class StandInTicker : Ticker
        {
            volatile int generation;

            /// <summary>
            /// Ticks from a thread of its own, as a window's timer does, so a busy thread pool
            /// can't hold animations back.
            /// </summary>
            protected override void EnableTimer()
            {
                int mine = ++generation;
                new Thread(() =>
                {
                    for (Thread.Sleep(16); mine == generation; Thread.Sleep(16))
                        Device.BeginInvokeOnMainThread(() => SendSignals());
                }) { IsBackground = true, Name = "Ticker" }.Start();
            }

            protected override void DisableTimer() => generation++;
        }
    }
}

using Xamarin.Forms;

namespace SF3Patcher
{
    /// <summary>
    /// The Forms application a host window loads: its page runs the session, and the host's
    /// input is passed on to the page.
    /// </summary>
    public class App : Application
    {
        readonly Views.MainPage page;

        public App(OSMethods methods)
        {
            MainPage = page = new Views.MainPage(methods);
        }

        public void OnKeyDown(object sender, char keycode) => page.OnKeyDown(sender, keycode);
        public void OnKeyUp(object sender, char keycode) => page.OnKeyUp(sender, keycode);
        public void OnMouseDown(object sender, float x, float y) => page.OnMouseDown(sender, x, y);
        public void OnMouseUp(object sender, float x, float y) => page.OnMouseUp(sender, x, y);
        public void OnMouseMove(object sender, float x, float y) => page.OnMouseMove(sender, x, y);
        public void OnMouseWheel(object sender, int delta) => page.OnMouseWheel(sender, delta);
    }
}

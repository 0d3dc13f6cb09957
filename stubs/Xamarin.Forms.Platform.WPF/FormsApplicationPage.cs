// STAND-IN (compile only): the part of the Xamarin.Forms.Platform.WPF package that MainWindow
// calls, so the WPF head builds where that package is not served. WPF does not run on such a
// machine; on Windows the head references the real package instead.
namespace Xamarin.Forms.Platform.WPF
{
    public class FormsApplicationPage : System.Windows.Window
    {
        public void LoadApplication(Xamarin.Forms.Application application)
        {
            Xamarin.Forms.Application.Current = application;
        }
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init()
        {
        }
    }
}

using System.Collections.Generic;
using Xamarin.Forms;
namespace SF3Patcher.Views
{
    public partial class ListBox : ContentView
    {
        public bool AlwaysCenterX { get; set; }
        public bool AlwaysCenterY { get; set; }
        public bool EnableFading { get; set; }
        public void Setup(List<ListBoxModel> a, List<ListBoxModel> b, List<ListBoxModel> c, List<ListBoxModel> d, string p, string q) { }
        public bool ErrorCheck() => false;
        public void Show() { }
        public void OnKeyDown(object sender, char keycode) { }
        public void OnKeyUp(object sender, char keycode) { }
        public void OnMouseDown(object sender, float x, float y) { }
        public void OnMouseUp(object sender, float x, float y) { }
        public void OnMouseMove(object sender, float x, float y) { }
        public void OnMouseWheel(object sender, int delta) { }
    }
}

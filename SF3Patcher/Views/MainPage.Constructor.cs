/*
 * Constructs the Xamarin.Forms content page, whose only construction step is calling
 * InitializeComponent.
 */
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SF3Patcher.Views
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}

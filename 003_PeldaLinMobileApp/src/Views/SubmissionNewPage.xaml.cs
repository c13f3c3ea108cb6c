using PeldaLin.MobileApp.Interfaces;
using PeldaLin.MobileApp.Models;
using PeldaLin.MobileApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubmissionNewPage : ContentPage
    {
        /// <summary>
        /// BindingContext must be a SubmissionNewViewModel, since the XAML compiles its bindings
        /// against it.
        /// </summary>
        public SubmissionNewPage()
        {
            InitializeComponent();
        }
    }
}

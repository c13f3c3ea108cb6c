/*
 * Binds the page to the given view model and passes the page's appearing and disappearing events
 * on to that model.
 */
using PeldaLin.MobileApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubmissionResultPage : ContentPage
    {
        public SubmissionResultPage(SubmissionResultViewModel model)
        {
            InitializeComponent();

            // The overrides below cast BindingContext to ViewModelBase, so setting it to null or
            // to another type makes them throw.
            BindingContext = model;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ((ViewModelBase)BindingContext).Appearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            ((ViewModelBase)BindingContext).Disappearing();
        }
    }
}

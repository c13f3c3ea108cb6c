/*
 * Settings screen that takes its view model from Ioc and passes its appearing and disappearing
 * events on to it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PeldaLin.MobileApp.ViewModels;

namespace PeldaLin.MobileApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            InitializeComponent();

            this.BindingContext = Ioc.Resolve<SettingsViewModel>();
        }

        protected override void OnAppearing()
        {
            // The binding context must still be a ViewModelBase here, or this cast throws.
            base.OnAppearing();
            ((ViewModelBase)this.BindingContext).Appearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ((ViewModelBase)this.BindingContext).Disappearing();
        }
    }
}

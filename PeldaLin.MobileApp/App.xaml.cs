/*
 * Chooses the app's first screen: a disclaimer on first run, otherwise the main page inside a
 * navigation bar styled from app resources.
 */
using PeldaLin.MobileApp.Services;
using PeldaLin.MobileApp.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            // Runs before the settings service is resolved below from the same Ioc class.
            Ioc.Initialise();


            var settingsService = Ioc.Resolve<ISettingsService>();

            if (settingsService.FirstTime)
            {
                MainPage = new DisclaimerPage();
            }
            else
            {
                // The primary_dark key must exist in the resources loaded by InitializeComponent,
                // or the indexer throws.
                MainPage = new NavigationPage(new MainPage())
                {
                    BarBackgroundColor = (Color)Current.Resources["primary_dark"],
                    BarTextColor = Color.White
                };
            }
        }

        protected override void OnStart()
        {
        }

        protected override async void OnSleep()
        {


        }

        protected override void OnResume()
        {
        }
    }
}

/*
 * Handles acceptance of the disclaimer. Agreeing clears the stored first-time flag and replaces
 * the app's root page with a navigation page around the main page, with the bar coloured from the
 * primary_dark resource.
 */
using Xamarin.Forms;
using PeldaLin.MobileApp.Views;
using PeldaLin.MobileApp.Services;

namespace PeldaLin.MobileApp.ViewModels
{
    public class DisclaimerViewModel : ViewModelBase
    {
        private ISettingsService _settingsService;
        private bool _processing;

        public DisclaimerViewModel(IDataService dataService, IAnalyticsService analyticsService, ISettingsService settingsService) : base(dataService, analyticsService, "Disclaimer")
        {
            _settingsService = settingsService;
        }

        public Command AgreeCommand => new Command(() =>
        {
            // _processing is set on the first tap and never cleared, so further taps before the
            // page is replaced do nothing.
            if (_processing) return;
            _processing = true;

            _settingsService.FirstTime = false;

            Xamarin.Forms.Application.Current.MainPage = new NavigationPage(new MainPage()) { BarBackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["primary_dark"], BarTextColor = Color.White };
        });
    }
}

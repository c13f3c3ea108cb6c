/*
 * Home screen view model that only passes its services and the "Home" page name to the base class.
 */
using PeldaLin.MobileApp.Services;

namespace PeldaLin.MobileApp.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        public HomeViewModel(IDataService dataService, IAnalyticsService analyticsService) : base(dataService, analyticsService, "Home")
        {
        }
    }
}

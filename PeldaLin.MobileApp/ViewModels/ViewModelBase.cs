/*
 * Keeps the data and analytics services for derived view models and raises PropertyChanged by
 * property name; Appearing reports the screen name to analytics, and Disappearing does nothing.
 */
using System.ComponentModel;
using PeldaLin.MobileApp.Services;

namespace PeldaLin.MobileApp.ViewModels
{
    /// <summary>
    /// Shared services and change notification for the view models; pages forward their
    /// appearing and disappearing here.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        protected IDataService _dataService;
        protected IAnalyticsService _analyticsService;
        private string _screenName;

        public ViewModelBase(IDataService dataService, IAnalyticsService analyticsService, string screenName)
        {
            _dataService = dataService;
            _analyticsService = analyticsService;
            _screenName = screenName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            // The name must match the property exactly for bindings to refresh; with no subscriber
            // nothing happens.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void Appearing()
        {
            // Overrides must call the base method, or the screen is not reported.
            _analyticsService.SetScreen(_screenName);
        }

        public virtual void Disappearing()
        {
        }
    }
}

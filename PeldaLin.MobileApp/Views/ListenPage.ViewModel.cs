/*
 * Gives ListenPage typed access to its ListenViewModel by reading BindingContext once and caching
 * it.
 */
using PeldaLin.MobileApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp.Views
{
    public partial class ListenPage : ContentPage
    {
        private ListenViewModel _viewModel;
        /// <summary>
        /// A non-ListenViewModel context yields null and is re-read next time; later BindingContext
        /// changes are ignored once cached.
        /// </summary>
        public ListenViewModel ViewModel => _viewModel ?? (_viewModel = BindingContext as ListenViewModel);
    }
}

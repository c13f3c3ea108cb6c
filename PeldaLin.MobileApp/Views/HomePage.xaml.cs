/*
 * Home page that takes its view model from Ioc and, through event handlers, moves the enclosing
 * tabbed page to another tab.
 */
using PeldaLin.MobileApp.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HomePage : ContentPage
	{
		public HomePage()
		{
			InitializeComponent();
			BindingContext = Ioc.Resolve<HomeViewModel>();
		}
        
        /// <summary>
        /// Needs the page's Parent to be a TabbedPage; otherwise the cast throws. Index 1 selects
        /// the second child.
        /// </summary>
        void SelectListenTab(object sender, EventArgs e)
        {
            ((TabbedPage)Parent).CurrentPage = ((TabbedPage)Parent).Children[1];
        }

        /// <summary>
        /// Index 2 selects the third child, so the TabbedPage needs at least three.
        /// </summary>
        void SelectSubmitTab(object sender, EventArgs e)
        {
            ((TabbedPage)Parent).CurrentPage = ((TabbedPage)Parent).Children[2];
        }
    }
}

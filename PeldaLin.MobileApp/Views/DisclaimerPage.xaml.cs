/*
 * Builds the disclaimer page from its compiled XAML, then binds it to a DisclaimerViewModel
 * obtained from Ioc.Resolve.
 */
using PeldaLin.MobileApp.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DisclaimerPage
		: ContentPage
	{
        public DisclaimerPage()
		{
			this.InitializeComponent();
			this.BindingContext = Ioc.Resolve<DisclaimerViewModel>();
		}
	}
}

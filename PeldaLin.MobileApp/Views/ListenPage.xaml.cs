/*
 * Shows the listen screen: it gets its view model from Ioc, scrolls the data view back to the top
 * whenever Data_Show changes, and passes page appearing and disappearing on to the view model.
 */
using PeldaLin.MobileApp.ViewModels;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ListenPage : ContentPage
	{
		public ListenPage()
		{
			InitializeComponent();

			BindingContext = Ioc.Resolve<ListenViewModel>();

			((ListenViewModel)BindingContext).PropertyChanged += async (s, e) =>
			{
				// Only Data_Show changes reset the scroll position; other property notifications
				// are ignored.
				if (e.PropertyName == nameof(ListenViewModel.Data_Show))
				{
					await MainThread.InvokeOnMainThreadAsync(async () =>
					{
						// Runs on the main thread whichever thread raised the notification; false
						// jumps to the top without animation.
						await DataScroll.ScrollToAsync(0, 0, false);
					});
				}
			};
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

		/// <summary>
		/// Removing focus ends editing once the user completes input.
		/// </summary>
		private void Editor_Completed(object sender, EventArgs e)
		{
			((Editor)sender).Unfocus();
		}
	}
}

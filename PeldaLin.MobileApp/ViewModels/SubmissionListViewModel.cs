/*
 * Drives the submissions screen: each time the page appears, or the user retries or refreshes, it
 * downloads the user's profile through the data service and turns it into visibility flags, an
 * error text and a list of submission view models. LoadDataAsync is the single path that sets this
 * state, and UpdateEverything then tells the bindings. Server replies asking for an app update or
 * reporting an unknown account get an alert on the main thread before falling back to the error
 * view. The navigation commands push result, new-submission and settings pages, and use the
 * profile from the last successful load.
 */
using PeldaLin.Common;
using PeldaLin.Common.Data;
using PeldaLin.Common.Exceptions;
using PeldaLin.MobileApp.Properties;
using PeldaLin.MobileApp.Services;
using PeldaLin.MobileApp.Views;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace PeldaLin.MobileApp.ViewModels
{
	public class SubmissionListViewModel : ViewModelBase
	{
		private UserData _userData;

		/// <summary>
		/// Starts true so the loading view is the first thing shown, before the first load has run.
		/// </summary>
		public bool ShowLoading { get; set; } = true;

		public SubmissionListViewModel(IDataService dataService, IAnalyticsService analyticsService) : base(dataService, analyticsService, "Submission")
		{
		}

		public bool ShowError { get; set; } = false;
		public bool ShowContent { get; set; } = false;

		public bool ShowSubmissions { get; set; } = false;
		public bool ShowNoSubmissions { get; set; } = false;
		public bool ShowNoSubmissionsAvailable { get; set; } = false;
		public bool ShowNewSubmission { get; set; } = false;

		public string Error_Text { get; set; }

		public System.Collections.Generic.List<SubmissionResultViewModel> Submissions { get; set; }

		/// <summary>
		/// Each read of this property builds a new Command, and running it repeats the full load,
		/// the same as Command_Refresh.
		/// </summary>
		public Command Command_ErrorRetry
		{
			get
			{
				return new Command(async () =>
				{
					await LoadDataAsync();
				});
			}
		}

		public Command Command_Refresh
		{
			get
			{
				return new Command(async () =>
				{
					await LoadDataAsync();
				});
			}
		}

		public Command Command_DeleteSubmission
		{
			get
			{
				return new Command<SubmissionResultViewModel>(async (model) =>
				{
				});
			}
		}

		public Command Command_ViewSubmission
		{
			get
			{
				return new Command<SubmissionResultViewModel>(async (model) =>
				{
					// Looking at the top of the navigation stack keeps repeated taps from pushing
					// a second result page on top of one that is already open.
					var currentPage = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
					if (!(currentPage is SubmissionResultPage))
					{
						await Application.Current.MainPage.Navigation.PushAsync(new SubmissionResultPage(model));
					}
				});
			}
		}

		public Command Command_NewSubmission
		{
			get
			{
				return new Command(async () =>
				{
					var currentPage = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
					if (!(currentPage is SubmissionNewPage))
					{
						// _userData is null until a load succeeds, and again after a failed one,
						// so the new page may get null.
						await Application.Current.MainPage.Navigation.PushAsync(new SubmissionNewPage(new SubmissionNewViewModel(_dataService, _analyticsService, _userData)));
					}
				});
			}
		}

		public Command Command_NewSubmissionPurchase
		{
			get
			{
				return new Command(async () =>
				{
				});
			}
		}

		public Command Command_ShowSettings
		{
			get
			{
				return new Command(async () =>
				{
					var currentPage = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
					if (!(currentPage is SettingsPage))
					{
						await Application.Current.MainPage.Navigation.PushAsync(new SettingsPage());
					}
				});
			}
		}

		public override void Appearing()
		{
			base.Appearing();

			// The task is discarded so Appearing returns at once while the load goes on.
			_ = LoadDataAsync();
		}

		private async Task LoadDataAsync()
		{
			// Resets every flag so that only the loading view stays visible, then raises the
			// change notifications before any network work starts.
			ShowContent = false;
			ShowLoading = true;
			ShowError = false;
			ShowSubmissions = false;
			ShowNoSubmissions = false;
			ShowNoSubmissionsAvailable = false;
			ShowNewSubmission = false;

			UpdateEverything();

			// Yielding makes the caller get control back before the profile request begins.
			await Task.Yield();

			// Stays the error text only if UserGetAsync returns null without throwing, since each
			// catch block replaces it.
			var errorMessage = "Unable to download user profile";
			try
			{
				_userData = await _dataService.UserGetAsync();
			}
			catch (APIStatusException aex) when (aex.StatusCode == APIStatusCodeEnum.UpdateApp)
			{
				bool openUpdatePage = false;
				await MainThread.InvokeOnMainThreadAsync(async delegate
				{
					openUpdatePage = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(
						Resources.General_Error_AppUpdateRequired_Title,
						Resources.General_Error_AppUpdateRequired_Message,
						Resources.General_Error_AppUpdateRequired_Accept,
						Resources.General_Error_AppUpdateRequired_Cancel
					);
				});
				// The update error view is shown whichever button the user pressed.
				if (openUpdatePage)
				{
					Ioc.Resolve<IReviewService>().OpenUpdatePage();
				}
				errorMessage = Resources.General_Error_AppUpdateRequired;
				_userData = null;

			}
			catch (APIStatusException aex) when (aex.StatusCode == APIStatusCodeEnum.UserNotFound)
			{
				bool accountReset = false;
				await MainThread.InvokeOnMainThreadAsync(async delegate
				{
					accountReset = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(
						Resources.General_Error_AccountNotFound_Title,
						Resources.General_Error_AccountNotFound_Message,
						Resources.General_Error_AccountNotFound_Accept,
						Resources.General_Error_AccountNotFound_Cancel
					);
				});
				if (accountReset)
				{
					// After the tokens are reset, the whole load runs again. The return stops this
					// call from overwriting the state the nested load set, and the cycle repeats
					// for as long as the user keeps accepting.
					await _dataService.UserResetTokensAsync();
					await LoadDataAsync();
					return;
				}
				else
				{
					_userData = null;
					errorMessage = Resources.General_Error_AccountNotFound;
				}
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
				_userData = null;
			}

			if (_userData == null)
			{
				Error_Text = errorMessage;
				ShowError = true;
				ShowLoading = false;
				UpdateEverything();
				return;
			}

			ShowContent = true;
			Submissions = _userData.Submissions.Select(m => new SubmissionResultViewModel(_dataService, _analyticsService, m)).ToList();
			ShowLoading = false;

			// With no submissions and SubmissionAvailable 0, ShowNoSubmissions and
			// ShowNoSubmissionsAvailable are true and ShowNewSubmission is false. With
			// SubmissionAvailable 2, ShowNewSubmission becomes true.
			ShowSubmissions = Submissions.Any();
			ShowNoSubmissions = !Submissions.Any();
			ShowNoSubmissionsAvailable = _userData.SubmissionAvailable <= 0;
			ShowNewSubmission = !ShowNoSubmissionsAvailable;

			UpdateEverything();
		}

		/// <summary>
		/// The flag properties have plain setters that raise nothing, so every change has to be
		/// followed by a call here to reach the UI.
		/// </summary>
		private void UpdateEverything()
		{
			RaisePropertyChanged(nameof(ShowContent));
			RaisePropertyChanged(nameof(Error_Text));
			RaisePropertyChanged(nameof(ShowError));
			RaisePropertyChanged(nameof(ShowLoading));
			RaisePropertyChanged(nameof(Submissions));
			RaisePropertyChanged(nameof(ShowNoSubmissions));
			RaisePropertyChanged(nameof(ShowSubmissions));
			RaisePropertyChanged(nameof(ShowNoSubmissionsAvailable));
			RaisePropertyChanged(nameof(ShowNewSubmission));
		}
	}
}

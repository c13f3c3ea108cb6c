/*
 * Decides when to ask the user for a store review, using counters kept in Preferences.
 * RecordSuccessfulEvent raises a stored event count in the background. PromptForReview resets the
 * counters when the app version changes, counts distinct UTC days, and asks only once both
 * thresholds are met. On iOS it requests the platform review directly; on Android it shows a
 * confirmation alert at most once per 365 days and opens the store review page if accepted. Any
 * failure is reported to the analytics service and resets the counters.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PeldaLin.MobileApp.Services
{
	public class ReviewService : IReviewService
	{
		public const string APP_ID_ANDROID = "com.TelsaRen.PeldaLin";
		public const string APP_ID_IOS = "com.TelsaRen.PeldaLin";

		public const string SETTING_LASTREVIEWDATE = "Review_LastReviewDate";
		public const string SETTING_LASTOPENDATE = "Review_LastOpenDate";
		public const string SETTING_UNIQUEDAYCOUNT = "Review_UniqueDayCount";
		public const string SETTING_EVENTCOUNT = "Review_EventCount";
		public const string SETTING_VERSION = "Review_Version";

		public const int THRESHOLD_UNIQUEDAYCOUNT = 3;
		public const int THRESHOLD_EVENTCOUNT = 20;
		public const int THRESHOLD_LASTREVIEWDATE = 365;

		/// <summary>
		/// Per-instance flag, so the version comparison runs only on the first prompt of this
		/// service instance.
		/// </summary>
		bool _versionCheck = false;
		IAnalyticsService _analyticsService;

		public ReviewService(IAnalyticsService analyticsService)
		{
			_analyticsService = analyticsService;
		}

		/// <summary>
		/// Time of the last pass through the counting logic; MinValue lets the first call proceed.
		/// </summary>
		public DateTime _shownDate = DateTime.MinValue;

		public async Task PromptForReview()
		{
			try
			{
				if (!_versionCheck)
				{
					var currentVersion = AppInfo.VersionString;
					var savedVersion = Preferences.Get(SETTING_VERSION, "?");

					// A missing saved version reads as "?", so a first run also resets the
					// counters and stores the version.
					if (currentVersion != savedVersion)
					{
						Preferences.Set(SETTING_LASTOPENDATE, DateTime.MinValue);
						Preferences.Set(SETTING_UNIQUEDAYCOUNT, 0);
						Preferences.Set(SETTING_EVENTCOUNT, 0);
						Preferences.Set(SETTING_VERSION, currentVersion);
					}

					_versionCheck = true;
				}


				// At most one pass per 24 hours per instance: a call at 10:00 makes every call
				// until 10:00 the next day return at once.
				if (_shownDate.AddDays(1) > DateTime.UtcNow)
					return;
				_shownDate = DateTime.UtcNow;



				var uniqueDayCount = Preferences.Get(SETTING_UNIQUEDAYCOUNT, 0);
				var eventCount = Preferences.Get(SETTING_EVENTCOUNT, 0);

				// With no stored date the default is now, which is not before today's midnight, so
				// that open is not counted; after a reset, the stored MinValue makes the next call
				// count a day.
				var lastOpenDate = Preferences.Get(SETTING_LASTOPENDATE, DateTime.UtcNow);
				// Compares against the start of the current UTC day, so each day counts once: last
				// open yesterday at 23:00, today at 08:00, count goes up.
				if (lastOpenDate < DateTime.UtcNow.Date)
				{
					uniqueDayCount++;
					Preferences.Set(SETTING_LASTOPENDATE, DateTime.UtcNow);
					Preferences.Set(SETTING_UNIQUEDAYCOUNT, uniqueDayCount);
				}

				// Needs at least 3 counted days and 20 recorded events before any prompt.
				if (uniqueDayCount < THRESHOLD_UNIQUEDAYCOUNT)
					return;

				if(eventCount < THRESHOLD_EVENTCOUNT)
					return;

				await MainThread.InvokeOnMainThreadAsync(async () =>
				{
					if (Device.RuntimePlatform == Device.iOS)
					{
						Plugin.StoreReview.CrossStoreReview.Current.RequestReview();
					}
					else if (Device.RuntimePlatform == Device.Android)
					{
						var lastReviewDate = Preferences.Get(SETTING_LASTREVIEWDATE, DateTime.MinValue);
						// Android asks again only after 365 days; if the last ask was 100 days
						// ago, it returns.
						if (lastReviewDate.AddDays(THRESHOLD_LASTREVIEWDATE) > DateTime.UtcNow)
							return;

						// Stored before the alert, so a declined alert still starts the 365-day
						// wait.
						Preferences.Set(SETTING_LASTREVIEWDATE, DateTime.UtcNow);

						bool alertResult = false;
						await MainThread.InvokeOnMainThreadAsync(async () =>
						{
							alertResult = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Properties.Resources.Review_Prompt_Title, Properties.Resources.Review_Prompt_Message, Properties.Resources.Review_Prompt_Accept, Properties.Resources.Review_Prompt_Cancel);
						});
						if(alertResult)
							Plugin.StoreReview.CrossStoreReview.Current.OpenStoreReviewPage(APP_ID_ANDROID);
					}
				});
			}
			catch(Exception ex)
			{
				// The failure is tracked and the counters are cleared, so the thresholds must be
				// met again; the inner try keeps a failed reset from escaping.
				_analyticsService.TrackError(ex);
				try
				{
					Preferences.Set(SETTING_LASTOPENDATE, DateTime.MinValue);
					Preferences.Set(SETTING_UNIQUEDAYCOUNT, 0);
					Preferences.Set(SETTING_EVENTCOUNT, 0);
				}
				catch
				{
					//Ignore if unable to reset
				}
			}
		}

		/// <summary>
		/// The task is not awaited, so the caller returns before the store listing opens; other
		/// platforms do nothing.
		/// </summary>
		public void OpenUpdatePage()
		{
			MainThread.InvokeOnMainThreadAsync(() =>
			{
				if (Device.RuntimePlatform == Device.iOS)
				{
					Plugin.StoreReview.CrossStoreReview.Current.OpenStoreListing(APP_ID_IOS);
					return;
				}
				if (Device.RuntimePlatform == Device.Android)
					Plugin.StoreReview.CrossStoreReview.Current.OpenStoreListing(APP_ID_ANDROID);
			});
		}

		/// <summary>
		/// Works like OpenUpdatePage, but opens the review page instead of the listing.
		/// </summary>
		public void OpenReviewPage()
		{
			MainThread.InvokeOnMainThreadAsync(() =>
			{
				if (Device.RuntimePlatform == Device.iOS)
				{
					Plugin.StoreReview.CrossStoreReview.Current.OpenStoreReviewPage(APP_ID_IOS);
					return;
				}
				if (Device.RuntimePlatform == Device.Android)
					Plugin.StoreReview.CrossStoreReview.Current.OpenStoreReviewPage(APP_ID_ANDROID);
			});
		}

		public void RecordSuccessfulEvent()
		{
			// Read, increment and write run on the thread pool without being awaited; errors go to
			// analytics, not the caller.
			_ = Task.Run(() =>
			{
				try
				{
					var eventCount = Preferences.Get(SETTING_EVENTCOUNT, 0);
					eventCount++;
					Preferences.Set(SETTING_EVENTCOUNT, eventCount);
				}
				catch(Exception ex)
				{
					_analyticsService.TrackError(ex);
				}
			});
		}
	}
}

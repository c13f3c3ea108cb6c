/*
 * Backs the settings screen with three actions: opening the store review page, composing a support
 * email and deleting the user's account. The email body collects app and device details plus the
 * stored public token. Account deletion asks for confirmation first and then reports success or
 * failure in alerts. Failures from the email and delete commands are sent to the analytics
 * service.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using PeldaLin.MobileApp.Services;
using PeldaLin.MobileApp.Properties;
using Xamarin.Essentials;

namespace PeldaLin.MobileApp.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        private ISettingsService _settingsService;
        /// <summary>
        /// Used by the email and delete commands to report errors.
        /// </summary>
        private IAnalyticsService _analyticsService;

        public SettingsViewModel(IDataService dataService, IAnalyticsService analyticsService, ISettingsService settingsService) : base(dataService, analyticsService, "Settings")
        {
            _settingsService = settingsService;
            _analyticsService = analyticsService;
        }

        public Command RateApp_Command => new Command(() =>
        {
            // The review service is resolved from the container on each tap.
            Ioc.Resolve<IReviewService>().OpenReviewPage();
        });

        public Command EmailUs_Command => new Command(async () =>
        {
            try
            {
                // Each detail line ends with CRLF, and a blank line follows the token line, so
                // anything the user types starts below the details.
                string body = "";
                body += "App Version: " + AppInfo.VersionString + "\r\n";
                body += "Device Platform: " + DeviceInfo.Platform + "\r\n";
                body += "Device OS: " + DeviceInfo.VersionString + "\r\n";
                body += "Device Model: " + DeviceInfo.Model + "\r\n";
                body += "Public Token: " + _settingsService.PublicToken + "\r\n\r\n";

                var message = new EmailMessage
                {
                    Subject = "PeldaLin",
                    Body = body,
                    To = new List<string>() { "support@contact.example" }
                };
                // Opens the platform email composer with the prefilled message.
                await Email.ComposeAsync(message);
            }
            catch (FeatureNotSupportedException)
            {
                // Email is not supported on this device
            }
            catch (Exception ex)
            {
                // Any other failure is only reported to analytics, and no message is shown to the
                // user.
                _analyticsService.TrackError(ex);
            }
        });

        public Command DeleteAccount_Command => new Command(async () =>
        {
            bool deleteAccount = false;
            await MainThread.InvokeOnMainThreadAsync(async () => { deleteAccount = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.Settings_DeleteAccount_Confirm_Title, Resources.Settings_DeleteAccount_Confirm_Message, Resources.Settings_DeleteAccount_Confirm_Accept, Resources.Settings_DeleteAccount_Confirm_Cancel); });
            // Cancelling the confirmation returns before any request is sent.
            if (!deleteAccount) return;

            try
            {
                // The success alert shows only after the delete call completes; any exception from
                // the call is tracked, and the error alert is shown instead.
                await _dataService.UserDeleteAccountAsync();
                await MainThread.InvokeOnMainThreadAsync(async () => { await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.Settings_DeleteAccount_Success_Title, Resources.Settings_DeleteAccount_Success_Message, Resources.Settings_DeleteAccount_Success_Cancel); });
            }
            catch (Exception err)
            {
                _analyticsService.TrackError(err);
                await MainThread.InvokeOnMainThreadAsync(async () => { await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.Settings_DeleteAccount_Error_Title, Resources.Settings_DeleteAccount_Error_Message, Resources.Settings_DeleteAccount_Error_Cancel); });
            }
        });
    }
}

/*
 * Wraps one piece of feedback on a submission so the user can mark its comment as liked, disliked
 * or reported. Selecting a response updates the feedback object in place, refreshes the three icon
 * colours bound to it, and then sends the new response for the submission's file ID to the data
 * service.
 */
using PeldaLin.Common;
using PeldaLin.MobileApp.Services;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PeldaLin.MobileApp.ViewModels
{
    public class SubmissionResultCommentViewModel : ViewModelBase
    {
        private Common.Data.UserSubmissionSummaryData _model;
        private Common.Data.FeedbackData _comment;

        public SubmissionResultCommentViewModel(IDataService dataService, IAnalyticsService analyticsService, Common.Data.UserSubmissionSummaryData model, Common.Data.FeedbackData comment) : base(dataService, analyticsService, null)
        {
            _model = model;
            _comment = comment;
        }

        public string Comment { get { return _comment.Comment; } }

        public Command Feedback_SelectCommand
        {
            get
            {
                // A new command is created on every read of this property; its parameter is the
                // response the user tapped.
                return new Command<FeedbackResponseEnum>(async (response) =>
                {
                    // Tapping the response that is already selected clears it, e.g. Like followed
                    // by Like again sends None.
                    if (_comment.Response == response)
                    {
                        response = FeedbackResponseEnum.None;
                    }

                    if (response == FeedbackResponseEnum.Report)
                    {
                        bool cancel = false;

                        // The confirmation dialog runs on the main thread; declining returns
                        // before any state changes or any request is sent.
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            cancel = !await Application.Current.MainPage.DisplayAlert(Properties.Resources.SubmissionResult_Report_Confirm_Title, Properties.Resources.SubmissionResult_Report_Confirm_Message, Properties.Resources.SubmissionResult_Report_Confirm_Accept, Properties.Resources.SubmissionResult_Report_Confirm_Cancel);
                        });

                        if (cancel)
                        {
                            return;
                        }
                    }

                    // The local state and colours change before the request, so the UI shows the
                    // choice while the call is still pending.
                    _comment.Response = response;

                    RaisePropertyChanged(nameof(Feedback_LikeColor));
                    RaisePropertyChanged(nameof(Feedback_ReportColor));
                    RaisePropertyChanged(nameof(Feedback_DislikeColor));

                    // Any exception from the request is discarded and the local response is kept
                    // as set.
                    try
                    {
                        await _dataService.SubmissionRateFeedbackAsync(new Common.Requests.RequestSubmissionRateFeedback()
                        {
                            FileID = _model.FileID,
                            Response = response,
                            FromPublicToken = _comment.FromPublicToken
                        });
                    }
                    catch { }
                });
            }
        }

        public bool ShowFeedback { get { return true; } }

        /// <summary>
        /// Each colour getter highlights only its own response, using the primary resource or, for
        /// reports, warning; every other state uses secondary_text.
        /// </summary>
        public Color Feedback_LikeColor { get { return _comment.Response == FeedbackResponseEnum.Like ? (Color)Application.Current.Resources["primary"] : (Color)Application.Current.Resources["secondary_text"]; } }

        public Color Feedback_ReportColor { get { return _comment.Response == FeedbackResponseEnum.Report ? (Color)Application.Current.Resources["warning"] : (Color)Application.Current.Resources["secondary_text"]; } }

        public Color Feedback_DislikeColor { get { return _comment.Response == FeedbackResponseEnum.Dislike ? (Color)Application.Current.Resources["primary"] : (Color)Application.Current.Resources["secondary_text"]; } }
    }
}

/*
 * Presents one of the user's submissions: its list text and status, a play/stop toggle for its
 * locally stored recording, the per-question results and the feedback comments. Question and
 * comment view models are rebuilt from the summary model on every read of those properties, and
 * playback is stopped when the page disappears.
 */
using PeldaLin.Common;
using PeldaLin.MobileApp.Properties;
using PeldaLin.MobileApp.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PeldaLin.MobileApp.ViewModels
{
    public class SubmissionResultViewModel : ViewModelBase
    {
        private Common.Data.UserSubmissionSummaryData _model;

        private bool _audioPlaying;

        private IAudioManager _audioManager;

        public SubmissionResultViewModel(IDataService dataService, IAnalyticsService analyticsService, Common.Data.UserSubmissionSummaryData model) : base(dataService, analyticsService, "SubmissionResult")
        {
            _model = model;
            _audioManager = Ioc.Resolve<IAudioManager>();
        }

        /// <summary>
        /// Falls back to the submission time in local time when the description is blank; Title
        /// uses the same rule.
        /// </summary>
        public string ListView_Text =>
            !string.IsNullOrWhiteSpace(_model.Description)
                ? _model.Description
                : _model.SubmissionDateUTC.ToLocalTime().ToString();

        /// <summary>
        /// Checked in order: Completed, then Awaiting or ReSubmitted, then Reported; any other
        /// status, such as InProgress, shows the feedback count.
        /// </summary>
        public string ListView_Detail =>
            _model.Status == SumbissionStatusEnum.Completed
                ? Resources.SubmissionResult_Status_Completed
                : _model.Status == SumbissionStatusEnum.Awaiting || _model.Status == SumbissionStatusEnum.ReSubmitted
                ? Resources.SubmissionResult_Status_Waiting
                : _model.Status == SumbissionStatusEnum.Reported
                ? Resources.SubmissionResult_Status_Reported
                : string.Format(Resources.SubmissionResult_Status_FeedbackCount, _model.Feedback.Count);

        public string Title =>
            !string.IsNullOrWhiteSpace(_model.Description)
                ? _model.Description
                : _model.SubmissionDateUTC.ToLocalTime().ToString();

        /// <summary>
        /// Static, so all instances share the two icon sources.
        /// </summary>
        private static readonly ImageSource RECORDIMAGE_PLAY = ImageSource.FromFile("ic_play_arrow_black_96");
        private static readonly ImageSource RECORDIMAGE_STOP = ImageSource.FromFile("ic_stop_black_96");

        public ImageSource AudioPlayStopImage => _audioPlaying ? RECORDIMAGE_STOP : RECORDIMAGE_PLAY;

        public Command AudioPlayStopCommand
        {
            get
            {
                // Acts as a toggle: _audioPlaying stays true while the PlayAsync task is pending,
                // so a tap during that time calls StopAsync instead of starting another playback.
                return new Command(async () =>
                {
                    if (_audioPlaying)
                    {
                        await _audioManager.StopAsync();
                    }
                    else
                    {
                        // A muted device gets an alert, and nothing is played or flagged.
                        if (_audioManager.IsVolumeZero())
                        {
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await Application.Current.MainPage.DisplayAlert(Resources.General_PlayBackVolumeIsZero_Title, Resources.General_PlayBackVolumeIsZero_Message, Resources.General_PlayBackVolumeIsZero_Cancel);
                            });

                            return;
                        }

                        // The recording is looked up in the app data directory with the file ID as
                        // its name; when it is missing, an alert is shown instead.
                        var fileName = Path.Combine(FileSystem.AppDataDirectory, _model.FileID);
                        if (!File.Exists(fileName))
                        {
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await Application.Current.MainPage.DisplayAlert(Resources.SubmissionResult_Error_NoAudioData_Title, Resources.SubmissionResult_Error_NoAudioData_Message, Resources.SubmissionResult_Error_NoAudioData_Cancel);
                            });

                            return;
                        }

                        _audioPlaying = true;
                        RaisePropertyChanged(nameof(AudioPlayStopImage));

                        await _audioManager.PlayAsync(fileName);

                        _audioPlaying = false;
                        RaisePropertyChanged(nameof(AudioPlayStopImage));
                    }
                });
            }
        }

        public string Phrase { get { return _model.Phrase; } }

        public string SubmissionDate { get { return _model.SubmissionDateUTC.ToShortDateString(); } }

        /// <summary>
        /// Message is empty for Completed, and this hides it in that case.
        /// </summary>
        public bool ShowMessage => _model.Status != SumbissionStatusEnum.Completed;

        /// <summary>
        /// InProgress puts the feedback count before the resource text, e.g. "3 " followed by the
        /// message when three feedback entries exist.
        /// </summary>
        public string Message =>
            _model.Status == SumbissionStatusEnum.Awaiting || _model.Status == SumbissionStatusEnum.ReSubmitted
                ? Resources.SubmissionResult_Message_Waiting
                : _model.Status == SumbissionStatusEnum.InProgress
                    ? $"{_model.Feedback.Count} {Resources.SubmissionResult_Message_InProgress}"
                    : _model.Status == SumbissionStatusEnum.Reported
                        ? Resources.SubmissionResult_Message_Reported
                        : "";

        public List<SubmissionResultQuestionViewModel> Questions =>
            _model.Questions
                    .Select(m => new SubmissionResultQuestionViewModel(_model.FileID, m, _model.Feedback))
                    .ToList();

        /// <summary>
        /// Includes any feedback with a non-blank comment, whatever its response.
        /// </summary>
        public List<SubmissionResultCommentViewModel> Comments =>
            _model.Feedback
                    .Where(m => !String.IsNullOrWhiteSpace(m.Comment))
                    .Select(m => new SubmissionResultCommentViewModel(_dataService, _analyticsService, _model, m))
                    .ToList();

        /// <summary>
        /// True only when some feedback that is not a report has a non-blank comment.
        /// </summary>
        public bool ShowComments => _model.Feedback.Any(m => !String.IsNullOrWhiteSpace(m.Comment) && m.Response != FeedbackResponseEnum.Report);

        public bool ShowNoComments => !ShowComments;

        /// <summary>
        /// Stopping here ends any playback still running when the page goes away.
        /// </summary>
        public override async void Disappearing()
        {
            base.Disappearing();

            await _audioManager.StopAsync();
        }

        public Command DeleteCommand =>
                new Command(async () =>
                {
                });
    }
}

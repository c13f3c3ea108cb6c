/*
 * Drives the screen where a user plays a recorded phrase, answers feedback questions about it and
 * submits them. ListenViewModel moves through a private state enum, and each *_Show property is
 * derived from that state, so every transition is followed by raising the affected properties by
 * name. Loading fetches ListenData through the data service, and submitting sends its Feedback
 * back and may prompt for a review. ListenQuestionViewModel wraps one QuestionAnswerData and
 * writes the chosen index straight into it. ListenQuestionAnswerViewModel wraps one answer option
 * and forwards taps to its question's command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeldaLin.Common.Exceptions;
using PeldaLin.Common.Requests;
using PeldaLin.MobileApp.Services;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using Xamarin.Essentials;
using PeldaLin.Common.Data;
using PeldaLin.MobileApp.Views;
using PeldaLin.Common;
using Xamarin.Forms.Xaml;
using PeldaLin.MobileApp.Properties;

namespace PeldaLin.MobileApp.ViewModels
{
    /// <summary>
    /// One answer option of a question; it keeps no data of its own beyond its text, position and
    /// whether it is shown as selected.
    /// </summary>
    public class ListenQuestionAnswerViewModel : ViewModelBase
    {
        private bool _selected;
        /// <summary>
        /// Owning question, whose SelectAnswerCommand this option exposes so that a tap runs the
        /// question's single-choice logic.
        /// </summary>
        private ListenQuestionViewModel _parent;

        public ListenQuestionAnswerViewModel(string text, int index, ListenQuestionViewModel parent) : base(null, null, null)
        {
            Text = text;

            // An option longer than five characters gets one trailing space, so "abcdef" becomes
            // "abcdef " while "abcde" is kept as is.
            if (Text.Length > 5)
            { Text = Text + " "; }

            // Index is the option's position in the question's Answers list, and it is the number
            // stored as the question's answer.
            Index = index;
            _parent = parent;
        }

        public string Text { get; private set; }
        public int Index { get; private set; }

        /// <summary>
        /// Both styles are looked up by key in the application resources on every read, and switch
        /// to the Selected variants while this option is selected.
        /// </summary>
        public Style StyleFrame { get { return _selected ? (Style)Xamarin.Forms.Application.Current.Resources["QuestionFrameSelected"] : (Style)Xamarin.Forms.Application.Current.Resources["QuestionFrame"]; } }
        public Style StyleLabel { get { return _selected ? (Style)Xamarin.Forms.Application.Current.Resources["QuestionLabelSelected"] : (Style)Xamarin.Forms.Application.Current.Resources["QuestionLabel"]; } }

        /// <summary>
        /// Taps run the parent question's toggle rather than changing Selected here, so the rule of
        /// one chosen option per question is kept in one place.
        /// </summary>
        public Command SelectAnswerCommand => _parent.SelectAnswerCommand;

        public bool Selected
        {
            get { return _selected; }
            // The setter raises both style properties, not Selected itself, so the view re-reads
            // the frame and label styles after every change.
            set
            {
                _selected = value;
                RaisePropertyChanged("StyleFrame");
                RaisePropertyChanged("StyleLabel");
            }
        }
    }

    /// <summary>
    /// Wraps one QuestionAnswerData taken from the loaded feedback. Its Answer field records which
    /// option is chosen, so choices made here are what Action_SubmitData later sends.
    /// </summary>
    public class ListenQuestionViewModel : ViewModelBase
    {
        private readonly QuestionAnswerData _questionAnswer;
        private ListenViewModel _parent;

        public ListenQuestionViewModel(QuestionAnswerData questionAnswer, ListenViewModel parent) : base(null, null, null)
        {
            _questionAnswer = questionAnswer;
            _parent = parent;
            // Creates one option view model per answer text from QuestionManager, with Index equal
            // to its position. SelectAnswerCommand indexes Answers by that same number, so a
            // stored Answer must be a valid position in this list.
            Answers = QuestionManager.GetAnswers(_questionAnswer.Question).Select((m, index) => new ListenQuestionAnswerViewModel(m, index, this)).ToList();

            // Restores a saved answer through the same toggle. Answer equals the index, so nothing
            // is cleared first; the option goes from unselected to selected, and Answer is written
            // back unchanged.
            if (_questionAnswer.Answer.HasValue)
            {
                SelectAnswerCommand.Execute(_questionAnswer.Answer.Value);
            }
        }

        /// <summary>
        /// Single-choice toggle. With Answer 1 stored, tapping option 2 clears option 1, selects
        /// option 2 and stores 2. Tapping option 2 again unselects it and stores null, leaving the
        /// question unanswered.
        /// </summary>
        public Command SelectAnswerCommand => new Command<int>(async (index) =>
        {
            // The old Answer is compared before it is overwritten below, so the previously chosen
            // option is the one cleared.
            if (_questionAnswer.Answer.HasValue && _questionAnswer.Answer != index)
            {
                Answers[_questionAnswer.Answer.Value].Selected = false;
            }

            Answers[index].Selected = !Answers[index].Selected;

            if (Answers[index].Selected)
            { _questionAnswer.Answer = index; }
            else
            { _questionAnswer.Answer = null; }

            // Raising the submit command's name makes the view read a new Command, whose
            // CanExecute rechecks that every question is answered.
            _parent.RaisePropertyChanged("Data_SubmitCommand");
        });
        public List<ListenQuestionAnswerViewModel> Answers { get; private set; }
        /// <summary>
        /// Question text and help text are fetched from QuestionManager on every read, using the
        /// wrapped question value.
        /// </summary>
        public string Text { get { return QuestionManager.GetText(_questionAnswer.Question); } }
        public string HelpText { get { return QuestionManager.GetHelpText(_questionAnswer.Question); } }
    }

    public class ListenViewModel : ViewModelBase
    {
        /// <summary>
        /// Icons for the single play/stop button are loaded once and shared by all instances;
        /// Data_PlayStopImage picks between them from _audioPlaying.
        /// </summary>
        private static readonly ImageSource RECORDIMAGE_PLAY = Xamarin.Forms.ImageSource.FromFile("ic_play_arrow_black_96");
        private static readonly ImageSource RECORDIMAGE_STOP = Xamarin.Forms.ImageSource.FromFile("ic_stop_black_96");

        /// <summary>
        /// The clip and feedback currently shown. It is null until the first successful load, which
        /// the Data_* getters and the submit CanExecute check for.
        /// </summary>
        private ListenData _listenData;
        private IReviewService _reviewService;
        /// <summary>
        /// Becomes true only after a PlayAsync call returns, and is reset on each successful load.
        /// Submitting is refused while it is false.
        /// </summary>
        private bool _audioListened;
        /// <summary>
        /// When set, the next successful load starts playback and then clears the flag; a failed
        /// load leaves it set.
        /// </summary>
        private bool _audioAutoPlay;
        /// <summary>
        /// Defaults to None, which Loading_Show treats like Loading, so the loading view shows
        /// before the first load starts.
        /// </summary>
        private ListenViewStateEnum _state;
        private bool _audioPlaying;
        private IAudioManager _audioManager;

        public ListenViewModel(IDataService dataService, IAnalyticsService analyticsService, IAudioManager audioManager, IReviewService reviewService) : base(dataService, analyticsService, "Listen")
        {
            _audioManager = audioManager;
            _reviewService = reviewService;
        }

        public override void Appearing()
        {
            base.Appearing();

            // Every time the page appears, a load starts on a thread-pool task that is not
            // awaited, so Appearing returns at once.
            _ = Task.Run(async () => { await Action_LoadData(); });
        }

        private async Task Action_LoadData()
        {
            // All six visibility flags are raised because the previous state could be any of them,
            // for example Finished or LoadingFail.
            _state = ListenViewStateEnum.Loading;
            RaisePropertyChanged("Loading_Show");
            RaisePropertyChanged("Data_Show");
            RaisePropertyChanged("LoadingFail_Show");
            RaisePropertyChanged("Submitting_Show");
            RaisePropertyChanged("SubmittingFail_Show");
            RaisePropertyChanged("Finished_Show");

            // Hands control back to the caller once before the request, so the rest of the load
            // runs as a continuation.
            await Task.Yield();

            // 0 means nothing more to do, 1 means an app update is required and 2 means the
            // account was not found. The matching dialog runs in the switch after the try block.
            int nextAction = 0;

            try
            {
                _listenData = await _dataService.ListenGetAsync();

                // _audioListened is reset, so each new clip must be played before its feedback can
                // be submitted.
                _state = ListenViewStateEnum.Data;
                _audioListened = false;
                RaisePropertyChanged("Loading_Show");
                RaisePropertyChanged("Data_Show");
                RaisePropertyChanged("Data_Phrase");
                RaisePropertyChanged("Data_Questions");
                RaisePropertyChanged("Data_AllowComments");
                RaisePropertyChanged("Data_Comment");
                RaisePropertyChanged("Data_SubmitCommand");

                // This is where the autoplay request from Finished_LoadDataCommand is used.
                // Execute returns at the command's first await, so the flag is cleared while
                // playback is still running.
                if (_audioAutoPlay)
                {
                    Data_PlayStopCommand.Execute(null);
                    _audioAutoPlay = false;
                }
            }
            catch (APIStatusException e) when (e.StatusCode == APIStatusCodeEnum.UpdateApp)
            {
                // The state stays Loading until the update dialog in the switch below has been
                // answered.
                nextAction = 1;
            }
            catch (APIStatusException e) when (e.StatusCode == APIStatusCodeEnum.NoContent)
            {
                // The server has no clip to review; this is shown as a load failure with its own
                // message.
                _state = ListenViewStateEnum.LoadingFail;
                LoadingFail_Text = Resources.Listen_Error_NoSubmissionsFound;
                RaisePropertyChanged("Loading_Show");
                RaisePropertyChanged("LoadingFail_Show");
                RaisePropertyChanged("LoadingFail_Text");
            }
            catch (APIStatusException e) when (e.StatusCode == APIStatusCodeEnum.UserNotFound)
            {
                nextAction = 2;
            }
            catch (CorruptDataException)
            {
                // Caught before the general handler, so corrupt audio gets its own message instead
                // of the exception text.
                _state = ListenViewStateEnum.LoadingFail;
                LoadingFail_Text = Resources.General_Error_CorruptAudio;
                RaisePropertyChanged("Loading_Show");
                RaisePropertyChanged("LoadingFail_Show");
                RaisePropertyChanged("LoadingFail_Text");
            }
            catch (Exception e)
            {
                // Any other error shows its own exception message as the failure text.
                _state = ListenViewStateEnum.LoadingFail;
                LoadingFail_Text = e.Message;
                RaisePropertyChanged("Loading_Show");
                RaisePropertyChanged("LoadingFail_Show");
                RaisePropertyChanged("LoadingFail_Text");
            }

            switch (nextAction)
            {
                case 1:
                    {
                        //  OUT OF DATE APP
                        bool openUpdatePage = false;
                        // The alert runs on the main thread. Its result, true when the accept
                        // button is chosen, decides whether the update page opens.
                        await MainThread.InvokeOnMainThreadAsync(async () => { openUpdatePage = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.General_Error_AppUpdateRequired_Title, Resources.General_Error_AppUpdateRequired_Message, Resources.General_Error_AppUpdateRequired_Accept, Resources.General_Error_AppUpdateRequired_Cancel); });

                        if (openUpdatePage)
                        { Ioc.Resolve<IReviewService>().OpenUpdatePage(); }

                        // Whichever button is chosen, the screen ends in LoadingFail with the
                        // update message, and a retry repeats the same request.
                        _state = ListenViewStateEnum.LoadingFail;
                        LoadingFail_Text = Resources.General_Error_AppUpdateRequired;
                        RaisePropertyChanged("Loading_Show");
                        RaisePropertyChanged("LoadingFail_Show");
                        RaisePropertyChanged("LoadingFail_Text");
                        break;
                    }
                case 2:
                    {
                        bool accountReset = false;
                        await MainThread.InvokeOnMainThreadAsync(async () => { accountReset = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.General_Error_AccountNotFound_Title, Resources.General_Error_AccountNotFound_Message, Resources.General_Error_AccountNotFound_Accept, Resources.General_Error_AccountNotFound_Cancel); });

                        if (accountReset)
                        { 
                            // After the token reset the load runs again from the start. If the
                            // account is still not found, the same dialog appears again.
                            await _dataService.UserResetTokensAsync();
                            await Action_LoadData();
                        }
                        else
                        {
                            // Declining the reset leaves the screen failed with the
                            // account-not-found message.
                            _state = ListenViewStateEnum.LoadingFail;
                            LoadingFail_Text = Resources.General_Error_AccountNotFound;
                            RaisePropertyChanged("Loading_Show");
                            RaisePropertyChanged("LoadingFail_Show");
                            RaisePropertyChanged("LoadingFail_Text");
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Sends the current feedback. Until the clip has been played at least once, it shows an
        /// alert and returns with no change of state.
        /// </summary>
        private async Task Action_SubmitData()
        {
            if (!_audioListened)
            {
                await MainThread.InvokeOnMainThreadAsync(async () => { await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.Listen_Error_NotListened_Title, Resources.Listen_Error_NotListened_Message, Resources.Listen_Error_NotListened_Cancel); });
                return;
            }

            await _audioManager.StopAsync();
            _state = ListenViewStateEnum.Submitting;
            // Only the flags that can change when leaving Data or SubmittingFail are raised; the
            // retry command also enters here from SubmittingFail.
            RaisePropertyChanged("Data_Show");
            RaisePropertyChanged("Submitting_Show");
            RaisePropertyChanged("SubmittingFail_Show");

            int nextAction = 0;

            try
            {
                // The request carries the clip's FileID, its FromPublicToken sent as
                // ForPublicToken, and the Feedback object holding the answers, comment and
                // response.
                await _dataService.ListenFeedbackAsync(new RequestListenFeedback
                {
                    FileID = _listenData.FileID,
                    ForPublicToken = _listenData.FromPublicToken,
                    Feedback = _listenData.Feedback
                });

                // The state becomes Finished before the review prompt is awaited, but
                // Finished_Show is raised only afterwards, so the view changes once the prompt
                // returns.
                _state = ListenViewStateEnum.Finished;

                _reviewService.RecordSuccessfulEvent();
                // Every successful submission is recorded, but the review prompt is skipped when
                // the feedback is a report.
                if (_listenData.Feedback.Response != FeedbackResponseEnum.Report)
                { await _reviewService.PromptForReview(); }

                RaisePropertyChanged("Finished_Show");
                RaisePropertyChanged("Submitting_Show");
            }
            catch (APIStatusException e) when (e.StatusCode == APIStatusCodeEnum.UpdateApp)
            {
                // As in loading, the update dialog runs in the switch after the try block.
                nextAction = 1;
            }
            catch (Exception e)
            {
                // _listenData is left as it was, so a retry resends the same feedback.
                _state = ListenViewStateEnum.SubmittingFail;
                SubmittingFail_Text = e.Message;
                RaisePropertyChanged("Submitting_Show");
                RaisePropertyChanged("SubmittingFail_Show");
                RaisePropertyChanged("SubmittingFail_Text");
            }

            switch (nextAction)
            {
                case 1:
                    {
                        //  OUT OF DATE APP
                        bool openUpdatePage = false;
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            openUpdatePage = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.General_Error_AppUpdateRequired_Title, Resources.General_Error_AppUpdateRequired_Message, Resources.General_Error_AppUpdateRequired_Accept, Resources.General_Error_AppUpdateRequired_Cancel);
                        });

                        if (openUpdatePage)
                        { Ioc.Resolve<IReviewService>().OpenUpdatePage(); }

                        // Whichever button is chosen, the screen ends in SubmittingFail with the
                        // update message.
                        _state = ListenViewStateEnum.SubmittingFail;
                        SubmittingFail_Text = Resources.General_Error_AppUpdateRequired;
                        RaisePropertyChanged("Submitting_Show");
                        RaisePropertyChanged("SubmittingFail_Show");
                        RaisePropertyChanged("SubmittingFail_Text");
                        break;
                    }
            }
        }

        #region "LOADING"
        public bool Loading_Show
        {
            get { return _state == ListenViewStateEnum.Loading || _state == ListenViewStateEnum.None; }
        }
        #endregion

        #region "LOADINGFAIL"
        public bool LoadingFail_Show
        {
            get { return _state == ListenViewStateEnum.LoadingFail; }
        }

        /// <summary>
        /// A plain property with no change notification. Each place that sets it raises
        /// LoadingFail_Text itself afterwards.
        /// </summary>
        public string LoadingFail_Text { get; set; }

        /// <summary>
        /// A retry reloads from the start, including the update and account-not-found dialogs.
        /// </summary>
        public Command LoadingFail_RetryCommand => new Command(async () =>
        {
            await Action_LoadData();
        });
        #endregion

        #region "DATA"
        public bool Data_Show
        {
            get { return _state == ListenViewStateEnum.Data; }
        }

        public ImageSource Data_PlayStopImage
        {
            get { return (_audioPlaying ? RECORDIMAGE_STOP : RECORDIMAGE_PLAY); }
        }

        /// <summary>
        /// One button toggles playback: it stops the clip when playing; otherwise it checks the
        /// volume and plays.
        /// </summary>
        public Command Data_PlayStopCommand => new Command(async () =>
        {
            if (_audioPlaying)
            {
                // This branch does not touch _audioPlaying or the icon; only the play branch below
                // resets them after PlayAsync returns.
                await _audioManager.StopAsync();
            }
            else
            {
                // At zero volume an alert shows and nothing plays, so the clip does not count as
                // listened.
                if (_audioManager.IsVolumeZero())
                {
                    await MainThread.InvokeOnMainThreadAsync(async () => { await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.General_PlayBackVolumeIsZero_Title, Resources.General_PlayBackVolumeIsZero_Message, Resources.General_PlayBackVolumeIsZero_Cancel); });
                    return;
                }

                // The icon shows stop while PlayAsync is awaited. If PlayAsync throws,
                // _audioListened and _audioPlaying are not updated below.
                _audioPlaying = true;
                RaisePropertyChanged("Data_PlayStopImage");
                await _audioManager.PlayAsync(_listenData.AudioDataMP4);
                _audioListened = true;
                _audioPlaying = false;
                RaisePropertyChanged("Data_PlayStopImage");
            }
        });

        public string Data_Phrase
        {
            get { return _listenData?.Phrase; }
        }
        public string Data_Info { get; set; }
        public bool Data_AllowComments
        {
            // False before any data has loaded.
            get { return _listenData != null ? _listenData.AllowComments : false; }
        }
        public string Data_Comment
        {
            // The getter tolerates missing data, but the setter writes straight into the loaded
            // feedback and needs _listenData to be set.
            get { return _listenData?.Feedback.Comment; }
            set
            {
                _listenData.Feedback.Comment = value;
                RaisePropertyChanged("Data_SubmitCommand");
            }
        }
        public List<ListenQuestionViewModel> Data_Questions
        {
            get
            {
                // A new list of question view models is built on every read, and each restores its
                // stored answer from the feedback data. Raising this property therefore rebuilds
                // the questions from the data.
                return _listenData?.Feedback.Questions.Select(m => new ListenQuestionViewModel(m, this)).ToList();
            }
        }

        public Command Data_SubmitCommand => new Command(async () =>
        {
            await Action_SubmitData();
        }, () =>
        {
            // Submit is enabled only when every question has an answer, and it is disabled before
            // loading. Feedback with no questions counts as complete, because All is true on an
            // empty list.
            return _listenData != null ? _listenData.Feedback.Questions.All(m => m.Answer.HasValue) : false;
        });

        public Command Data_MenuCommand => new Command(async () =>
        {
            string menuAction = null;
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // An action sheet with a single Report option; the returned string is compared
                // with the same resource text to tell Report apart from cancel or dismissal.
                menuAction = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet(Resources.Listen_Menu_Title, Resources.Listen_Menu_Cancel, null, Resources.Listen_Menu_Report);
            });

            if (menuAction == Resources.Listen_Menu_Report)
            {
                bool confirmReport = false;
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    confirmReport = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.Listen_Report_Title, Resources.Listen_Report_Message, Resources.Listen_Report_Accept, Resources.Listen_Report_Cancel);
                });

                if (confirmReport)
                {
                    // Response is set to Report before submitting, which also skips the review
                    // prompt on success.
                    _listenData.Feedback.Response = FeedbackResponseEnum.Report;
                    await Action_SubmitData();
                    // A report refused because the voice has not been played is dropped, so a
                    // later ordinary submission is not sent as a report.
                    if (!_audioListened) _listenData.Feedback.Response = FeedbackResponseEnum.None;
                }
            }
        });
        #endregion

        #region "SUBMITTING"
        public bool Submitting_Show
        {
            get { return _state == ListenViewStateEnum.Submitting; }
        }
        #endregion

        #region "SUBMITTINGFAIL"
        public bool SubmittingFail_Show
        {
            get { return _state == ListenViewStateEnum.SubmittingFail; }
        }

        public string SubmittingFail_Text { get; set; }

        /// <summary>
        /// Resends the unchanged _listenData, including any Report response set from the menu.
        /// </summary>
        public Command SubmittingFail_RetryCommand => new Command(async () =>
        {
            await Action_SubmitData();
        });
        #endregion

        #region "FINISHED"
        public bool Finished_Show
        {
            get { return _state == ListenViewStateEnum.Finished; }
        }

        public Command Finished_LoadDataCommand => new Command(async () =>
        {
            // Set before loading, so the next clip starts playing as soon as it arrives.
            _audioAutoPlay = true;
            await Action_LoadData();
        });
        #endregion

        /// <summary>
        /// Each *_Show property is true for exactly one value here, except Loading_Show, which also
        /// covers None.
        /// </summary>
        private enum ListenViewStateEnum
        {
            None,
            Loading,
            LoadingFail,
            Data,
            Submitting,
            SubmittingFail,
            Finished
        }
    }
}

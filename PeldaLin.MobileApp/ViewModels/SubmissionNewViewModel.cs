/*
 * Drives a multi-step wizard that builds one SubmissionData, records a spoken phrase and uploads
 * it. A single private state value decides which panel is visible through the Show properties.
 * Every Next, Retry and Finish command calls LoadAsync, which does the work for the current step
 * and moves to the next one. Choices on the first step are held in nullable fields and copied into
 * the submission only when that step is left. The recording step fills a byte buffer whose
 * conversions run in the background and are awaited at upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PeldaLin.Common;
using PeldaLin.Common.Data;
using PeldaLin.MobileApp.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PeldaLin.MobileApp.ViewModels
{
    public class SubmissionNewViewModel : ViewModelBase
    {
        private IAudioManager _audioManager;
        private IAdMobService _adMobService;

        /// <summary>
        /// The submission being built. It is created in the constructor, filled step by step and
        /// sent as the upload payload.
        /// </summary>
        private SubmissionData _submission;

        /// <summary>
        /// Choices from the type-and-meta step. Null, or empty for the language, means nothing is
        /// chosen yet, which keeps the Next command disabled. They reach _submission only when
        /// LoadAsync leaves that step.
        /// </summary>
        private SubmissionTypeEnum? _submissionTypeAndMeta_SubmissionType;

        private SubmissionType_SpeechTherapyUnderlyingConditionEnum? _submissionTypeAndMeta_SpeechTherapyUnderlyingCondition;

        private SubmissionType_TransgenderSubTypeEnum? _submissionTypeAndMeta_TransgenderSubType;
        private string _submissionTypeAndMeta_ForeignLanguageIntendedLanguage;

        /// <summary>
        /// Maps each localised display label back to its enum value, so pickers can bind to plain
        /// strings. The static constructor fills it.
        /// </summary>
        private static Dictionary<string, SubmissionTypeEnum> ENUMLOOKUP_SUBMISSIONTYPE = new Dictionary<string, SubmissionTypeEnum>();

        /// <summary>
        /// Maps a display label to a culture name for the foreign-language picker. The chosen
        /// culture name becomes UserIntendedLanguage, and that drives which phrase is offered.
        /// </summary>
        private static Dictionary<string, string> ENUMLOOKUP_SUBMISSIONTYPE_INTENDEDLANGUAGES = new Dictionary<string, string>()
        {
            { Properties.Resources.Language_en_US, "en-US" },
            { Properties.Resources.Language_en_GB, "en-GB" },
            { Properties.Resources.Language_fr_FR, "fr-FR" },
            { Properties.Resources.Language_de, "de" },
            { Properties.Resources.Language_es_ES, "es-ES" },
            { Properties.Resources.Language_es_US, "es-US" },
        };

        private static Dictionary<string, SubmissionType_SpeechTherapyUnderlyingConditionEnum> ENUMLOOKUP_SUBMISSIONTYPE_SPEECHTHERAPYUNDERLYINGCONDITION = new Dictionary<string, SubmissionType_SpeechTherapyUnderlyingConditionEnum>();

        private static Dictionary<string, SubmissionType_TransgenderSubTypeEnum> ENUMLOOKUP_SUBMISSIONTYPE_TRANSGENDERSUBTYPE = new Dictionary<string, SubmissionType_TransgenderSubTypeEnum>();


        /// <summary>
        /// Shared across instances and used only to pick the starting phrase index.
        /// </summary>
        private static Random RANDOM = new Random();


        /// <summary>
        /// The current wizard step. Every Show property reads it, and only LoadAsync advances it.
        /// </summary>
        private StateEnum _state = StateEnum.Loading;

        /// <summary>
        /// Makes Appearing start loading on the first appearance only, not each time the page is
        /// shown again.
        /// </summary>
        private bool _firstLoad = true;

        /// <summary>
        /// Builds the label lookups from resource keys made of a prefix plus the enum member name,
        /// for example Enum_SubmissionTypeEnum_Transgender. Dictionary.Add throws on a repeated or
        /// null key. So every enum member needs its own distinct label in the current resource
        /// culture, or type initialisation fails.
        /// </summary>
        static SubmissionNewViewModel()
        {
            foreach (var value in Enum.GetValues(typeof(SubmissionTypeEnum)))
            {
                ENUMLOOKUP_SUBMISSIONTYPE.Add(Properties.Resources.ResourceManager.GetString("Enum_SubmissionTypeEnum_" + value.ToString()), (SubmissionTypeEnum)value);
            }

            foreach (var value in Enum.GetValues(typeof(SubmissionType_SpeechTherapyUnderlyingConditionEnum)))
            {
                ENUMLOOKUP_SUBMISSIONTYPE_SPEECHTHERAPYUNDERLYINGCONDITION.Add(Properties.Resources.ResourceManager.GetString("Enum_SubmissionType_SpeechTherapyUnderlyingConditionEnum_" + value.ToString()), (SubmissionType_SpeechTherapyUnderlyingConditionEnum)value);
            }

            foreach (var value in Enum.GetValues(typeof(SubmissionType_TransgenderSubTypeEnum)))
            {
                ENUMLOOKUP_SUBMISSIONTYPE_TRANSGENDERSUBTYPE.Add(Properties.Resources.ResourceManager.GetString("Enum_SubmissionType_TransgenderSubTypeEnum_" + value.ToString()), (SubmissionType_TransgenderSubTypeEnum)value);
            }


        }

        /// <summary>
        /// Both language fields start as the device culture name, for example en-GB. Only a
        /// foreign-language student's choice later replaces the intended language. The user's
        /// public and private tokens are copied onto the submission so the upload carries them.
        /// </summary>
        public SubmissionNewViewModel(IDataService dataService,
            IAnalyticsService analyticsService,
            UserData userData) : base(dataService, analyticsService, "SubmissionNew")
        {
            _submission = new SubmissionData();
            _submission.PublicToken = userData.PublicToken;
            _submission.PrivateToken = userData.PrivateToken;
            _submission.UserLanguage = System.Globalization.CultureInfo.CurrentCulture.Name;
            _submission.UserIntendedLanguage = System.Globalization.CultureInfo.CurrentCulture.Name;

            // The starting phrase index is in the range 0 to 99, so users do not all begin on the
            // same phrase. Record_RefreshPhraseCommand increments it.
            _phraseIndex = RANDOM.Next(100);

            _audioManager = Ioc.Resolve<IAudioManager>();
            _adMobService = Ioc.Resolve<IAdMobService>();
        }

        #region StandardStuff

        /// <summary>
        /// Advances the wizard by one step based on _state. Each branch does its step's work, sets
        /// the new state and raises change notifications for the affected Show properties so the
        /// panels switch. The two error branches go back a step and call this method again.
        /// </summary>
        private async Task LoadAsync()
        {
            switch (_state)
            {
                case StateEnum.Loading:
                    try
                    {
                        // If audio recording cannot be initialised, the wizard stops at
                        // LoadingError. Its retry command re-enters here.
                        await _audioManager.RecordInitAsync();

                        _state = StateEnum.TypeAndMeta;

                        RaisePropertyChanged(nameof(ShowSubmissionTypeAndMeta));
                        RaisePropertyChanged(nameof(ShowLoading));
                    }
                    catch (Exception)
                    {
                        _state = StateEnum.LoadingError;

                        RaisePropertyChanged(nameof(ShowLoadingError));
                        RaisePropertyChanged(nameof(ShowLoading));
                    }
                    break;
                // This is the retry path. It resets to Loading, shows the spinner again and
                // recurses, landing in the Loading branch.
                case StateEnum.LoadingError:
                    _state = StateEnum.Loading;

                    RaisePropertyChanged(nameof(ShowLoadingError));
                    RaisePropertyChanged(nameof(ShowLoading));

                    await LoadAsync();
                    break;

                #region TypeAndMeta

                case StateEnum.TypeAndMeta:
                    // The .Value calls rely on SubmissionTypeAndMeta_NextCommand being executable
                    // only once a type is chosen. Extra fields that belong to other types stay
                    // unset on the submission.
                    _submission.SubmissionType = _submissionTypeAndMeta_SubmissionType.Value;

                    if (_submissionTypeAndMeta_SubmissionType.Value == SubmissionTypeEnum.Speech_Therapy)
                    {
                        _submission.SubmissionType_SpeechTherapy_Condition = _submissionTypeAndMeta_SpeechTherapyUnderlyingCondition;
                    }

                    if (_submissionTypeAndMeta_SubmissionType.Value == SubmissionTypeEnum.Transgender)
                    {
                        _submission.SubmissionType_Transgender_SubType = _submissionTypeAndMeta_TransgenderSubType;
                    }

                    if (_submissionTypeAndMeta_SubmissionType.Value == SubmissionTypeEnum.Foreign_Language_Student)
                    {
                        _submission.UserIntendedLanguage = _submissionTypeAndMeta_ForeignLanguageIntendedLanguage;
                    }

                    _state = StateEnum.Record;

                    // This must run after the intended language is set above. The phrase is chosen
                    // for that culture, the submission type and the random index.
                    _submission.Phrase = PhraseManager.GetPhrase(new System.Globalization.CultureInfo(_submission.UserIntendedLanguage), _submission.SubmissionType, _phraseIndex);

                    // Each question view model starts Selected when _submission.Questions already
                    // contains that question after CreateQuestions. This way those questions
                    // appear ticked.
                    _submission.CreateQuestions();
                    this.Questions_List = _submission.AvailableQuestions.Select(m => new SubmissionNewQuestionViewModel(this, m, _submission.Questions.Contains(m))).ToList();
                    RaisePropertyChanged(nameof(Questions_List));
                    RaisePropertyChanged(nameof(Questions_NextCommand));

                    RaisePropertyChanged(nameof(Record_ShowPhraseRefresh));
                    RaisePropertyChanged(nameof(Record_Phrase));

                    RaisePropertyChanged(nameof(ShowRecord));
                    RaisePropertyChanged(nameof(ShowSubmissionTypeAndMeta));

                    RaisePropertyChanged(nameof(ShowRecord));

                    // Loads an advert under the Submit key now, so ShowAdAsync can display it
                    // after a successful upload.
                    await _adMobService.LoadAdvertAsync("Submit", "YOUR_ADMOB_AD_UNIT_ID_1", "YOUR_ADMOB_AD_UNIT_ID_2");
                    break;
                    #endregion

                #region Record

                case StateEnum.Record:
                    // This is reached from Record_NextCommand, which has already stopped any
                    // playback.
                    _state = StateEnum.Questions;

                    RaisePropertyChanged(nameof(Questions_NextCommand));
                    RaisePropertyChanged(nameof(ShowQuestions));
                    RaisePropertyChanged(nameof(ShowDisclaimer));
                    RaisePropertyChanged(nameof(ShowRecord));

                    // Both conversions start here without being awaited. They run while the user
                    // works through the questions and the disclaimer, and the Disclaimer branch
                    // awaits them.
                    _audioDataConvertFlac = _audioManager.ConvertWaveToFlacAsync(_audioData);
                    _audioDataConvertMP4 = _audioManager.ConvertWaveToMP4Async(_audioData);
                    break;
                    #endregion

                #region Questions

                case StateEnum.Questions:
                    // Copies only the ticked questions. Questions_NextCommand has already limited
                    // them to between one and five.
                    _submission.Questions = this.Questions_List.Where(m => m.Selected).Select(m => m.Question).ToList();

                    _state = StateEnum.Disclaimer;

                    RaisePropertyChanged(nameof(ShowQuestions));
                    RaisePropertyChanged(nameof(ShowDisclaimer));
                    break;
                #endregion

                #region Disclaimer
                case StateEnum.Disclaimer:
                    // Moving to Submitting first means any further LoadAsync call during the
                    // upload lands in the empty Submitting branch.
                    _state = StateEnum.Submitting;

                    RaisePropertyChanged(nameof(ShowSubmitError));
                    RaisePropertyChanged(nameof(ShowDisclaimer));
                    RaisePropertyChanged(nameof(ShowSubmitting));

                    //Wait until visuals catch up.
                    await Task.Delay(10);

                    //Perform upload
                    try
                    {
                        // The MP4 audio is always sent. If that conversion faulted, awaiting it
                        // throws here, and the failure is reported the same way as an upload
                        // failure.
                        var request = new Common.Requests.RequestSubmissionUpload()
                        {
                            AudioDataMP4 = await _audioDataConvertMP4,
                            SubmissionData = _submission,
                        };
                        // FLAC audio is attached only when the user agreed to monetisation on the
                        // disclaimer. Otherwise its conversion task is never awaited.
                        if (_submission.AllowMonetisation)
                            request.AudioDataFlac = await _audioDataConvertFlac;

                        await _dataService.SubmissionUploadAsync(request);

                        // An exception from showing the advert also reaches the catch below. The
                        // state then becomes SubmitError even though the upload call had already
                        // returned.
                        await _adMobService.ShowAdAsync("Submit");

                        _state = StateEnum.SubmitComplete;

                        RaisePropertyChanged(nameof(ShowSubmitting));
                        RaisePropertyChanged(nameof(ShowSubmitComplete));
                    }
                    catch (Exception ex)
                    {
                        _state = StateEnum.SubmitError;
                        // The exception message is shown unchanged on the error panel.
                        this.SubmitError_Text = ex.Message;

                        RaisePropertyChanged(nameof(ShowSubmitting));
                        RaisePropertyChanged(nameof(ShowSubmitError));
                        RaisePropertyChanged(nameof(SubmitError_Text));
                    }

                    break;
                #endregion

                #region Submission

                case StateEnum.SubmitComplete:
                    // Finish closes the wizard page by popping the navigation stack. The state
                    // stays SubmitComplete.
                    await Application.Current.MainPage.Navigation.PopAsync();
                    break;
                case StateEnum.SubmitError:
                    // Retry steps back to Disclaimer and runs the upload branch again. It reuses
                    // the conversion tasks that did not fail, so no audio is converted twice.
                    if (_audioDataConvertFlac.IsFaulted) _audioDataConvertFlac = _audioManager.ConvertWaveToFlacAsync(_audioData);
                    if (_audioDataConvertMP4.IsFaulted) _audioDataConvertMP4 = _audioManager.ConvertWaveToMP4Async(_audioData);
                    _state = StateEnum.Disclaimer;

                    await LoadAsync();
                    break;
                // Ignores calls while an upload is in progress.
                case StateEnum.Submitting:
                    break;
                #endregion
            }
        }

        #endregion


        #region Loading

        /// <summary>
        /// NONE is never assigned in this class. It counts as loading here, so the enum's default
        /// value would still show the spinner.
        /// </summary>
        public bool ShowLoading => _state == StateEnum.Loading || _state == StateEnum.NONE;

        public bool ShowLoadingError => _state == StateEnum.LoadingError;

        /// <summary>
        /// Commands in this class are built anew on each read. Raising PropertyChanged for a
        /// command's name makes bound controls fetch the new instance and query its CanExecute
        /// again.
        /// </summary>
        public Command LoadingError_RetryCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await LoadAsync();
                });
            }
        }

        #endregion

        #region TypeAndMeta

        public bool ShowSubmissionTypeAndMeta => _state == StateEnum.TypeAndMeta;

        public string SubmissionTypeAndMeta_Description
        {
            get => _submission.Description;
            set => _submission.Description = value;
        }
        /// <summary>
        /// The placeholder is the current local date and time, formatted again each time the
        /// property is read.
        /// </summary>
        public string SubmissionTypeAndMeta_DescriptionPlaceHolder => DateTime.Now.ToString();


        public List<string> SubmissionTypeAndMeta_SubmissionTypeList => ENUMLOOKUP_SUBMISSIONTYPE.Keys.ToList();

        /// <summary>
        /// Binds the type picker by label. The getter turns the stored enum back into its resource
        /// label. The setter stores null for a null or unknown label. Changing the type toggles
        /// which extra field is visible and re-evaluates Next.
        /// </summary>
        public string SubmissionTypeAndMeta_SubmissionType
        {
            get
            {
                if (_submissionTypeAndMeta_SubmissionType == null)
                    return "";

                return Properties.Resources.ResourceManager.GetString("Enum_SubmissionTypeEnum_" + _submissionTypeAndMeta_SubmissionType.Value.ToString());
            }
            set
            {
                if (value != null && ENUMLOOKUP_SUBMISSIONTYPE.ContainsKey(value))
                {
                    //Yeah I know... but just to be sure.
                    _submissionTypeAndMeta_SubmissionType = ENUMLOOKUP_SUBMISSIONTYPE[value];
                }
                else
                {
                    _submissionTypeAndMeta_SubmissionType = null;
                }

                RaisePropertyChanged(nameof(SubmissionTypeAndMeta_ShowCustomDataForeignLanguage));
                RaisePropertyChanged(nameof(SubmissionTypeAndMeta_ShowCustomDataSpeechTherapy));
                RaisePropertyChanged(nameof(SubmissionTypeAndMeta_ShowCustomDataTransgender));

                RaisePropertyChanged(nameof(SubmissionTypeAndMeta_NextCommand));
            }
        }


        /// <summary>
        /// The speech-therapy condition picker is visible only for that type. The other two Show
        /// properties below follow the same pattern.
        /// </summary>
        public bool SubmissionTypeAndMeta_ShowCustomDataSpeechTherapy => _submissionTypeAndMeta_SubmissionType != null && _submissionTypeAndMeta_SubmissionType.Value == SubmissionTypeEnum.Speech_Therapy;

        public List<string> SubmissionTypeAndMeta_SpeechTherapyUnderlyingConditionList => ENUMLOOKUP_SUBMISSIONTYPE_SPEECHTHERAPYUNDERLYINGCONDITION.Keys.ToList();

        /// <summary>
        /// Same label-to-enum binding as the submission type. Only Next is re-evaluated here,
        /// because this value does not affect which fields are shown.
        /// </summary>
        public string SubmissionTypeAndMeta_SpeechTherapyUnderlyingCondition
        {
            get
            {
                if (_submissionTypeAndMeta_SpeechTherapyUnderlyingCondition == null)
                    return "";

                return Properties.Resources.ResourceManager.GetString("Enum_SubmissionType_SpeechTherapyUnderlyingConditionEnum_" + _submissionTypeAndMeta_SpeechTherapyUnderlyingCondition.Value.ToString());
            }
            set
            {
                if (value != null && ENUMLOOKUP_SUBMISSIONTYPE_SPEECHTHERAPYUNDERLYINGCONDITION.ContainsKey(value))
                {
                    //Yeah I know... but just to be sure.
                    _submissionTypeAndMeta_SpeechTherapyUnderlyingCondition = ENUMLOOKUP_SUBMISSIONTYPE_SPEECHTHERAPYUNDERLYINGCONDITION[value];
                }
                else
                {
                    _submissionTypeAndMeta_SpeechTherapyUnderlyingCondition = null;
                }

                RaisePropertyChanged(nameof(SubmissionTypeAndMeta_NextCommand));
            }
        }

        public bool SubmissionTypeAndMeta_ShowCustomDataForeignLanguage => _submissionTypeAndMeta_SubmissionType != null && _submissionTypeAndMeta_SubmissionType.Value == SubmissionTypeEnum.Foreign_Language_Student;
        public List<string> SubmissionTypeAndMeta_ForeignLanguageIntendedLanguageList => ENUMLOOKUP_SUBMISSIONTYPE_INTENDEDLANGUAGES.Keys.ToList();

        /// <summary>
        /// The getter maps the stored culture name back to its label, for example en-GB to the
        /// Language_en_GB label. The setter does the reverse. TryGetValue writes straight into the
        /// field and leaves it null on a miss, and that is then normalised to empty so the Next
        /// check treats it as unset.
        /// </summary>
        public string SubmissionTypeAndMeta_ForeignLanguageIntendedLanguage
        {
            get
            {
                if (String.IsNullOrEmpty(_submissionTypeAndMeta_ForeignLanguageIntendedLanguage))
                    return "";

                return ENUMLOOKUP_SUBMISSIONTYPE_INTENDEDLANGUAGES.First(m => m.Value == _submissionTypeAndMeta_ForeignLanguageIntendedLanguage).Key;
            }
            set
            {
                if (String.IsNullOrEmpty(value) || ENUMLOOKUP_SUBMISSIONTYPE_INTENDEDLANGUAGES.TryGetValue(value, out _submissionTypeAndMeta_ForeignLanguageIntendedLanguage) == false)
                {
                    _submissionTypeAndMeta_ForeignLanguageIntendedLanguage = "";
                }

                RaisePropertyChanged(nameof(SubmissionTypeAndMeta_NextCommand));
            }
        }

        public bool SubmissionTypeAndMeta_ShowCustomDataTransgender => _submissionTypeAndMeta_SubmissionType != null && _submissionTypeAndMeta_SubmissionType.Value == SubmissionTypeEnum.Transgender;

        public List<string> SubmissionTypeAndMeta_TransgenderSubTypeList => ENUMLOOKUP_SUBMISSIONTYPE_TRANSGENDERSUBTYPE.Keys.ToList();

        public string SubmissionTypeAndMeta_TransgenderSubType
        {
            get
            {
                if (_submissionTypeAndMeta_TransgenderSubType == null)
                    return "";

                return Properties.Resources.ResourceManager.GetString("Enum_SubmissionType_TransgenderSubTypeEnum_" + _submissionTypeAndMeta_TransgenderSubType.Value.ToString());
            }
            set
            {
                if (value != null && ENUMLOOKUP_SUBMISSIONTYPE_TRANSGENDERSUBTYPE.ContainsKey(value))
                {
                    //Yeah I know... but just to be sure.
                    _submissionTypeAndMeta_TransgenderSubType = ENUMLOOKUP_SUBMISSIONTYPE_TRANSGENDERSUBTYPE[value];
                }
                else
                {
                    _submissionTypeAndMeta_TransgenderSubType = null;
                }

                RaisePropertyChanged(nameof(SubmissionTypeAndMeta_NextCommand));
            }
        }


        /// <summary>
        /// Enabled once a type is chosen, plus the extra field that type needs. Transgender with no
        /// subtype stays disabled, a foreign-language student with no language stays disabled, and
        /// any other type enables Next at once.
        /// </summary>
        public Command SubmissionTypeAndMeta_NextCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await LoadAsync();
                }, () =>
                {
                    return _submissionTypeAndMeta_SubmissionType != null && (_submissionTypeAndMeta_SubmissionType.Value != SubmissionTypeEnum.Foreign_Language_Student || !String.IsNullOrEmpty(_submissionTypeAndMeta_ForeignLanguageIntendedLanguage)) && (_submissionTypeAndMeta_SubmissionType.Value != SubmissionTypeEnum.Speech_Therapy || _submissionTypeAndMeta_SpeechTherapyUnderlyingCondition != null) && (_submissionTypeAndMeta_SubmissionType.Value != SubmissionTypeEnum.Transgender || _submissionTypeAndMeta_TransgenderSubType != null);
                });
            }
        }
        #endregion

        #region Record

        private int _phraseIndex;

        /// <summary>
        /// Recording sub-state within the Record step. It goes from None to Recording to
        /// HasContent, then switches between HasContent and Playing during review. Reset returns it
        /// to None.
        /// </summary>
        private RecordStateEnum _recordState = RecordStateEnum.None;
        /// <summary>
        /// The raw recording from RecordWaveAsync. It is null before a take exists and after a
        /// reset. The background conversions are started from it when leaving the Record step.
        /// </summary>
        private byte[] _audioData = null;

        private Task<byte[]> _audioDataConvertFlac;
        private Task<byte[]> _audioDataConvertMP4;

        private enum RecordStateEnum
        {
            None,
            Recording,
            HasContent,
            Playing
        }

        /// <summary>
        /// The limit passed to RecordWaveAsync for each take.
        /// </summary>
        private const int RECORD_MAX_TIME = 22;

        public bool ShowRecord => _state == StateEnum.Record;

        public string Record_Phrase => _submission.Phrase;

        /// <summary>
        /// The reset button appears only once a take exists, including while it plays. The
        /// record-only layout is its exact opposite.
        /// </summary>
        public bool Record_ShowResetButton => _recordState == RecordStateEnum.Playing || _recordState == RecordStateEnum.HasContent;

        public bool Record_ShowRecordButtonOnly => !Record_ShowResetButton;

        /// <summary>
        /// Lets the user type their own phrase, with the prompt shown on the main thread. A null
        /// result means the prompt was cancelled, and the phrase is left as it was. A blank entry
        /// is replaced by the default phrase resource in the intended language, not the interface
        /// language.
        /// </summary>
        public Command Record_CustomPhraseCommand
        {
            get
            {
                return new Command(async () =>
                {
                    String customPhrase = null;
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        customPhrase = await Application.Current.MainPage.DisplayPromptAsync(Properties.Resources.SubmissionNew_CustomPhrase_Title, Properties.Resources.SubmissionNew_CustomPhrase_Message, Properties.Resources.SubmissionNew_CustomPhrase_Accept, Properties.Resources.SubmissionNew_CustomPhrase_Cancel, Properties.Resources.SubmissionNew_CustomPhrase_Placeholder, 500, keyboard: Keyboard.Text, initialValue: "");
                    });

                    if (customPhrase == null)
                        return;

                    if (String.IsNullOrWhiteSpace(customPhrase))
                    {
                        customPhrase = Properties.Resources.ResourceManager.GetString("SubmissionNew_CustomPhrase_DefaultValue", new System.Globalization.CultureInfo(_submission.UserIntendedLanguage));
                    }

                    _submission.Phrase = customPhrase;

                    RaisePropertyChanged(nameof(Record_Phrase));
                });
            }
        }

        /// <summary>
        /// The refresh button shows only when PhraseManager reports several phrases for the
        /// intended language and submission type.
        /// </summary>
        public bool Record_ShowPhraseRefresh
        {
            get
            {
                return PhraseManager.HasMultiplePhrasesAvailable(new System.Globalization.CultureInfo(_submission.UserIntendedLanguage), _submission.SubmissionType);

            }
        }
        public Command Record_RefreshPhraseCommand
        {
            get
            {
                return new Command(() =>
                {
                    // The next index picks another phrase for the same culture and type.
                    _phraseIndex++;

                    _submission.Phrase = PhraseManager.GetPhrase(new System.Globalization.CultureInfo(_submission.UserIntendedLanguage), _submission.SubmissionType, _phraseIndex);

                    RaisePropertyChanged(nameof(Record_Phrase));
                });
            }
        }

        private static readonly Xamarin.Forms.ImageSource RECORDIMAGE_RECORD = Xamarin.Forms.ImageSource.FromFile("ic_mic_black_24");
        private static readonly Xamarin.Forms.ImageSource RECORDIMAGE_PLAY = Xamarin.Forms.ImageSource.FromFile("ic_play_arrow_black_24");
        private static readonly Xamarin.Forms.ImageSource RECORDIMAGE_STOP = Xamarin.Forms.ImageSource.FromFile("ic_stop_black_24");

        /// <summary>
        /// A single button icon. It is a microphone when nothing is recorded, play when a take
        /// exists, and stop while recording or playing.
        /// </summary>
        public Xamarin.Forms.ImageSource Record_StartPlayStopImage
        {
            get
            {
                switch (_recordState)
                {
                    case RecordStateEnum.Recording:
                        return RECORDIMAGE_STOP;
                    case RecordStateEnum.HasContent:
                        return RECORDIMAGE_PLAY;
                    case RecordStateEnum.Playing:
                        return RECORDIMAGE_STOP;
                    default:
                        return RECORDIMAGE_RECORD;
                }
            }
        }

        /// <summary>
        /// One button with three roles chosen by _recordState: record when empty, play when a take
        /// exists, stop otherwise. Each branch raises the same four notifications so the icon, the
        /// reset button, the record-only layout and Next stay in step.
        /// </summary>
        public Command Record_StartPlayStopCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (_recordState == RecordStateEnum.None)
                    {
                        _recordState = RecordStateEnum.Recording;

                        RaisePropertyChanged(nameof(Record_StartPlayStopImage));
                        RaisePropertyChanged(nameof(Record_ShowResetButton));
                        RaisePropertyChanged(nameof(Record_ShowRecordButtonOnly));
                        RaisePropertyChanged(nameof(Record_NextCommand));

                        // Waits until recording ends. The state moves to HasContent only after
                        // this returns.
                        _audioData = await _audioManager.RecordWaveAsync(RECORD_MAX_TIME);

                        _recordState = RecordStateEnum.HasContent;

                        RaisePropertyChanged(nameof(Record_StartPlayStopImage));
                        RaisePropertyChanged(nameof(Record_ShowResetButton));
                        RaisePropertyChanged(nameof(Record_ShowRecordButtonOnly));
                        RaisePropertyChanged(nameof(Record_NextCommand));
                    }
                    else if (_recordState == RecordStateEnum.HasContent)
                    {
                        // When playback volume is zero, the user is warned and playback does not
                        // start. The state stays HasContent.
                        if (_audioManager.IsVolumeZero())
                        {
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await Application.Current.MainPage.DisplayAlert(Properties.Resources.General_PlayBackVolumeIsZero_Title, Properties.Resources.General_PlayBackVolumeIsZero_Message, Properties.Resources.General_PlayBackVolumeIsZero_Cancel);
                            });

                            return;
                        }

                        _recordState = RecordStateEnum.Playing;
                        RaisePropertyChanged(nameof(Record_StartPlayStopImage));
                        RaisePropertyChanged(nameof(Record_ShowResetButton));
                        RaisePropertyChanged(nameof(Record_ShowRecordButtonOnly));
                        RaisePropertyChanged(nameof(Record_NextCommand));

                        await _audioManager.PlayAsync(_audioData);

                        // A reset during playback clears _audioData. Finishing playback then falls
                        // back to None instead of HasContent.
                        _recordState = _audioData == null ? RecordStateEnum.None : RecordStateEnum.HasContent;
                        RaisePropertyChanged(nameof(Record_StartPlayStopImage));
                        RaisePropertyChanged(nameof(Record_ShowResetButton));
                        RaisePropertyChanged(nameof(Record_ShowRecordButtonOnly));
                        RaisePropertyChanged(nameof(Record_NextCommand));
                    }
                    else
                    {
                        //Stop either recording or playing
                        await _audioManager.StopAsync();
                        // The state does not change here. The record or play branch that is still
                        // awaiting its call sets the new state when that call returns.
                        RaisePropertyChanged(nameof(Record_StartPlayStopImage));
                        RaisePropertyChanged(nameof(Record_ShowResetButton));
                        RaisePropertyChanged(nameof(Record_ShowRecordButtonOnly));
                        RaisePropertyChanged(nameof(Record_NextCommand));
                    }
                });
            }
        }
        public Command Record_ResetCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // The buffer is cleared before stopping, so a pending playback branch sees
                    // null and settles on None.
                    _audioData = null;

                    await _audioManager.StopAsync();
                    _recordState = RecordStateEnum.None;
                    RaisePropertyChanged(nameof(Record_StartPlayStopImage));
                    RaisePropertyChanged(nameof(Record_ShowResetButton));
                    RaisePropertyChanged(nameof(Record_ShowRecordButtonOnly));
                    RaisePropertyChanged(nameof(Record_NextCommand));
                });
            }
        }
        public Command Record_NextCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Stops any playback still running before leaving the Record step.
                    await _audioManager.StopAsync();
                    await LoadAsync();
                }, () =>
                {
                    // Next is allowed while the take plays as well as after it.
                    return _recordState == RecordStateEnum.HasContent || _recordState == RecordStateEnum.Playing;
                });
            }
        }
        #endregion

        #region Questions
        public bool ShowQuestions => _state == StateEnum.Questions;

        public bool Questions_AllowComments
        {
            get => _submission.AllowComments;
            set => _submission.AllowComments = value;
        }

        public List<SubmissionNewQuestionViewModel> Questions_List { get; set; }

        public Command Questions_NextCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await LoadAsync();
                }, () =>
                {
                    // The list is null until LoadAsync leaves the TypeAndMeta step and builds it.
                    if (Questions_List == null)
                        return false;

                    int c = Questions_List.Count(m => m.Selected);

                    // Between one and five questions must be ticked. Three ticked enables Next,
                    // while zero or six disables it.
                    return c >= 1 && c <= 5;
                });
            }
        }
        #endregion

        #region Disclaimer

        /// <summary>
        /// The basic agreement is required to continue. Monetisation consent is optional and kept
        /// on the submission instead.
        /// </summary>
        private bool _disclaimer_AgreeBasic = false;

        private const string PRIVACY_URL = "http://telsaren.example/privacy-policy/";

        public bool ShowDisclaimer => _state == StateEnum.Disclaimer;

        public string Disclaimer_BasicText => _submission.DisclaimerBasic;

        public bool Disclaimer_BasicAgree
        {
            get => _disclaimer_AgreeBasic;
            set
            {
                _disclaimer_AgreeBasic = value;

                RaisePropertyChanged(nameof(Disclaimer_NextCommand));
            }
        }

        public string Disclaimer_MonetisationText => _submission.DisclaimerMonetisation;

        /// <summary>
        /// Stored directly on the submission. It also decides whether FLAC audio is included in the
        /// upload.
        /// </summary>
        public bool Disclaimer_MonetisationAgree
        {
            get => _submission.AllowMonetisation;
            set
            {
                _submission.AllowMonetisation = value;
                RaisePropertyChanged(nameof(Disclaimer_NextCommand));
            }
        }

        public string Disclaimer_PrivacyLink => PRIVACY_URL;

        public Command Disclaimer_OpenPrivacyLinkCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await Launcher.OpenAsync(PRIVACY_URL);
                });
            }
        }

        /// <summary>
        /// Only the basic agreement gates the submission; monetisation consent does not.
        /// </summary>
        public Command Disclaimer_NextCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await LoadAsync();
                }, () =>
                {
                    return Disclaimer_BasicAgree;
                });
            }
        }
        #endregion

        #region Submission
        public bool ShowSubmitting => _state == StateEnum.Submitting;

        public bool ShowSubmitError => _state == StateEnum.SubmitError;

        /// <summary>
        /// Filled from the exception message when the upload step fails.
        /// </summary>
        public string SubmitError_Text { get; set; }

        /// <summary>
        /// Enters the SubmitError branch of LoadAsync, which steps back to Disclaimer and uploads
        /// again.
        /// </summary>
        public Command SubmitError_RetryCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await LoadAsync();
                });

            }
        }

        public bool ShowSubmitComplete => _state == StateEnum.SubmitComplete;

        /// <summary>
        /// Enters the SubmitComplete branch, which pops the page.
        /// </summary>
        public Command SubmitComplete_FinishCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await LoadAsync();
                });

            }
        }

        #endregion

        /// <summary>
        /// On the first appearance only, starts loading on a background task after a short delay.
        /// The flag is cleared at once, before that load runs.
        /// </summary>
        public override void Appearing()
        {
            if (_firstLoad)
            {
                Task.Run(async () =>
                {
                    await Task.Delay(50);
                    await LoadAsync();
                });

                _firstLoad = false;
            }
        }

        /// <summary>
        /// Stops any recording or playback when the page is left.
        /// </summary>
        public override void Disappearing()
        {
            base.Disappearing();
            _audioManager.StopAsync();
        }

        /// <summary>
        /// Wizard steps in the order they are used. NONE is the default value, and the two error
        /// steps carry separate numbers. The code only compares members by name, so these numbers
        /// do not change the flow.
        /// </summary>
        private enum StateEnum
        {
            NONE,

            Loading,
            LoadingError = 90,

            TypeAndMeta = 2,

            Record,

            Questions,

            Disclaimer,

            Submitting,
            SubmitComplete,
            SubmitError = 91
        }
    }
}

/*
 * Describes one voice submission: the uploader's profile and statistics, the consent text, the
 * chosen questions and the feedback collected. It is exchanged as JSON through Parse and ToString.
 * Its questions come from three static tables. CreateQuestions copies a default list, chosen by
 * SubmissionType and, for transgender submissions, by subtype, into Questions. AvailableQuestions
 * exposes the wider list for the type. TotalRequestedNumberOfReviews is computed on each read from
 * Purchased and the user statistics, so those fields must be filled before it is used.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PeldaLin.Common.Data
{
    public class SubmissionData
    {
        /// <summary>
        /// TotalRequestedNumberOfReviews has no setter, so Newtonsoft writes it to JSON but
        /// recomputes it rather than reading it back; AvailableQuestions is left out entirely.
        /// </summary>
        public static SubmissionData Parse(string value) => JsonConvert.DeserializeObject<SubmissionData>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        #region User internals

        public string FileID { get; set; }
        public string Description { get; set; }

        public string PublicToken { get; set; }
        public string PrivateToken { get; set; }
        public bool Purchased { get; set; }

        public DateTime SubmissionDateUTC { get; set; }

        public int? UserAge { get; set; }
        public string UserGender { get; set; }
        public string UserLanguage { get; set; }
        public string UserCountry { get; set; }
        public string UserRegion { get; set; }
        public string UserIntendedLanguage { get; set; }

        public bool AllowMonetisation { get; set; }
        #endregion

        #region Data and Feedback

        #region Disclaimer
        /// <summary>
        /// Default consent text; because the property has a setter, a parsed payload that includes
        /// it replaces this default, and one that omits it keeps the default.
        /// </summary>
        public string DisclaimerBasic { get; set; } = @"I acknowledge:
- My voice sample will be made publicly available for other people to listen to and review.
- TelsaRen are not to be held responsible for unauthorised distribution of voice data or the content of any feedback.
- Feedback is provided by the community and may be negative or positive.
- Abusive voice samples may result in no feedback or account deletion.";
        /// <summary>
        /// Consent text for the monetisation option, handled like DisclaimerBasic when parsed.
        /// </summary>
        public string DisclaimerMonetisation { get; set; } = @"I acknowledge:
- My voice sample will be anonymised and stored indefinitely at the discretion of TelsaRen Ltd.
- Your voice sample may be resubmited to get additional feedback at times of low submissions.
- The recording, any associated metadata, and intellectual property rights belong to TelsaRen Ltd.
- You can request this voice sample to be deleted at a later date but only via the original app installation due to how we anonymise data.
- TelsaRen Ltd will not sell/provide voice samples of minority groups to governments’/institutions that persecute said groups. 
- TelsaRen may sell the recording along with any associated metadata for the purpose of research and algorithm development.";
        #endregion Disclaimer

        public SubmissionTypeEnum SubmissionType { get; set; }
        /// <summary>
        /// Nullable condition for speech therapy submissions; nothing in this class reads it.
        /// </summary>
        public SubmissionType_SpeechTherapyUnderlyingConditionEnum? SubmissionType_SpeechTherapy_Condition { get; set; }
        /// <summary>
        /// Read by CreateQuestions only when SubmissionType is Transgender; null or a subtype
        /// without its own table falls back to the Transgender defaults.
        /// </summary>
        public SubmissionType_TransgenderSubTypeEnum? SubmissionType_Transgender_SubType { get; set; }
        // Requested number of reviews this voice should receive, not all submissions will receive the requested amount of feedback due to moderators/bots
        public int TotalRequestedNumberOfReviews
        {
            // Rules are tried in order and the first match wins, so a purchase or a high ratio
            // outranks naughty points.
            get
            {
                // Paid submissions get the maximum of 5 whatever the user's statistics.
                if (Purchased) return 5;

                // Strictly greater than 10 and checked before naughty points, so a ratio of 12
                // with 8 naughty points still gives 5, while a ratio of exactly 10 does not match.
                if (UserSubmissionFeedbackRatio > 10) return 5; // Law abiding user

                // Also strict: 5.0 naughty points falls through to 4, while 5.5 with a ratio of 3
                // gives 3.
                if (UserNaughtyPoints > 5) return 3; // Don't reward naughty naughty users

                return 4;
            }
        }

        public int UserSubmissionCount { get; set; }

        /// <summary>
        /// Per-user statistics stored on the submission; TotalRequestedNumberOfReviews reads the
        /// naughty points and the feedback ratio.
        /// </summary>
        public double UserNaughtyPoints { get; set; }
        public double UserQuality { get; set; }
        public double UserSubmissionFeedbackRatio { get; set; }

        #endregion

        #region Language

        /// <summary>Optional: should the reviewer be able to specifiy if phrase for submission is spoken correctly or not</summary>
        public string Phrase { get; set; }
        /// <summary>Optional: Should the reviewer be able to make comments</summary>
        public bool AllowComments { get; set; }

        #endregion

        #region Questions

        /// <summary>
        /// Equals the length of each default list below.
        /// </summary>
        private const int MAX_QUESTIONS = 5;

        /// <summary>
        /// Starts empty on a new instance and is filled by CreateQuestions; a parsed payload
        /// supplies it directly.
        /// </summary>
        public List<QuestionEnum> Questions { get; set; } = new List<QuestionEnum>();

        /// <summary>
        /// Not serialised. It looks up SubmissionType on each read and returns the shared static
        /// list itself, so adding to or removing from the result changes it for every submission. A
        /// value outside the five keys throws KeyNotFoundException.
        /// </summary>
        [JsonIgnore]
        public List<QuestionEnum> AvailableQuestions => _availableQuestions[SubmissionType];

        /// <summary>
        /// Replaces Questions with a fresh list copied from the defaults, so later edits to
        /// Questions stay local to this instance. Set SubmissionType and the transgender subtype
        /// before calling.
        /// </summary>
        public void CreateQuestions()
        {
            var questions = new List<QuestionEnum>();

            // An undefined SubmissionType, such as an integer cast to the enum, gets the General
            // questions instead of throwing.
            if (!_defaultQuestions.ContainsKey(SubmissionType))
            {
                questions.AddRange(_defaultQuestions[SubmissionTypeEnum.General]);
            }
            else if (SubmissionType == SubmissionTypeEnum.Transgender
                && SubmissionType_Transgender_SubType != null
                && _defaultQuestions_TransgenderSubType.ContainsKey(SubmissionType_Transgender_SubType.Value))
            {
                // TransMan and TransWoman replace the generic male and female pitch pair with one
                // pitch and one resonance question; NonBinary and Questioning have no entry and
                // fall to the else branch.
                questions.AddRange(_defaultQuestions_TransgenderSubType[SubmissionType_Transgender_SubType.Value]);
            }
            else
            {
                // Reached for every defined type, including Transgender with a null or unmapped
                // subtype.
                questions.AddRange(_defaultQuestions[SubmissionType]);
            }

            Questions = questions;
        }

        /// <summary>
        /// Keyed by all five SubmissionTypeEnum values; every list has five entries and ends with
        /// Overall.
        /// </summary>
        private static readonly Dictionary<SubmissionTypeEnum, List<QuestionEnum>> _defaultQuestions = new Dictionary<SubmissionTypeEnum, List<QuestionEnum>>()
        {
            {
                SubmissionTypeEnum.General, new List<QuestionEnum>()
                {
                    QuestionEnum.Age,
                    QuestionEnum.Attractiveness, QuestionEnum.Confidence, QuestionEnum.Emotion,
                    QuestionEnum.Overall
                }
            },
            {
                SubmissionTypeEnum.Singing, new List<QuestionEnum>()
                {
                    QuestionEnum.Age, QuestionEnum.SingingContest,
                    QuestionEnum.Attractiveness, QuestionEnum.Pitch,
                    QuestionEnum.Overall
                }
            },
            {
                SubmissionTypeEnum.Foreign_Language_Student, new List<QuestionEnum>()
                {
                    QuestionEnum.NativeSpeaking, QuestionEnum.HowLongLearning,
                    QuestionEnum.Pronunciation, QuestionEnum.Understandability,
                    QuestionEnum.Overall
                }
            },
            {
                SubmissionTypeEnum.Speech_Therapy, new List<QuestionEnum>()
                {
                    QuestionEnum.Clarity, QuestionEnum.Confidence,
                    QuestionEnum.Steadyness, QuestionEnum.Pronunciation,
                    QuestionEnum.Overall
                }
            },
            {
                SubmissionTypeEnum.Transgender, new List<QuestionEnum>()
                {
                    QuestionEnum.Gender,
                    QuestionEnum.Pitch_Male, QuestionEnum.Pitch_Female,
                    QuestionEnum.Naturalness,
                    QuestionEnum.Overall
                }
            }
        };

        /// <summary>
        /// Only TransMan and TransWoman are keyed; each list has five entries and ends with
        /// Overall.
        /// </summary>
        private static readonly Dictionary<SubmissionType_TransgenderSubTypeEnum, List<QuestionEnum>> _defaultQuestions_TransgenderSubType = new Dictionary<SubmissionType_TransgenderSubTypeEnum, List<QuestionEnum>>()
        {
            {
                SubmissionType_TransgenderSubTypeEnum.TransMan, new List<QuestionEnum>()
                {
                    QuestionEnum.Gender,
                    QuestionEnum.Pitch_Male, QuestionEnum.Resonance_Male,
                    QuestionEnum.Naturalness,
                    QuestionEnum.Overall
                }
            },
            {
                SubmissionType_TransgenderSubTypeEnum.TransWoman, new List<QuestionEnum>()
                {
                    QuestionEnum.Gender,
                    QuestionEnum.Pitch_Female, QuestionEnum.Resonance_Female,
                    QuestionEnum.Naturalness,
                    QuestionEnum.Overall
                }
            }
        };

        /// <summary>
        /// Wider question pool per type, returned by AvailableQuestions; every default list above,
        /// including the subtype lists, is a subset of its type's pool here. The field is public
        /// and its lists can be modified, so a change made through it affects all instances.
        /// </summary>
        public static readonly Dictionary<SubmissionTypeEnum, List<QuestionEnum>> _availableQuestions = new Dictionary<SubmissionTypeEnum, List<QuestionEnum>>()
        {
            {
                SubmissionTypeEnum.General, new List<QuestionEnum>()
                {
                    QuestionEnum.Age,
                    QuestionEnum.Attractiveness, QuestionEnum.Confidence, QuestionEnum.Emotion,
                    QuestionEnum.Accent, QuestionEnum.Intelligence, QuestionEnum.Speed,

                    QuestionEnum.Overall
                }
            },
            {
                SubmissionTypeEnum.Singing, new List<QuestionEnum>()
                {
                    QuestionEnum.Age, QuestionEnum.SingingContest,
                    QuestionEnum.Attractiveness, QuestionEnum.Pitch, QuestionEnum.Confidence,
                    QuestionEnum.StreetSinger, 

                    QuestionEnum.Overall
                }
            },
            {
                SubmissionTypeEnum.Foreign_Language_Student, new List<QuestionEnum>()
                {
                    QuestionEnum.NativeSpeaking,
                    QuestionEnum.Naturalness, QuestionEnum.Pronunciation, QuestionEnum.Understandability,
                    QuestionEnum.Accent, QuestionEnum.Clarity, QuestionEnum.HowLongLearning, QuestionEnum.Speed,

                    QuestionEnum.Overall
                }
            },
            {
                SubmissionTypeEnum.Speech_Therapy, new List<QuestionEnum>()
                {
                    QuestionEnum.Clarity, QuestionEnum.Confidence, QuestionEnum.Emotion, QuestionEnum.Naturalness,
                    QuestionEnum.Steadyness, QuestionEnum.Volume,
                    QuestionEnum.Pronunciation, QuestionEnum.Understandability, QuestionEnum.Speed, QuestionEnum.Intelligence,
                    QuestionEnum.SpeechProblem,

                    QuestionEnum.Overall
                }
            },
            {
                SubmissionTypeEnum.Transgender, new List<QuestionEnum>()
                {
                    QuestionEnum.Gender,
                    QuestionEnum.Pitch_Male, QuestionEnum.Pitch_Female, QuestionEnum.Pitch,
                    QuestionEnum.Resonance_Male, QuestionEnum.Resonance_Female,
                    QuestionEnum.Passability_Male, QuestionEnum.Passability_Female,
                    QuestionEnum.Attractiveness,
                    QuestionEnum.Clarity, QuestionEnum.Confidence,
                    QuestionEnum.Naturalness,
                    QuestionEnum.Pronunciation, QuestionEnum.Understandability, QuestionEnum.Speed,

                    QuestionEnum.Overall
                }
            }
        };

        #endregion Questions

        /// <summary>
        /// Feedback gathered for this submission; empty rather than null on a new instance.
        /// </summary>
        public List<FeedbackData> Feedback { get; set; } = new List<FeedbackData>();
    }
}

/*
 * Holds a user's account record: the token pair, default profile values, push tokens, and counters
 * for submissions, purchases, feedback and reports. It is exchanged as JSON through Parse and
 * ToString. SubmissionPriority and Karma are derived from those counters on each read and are left
 * out of the JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PeldaLin.Common.Data
{
    public class UserData
    {
        public static UserData Parse(string value) => JsonConvert.DeserializeObject<UserData>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        #region General

        public string PublicToken { get; set; }
        public string PrivateToken { get; set; }

        public string DeviceInfo { get; set; }

        public DateTime AccountCreateDate { get; set; }

        public int DefaultUserAge { get; set; }
        public GenderEnum? DefaultUserGender { get; set; }
        public string DefaultUserLanguage { get; set; }
        public string DefaultUserCountry { get; set; }
        public string DefaultUserRegion { get; set; }
        public SubmissionTypeEnum? DefaultSubmissionType { get; set; }
        public string DefaultUserIntendedLanguage { get; set; }

        public string PushNotificationToken_Android { get; set; }
        public string NotificationToken_iOS { get; set; }

        #endregion

        #region Submissions

        public DateTime? SubmissionLastDateTimeUTC { get; set; }

        public int SubmissionCount { get; set; }
        public int SubmissionReportedCount { get; set; }

        public int SubmissionAvailable { get; set; }
        public int SubmissionAvailablePurchased { get; set; }
        public int SubmissionPurchaseCount { get; set; }

        /// <summary>
        /// Divides FeedbackGiven_Count by the submission count, with zero submissions counted as 1,
        /// then by one more than the number of reports received; the double divisors keep the
        /// result fractional. Example: 12 given, 3 submissions and 1 report give 12 / 3 / 2 = 2.0.
        /// </summary>
        [JsonIgnore]
        public double SubmissionPriority => FeedbackGiven_Count / (SubmissionCount < 1 ? 1d : SubmissionCount) / (FeedbackRecieved_ReportedCount + 1d);
        #endregion

        #region Feedback

        public int FeedbackRecieved_Count { get; set; }
        public int FeedbackRecieved_ReportedCount { get; set; }
        public int FeedbackRecieved_LikedCount { get; set; }
        public int FeedbackRecieved_DislikedCount { get; set; }

        public int FeedbackGiven_Count { get; set; }
        public int FeedbackGiven_OthersReportedCount { get; set; }
        public int FeedbackGiven_ReportedCount { get; set; }
        public int FeedbackGiven_LikedCount { get; set; }
        public int FeedbackGiven_DislikedCount { get; set; }

        public int FalseReport_Count { get; set; }

        #endregion

        /// <summary>
        /// Each report received costs 10, so the value can go negative. Example: 20 given, 5 liked,
        /// 2 disliked and 1 report give 20 + 5 - 2 - 10 = 13.
        /// </summary>
        [JsonIgnore]
        public int Karma => FeedbackGiven_Count + FeedbackRecieved_LikedCount - FeedbackRecieved_DislikedCount - (FeedbackRecieved_ReportedCount * 10);

        public List<UserSubmissionSummaryData> Submissions { get; set; } = new List<UserSubmissionSummaryData>();

        public DateTime? BannedUntil { get; set; }

        public double NaughtyPoints { get; set; }

        public double Quality { get; set; }
    }
}

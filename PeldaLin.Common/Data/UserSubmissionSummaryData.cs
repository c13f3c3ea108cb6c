/*
 * Summary of one of a user's submissions, as held in UserData.Submissions, with its status,
 * phrase, questions and feedback.
 */
using PeldaLin.Common.Resources;
using System;
using System.Collections.Generic;

namespace PeldaLin.Common.Data
{
    public class UserSubmissionSummaryData
    {
        public string FileID { get; set; }
        public string Description { get; set; }

        public SumbissionStatusEnum Status { get; set; }

        public string Phrase { get; set; }

        /// <summary>
        /// Both dates default to the UTC time of construction; a parsed payload that includes them
        /// overwrites these values.
        /// </summary>
        public DateTime SubmissionDateUTC { get; set; } = DateTime.UtcNow;
        public DateTime LastUpdateDateUTC { get; set; } = DateTime.UtcNow;

        public List<QuestionEnum> Questions { get; set; } = new List<QuestionEnum>();
        public List<FeedbackData> Feedback { get; set; } = new List<FeedbackData>();
    }
}

/*
 * Holds one reviewer's feedback on a submission: a response, an optional comment and answers to
 * the submission's questions.
 */
using System.Collections.Generic;

namespace PeldaLin.Common.Data
{
    public class FeedbackData
    {
        public FeedbackResponseEnum Response { get; set; }
        public string FromPublicToken { get; set; }

        public string Comment { get; set; }

        public List<QuestionAnswerData> Questions { get; set; }
    }
}

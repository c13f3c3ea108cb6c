/*
 * Builds the result for one question of a submission: the possible answers come from
 * QuestionManager for the file and question, and each answer gets the share of non-report feedback
 * that picked it. The text of the most chosen answer becomes AnswerSummary.
 */
using PeldaLin.Common;
using PeldaLin.MobileApp.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldaLin.MobileApp.ViewModels
{
    public class SubmissionResultQuestionAnswerViewModel
    {
        public int Index { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Fraction between 0 and 1 of counted responses; stays null when no feedback was counted.
        /// </summary>
        public double? Value { get; set; }
    }

    public class SubmissionResultQuestionViewModel : ViewModelBase
    {
        private QuestionEnum _question;
        private string _fileID;

        public List<SubmissionResultQuestionAnswerViewModel> Answers { get; set; }

        /// <summary>
        /// Stays "?" when no counted feedback chose an answer, e.g. null responses or only reports.
        /// </summary>
        public string AnswerSummary { get; set; } = "?";

        public SubmissionResultQuestionViewModel(string fileID, QuestionEnum question, List<Common.Data.FeedbackData> responses) : base(null, null, null)
        {
            _question = question;
            _fileID = fileID;

            Answers =
                QuestionManager.GetAnswers(_fileID, question)
                    .Select(m => new SubmissionResultQuestionAnswerViewModel { Text = m })
                    .ToList();

            // Index is the answer's list position and is matched against the Answer stored in each
            // feedback's entry for this question.
            for (var i = 0; i < Answers.Count; i++) { Answers[i].Index = i; }

            // Reports are left out of the denominator; any other response, None included, counts.
            var answerCount = responses?.Count(m => m.Response != FeedbackResponseEnum.Report) ?? 0;

            if (responses != null && answerCount > 0)
            {
                int currentMax = 0;

                foreach (var answer in Answers)
                {
                    var answerValueCount = responses
                            .Count(m => m.Response != FeedbackResponseEnum.Report
                                        && m.Questions.FirstOrDefault(n => n.Question == _question).Answer == answer.Index);

                    // E.g. 4 counted responses with answers 0, 1, 1, 1 give Values 0.25 and 0.75,
                    // and the summary becomes the second answer's text.
                    answer.Value = (double)answerValueCount / answerCount;
                    // The >= comparison lets a later answer win a tie, so the summary shows the
                    // last of the most chosen answers. An answer nobody chose leaves it at "?".
                    if (answerValueCount > 0 && answerValueCount >= currentMax)
                    {
                        currentMax = answerValueCount;
                        AnswerSummary = answer.Text;
                    }
                }
            }
        }

        public string Text { get { return QuestionManager.GetText(_fileID, _question); } }

        public string HelpText { get { return QuestionManager.GetHelpText(_fileID, _question); } }
    }
}

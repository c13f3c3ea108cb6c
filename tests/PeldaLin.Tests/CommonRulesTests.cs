/*
 * Checks with xUnit which status codes count as errors and what message each code gives. It also
 * checks which question set a submission gets from its type and subtype, and how a submission's
 * requested review count and a user's karma and priority are derived. The last test checks that a
 * feedback request survives a trip through its own text form. Each test builds its own objects and
 * shares nothing with the others, and the assembly attribute turns off parallel runs, so tests
 * that change process-wide state never overlap.
 */
using System.Collections.Generic;
using PeldaLin.Common;
using PeldaLin.Common.Data;
using PeldaLin.Common.Exceptions;
using PeldaLin.Common.Requests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldaLin.Tests
{
    /// <summary>
    /// The rules of the shared library that the app's jobs rest on.
    /// </summary>
    public class CommonRulesTests
    {
        /// <summary>
        /// The two rows bracket the rule: 200 is not an error, while 304, though not an HTTP
        /// failure, still counts as one.
        /// </summary>
        [Theory]
        [InlineData(200, false)]
        [InlineData(304, true)]
        public void ApiStatusException_CountsEveryCodeButOkAsError(int code, bool isError)
        {
            Assert.Equal(isError, APIStatusException.IsError(code));
        }

        [Fact]
        public void ApiStatusException_MessageFollowsTheCode()
        {
            // Maintenance is matched only by its start, so the rest of that message may vary;
            // NoContent is expected to give the generic unknown-error text.
            Assert.Equal("User not found, please try again later.", new APIStatusException(APIStatusCodeEnum.UserNotFound).Message);
            Assert.Equal("Please update the app to the latest verion", new APIStatusException(APIStatusCodeEnum.UpdateApp).Message);
            Assert.StartsWith("The system is currently under mainenance", new APIStatusException(APIStatusCodeEnum.Maintenance).Message);
            Assert.Equal("An unknown error happened, please try again later", new APIStatusException(APIStatusCodeEnum.NoContent).Message);
        }

        [Fact]
        public void CreateQuestions_PicksTheSetOfTheTypeAndSubtype()
        {
            var singing = new SubmissionData { SubmissionType = SubmissionTypeEnum.Singing };
            singing.CreateQuestions();
            // The Singing set is compared whole, so both membership and order are fixed, ending
            // with Overall.
            Assert.Equal(new[] { QuestionEnum.Age, QuestionEnum.SingingContest, QuestionEnum.Attractiveness, QuestionEnum.Pitch, QuestionEnum.Overall }, singing.Questions);

            var transMan = new SubmissionData { SubmissionType = SubmissionTypeEnum.Transgender, SubmissionType_Transgender_SubType = SubmissionType_TransgenderSubTypeEnum.TransMan };
            transMan.CreateQuestions();
            // For a trans man the set holds the male resonance question but not the female pitch
            // one, so the subtype chooses between gendered variants.
            Assert.Contains(QuestionEnum.Resonance_Male, transMan.Questions);
            Assert.DoesNotContain(QuestionEnum.Pitch_Female, transMan.Questions);

            // A subtype without a set of its own takes the type's set.
            var nonBinary = new SubmissionData { SubmissionType = SubmissionTypeEnum.Transgender, SubmissionType_Transgender_SubType = SubmissionType_TransgenderSubTypeEnum.NonBinary };
            nonBinary.CreateQuestions();
            Assert.Equal(new[] { QuestionEnum.Gender, QuestionEnum.Pitch_Male, QuestionEnum.Pitch_Female, QuestionEnum.Naturalness, QuestionEnum.Overall }, nonBinary.Questions);

            // An undefined type falls back to the General set.
            var undefined = new SubmissionData { SubmissionType = (SubmissionTypeEnum)99 };
            // The cast gives 99, a value outside the enum, and the two lists must match element
            // for element.
            undefined.CreateQuestions();
            var general = new SubmissionData { SubmissionType = SubmissionTypeEnum.General };
            general.CreateQuestions();
            Assert.Equal(general.Questions, undefined.Questions);

            // Each call gives a fresh list, so editing one never changes the shared tables.
            general.Questions.Clear();
            undefined.CreateQuestions();
            // General has five questions, so a count of five after general.Questions was cleared
            // shows the undefined submission never shared that list.
            Assert.Equal(5, undefined.Questions.Count);
        }

        /// <summary>
        /// Each row sits at an edge: a purchase gives 5 even with a ratio of 0 and 10 naughty
        /// points; without one, a ratio just over 10 also gives 5; at a ratio of exactly 10,
        /// naughty points of 5.01 give 3 while exactly 5 gives 4, so both thresholds are strict.
        /// </summary>
        [Theory]
        [InlineData(true, 0, 10, 5)]
        [InlineData(false, 10.01, 10, 5)]
        [InlineData(false, 10, 5.01, 3)]
        [InlineData(false, 10, 5, 4)]
        public void TotalRequestedNumberOfReviews_AtItsBounds(bool purchased, double ratio, double naughtyPoints, int expected)
        {
            var submission = new SubmissionData { Purchased = purchased, UserSubmissionFeedbackRatio = ratio, UserNaughtyPoints = naughtyPoints };
            Assert.Equal(expected, submission.TotalRequestedNumberOfReviews);
        }

        [Fact]
        public void UserData_KarmaAndSubmissionPriority()
        {
            var user = new UserData { FeedbackGiven_Count = 12, FeedbackRecieved_LikedCount = 3, FeedbackRecieved_DislikedCount = 1, FeedbackRecieved_ReportedCount = 1 };
            // Each report costs ten: 12 given plus 3 liked, minus 1 disliked and 10 for the one
            // report, is 4.
            Assert.Equal(12 + 3 - 1 - 10, user.Karma);
            // No submissions counts as one; each report received divides further.
            Assert.Equal(6d, user.SubmissionPriority);
            user.SubmissionCount = 4;
            // Raising the count from none, taken as one, to four divides the priority by four, 6
            // to 1.5.
            Assert.Equal(1.5d, user.SubmissionPriority);
        }

        [Fact]
        public void Request_ParsesItsOwnText()
        {
            // One answered and one unanswered question let the round trip be checked for both
            // kinds of answer.
            var request = new RequestListenFeedback
            {
                PublicToken = "pub",
                PrivateToken = "priv",
                ForPublicToken = "owner",
                FileID = "file",
                Feedback = new FeedbackData
                {
                    Response = FeedbackResponseEnum.Report,
                    Comment = "nice",
                    Questions = new List<QuestionAnswerData> { new QuestionAnswerData { Question = QuestionEnum.Age, Answer = 0 }, new QuestionAnswerData { Question = QuestionEnum.Overall } }
                }
            };

            var parsed = RequestListenFeedback.Parse(request.ToString());

            // Comparing the two texts checks every field that ToString writes at once, including
            // the report response and the comment.
            Assert.Equal(request.ToString(), parsed.ToString());
            // An answer of 0 must come back as 0 and an unset answer as null, so the text form
            // keeps zero apart from a missing value.
            Assert.Equal(0, parsed.Feedback.Questions[0].Answer);
            Assert.Null(parsed.Feedback.Questions[1].Answer);
        }
    }
}

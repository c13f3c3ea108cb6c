using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PeldaLin.Common;
using PeldaLin.Common.Data;
using PeldaLin.Common.Requests;
using PeldaLin.MobileApp;
using PeldaLin.MobileApp.Services;
using PeldaLin.MobileApp.Properties;
using Xunit;

namespace PeldaLin.Tests
{
    /// <summary>
    /// Each job of the app, run from the start on the text phone against the API server stand-in,
    /// as a user would.
    /// </summary>
    public class AppJobTests
    {
        /// <summary>
        /// Started once, when the class is first used, and shared by the tests that pass no
        /// address. Store keeps everything in memory and never clears it, so any test that relies
        /// on what is or is not waiting to be heard starts a server of its own.
        /// </summary>
        static readonly string Server = TestServer.Start();

        /// <summary>A short mono PCM16 clip for the phone's microphone.</summary>
        internal static string Microphone()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("mic").FullName, "voice.wav");
            // 16000 samples a second at 2 bytes each, divided by 4: 8000 zero bytes, a quarter
            // second of silence.
            var pcm = new byte[16000 * 2 / 4];
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts everything after its own field: "WAVE" (4), the fmt header
                // and body (8 + 16) and the data header (8), which gives 36, plus the samples.
                // Char arrays of ASCII letters are written one byte per letter.
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + pcm.Length); writer.Write("WAVEfmt ".ToCharArray());
                // fmt chunk of 16 bytes: format 1 (PCM), 1 channel, 16000 samples a second, and
                // 32000 bytes a second (16000 × 1 channel × 2 bytes).
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(16000); writer.Write(32000);
                // Block align 2 and 16 bits per sample match the mono PCM16 byte rate above; the
                // data chunk follows.
                writer.Write((short)2); writer.Write((short)16); writer.Write("data".ToCharArray()); writer.Write(pcm.Length); writer.Write(pcm);
            }
            return path;
        }

        /// <summary>Agrees to the disclaimer on a new phone, leaving it on the tabs.</summary>
        internal static AppDriver NewPhone(string api = null, string microphone = null, bool volumeZero = false)
        {
            // Without a microphone the recording page cannot load its form, so only phones that
            // submit are given one.
            var phone = new AppDriver(api ?? Server, microphone: microphone, volumeZero: volumeZero);
            // Tap first waits for the text, so this also waits for the disclaimer page to appear.
            phone.Tap(Resources.Disclaimer_UI_Agree);
            return phone;
        }

        /// <summary>Submits a voice from My Voice with the default questions, and finishes.</summary>
        internal static void Submit(AppDriver phone, string description, bool allowComments = true)
        {
            // Tab 2 is My Voice, where submissions are listed and started.
            phone.Input("tab 2");
            phone.Tap("button \"" + Resources.SubmissionList_UI_NewSubmission);
            phone.Tap("editor", description);
            phone.Tap("picker", "General");
            phone.Tap("button \"Next\"");
            phone.Tap("image button (ic_mic_black_24)");
            phone.WaitFor("image button (ic_play_arrow_black_24)");
            phone.Tap("button \"Next\"");
            // On the page after recording, the first off switch turns comments on. When it is left
            // alone, the upload goes with AllowComments off, and listeners get no comment editor.
            if (allowComments) phone.Tap("switch off");
            phone.Tap("button \"Next\"");
            phone.WaitFor(Resources.SubmissionNew_UI_Disclaimer_AgreeRequired);
            // Only the second, required agreement is given. The optional one stays off, so no FLAC
            // copy is sent.
            phone.Tap("switch off", nth: 2);
            phone.Tap("button \"" + Resources.SubmissionNew_UI_Submit);
            phone.Tap("button \"" + Resources.SubmissionNew_UI_Next);
            // The wizard's last Next goes back to My Voice, where the new row carries the
            // description.
            phone.WaitFor(description);
        }

        /// <summary>Taps the answer at the index given (the first by default) of every question on the Listen page.</summary>
        internal static void AnswerEveryQuestion(AppDriver phone, int choice = 0)
        {
            var lines = phone.Screen.Split('\n');
            // Answers are looked for only below the question prompt, so numbered entries higher on
            // the page are skipped.
            var start = Array.FindIndex(lines, l => l.StartsWith(Resources.Listen_UI_QuestionPrompt));
            // The first answer of each question is a numbered tap line whose previous line is not
            // numbered, which is the question's own text. With choice 3 and four answers under a
            // question, the fourth answer's text is taken.
            var firsts = Enumerable.Range(start + 1, lines.Length - start - 1)
                .Where(i => lines[i].Contains("] tap: ") && !lines[i - 1].StartsWith("["))
                .Select(i => lines[i + choice].Substring(lines[i + choice].IndexOf("tap: ")))
                .ToList();
            // Fails at once if the page shows no questions, instead of tapping nothing and
            // passing.
            Assert.NotEmpty(firsts);
            // Each answer is tapped by its text from "tap: " on, which is how Tap finds the entry
            // again.
            firsts.ForEach(answer => phone.Tap(answer));
        }

        /// <summary>
        /// Uploads a clip as a new user of the server the last phone used, through the app's own
        /// DataService, without a phone of its own.
        /// </summary>
        internal static void UploadFromAnotherUser(byte[] audio, string phrase)
        {
            // A fresh folder holds no tokens, so this user is not the phone's own. UserGetAsync
            // runs before the upload because Store accepts uploads only from a known public and
            // private token pair.
            AsUser(Directory.CreateTempSubdirectory("user").FullName, async data =>
            {
                await data.UserGetAsync();
                await data.SubmissionUploadAsync(new RequestSubmissionUpload
                {
                    AudioDataMP4 = audio,
                    SubmissionData = new SubmissionData { SubmissionType = SubmissionTypeEnum.General, Phrase = phrase, Questions = { QuestionEnum.Age } }
                });
                return true;
            });
        }

        /// <summary>
        /// Runs the work through a DataService of its own for the user whose app data is in the
        /// folder, then gives the phone its folder back.
        /// </summary>
        static T AsUser<T>(string folder, Func<DataService, Task<T>> work)
        {
            // Saved so the phone's own folder can be restored. A null value restores the variable
            // as unset.
            var phoneFolder = Environment.GetEnvironmentVariable("PELDALIN_DATA");
            Environment.SetEnvironmentVariable("PELDALIN_DATA", folder);
            try
            {
                // Built while the variable points at the other folder, so this service reads and
                // saves that user's data. The analytics and audio services are the phone's, taken
                // from Ioc.
                var data = new DataService(Ioc.Resolve<IAnalyticsService>(), new SettingsService(), Ioc.Resolve<IAudioManager>());
                // Task.Run moves the work to the thread pool, and Result blocks until it ends,
                // raising any failure wrapped in an AggregateException.
                return Task.Run(() => work(data)).Result;
            }
            finally
            {
                // Runs even when the work throws, so later phone steps never run against the other
                // user's folder.
                Environment.SetEnvironmentVariable("PELDALIN_DATA", phoneFolder);
            }
        }

        /// <summary>Plays the voice on the Listen page, answers every question and sends the feedback.</summary>
        internal static void Listen(AppDriver phone, string comment, int choice = 0)
        {
            // Playing comes first: sending before the voice has been heard brings the not-listened
            // dialog instead.
            phone.Tap("tap: ic_play_arrow_black_96");
            phone.WaitForPrinted("audio: played");
            AnswerEveryQuestion(phone, choice);
            // The editor is shown only when the submission allows comments, so callers must be
            // listening to one that does.
            phone.Tap("editor", comment);
            phone.Tap("button \"" + Resources.Listen_UI_Submit);
        }

        /// <summary>What the server holds of the user whose phone kept its data in the folder.</summary>
        internal static UserData UserDataOf(string folder) => AsUser(folder, data => data.UserGetAsync());

        /// <summary>
        /// Printed builds up over the driver's whole life, so this is the total number of plays
        /// since the phone started, not the plays of the current voice.
        /// </summary>
        static int Played(AppDriver phone) => Regex.Matches(phone.Printed, "audio: playing").Count;

        [Fact]
        public void FirstStart_ShowsTheDisclaimerOnce()
        {
            string folder;
            // Built directly rather than through NewPhone, so the disclaimer is still on screen.
            using (var phone = new AppDriver(Server))
            {
                Assert.Contains("== DisclaimerPage", phone.Screen);
                phone.Tap(Resources.Disclaimer_UI_Agree);
                phone.WaitFor(Resources.Main_UI_Listen);
                Assert.Contains(Resources.Main_UI_Me, phone.Screen);
                folder = phone.Folder;
            }
            // The same folder keeps the agreement, so the second start skips the disclaimer and
            // opens on the Listen tab.
            using (var phone = new AppDriver(Server, folder))
            {
                Assert.DoesNotContain("DisclaimerPage", phone.Screen);
                phone.WaitFor("tabs: [1 " + Resources.Main_UI_Listen);
            }
        }
        [Fact]
        public void MyVoice_RegistersAndListsTheSubmissionsWithTheirStatus()
        {
            using (var phone = NewPhone(microphone: Microphone()))
            {
                // Registrations from every phone so far are counted. The final check shows that
                // submitting adds none, so the account made at start is the one that is used.
                int registered = AppDriver.SentCount("api/User/Register");
                phone.Input("tab 2");
                phone.WaitFor(Resources.SubmissionList_UI_FirstTime);
                phone.Tap("button \"New Feedback Request\"");
                phone.WaitFor("== SubmissionNewPage");
                // The empty-list button is checked only to see that it opens the form; going back
                // leaves My Voice for Submit to start again.
                phone.Input("back");

                Submit(phone, "my voice");
                Assert.Contains("row: ic_chevron_right_black_24 | my voice | " + Resources.SubmissionResult_Status_Waiting, phone.Screen);
                // Store marks a user as having no free submission while any of their submissions
                // is awaiting or in progress, so after one upload the list says none is available.
                Assert.Contains(Resources.SubmissionList_UI_NewSubmissionNotAvailable, phone.Screen);
                Assert.Equal(registered, AppDriver.SentCount("api/User/Register"));
            }
        }

        [Fact]
        public void MyVoice_ServerDownShowsTheErrorAndRetry()
        {
            // The port was free a moment ago, so nothing answers and My Voice fails to load.
            var api = TestServer.Down();
            using (var phone = NewPhone(api))
            {
                phone.Input("tab 2");
                phone.WaitFor("button \"" + Resources.SubmissionList_UI_Retry);
                // The server comes up after the error is shown: Retry loads My Voice.
                TestServer.Up(api);
                phone.Tap("button \"" + Resources.SubmissionList_UI_Retry);
                phone.WaitFor(Resources.SubmissionList_UI_FirstTime);
            }
        }

        [Fact]
        public void MyVoice_UnknownAccountResetsTheTokensOnContinue()
        {
            string folder;
            using (var phone = NewPhone())
            {
                phone.Input("tab 2");
                phone.WaitFor(Resources.SubmissionList_UI_FirstTime);
                folder = phone.Folder;
            }
            // Another server knows none of this phone's tokens.
            using (var phone = new AppDriver(TestServer.Start(), folder))
            {
                // Option 2 dismisses the dialog without a reset and leaves the account error on
                // screen.
                phone.Answer(Resources.General_Error_AccountNotFound_Title, "2");
                phone.WaitFor(Resources.General_Error_AccountNotFound);
                phone.Input("tab 2");
                // Option 1 continues with new tokens, after which My Voice loads as a new, empty
                // account.
                phone.Answer(Resources.General_Error_AccountNotFound_Title, "1");
                phone.WaitFor(Resources.SubmissionList_UI_FirstTime);
            }
        }

        [Fact]
        public void MyVoice_OldAppAsksForTheUpdateAndOpensTheStore()
        {
            // With the lowest version at 99.0, TooOld holds for any version below it, so Register
            // and User/Get both answer UpdateApp.
            using (var phone = NewPhone(TestServer.Start("--min-version", "99.0")))
            {
                phone.Answer(Resources.General_Error_AppUpdateRequired_Title, "2");
                phone.Input("tab 2");
                phone.Answer(Resources.General_Error_AppUpdateRequired_Title, "1");
                phone.WaitFor(Resources.General_Error_AppUpdateRequired);
                phone.WaitForPrinted("[store] open store listing of com.TelsaRen.PeldaLin");
            }
        }
        [Fact]
        public void NewSubmission_RecordsChoosesQuestionsAndUploads()
        {
            using (var phone = NewPhone())
            {
                phone.Input("tab 2");
                phone.Tap("button \"" + Resources.SubmissionList_UI_NewSubmission);
                // No microphone: the form can't load until one is there.
                phone.Tap("button \"Tap again to retry and load form");
                phone.WaitFor("button \"Tap again to retry and load form");
                phone.Phone.Microphone = Microphone();
                phone.Tap("button \"Tap again to retry and load form");

                phone.Tap("editor", "my transition");
                phone.Tap("picker", "Transgender");
                // Transgender needs a subtype, so Next stays disabled until the second picker is
                // set.
                Assert.Contains("(disabled)", phone.Entry("button \"Next\""));
                phone.Tap("picker (none)", "Trans-woman");
                phone.Tap("button \"Next\"");

                var phrase = phone.Entry("tap: ");
                phone.Tap("button \"Refresh\"");
                // Refresh gives a different suggested phrase. The phrase is then replaced: empty
                // input falls back to the default, and "my own words" is kept.
                Assert.NotEqual(phrase, phone.Entry("tap: "));
                phone.Tap("tap: ");
                phone.Answer(Resources.SubmissionNew_CustomPhrase_Title, "");
                phone.WaitFor("tap: " + Resources.SubmissionNew_CustomPhrase_DefaultValue);
                phone.Tap("tap: ");
                phone.Answer(Resources.SubmissionNew_CustomPhrase_Title, "my own words");
                phone.WaitFor("tap: my own words");

                // No recording yet, so Next is disabled. The first recording is played and then
                // reset, and a second one is made before moving on.
                Assert.Contains("(disabled)", phone.Entry("button \"Next\""));
                phone.Tap("image button (ic_mic_black_24)");
                phone.Tap("image button (ic_play_arrow_black_24)");
                phone.WaitForPrinted("audio: played");
                phone.Tap("button \"Reset\"");
                phone.Tap("image button (ic_mic_black_24)");
                phone.WaitFor("image button (ic_play_arrow_black_24)");
                phone.Tap("button \"Next\"");

                // The subtype's five questions come chosen; one to five may go.
                phone.WaitFor("Resonance");
                // Clearing one of the five chosen questions disables Next, and checking it again
                // enables it.
                phone.Tap("check box off");
                Assert.Contains("(disabled)", phone.Entry("button \"Next\""));
                phone.Tap("check box on");
                // This switch turns comments on, as the AllowComments assertion below confirms.
                phone.Tap("switch off");
                phone.Tap("button \"Next\"");

                Assert.Contains("(disabled)", phone.Entry("button \"" + Resources.SubmissionNew_UI_Submit));
                // The first tap gives only the optional agreement, and Submit stays disabled. The
                // second tap hits the next switch still off, the required one, and enables Submit.
                phone.Tap("switch off");
                Assert.Contains("(disabled)", phone.Entry("button \"" + Resources.SubmissionNew_UI_Submit));
                phone.Tap("switch off");
                phone.Tap("button \"" + Resources.SubmissionNew_UI_Submit);
                phone.WaitFor(Resources.SubmissionNew_UI_Finished);
                Assert.Contains("ad: shown Submit", phone.Printed);

                // Read back from the recorded BSON body, the same way the server reads it.
                var upload = AppDriver.LastSent<RequestSubmissionUpload>("api/Submission/Upload");
                Assert.Equal("my own words", upload.SubmissionData.Phrase);
                Assert.Equal(SubmissionTypeEnum.Transgender, upload.SubmissionData.SubmissionType);
                Assert.Equal(5, upload.SubmissionData.Questions.Count);
                Assert.True(upload.SubmissionData.AllowComments);
                // The optional agreement was given, so the FLAC goes along.
                Assert.True(upload.SubmissionData.AllowMonetisation);
                // Every FLAC stream starts with the four bytes "fLaC".
                Assert.Equal("fLaC", System.Text.Encoding.ASCII.GetString(upload.AudioDataFlac, 0, 4));

                phone.Tap("button \"" + Resources.SubmissionNew_UI_Next);
                phone.WaitFor("my transition | " + Resources.SubmissionResult_Status_Waiting);
            }
        }

        [Fact]
        public void NewSubmission_FailedUploadShowsItsErrorAndRetrySendsAgain()
        {
            // A phone of its own here, so the account's only free slot can be taken behind its
            // back.
            using (var phone = NewPhone(TestServer.Start(), Microphone()))
            {
                phone.Input("tab 2");
                phone.Tap("button \"" + Resources.SubmissionList_UI_NewSubmission);
                phone.Tap("picker", "General");
                phone.Tap("button \"Next\"");
                phone.Tap("image button (ic_mic_black_24)");
                phone.WaitFor("image button (ic_play_arrow_black_24)");
                phone.Tap("button \"Next\"");
                phone.Tap("button \"Next\"");
                phone.Tap("switch off", nth: 2);

                // The account's one submission goes up another way first, so the server refuses this one.
                var other = Ioc.Resolve<IDataService>().SubmissionUploadAsync(new RequestSubmissionUpload
                {
                    AudioDataMP4 = File.ReadAllBytes(phone.Phone.Microphone),
                    SubmissionData = new SubmissionData { SubmissionType = SubmissionTypeEnum.General, Questions = { QuestionEnum.Age } }
                });
                // Waits by running the phone's loop rather than by blocking, so the upload can
                // finish.
                Assert.True(phone.Phone.RunUntil(() => other.IsCompleted, TimeSpan.FromSeconds(30)));

                phone.Tap("button \"" + Resources.SubmissionNew_UI_Submit);
                phone.WaitFor(Resources.SubmissionNew_UI_Sent);
                var sent = AppDriver.SentCount("api/Submission/Upload");
                // Only the required agreement was given, so no FLAC went up.
                Assert.Null(AppDriver.LastSent<RequestSubmissionUpload>("api/Submission/Upload").AudioDataFlac);
                phone.Tap("button \"" + Resources.SubmissionNew_UI_Retry);
                phone.WaitFor(Resources.SubmissionNew_UI_Sent);
                // Retry sends exactly one more upload, which fails the same way and shows Sent
                // again.
                Assert.Equal(sent + 1, AppDriver.SentCount("api/Submission/Upload"));
            }
        }
        [Fact]
        public void Listen_PlaysAnswersSendsAndMovesOnToTheNextVoice()
        {
            // A server of its own, so the listening order is known. ListenGet serves the
            // submission with the fewest feedbacks, then the oldest, so "first" is heard before
            // "second".
            var api = TestServer.Start();
            using (var first = NewPhone(api, Microphone())) Submit(first, "first");
            using (var second = NewPhone(api, Microphone())) Submit(second, "second", allowComments: false);
            using (var phone = NewPhone(api))
            {
                var submit = "button \"" + Resources.Listen_UI_Submit;
                var finished = "button \"" + Resources.Listen_UI_Finished.Split('\n')[0];
                Assert.Contains("(disabled)", phone.Entry(submit));
                AnswerEveryQuestion(phone);
                phone.Tap(submit);
                // Sending before playing brings the not-listened dialog.
                phone.Answer(Resources.Listen_Error_NotListened_Title, "ok");

                // With the volume at zero, playing stops at the volume dialog, and no "audio:
                // playing" is printed.
                phone.Phone.VolumeZero = true;
                phone.Tap("tap: ic_play_arrow_black_96");
                phone.Answer(Resources.General_PlayBackVolumeIsZero_Title, "ok");
                Assert.Equal(0, Played(phone));
                phone.Phone.VolumeZero = false;
                phone.Tap("tap: ic_play_arrow_black_96");
                phone.WaitForPrinted("audio: played");

                // The first voice allows comments, and the comment goes along.
                phone.Tap("editor", "nice voice");
                phone.Tap(submit);
                phone.WaitFor(finished);
                var feedback = AppDriver.LastSent<RequestListenFeedback>("api/Listen/GiveFeedback");
                Assert.Equal("nice voice", feedback.Feedback.Comment);
                // Choice 0 is the default, so every answer sent is index 0.
                Assert.All(feedback.Feedback.Questions, q => Assert.Equal(0, q.Answer));
                // Too few days and events yet for the review prompt.
                Assert.False(phone.Phone.HasDialog);

                // The next voice plays by itself; it allows no comments.
                phone.Tap(finished);
                // Played reaches 2 only when the next voice starts without a tap, and the last
                // print shows it has finished.
                Assert.True(phone.Phone.RunUntil(() => Played(phone) == 2 && phone.Printed.EndsWith("audio: played"), TimeSpan.FromSeconds(30)));
                Assert.DoesNotContain("editor", phone.Screen);
                AnswerEveryQuestion(phone);
                phone.Tap(submit);
                phone.Tap(finished);
                // Both voices now hold this listener's feedback, and ListenGet skips those, so it
                // answers NoContent.
                phone.WaitFor(Resources.Listen_Error_NoSubmissionsFound);

                // A voice uploaded later is found by Retry.
                UploadFromAnotherUser(File.ReadAllBytes(Microphone()), "a later voice");
                phone.Tap("button \"" + Resources.Listen_UI_Retry);
                phone.WaitFor("a later voice");
            }
        }

        [Fact]
        public void Listen_ReportsACorruptClipAndMovesOn()
        {
            using (var phone = NewPhone(TestServer.Start()))
            {
                // A fresh server has nothing to serve at first.
                phone.WaitFor(Resources.Listen_Error_NoSubmissionsFound);
                // Four bytes that are not audio, uploaded first. With no feedback on either clip,
                // the older one is served first.
                UploadFromAnotherUser(new byte[] { 1, 2, 3, 4 }, "broken");
                UploadFromAnotherUser(File.ReadAllBytes(Microphone()), "sound");
                phone.Tap("button \"" + Resources.Listen_UI_Retry);
                phone.WaitFor(Resources.General_Error_CorruptAudio);
                // The app sends Corrupt for a clip it cannot play. Store marks that submission
                // reported, and it is not served again.
                Assert.Equal(FeedbackResponseEnum.Corrupt, AppDriver.LastSent<RequestListenFeedback>("api/Listen/GiveFeedback").Feedback.Response);
                phone.Tap("button \"" + Resources.Listen_UI_Retry);
                phone.WaitFor("sound");
            }
        }
        [Fact]
        public void Report_SendsTheReportAndTheVoiceIsNoLongerServed()
        {
            var api = TestServer.Start();
            string submitter;
            using (var first = NewPhone(api, Microphone()))
            {
                Submit(first, "to report");
                submitter = first.Folder;
            }
            using (var phone = NewPhone(api))
            {
                phone.Tap("tap: ic_play_arrow_black_96");
                phone.WaitForPrinted("audio: played");
                phone.Tap("tap: ic_menu_black_24");
                // The menu offers Report; option 1 in the next dialog confirms it.
                phone.Answer(Resources.Listen_Menu_Title, Resources.Listen_Menu_Report);
                phone.Answer(Resources.Listen_Report_Title, "1");
                phone.WaitFor("button \"" + Resources.Listen_UI_Finished.Split('\n')[0]);
                Assert.Equal(FeedbackResponseEnum.Report, AppDriver.LastSent<RequestListenFeedback>("api/Listen/GiveFeedback").Feedback.Response);
            }
            using (var phone = NewPhone(api))
            {
                // Store marks a reported submission Reported and ListenGet skips it, so a new
                // listener finds nothing.
                phone.WaitFor(Resources.Listen_Error_NoSubmissionsFound);
            }
            using (var phone = new AppDriver(api, submitter))
            {
                phone.Input("tab 2");
                // The owner's summary shares the Reported status, and My Voice shows it.
                phone.WaitFor("to report | " + Resources.SubmissionResult_Status_Reported);
            }
        }

        [Fact]
        public void SubmissionResult_ShowsSharesAndCommentsAndRatesThem()
        {
            var api = TestServer.Start();
            string submitter, firstListener, secondListener;
            using (var phone = NewPhone(api, Microphone()))
            {
                Submit(phone, "results");
                submitter = phone.Folder;
            }
            using (var phone = NewPhone(api))
            {
                Listen(phone, "great");
                firstListener = phone.Folder;
            }
            using (var phone = NewPhone(api))
            {
                // Choice 3 makes this listener's answers differ from the first listener's index 0.
                Listen(phone, "meh", choice: 3);
                secondListener = phone.Folder;
            }
            using (var phone = new AppDriver(api, submitter))
            {
                phone.Input("tab 2");
                phone.Tap("results | " + string.Format(Resources.SubmissionResult_Status_FeedbackCount, 2));
                // Two feedbacks leave the submission in progress: Store completes it only once the
                // count reaches the requested reviews.
                phone.WaitFor("2 " + Resources.SubmissionResult_Message_InProgress);
                // Each listener chose another answer: half each, and the later of the two leads,
                // on its own row though an answer before it holds commas.
                Assert.Equal(10, Regex.Matches(phone.Screen, @"\[#####-----\] 50%").Count);
                var overall = QuestionManager.GetAnswers(QuestionEnum.Overall);
                Assert.Contains($"{overall[3]}\n[#####-----] 50%\n{overall[4]}\n[----------] 0%\n{overall[3]}\n", phone.Screen);
                Assert.Contains("great", phone.Screen);
                Assert.Contains("meh", phone.Screen);

                phone.Tap("tap: ic_play_arrow_black_96");
                phone.WaitForPrinted("audio: played");

                phone.Tap("tap: ic_thumb_up_black_24");
                var rating = AppDriver.LastSent<RequestSubmissionRateFeedback>("api/Submission/RateFeedback");
                Assert.Equal(FeedbackResponseEnum.Like, rating.Response);
                // The second comment's thumbs-down is the second such icon on screen.
                phone.Tap("tap: ic_thumb_down_black_24", nth: 2);
                var sent = AppDriver.SentCount("api/Submission/RateFeedback");
                phone.Tap("tap: ic_report_black_24");
                // Option 2 cancels the report, and no rating is sent.
                phone.Answer(Resources.SubmissionResult_Report_Confirm_Title, "2");
                Assert.Equal(sent, AppDriver.SentCount("api/Submission/RateFeedback"));
                phone.Tap("tap: ic_report_black_24");
                phone.Answer(Resources.SubmissionResult_Report_Confirm_Title, "1");
                // The report goes to the first comment, replacing its like.
                Assert.Equal(FeedbackResponseEnum.Report, AppDriver.LastSent<RequestSubmissionRateFeedback>("api/Submission/RateFeedback").Response);

                var first = UserDataOf(firstListener);
                Assert.Equal(rating.FromPublicToken, first.PublicToken);
                // RateFeedback moves the first listener's count from the old rating to the new
                // one. Like went from 0 to 1 and back to 0, and Reported went from 0 to 1.
                Assert.Equal((0, 1), (first.FeedbackRecieved_LikedCount, first.FeedbackRecieved_ReportedCount));
                Assert.Equal(1, UserDataOf(secondListener).FeedbackRecieved_DislikedCount);

                // Without the recording saved at upload, play says so.
                Directory.GetFiles(submitter).Where(f => Path.GetExtension(f) == "").ToList().ForEach(File.Delete);
                phone.Tap("tap: ic_play_arrow_black_96");
                phone.Answer(Resources.SubmissionResult_Error_NoAudioData_Title, "ok");
            }
        }
        [Fact]
        public void Settings_RatesMailsAndDeletesTheAccount()
        {
            using (var phone = NewPhone())
            {
                phone.Input("tab 2");
                phone.Tap("tap: ic_settings_black_24");
                phone.Tap("button \"" + Resources.Settings_UI_Actions_RateApp);
                phone.WaitForPrinted("[store] open review page of com.TelsaRen.PeldaLin");
                phone.Tap("button \"" + Resources.Settings_UI_Actions_Email);
                phone.WaitForPrinted("Public Token: " + Xamarin.Essentials.Preferences.Get("PublicToken", "?"));
                Assert.Contains("App Version: " + Xamarin.Essentials.AppInfo.VersionString, phone.Printed);
                Assert.Contains("Device Model: " + Xamarin.Essentials.DeviceInfo.Model, phone.Printed);

                phone.Tap("button \"" + Resources.Settings_UI_DeleteAccount_Action);
                // Option 2 cancels. No dialog follows and no delete request is sent.
                phone.Answer(Resources.Settings_DeleteAccount_Confirm_Title, "2");
                Assert.False(phone.Phone.HasDialog);
                var deletes = AppDriver.SentCount("api/User/DeleteAccount");
                phone.Tap("button \"" + Resources.Settings_UI_DeleteAccount_Action);
                phone.Answer(Resources.Settings_DeleteAccount_Confirm_Title, "1");
                phone.Answer(Resources.Settings_DeleteAccount_Success_Title, "ok");
                // Confirming sends exactly one delete, and the success dialog follows.
                Assert.Equal(deletes + 1, AppDriver.SentCount("api/User/DeleteAccount"));

                // The account is gone: deleting again fails on the server, and loads fail.
                phone.Tap("button \"" + Resources.Settings_UI_DeleteAccount_Action);
                phone.Answer(Resources.Settings_DeleteAccount_Confirm_Title, "1");
                // Store no longer finds the user, so the second delete gets UserNotFound and the
                // app shows its error dialog.
                phone.Answer(Resources.Settings_DeleteAccount_Error_Title, "ok");
                phone.Input("back");
                phone.Input("tab 1");
                // The Listen tab also fails to load, because the account is gone.
                phone.WaitFor("Account Deleted");
            }
        }

        [Fact]
        public void ReviewPrompt_ShowsAfterFeedbackOnceEnoughDaysAndEvents()
        {
            var api = TestServer.Start();
            using (var phone = NewPhone(api, Microphone())) Submit(phone, "for review");
            using (var phone = NewPhone(api))
            {
                // The review counters are set just short of or at their thresholds, with the last
                // open a day back, so the feedback sent next can bring up the prompt. The Listen
                // test, on fresh counters, sees none.
                Xamarin.Essentials.Preferences.Set(ReviewService.SETTING_VERSION, Xamarin.Essentials.AppInfo.VersionString);
                Xamarin.Essentials.Preferences.Set(ReviewService.SETTING_LASTOPENDATE, DateTime.UtcNow.AddDays(-1));
                Xamarin.Essentials.Preferences.Set(ReviewService.SETTING_UNIQUEDAYCOUNT, ReviewService.THRESHOLD_UNIQUEDAYCOUNT - 1);
                Xamarin.Essentials.Preferences.Set(ReviewService.SETTING_EVENTCOUNT, ReviewService.THRESHOLD_EVENTCOUNT);
                Listen(phone, "thanks");
                phone.Answer(Resources.Review_Prompt_Title, "1");
                phone.WaitForPrinted("[store] open review page of com.TelsaRen.PeldaLin");
                phone.WaitFor("button \"" + Resources.Listen_UI_Finished.Split('\n')[0]);
            }
        }
    }
}

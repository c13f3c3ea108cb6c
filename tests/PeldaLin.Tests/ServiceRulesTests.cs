/*
 * Tests three app services that run without a device. The audio test turns PCM16 samples into WAV
 * bytes and back through the protected helpers, reached through a nested subclass whose device
 * members all throw. The question test sets PELDALIN_DATA to a fresh temporary folder, then checks
 * that question wording, answers and help text come back from a per-file snapshot even after
 * edits. It clears the variable in a finally block and relies on parallel runs being off for the
 * assembly. The phrase test checks that the phrase index wraps round the phrases of a submission
 * type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PeldaLin.Common;
using PeldaLin.MobileApp.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace PeldaLin.Tests
{
    /// <summary>
    /// The rules of the app's services that need no phone.
    /// </summary>
    public class ServiceRulesTests
    {
        /// <summary>
        /// Reaches the base class's PCM16 and WAV helpers; the device members are not used.
        /// </summary>
        private class WaveAudioManager : AudioManager
        {
            /// <summary>
            /// The two wrappers only forward to the protected helpers so the test can call them;
            /// the device members throw NotSupportedException, so any test that reaches one fails
            /// at once.
            /// </summary>
            public Task<byte[]> ToWave(byte[] pcm, int sampleRate) => ConvertPCM16ToWaveAsync(pcm, sampleRate);
            public Task<Tuple<int, byte[]>> ToPcm(byte[] wave) => ConvertWaveToPCM16Async(wave);
            public override Task RecordInitAsync() => throw new NotSupportedException();
            public override Task<byte[]> RecordWaveAsync(int maxTimeInSeconds) => throw new NotSupportedException();
            public override Task PlayAsync(byte[] audiodata) => throw new NotSupportedException();
            public override Task PlayAsync(string fileName) => throw new NotSupportedException();
            public override Task<bool> VerifyAudio(byte[] audioData) => throw new NotSupportedException();
            public override Task StopAsync() => throw new NotSupportedException();
            public override bool IsVolumeZero() => throw new NotSupportedException();
            public override Task<byte[]> ConvertWaveToMP4Async(byte[] waveData) => throw new NotSupportedException();
        }

        [Fact]
        public async Task AudioManager_WritesTheWaveHeaderAndReadsItBack()
        {
            var audio = new WaveAudioManager();
            // 2000 bytes counting 0 to 255 and wrapping round give an even length, a whole number
            // of 16-bit samples, in an order the round trip must keep.
            var pcm = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();

            var wave = await audio.ToWave(pcm, 16000);

            // The header takes 44 bytes before the samples, so 2000 PCM bytes make 2044; the RIFF
            // size at offset 4 is that length minus 8, or 2036.
            Assert.Equal(44 + pcm.Length, wave.Length);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wave, 0, 4));
            Assert.Equal(wave.Length - 8, BitConverter.ToInt32(wave, 4));
            Assert.Equal("WAVEfmt ", System.Text.Encoding.ASCII.GetString(wave, 8, 8));
            // Offset 22 holds one channel; the byte rate at 28 is 16000 samples times 2 bytes, or
            // 32000; block align at 32 is 2 and bits per sample at 34 is 16.
            Assert.Equal(1, BitConverter.ToInt16(wave, 22));
            Assert.Equal(32000, BitConverter.ToInt32(wave, 28));
            Assert.Equal(2, BitConverter.ToInt16(wave, 32));
            Assert.Equal(16, BitConverter.ToInt16(wave, 34));
            Assert.Equal("data", System.Text.Encoding.ASCII.GetString(wave, 36, 4));
            Assert.Equal(pcm.Length, BitConverter.ToInt32(wave, 40));

            // Reading back returns the sample rate in Item1 and only the samples, header stripped,
            // in Item2.
            var back = await audio.ToPcm(wave);
            Assert.Equal(16000, back.Item1);
            Assert.Equal(pcm, back.Item2);
        }

        [Fact]
        public void QuestionManager_ReadsTheSnapshotBackFromItsFile()
        {
            // A new temporary folder keeps snapshot files from earlier runs out of the test, and
            // the variable is set before the first QuestionManager call.
            var folder = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("PELDALIN_DATA", folder);
            try
            {
                var fileID = Guid.NewGuid().ToString();
                // The snapshot is then looked for under the app data folder, named after the file
                // ID with a .questions extension; StreetSinger is included for its help text with
                // a line break.
                QuestionManager.Populate(fileID, new[] { QuestionEnum.Age, QuestionEnum.Overall, QuestionEnum.StreetSinger });
                var file = Path.Combine(FileSystem.AppDataDirectory, fileID + ".questions");

                // Loading another file drops the first from memory; the saved wording then comes
                // back from its file, not from the current resources.
                QuestionManager.Populate(Guid.NewGuid().ToString(), new[] { QuestionEnum.Age });
                // The pattern begins with a colon and a quote, so only a stored value matches; the
                // new wording holds its own colon and question mark, which must come back whole.
                File.WriteAllText(file, File.ReadAllText(file).Replace($":\"{QuestionManager.GetText(QuestionEnum.Age)}\"", ":\"How old: then?\""));

                Assert.Equal("How old: then?", QuestionManager.GetText(fileID, QuestionEnum.Age));
                // An answer that holds a comma and a help text that holds a line break come back whole.
                Assert.Contains(QuestionManager.GetAnswers(QuestionEnum.Overall), answer => answer.Contains(','));
                // The Overall answers, one of which holds a comma, must come back from the
                // snapshot equal to the current ones.
                Assert.Equal(QuestionManager.GetAnswers(QuestionEnum.Overall), QuestionManager.GetAnswers(fileID, QuestionEnum.Overall));
                Assert.Contains("\n", QuestionManager.GetHelpText(QuestionEnum.StreetSinger));
                Assert.Equal(QuestionManager.GetHelpText(QuestionEnum.StreetSinger), QuestionManager.GetHelpText(fileID, QuestionEnum.StreetSinger));
                // Gender was not among the populated questions, and its help text for this file
                // comes back as an empty string.
                Assert.Equal("", QuestionManager.GetHelpText(fileID, QuestionEnum.Gender));
            }
            finally
            {
                // Setting the variable to null removes it from the process even when an assertion
                // failed.
                Environment.SetEnvironmentVariable("PELDALIN_DATA", null);
            }
        }

        [Fact]
        public void PhraseManager_WrapsTheIndexRoundThePhrases()
        {
            // A fixed culture keeps the result from depending on the machine's culture.
            var culture = CultureInfo.InvariantCulture;
            var first = PhraseManager.GetPhrase(culture, SubmissionTypeEnum.General, 0);
            var second = PhraseManager.GetPhrase(culture, SubmissionTypeEnum.General, 1);

            Assert.NotEqual(first, second);
            // Index 0 and 1 differ and 2 equals 0, which fits a General set of two phrases with
            // the index taken modulo the count.
            Assert.Equal(first, PhraseManager.GetPhrase(culture, SubmissionTypeEnum.General, 2));
            Assert.True(PhraseManager.HasMultiplePhrasesAvailable(culture, SubmissionTypeEnum.General));
            // A single phrase comes back for every index.
            Assert.False(PhraseManager.HasMultiplePhrasesAvailable(culture, SubmissionTypeEnum.Singing));
            // 7 modulo a count of one is 0, so index 7 gives the same phrase as index 0.
            Assert.Equal(PhraseManager.GetPhrase(culture, SubmissionTypeEnum.Singing, 0), PhraseManager.GetPhrase(culture, SubmissionTypeEnum.Singing, 7));
        }
    }
}

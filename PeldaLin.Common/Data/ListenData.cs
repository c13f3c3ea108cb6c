/*
 * Carries a submission handed to a listener for review and is exchanged as JSON through
 * Newtonsoft; Parse and ToString are inverses, so every public property travels in the payload.
 */
using Newtonsoft.Json;
using System;

namespace PeldaLin.Common.Data
{
    public class ListenData
    {
        public static ListenData Parse(string value) => JsonConvert.DeserializeObject<ListenData>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        public string FileID { get; set; }
        public DateTime SubmissionDateTime { get; set; }
        public string Phrase { get; set; }
        public bool AllowComments { get; set; }

        public FeedbackData Feedback { get; set; }
        public byte[] AudioDataMP4 { get; set; }

        public string FromPublicToken { get; set; }
    }
}

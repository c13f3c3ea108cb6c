/*
 * JSON request carrying one FeedbackData for the file FileID owned by ForPublicToken, along with
 * the caller's public and private tokens.
 */
using Newtonsoft.Json;

namespace PeldaLin.Common.Requests
{
    public class RequestListenFeedback
    {
        public static RequestListenFeedback Parse(string value) => JsonConvert.DeserializeObject<RequestListenFeedback>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        public string PublicToken { get; set; }
        public string PrivateToken { get; set; }

        public string ForPublicToken { get; set; }
        public string FileID { get; set; }
        public Data.FeedbackData Feedback { get; set; }
    }
}

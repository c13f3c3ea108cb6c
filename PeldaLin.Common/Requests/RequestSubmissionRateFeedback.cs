/*
 * JSON request in which the caller, identified by the token pair, gives a FeedbackResponseEnum
 * such as Like, Dislike or Report for the feedback FromPublicToken left on FileID.
 */
using Newtonsoft.Json;

namespace PeldaLin.Common.Requests
{
    public class RequestSubmissionRateFeedback
    {
        public static RequestSubmissionRateFeedback Parse(string value) => JsonConvert.DeserializeObject<RequestSubmissionRateFeedback>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);
        
        public string PublicToken { get; set; }
        public string PrivateToken { get; set; }

        public string FileID { get; set; }
        public string FromPublicToken { get; set; }
        public FeedbackResponseEnum Response { get; set; }
    }
}

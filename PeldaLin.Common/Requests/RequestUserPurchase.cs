/*
 * JSON request for the account named by the token pair, with SubmissionCount giving the number of
 * submissions involved.
 */
using Newtonsoft.Json;

namespace PeldaLin.Common.Requests
{
    public class RequestUserPurchase
    {
        public static RequestUserPurchase Parse(string value) => JsonConvert.DeserializeObject<RequestUserPurchase>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        public string PublicToken { get; set; }
        public string PrivateToken { get; set; }

        public int SubmissionCount { get; set; }
    }
}

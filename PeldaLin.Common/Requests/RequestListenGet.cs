/*
 * JSON request, with the caller's token pair, for a file to listen to; Language, a nullable
 * SubmissionType and ExcludeFileID are the criteria sent with it.
 */
using Newtonsoft.Json;

namespace PeldaLin.Common.Requests
{
    public class RequestListenGet
    {
        public static RequestListenGet Parse(string value) => JsonConvert.DeserializeObject<RequestListenGet>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        public string PublicToken { get; set; }
        public string PrivateToken { get; set; }

        public string Language { get; set; }
        public SubmissionTypeEnum? SubmissionType { get; set; }

        public string ExcludeFileID { get; set; }
    }
}

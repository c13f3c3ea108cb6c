/*
 * JSON request that uploads a submission: its SubmissionData plus byte-array fields for WAV, MP4
 * and FLAC audio, which Newtonsoft writes as Base64 strings.
 */
using Newtonsoft.Json;

namespace PeldaLin.Common.Requests
{
    public class RequestSubmissionUpload
    {
        public static RequestSubmissionUpload Parse(string value) => JsonConvert.DeserializeObject<RequestSubmissionUpload>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        public string PublicToken { get; set; }
        public string PrivateToken { get; set; }

        public Data.SubmissionData SubmissionData { get; set; }
        public byte[] AudioDataWave { get; set; }
        public byte[] AudioDataMP4 { get; set; }
        public byte[] AudioDataFlac { get; set; }
    }
}

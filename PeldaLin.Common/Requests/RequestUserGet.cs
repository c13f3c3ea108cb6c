/*
 * JSON request for the caller's user record; it sends the app Version string and an optional
 * LastCheckTime along with the token pair.
 */
using Newtonsoft.Json;
using System;

namespace PeldaLin.Common.Requests
{
    public class RequestUserGet
    {
        public static RequestUserGet Parse(string value) => JsonConvert.DeserializeObject<RequestUserGet>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        public string PublicToken { get; set; }
        public string PrivateToken { get; set; }

        public string Version { get; set; }

        public DateTime? LastCheckTime { get; set; }
    }
}

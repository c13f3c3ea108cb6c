/*
 * JSON request carrying only the caller's public and private tokens, which together identify the
 * account to delete.
 */
using Newtonsoft.Json;

namespace PeldaLin.Common.Requests
{
    public class RequestUserDeleteAccount
    {
        public static RequestUserDeleteAccount Parse(string value) => JsonConvert.DeserializeObject<RequestUserDeleteAccount>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        public string PublicToken { get; set; }
        public string PrivateToken { get; set; }
    }
}

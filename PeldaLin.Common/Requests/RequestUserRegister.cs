/*
 * JSON request to create an account, sending device info, app version and language; unlike the
 * other requests it has no token fields.
 */
using Newtonsoft.Json;

namespace PeldaLin.Common.Requests
{
    public class RequestUserRegister
    {
        public static RequestUserRegister Parse(string value) => JsonConvert.DeserializeObject<RequestUserRegister>(value);
        public override string ToString() => JsonConvert.SerializeObject(this);

        public string DeviceInfo { get; set; }
        public string Version { get; set; }
        public string Language { get; set; }
    }
}

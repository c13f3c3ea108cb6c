/*
 * Declares settings holding private and public tokens and a first-time flag, plus a Reset method.
 */
namespace PeldaLin.MobileApp.Services
{
    public interface ISettingsService
    {
        string PrivateToken { get; set; }
        string PublicToken { get; set; }
        bool FirstTime { get; set; }

        void Reset();
    }
}

/*
 * Declares one asynchronous check of whether an app update is required.
 */
using System.Threading.Tasks;

namespace PeldaLin.MobileApp.Services
{
    public interface IRemoteConfigService
    {
        Task<bool> IsUpdateRequired();
    }
}

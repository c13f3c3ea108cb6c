/*
 * Declares named adverts: each is loaded with separate Android and iOS unit IDs, then shown by
 * name.
 */
using System.Threading.Tasks;

namespace PeldaLin.MobileApp.Services
{
    public interface IAdMobService
    {
        Task ShowAdAsync(string name);

        Task LoadAdvertAsync(string name, string adUnitID_Android, string adUnitID_IOS);
    }
}

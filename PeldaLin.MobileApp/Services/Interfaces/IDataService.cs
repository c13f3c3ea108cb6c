/*
 * Declares the app's asynchronous data calls in three groups. Listen calls fetch data and send
 * feedback. Submission calls rate and upload. User calls get, reset tokens, delete or purchase.
 * Request types come from PeldaLin.Common.
 */
using PeldaLin.Common.Data;
using PeldaLin.Common.Requests;
using System.Threading.Tasks;

namespace PeldaLin.MobileApp.Services
{
    public interface IDataService
    {
        Task<ListenData> ListenGetAsync();
        Task ListenFeedbackAsync(RequestListenFeedback data);

        Task SubmissionRateFeedbackAsync(RequestSubmissionRateFeedback data);
        Task SubmissionUploadAsync(RequestSubmissionUpload data);

        Task UserResetTokensAsync();
        Task<UserData> UserGetAsync();
        Task UserDeleteAccountAsync();
        /// <summary>
        /// Returns UserData, as UserGetAsync does.
        /// </summary>
        Task<UserData> UserPurchaseAsync();
    }
}

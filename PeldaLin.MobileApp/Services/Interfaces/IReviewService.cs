/*
 * Declares review actions: opening the review or update page, recording successful events, and
 * prompting for a review.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PeldaLin.MobileApp.Services
{
    public interface IReviewService
    {
        void OpenReviewPage();
        void RecordSuccessfulEvent();
        Task PromptForReview();
        void OpenUpdatePage();
    }   
}

// Stand-in for the Plugin.StoreReview package (not served here): instead of the phone's app
// store, it prints what it would open.
using System;

namespace Plugin.StoreReview
{
    public interface IStoreReview
    {
        void RequestReview();

        void OpenStoreReviewPage(string appId);

        void OpenStoreListing(string appId);
    }

    public static class CrossStoreReview
    {
        private static readonly IStoreReview _current = new ConsoleStoreReview();

        public static IStoreReview Current => _current;
    }

    internal sealed class ConsoleStoreReview : IStoreReview
    {
        public void RequestReview()
        {
            Console.WriteLine("[store] in-app review requested");
        }

        public void OpenStoreReviewPage(string appId)
        {
            Console.WriteLine($"[store] open review page of {appId}: {StoreUrl(appId)}");
        }

        public void OpenStoreListing(string appId)
        {
            Console.WriteLine($"[store] open store listing of {appId}: {StoreUrl(appId)}");
        }

        private static string StoreUrl(string appId)
        {
            return "https://play.google.com/store/apps/details?id=" + Uri.EscapeDataString(appId ?? "");
        }
    }
}

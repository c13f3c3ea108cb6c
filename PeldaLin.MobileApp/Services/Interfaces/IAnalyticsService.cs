/*
 * Declares analytics hooks for named events, caught exceptions and the current screen name.
 */
using System;

namespace PeldaLin.MobileApp.Services
{
    public interface IAnalyticsService 
    {
        void TrackEvent(string eventName);

        void TrackError(Exception exception);

        void SetScreen(string screenName);
    }
}

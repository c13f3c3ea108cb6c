namespace PeldaLin.Common
{
    /// <summary>
    /// Report and Corrupt share this field with the votes, so a single response cannot be both a
    /// vote and a report.
    /// </summary>
    public enum FeedbackResponseEnum
    {
        None = 0,
        Like = 1,
        Dislike = 2,
        Report = 3, // Not a vote just a report
        Corrupt = 4,
    }
}

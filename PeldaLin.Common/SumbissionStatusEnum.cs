/*
 * Status values stored on each UserSubmissionSummaryData.
 */
namespace PeldaLin.Common
{
    public enum SumbissionStatusEnum
    {
        Awaiting = 0,
        InProgress = 1,
        Completed = 2,
        ReSubmitted = 3,
        Reported = 4,
    }
}

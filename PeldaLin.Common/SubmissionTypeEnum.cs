/*
 * Submission categories and their subtypes; SubmissionData chooses its question lists by
 * SubmissionTypeEnum and, for transgender submissions, by subtype.
 */
namespace PeldaLin.Common
{
    public enum SubmissionTypeEnum
    {
        General = 0,
        Singing = 1,
        Foreign_Language_Student = 2,
        Speech_Therapy = 3,
        Transgender = 4
    }

    public enum SubmissionType_SpeechTherapyUnderlyingConditionEnum
    {
        Other = 0,
        Autism = 1,
        Hearing = 2,
        Parkinsons = 3,
        Nose_and_Throat = 4
    }

    /// <summary>
    /// Numbered from 1, so the default value 0 is not a defined member; only TransWoman and
    /// TransMan have their own question list.
    /// </summary>
    public enum SubmissionType_TransgenderSubTypeEnum
    {
        TransWoman = 1,
        TransMan = 2,
        NonBinary = 3,
        Questioning = 4
    }
}

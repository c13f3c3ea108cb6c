namespace PeldaLin.Common
{
    /// <summary>
    /// The number sent for each admin decision; the values are stored and exchanged, so keep them
    /// fixed.
    /// </summary>
    public enum AdminReport
    {
        /// <summary>User banned & report valid</summary>
        Ban = 0,
        /// <summary>Report valid & user warning if flagged delete</summary>
        DeletePunish = 1,
        /// <summary>Delete report</summary>
        Delete = 2,
        /// <summary>Report does not breach TOS</summary>
        Allow = 3,
        /// <summary>Report does not breach TOS & lightly punish false report</summary>
        AllowPunishReporter = 4
    }
}

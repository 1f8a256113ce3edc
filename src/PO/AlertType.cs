namespace NSEC.Core.PO
{
    public enum AlertType
    {
        IMKeyword = 0,
        ProcAlert = 1,
        DecryptApplication = 2
    }

    public enum AlertLevel
    {
        Info = 0,
        /// <summary>
        /// Levels skip odd numbers; keep these exact values.
        /// </summary>
        Warning = 2,
        Critical = 4
    }

    /// <summary>
    /// tbl_alert.state.
    /// </summary>
    public enum AlertState
    {
        Unread = 0,
        Read = 1
    }
}

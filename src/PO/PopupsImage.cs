namespace NSEC.Core.PO
{
    public enum PopupsImage
    {
        Info,
        Warning,
        Critical
    }

    /// <summary>
    /// NewMessage, 0, is the only value pop-ups here use.
    /// </summary>
    public enum PopusType
    {
        NewMessage
    }
}

namespace NSEC.Core.Models.DLP
{
    /// <summary>
    /// State of a decrypt request or of one approval step, as the server reports it.
    /// </summary>
    public enum ProcessState
    {
        Rejected = 0,
        Approved = 1,
        Pending = 2
    }
}

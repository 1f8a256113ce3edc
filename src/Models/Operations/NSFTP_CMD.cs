namespace NSEC.Core.Models.Operations
{
    /// <summary>
    /// NSFTP request types, sent as int.
    /// </summary>
    public enum NSFTP_CMD
    {
        LIST = 1,
        DEL,
        INFO,
        GET
    }

    public enum NSFTP_ERROR
    {
        OK = 0
    }
}

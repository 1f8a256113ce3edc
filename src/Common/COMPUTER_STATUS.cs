namespace NSEC.Common
{
    /// <summary>
    /// Computer.status: 0 is offline, 1 is online.
    /// </summary>
    public enum COMPUTER_STATUS
    {
        S_OFFLINE = 0
    }
}

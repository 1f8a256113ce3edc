namespace NSEC.Core.Models.Operations
{
    /// <summary>
    /// Agent command numbers of the power commands.
    /// </summary>
    public enum PowerCommand : short
    {
        Sleep = 50,
        Shutdown = 51,
        Restart = 52
    }
}

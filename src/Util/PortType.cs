namespace NSEC.Core.Util
{
    /// <summary>
    /// Which port of a computer to connect to: Computer.servPort or Computer.userPort.
    /// </summary>
    public enum PortType
    {
        ServerPort,
        UserPort
    }
}

using System.Runtime.InteropServices;

namespace NSEC.Core.PO
{
    /// <summary>
    /// Packet header of the agent and relay protocols; dataLen bytes follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COMMAND
    {
        public short version;
        public short command;
        public uint dataLen;
    }
}

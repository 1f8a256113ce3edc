namespace NSEC.Core.PO
{
    /// <summary>
    /// Agent command numbers. 6, 8 and 26 are written as numbers where they are sent.
    /// </summary>
    public enum COMMAND_CONTROL_TYPE : short
    {
        TYPE_NSFTP_REQ = 40,
        TYPE_SHARED_RES_ENUM = 41,
        TYPE_SHARED_RES_DEL = 42,
        TYPE_PROC_LIST = 43,
        TYPE_VNC_START = 44
    }
}

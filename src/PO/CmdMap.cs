namespace NSEC.Core.PO
{
    /// <summary>
    /// TS_DOWNLOAD and TS_UPLOAD are NSTP cmds; the TH_ and TS_TUNNELSUCCESS codes are relay
    /// COMMAND codes.
    /// </summary>
    public enum CmdMap : short
    {
        TS_DOWNLOAD = 1,
        TS_UPLOAD = 2,
        TH_SERVERPORT = 102,
        TH_USERPORT = 101,
        TS_TUNNELSUCCESS = 103
    }
}

namespace NSEC.Core.Util
{
    /// <summary>
    /// NSTP request cmds. 25, 34, 35, 58, 64 and 67 are written as numbers where they are sent,
    /// and CmdMap holds the download and upload cmds.
    /// </summary>
    public static class NSTPCommand
    {
        public const int TS_COMMAND_VSM_GETADMINTOKEN = 10;
        public const int TS_COMMAND_VSM_SET_BULLETIN = 11;
        public const int TS_CLIENT_SERVERTIME = 12;
        public const int TS_CLIENT_CENTERSTATE = 13;
        public const int TS_CLIENT_HOMEPOPUP = 14;
        public const int TS_CLIENT_UPDATE_PCMARK = 15;
        public const int TS_CLIENT_QUERY_ORG_TERM = 16;
        public const int TS_CLIENT_SEARCH_TERMINAL = 17;
        public const int TS_CMD_GET_TRAFFIC_MONITOR = 18;
        public const int TS_CMD_GET_USER_TRAFFIC_MONITOR = 19;
    }
}

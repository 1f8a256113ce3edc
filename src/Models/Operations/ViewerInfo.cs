namespace NSEC.Core.Models.Operations
{
    /// <summary>
    /// A running remote-desktop viewer.
    /// </summary>
    public class ViewerInfo
    {
        public string uid;
        public int pid;
        public string ip;
        public int port;
    }
}

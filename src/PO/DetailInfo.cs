/*
 * Extra per-terminal details. Text fields start as "-" so they show a placeholder before real
 * values arrive.
 */
namespace NSEC.Core.PO
{
    public class DetailInfo
    {
        public string uid;
        public string pcName = "-";
        public string ip = "-";
        public string mac = "-";

        public int pf;          //玻璃破碎次数
        public int rf;          //远程控制次数
        /// <summary>
        /// ComputerPool fills this from the NTServer attribute or node and uses 0 when that is
        /// absent.
        /// </summary>
        public int ntServer;    //终端信息是否需要获取服务端IP,0为不获取，1为获取

        public string rtsVersion = "-";
        public string ageVersion = "-";
        public string dtcVersion = "-";

        public DetailInfo()
        {
        }
    }
}

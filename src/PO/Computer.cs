using NSEC.Common;

namespace NSEC.Core.PO
{
    /// <summary>
    /// 一台客户端计算机
    /// </summary>
    public class Computer
    {
        public string userName;         //名称
        public string uid;              //guid
        public string deptName;         //组织
        public string deptID;
        public string ip;               //ip
        public int status;              //状态
        public int servPort;            //考核端口
        public int userPort;            //用户端口
        public int pcMark;              //掩码
        public int version;             //客户端版本号
        public C_Type connection_type;  //个人版 或 企业版

        public readonly DetailInfo detailInfo = new DetailInfo();

        /// <summary>
        /// Bit numbers match the masks used below: 0 means deleting, 6 locked, 7 NIS and 8 DES.
        /// </summary>
        public void SetPCMark(int bit)
        {
            pcMark |= (1 << bit);
        }

        public void ResetPCMark(int bit)
        {
            // Clears the bit only when it is set; XOR on an unset bit would turn it on.
            if ((pcMark & (1 << bit)) != 0)
            {
                pcMark ^= (1 << bit);
            }
        }

        /// <summary>
        /// 是否未经授权
        /// </summary>
        /// <returns></returns>
        public bool IsPCUnAuth()
        {
            return !IsNISAuth() && !IsDESAuth();
        }

        /// <summary>
        /// 是否正在删除
        /// </summary>
        /// <returns></returns>
        public bool IsPCDeleting()
        {
            return (pcMark & 1) != 0;
        }

        /// <summary>
        /// 是否站点锁
        /// </summary>
        /// <returns></returns>
        public bool IsPCLocked()
        {
            return (pcMark & 64) != 0;
        }

        /// <summary>
        /// 是否是网管客户端
        /// </summary>
        /// <returns></returns>
        public bool IsNISAuth()
        {
            return (pcMark & 128) != 0;
        }

        /// <summary>
        /// 是否是行为管控客户端
        /// </summary>
        /// <returns></returns>
        public bool IsDESAuth()
        {
            return (pcMark & 256) != 0;
        }
    }
}

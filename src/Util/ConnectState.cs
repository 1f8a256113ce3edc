using System.Net.Sockets;
using System.Threading;

namespace NSEC.Core.Util
{
    /// <summary>
    /// 连接状态
    /// </summary>
    internal class ConnectState
    {
        /// <summary>
        /// 内部TCPCLIENT
        /// </summary>
        public TcpClient tcpClient = null;
        /// <summary>
        /// 是否连接成功
        /// </summary>
        public readonly ManualResetEvent mrEve = new ManualResetEvent(false);
    }
}

/*
 * Sends sleep, shutdown or restart commands to a client terminal and checks its acknowledgement.
 * The three public helpers queue the work on the thread pool and return at once, discarding the
 * outcome. SendPowerCommand can be called directly to get the result. The request is a bare packet
 * header with the command code and zero data length, and the reply is a COMMAND structure.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Operations
{
    /// <summary>
    /// 电源设置相关
    /// </summary>
    public class PowerInfo
    {
        public PowerInfo(string uid, PowerCommand cmd)
        {
            this.uid = uid;
            this.cmd = cmd;
        }

        public string uid;

        public PowerCommand cmd;
    }

    public class Power
    {
        /// <summary>
        /// 通知客户端进行睡眠
        /// </summary>
        public static void Sleep(string uid)
        {
            ThreadPool.QueueUserWorkItem(PowerNotifyThread, new PowerInfo(uid, PowerCommand.Sleep));
        }

        /// <summary>
        /// 通知客户端进行关机
        /// </summary>
        public static void Shutdown(string uid)
        {
            ThreadPool.QueueUserWorkItem(PowerNotifyThread, new PowerInfo(uid, PowerCommand.Shutdown));
        }

        /// <summary>
        /// 通知客户端进行重启
        /// </summary>
        public static void Restart(string uid)
        {
            ThreadPool.QueueUserWorkItem(PowerNotifyThread, new PowerInfo(uid, PowerCommand.Restart));
        }

        private static void PowerNotifyThread(object state)
        {
            // state is a PowerInfo here, since only the three helpers above queue this method.
            var power = state as PowerInfo;
            SendPowerCommand(power.uid, power.cmd);
        }

        /// <summary>
        /// 发送电源命令
        /// </summary>
        public static bool SendPowerCommand(string uid, PowerCommand cmd)
        {
            bool result = false;

            TcpClient tcpClient = null;
            NetworkStream tcpStream = null;

            try
            {
                // A null client means no connection to the terminal, and the method returns false.
                tcpClient = ConnectEx.Connect(uid, PortType.ServerPort);

                if (tcpClient != null)
                {
                    byte[] header = SocketHelper.BuildPacketHeader((short)cmd, 0);
                    tcpStream = tcpClient.GetStream();
                    tcpStream.Write(header, 0, header.Length);

                    //增加超时设置
                    tcpClient.ReceiveTimeout = 2000;

                    //等待返回
                    var reply = new NSEC.Core.PO.COMMAND();
                    // Exactly one COMMAND structure's worth of bytes is read, bounded by the 2000
                    // ms receive timeout. The bytes are then copied into unmanaged memory so they
                    // can be marshaled into the struct.
                    int size = Marshal.SizeOf(reply);

                    var buffer = new byte[size];
                    SocketHelper.StreamRead(tcpStream, ref buffer, size);

                    IntPtr ptr = Marshal.AllocHGlobal(size);
                    Marshal.Copy(buffer, 0, ptr, size);
                    var command = (NSEC.Core.PO.COMMAND)Marshal.PtrToStructure(ptr, reply.GetType());
                    Marshal.FreeHGlobal(ptr);

                    // Success means the terminal echoed the same command code. A different code, a
                    // timeout or any exception leaves the result false.
                    if (command.command == (short)cmd)
                    {
                        result = true;
                    }
                }
            }
            catch
            {
            }

            // The client and stream are closed after the try whether or not it failed.
            if (tcpClient != null)
            {
                tcpClient.Close();
            }

            if (tcpStream != null)
            {
                tcpStream.Close();
            }

            return result;
        }
    }
}

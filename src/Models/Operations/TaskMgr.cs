using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Operations
{
    public class ProcessInfo
    {
        public string procName { get; set; }

        public int pid { get; set; }

        public string userName { get; set; }

        public string cpu { get; set; }

        public double workingset { get; set; }

        public string des { get; set; }

        public string path { get; set; }
    }

    /// <summary>
    /// 对象：任务管理器
    /// 作用：建立任务管理器服务端的1号通道
    /// </summary>
    public class TaskMgr
    {
        //计算机唯一标识
        private readonly string uid;

        //通道1的返回信息
        private List<ProcessInfo> lstProcInfo = new List<ProcessInfo>();

        //确定TaskMgr的连接状态
        public int Status = 1;
        //杀死服务器端进程的进程ID
        private uint killPid;
        private bool closing;

        public TaskMgr(string uid)
        {
            //获取
            this.uid = uid;
            //启动线程
            var thread = new Thread(new ThreadStart(UpdateThread));
            thread.IsBackground = true;
            thread.Start();
        }

        //函数功能：返回通道1返回的进程信息
        public List<ProcessInfo> GetProcessList()
        {
            return lstProcInfo;
        }

        //函数功能：杀死进程pid
        public void KillProcess(uint pid)
        {
            killPid = pid;
        }

        public void Close()
        {
            closing = true;
        }

        public bool GetClosing()
        {
            return closing;
        }


        /// <summary>
        /// 连接到服务器
        /// 发送进程信息请求包
        /// </summary>
        private void UpdateThread()
        {
            TcpClient tcpClient = null;
            NetworkStream netStream = null;
            try
            {
                //连接到计算机
                tcpClient = ConnectEx.Connect(uid, PortType.ServerPort);
                while (true)
                {
                    if (closing)
                        break;
                    var send = SocketHelper.BuildPacketHeader((int)COMMAND_CONTROL_TYPE.TYPE_PROC_LIST, killPid);
                    netStream = tcpClient.GetStream();
                    //写入包体
                    netStream.Write(send, 0, send.Length);
                    killPid = 0;
                    tcpClient.ReceiveTimeout = 3000;
                    COMMAND cmd = new COMMAND();
                    var length = Marshal.SizeOf(cmd);
                    var reBytes = new byte[length];
                    SocketHelper.StreamRead(netStream, ref reBytes, length);
                    var intPtr = Marshal.AllocHGlobal(length);
                    Marshal.Copy(reBytes, 0, intPtr, length);
                    cmd = (COMMAND)Marshal.PtrToStructure(intPtr, cmd.GetType());
                    Marshal.FreeHGlobal(intPtr);
                    var packetData = new byte[cmd.dataLen];
                    var length2 = 0;

                    while (length2 < cmd.dataLen)
                    {
                        var size = netStream.Read(packetData, length2, (int)cmd.dataLen - length2);
                        if (size == 0)
                        {
                            throw new Exception();
                        }
                        length2 += size;
                    }
                    var xml = Encoding.UTF8.GetString(packetData, 0, packetData.Length);
                    lstProcInfo = ParsePacket(xml);
                    Status = 0;
                    Thread.Sleep(1000);
                }
            }
            catch
            {
                Status = tcpClient == null ? 2 : 3;
            }
            finally
            {
                if (tcpClient != null)
                    tcpClient.Close();
                if (netStream != null)
                    netStream.Close();
            }
        }

        /// <summary>
        /// 解析服务器发来的任务管理器的信息
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private List<ProcessInfo> ParsePacket(string xml)
        {
            var lstProcList = new List<ProcessInfo>();
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);
                var xmlNode = xmlDoc.SelectSingleNode("ProcList");
                foreach (XmlNode childNode in xmlNode)
                {
                    try
                    {
                        var processInfo = new ProcessInfo
                                              {
                                                  procName = childNode.Attributes["image"].Value,
                                                  pid = int.Parse(childNode.Attributes["pid"].Value),
                                                  userName = childNode.Attributes["user"].Value,
                                                  des = EmptyString(childNode.Attributes["des"]),
                                                  path = EmptyString(childNode.Attributes["path"]),
                                                  workingset = Convert.ToDouble(childNode.Attributes["memory"].Value),
                                                  cpu = childNode.Attributes["cpu"].Value.PadLeft(2, '0'),
                                              };
                        if (!string.IsNullOrEmpty(processInfo.procName))
                        {
                            lstProcList.Add(processInfo);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return lstProcList;
        }

        private string EmptyString(XmlNode node)
        {
            if (node == null)
                return "";
            else
                return node.Value;
        }
    }
}

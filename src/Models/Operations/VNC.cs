using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Operations
{
    /// <summary>
    /// 对象：VNC
    /// 作用：获取VNC的连接端口。启动VNC Viewer
    /// </summary>
    public class VNC
    {
        private static readonly Hashtable viewers = new Hashtable();

        public static bool StartVNCViewer(string uid)
        {
            var isSuccess = false;
            try
            {
                var viewerInfo = viewers[uid] as ViewerInfo;
                if (viewerInfo != null)
                {
                    var processes = Process.GetProcessesByName("nvnviewer");
                    foreach (var process1 in processes)
                    {
                        if (process1.Id == viewerInfo.pid)
                        {
                            isSuccess = true;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            //未启动
            if (!isSuccess)
            {
                try
                {
                    var port = SendStartVNCRequest(uid);
                    if (port != 0)
                    {
                        var computer = ComputerPool.GetInstance().GetComputer(uid);
                        var files = string.Format("{0}\\nvnviewer.exe",
                                                  Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                        var process1 = new Process
                                           {
                                               StartInfo =
                                                   {
                                                       FileName = files,
                                                       Arguments = string.Format("{0}::{1}", computer.ip, port)
                                                   }
                                           };
                        process1.Start();
                        isSuccess = true;

                        var viewerInfo = new ViewerInfo
                                             {
                                                 uid = uid,
                                                 pid = process1.Id,
                                                 ip = computer.ip,
                                                 port = port
                                             };
                        viewers[uid] = viewerInfo;
                    }
                    else
                    {
                        Logger.Log(LOG_LEVEL.ERROR, "VNC!SendStartVNCRequest port == 0.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LOG_LEVEL.ERROR, "VNC!Start VNC Exception." + ex.Message);
                }
            }
            return isSuccess;
        }

        private static int SendStartVNCRequest(string uid)
        {
            var port = 0;
            TcpClient tcpClient = null;
            NetworkStream netStream = null;
            try
            {
                tcpClient = ConnectEx.ConnectDirectly(uid, PortType.ServerPort);
                var send = SocketHelper.BuildPacketHeader((int)COMMAND_CONTROL_TYPE.TYPE_VNC_START, 0);
                netStream = tcpClient.GetStream();
                netStream.Write(send, 0, send.Length);
                //定义超时
                tcpClient.ReceiveTimeout = 1000;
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

                var strXml = Encoding.UTF8.GetString(packetData, 0, packetData.Length);

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strXml);

                var xmlRoot = xmlDoc.SelectSingleNode("VNC") as XmlElement;
                port = int.Parse(xmlRoot.GetAttribute("port"));
            }
            catch
            {
            }
            if (tcpClient != null)
                tcpClient.Close();
            if (netStream != null)
                netStream.Close();
            return port;
        }
    }
}

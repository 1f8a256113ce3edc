using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Operations
{
    public class ShareResInfo
    {
        public string image { get; set; }

        public string name { get; set; }

        public string type { get; set; }
    }

    /// <summary>
    /// 对象：共享资源与打印机资源
    /// 作用：枚举共享资源与打印机资源。删除指定的资源。
    /// </summary>
    public class SharedRes
    {
        private readonly string uid;

        public SharedRes(string uid)
        {
            this.uid = uid;
        }

        public static List<ShareResInfo> GetSharedResInfo(string xml)
        {
            var list = new List<ShareResInfo>();
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);
                var xmlNode = xmlDoc.SelectSingleNode("SharedRes");
                if (xmlNode != null)
                {
                    foreach (XmlNode childNode in xmlNode)
                    {
                        try
                        {
                            var info = new ShareResInfo
                                           {
                                               name = childNode.Attributes["name"].Value,
                                           };
                            if (childNode.Attributes["type"].Value.Equals("disk"))
                            {
                                info.image = "0";
                                info.type = "目录";
                            }
                            else
                            {
                                info.image = "1";
                                info.type = "打印机";
                            }
                            list.Add(info);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        public bool EnumSharedRes(out string xml)
        {
            var flag = false;
            xml = "";
            TcpClient tcpClient = null;
            NetworkStream netStream = null;
            try
            {
                tcpClient = ConnectEx.Connect(uid, PortType.ServerPort);
                if (tcpClient != null)
                {
                    var send = SocketHelper.BuildPacketHeader((int)COMMAND_CONTROL_TYPE.TYPE_SHARED_RES_ENUM, 0);
                    netStream = tcpClient.GetStream();
                    netStream.Write(send, 0, send.Length);
                    tcpClient.ReceiveTimeout = 3000;
                    COMMAND cmd = new COMMAND();
                    var length = Marshal.SizeOf(cmd);
                    var reBytes = new byte[length];
                    if (!SocketHelper.StreamRead(netStream, ref reBytes, length))
                    {
                        throw new Exception();
                    }
                    var intPtr = Marshal.AllocHGlobal(length);
                    Marshal.Copy(reBytes, 0, intPtr, length);
                    cmd = (COMMAND)Marshal.PtrToStructure(intPtr, cmd.GetType());
                    Marshal.FreeHGlobal(intPtr);
                    var packetData = new byte[cmd.dataLen];
                    var length2 = 0;

                    while (length2 < cmd.dataLen)
                    {
                        var count = 4096;
                        if (cmd.dataLen - length2 < count)
                            count = (int)cmd.dataLen - length2;
                        var size = netStream.Read(packetData, length2, count);
                        if (size == 0)
                        {
                            throw new Exception();
                        }
                        length2 += size;
                    }
                    xml = Encoding.UTF8.GetString(packetData);
                    flag = true;
                    
                }
            }
            catch
            {
            }
            if (netStream != null)
                netStream.Close();
            if (tcpClient != null)
                tcpClient.Close();
            return flag;
        }

        public bool DeleteSharedRes(string name)
        {
            var xmlDoc = new XmlDocument();
            var xmlRoot = xmlDoc.CreateElement("SharedRes");
            xmlRoot.SetAttribute("name", name);
            xmlDoc.AppendChild(xmlRoot);
            var flag = false;
            TcpClient tcpClient = null;
            NetworkStream netStream = null;
            try
            {
                tcpClient = ConnectEx.Connect(uid, PortType.ServerPort);
                if (tcpClient != null)
                {
                    var sendXml = Encoding.UTF8.GetBytes(xmlDoc.InnerXml);
                    var send = SocketHelper.BuildPacketHeader((int)COMMAND_CONTROL_TYPE.TYPE_SHARED_RES_DEL,
                                                              (uint)sendXml.Length);
                    netStream = tcpClient.GetStream();
                    netStream.Write(send, 0, send.Length);
                    netStream.Write(sendXml, 0, sendXml.Length);
                    flag = true;
                }
            }
            catch
            {
            }
            if (netStream != null)
                netStream.Close();
            if (tcpClient != null)
                tcpClient.Close();
            return flag;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Operations
{
    public class NSFTP_DiskInfo
    {

        public string volume;
        public string type;
        public string fileSys;
        public long lTotal;
        public long lFree;
        public int sysvol;
    }

    public class NSFTP_FileInfo
    {
        public string path;
        public bool bDir;
        public string modTime;
        public long fileSize;
    }

    public class NSFTP_FileDetail
    {
        public long size;
        public DateTime modTime;
        public string md5;
    }

    public class NSFTP
    {
        public const string URINSFTP = "NSFTP:";
        public const string ABS = "Abs";
        public const string STR = "Str";

        private string uid;

        private TcpClient client;

        public NSFTP(String uid)
        {
            this.uid = uid;
        }

        public List<NSFTP_DiskInfo> ListRoot()
        {
            List<NSFTP_DiskInfo> lstResult = null;
            if (RefreshTCPClient())
            {
                NetworkStream netStream = client.GetStream();
                netStream.ReadTimeout = 5000;
                try
                {
                    //发送请求包
                    string uri = URINSFTP + "//" + uid + "/" + ABS + "/";

                    XmlDocument xmlReqDoc = new XmlDocument();
                    XmlElement xmlRequest = xmlReqDoc.CreateElement("NSFTPRequest");
                    XmlElement xmlNSFTPReq = xmlReqDoc.CreateElement("AddRequest");
                    xmlRequest.AppendChild(xmlNSFTPReq);
                    xmlReqDoc.AppendChild(xmlRequest);
                    xmlRequest.SetAttribute("version", "1");
                    xmlRequest.SetAttribute("cmd", "" + (int)NSFTP_CMD.LIST);
                    xmlRequest.SetAttribute("uri", uri);
                    byte[] send = SocketHelper.BuildPacketHeader((int)COMMAND_CONTROL_TYPE.TYPE_NSFTP_REQ, (UInt32)Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);
                    netStream.Write(send, 0, send.Length);
                    netStream.Write(Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml), 0, Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);

                    //读回复包
                    int cmdSize = Marshal.SizeOf(new COMMAND());
                    byte[] cmdBytes = new byte[cmdSize];
                    SocketHelper.StreamRead(netStream, ref cmdBytes, cmdSize);
                    IntPtr intPtr = Marshal.AllocHGlobal(cmdSize);
                    Marshal.Copy(cmdBytes, 0, intPtr, cmdSize);
                    COMMAND command = (COMMAND)Marshal.PtrToStructure(intPtr, new COMMAND().GetType());
                    Marshal.FreeHGlobal(intPtr);

                    byte[] flagData = new byte[command.dataLen];
                    SocketHelper.StreamRead(netStream, ref flagData, (int)command.dataLen);

                    string strResXml = Encoding.UTF8.GetString(flagData);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strResXml);
                    XmlElement xmlRespRoot = (XmlElement)xmlDoc.SelectSingleNode("NSFTPResponse");
                    XmlElement xmlRes = (XmlElement)xmlRespRoot.SelectSingleNode("AddResponse");
                    int iCmd = int.Parse(xmlRespRoot.GetAttribute("cmd"));
                    int iErr = int.Parse(xmlRespRoot.GetAttribute("error"));
                    int iLen = int.Parse(xmlRespRoot.GetAttribute("len"));
                    string strUri = xmlRespRoot.GetAttribute("uri");
                    if (iErr == (int)NSFTP_ERROR.OK)
                    {
                        lstResult = new List<NSFTP_DiskInfo>();
                        foreach (XmlNode xmlNode in xmlRes.ChildNodes)
                        {
                            NSFTP_DiskInfo di = new NSFTP_DiskInfo();
                            di.volume = ((XmlElement)xmlNode).GetAttribute("name");
                            di.type = ((XmlElement)xmlNode).GetAttribute("type");
                            di.fileSys = ((XmlElement)xmlNode).GetAttribute("sys");
                            di.lTotal = long.Parse(((XmlElement)xmlNode).GetAttribute("total"));
                            di.lFree = long.Parse(((XmlElement)xmlNode).GetAttribute("free"));
                            di.sysvol = int.Parse(((XmlElement)xmlNode).GetAttribute("sysvol"));
                            lstResult.Add(di);
                        }
                    }
                }
                catch
                {
                    lstResult = null;
                }
                netStream.Close();
            }
            return lstResult;
        }

        public List<NSFTP_FileInfo> ListDir(string strUri)
        {
            List<NSFTP_FileInfo> lstResult = null;
            if (RefreshTCPClient())
            {
                NetworkStream netStream = client.GetStream();
                netStream.ReadTimeout = 5000;
                try
                {
                    //发送请求包
                    XmlDocument xmlReqDoc = new XmlDocument();
                    XmlElement xmlRequest = xmlReqDoc.CreateElement("NSFTPRequest");
                    XmlElement xmlNSFTPReq = xmlReqDoc.CreateElement("AddRequest");
                    xmlRequest.AppendChild(xmlNSFTPReq);
                    xmlReqDoc.AppendChild(xmlRequest);
                    xmlRequest.SetAttribute("version", "1");
                    xmlRequest.SetAttribute("cmd", "" + (int)NSFTP_CMD.LIST);
                    xmlRequest.SetAttribute("uri", strUri);
                    byte[] send = SocketHelper.BuildPacketHeader((int)COMMAND_CONTROL_TYPE.TYPE_NSFTP_REQ, (UInt32)Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);
                    netStream.Write(send, 0, send.Length);
                    netStream.Write(Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml), 0, Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);

                    //读回复包
                    int cmdSize = Marshal.SizeOf(new COMMAND());
                    byte[] cmdBytes = new byte[cmdSize];
                    SocketHelper.StreamRead(netStream, ref cmdBytes, cmdSize);
                    IntPtr intPtr = Marshal.AllocHGlobal(cmdSize);
                    Marshal.Copy(cmdBytes, 0, intPtr, cmdSize);
                    COMMAND command = (COMMAND)Marshal.PtrToStructure(intPtr, new COMMAND().GetType());
                    Marshal.FreeHGlobal(intPtr);

                    byte[] flagData = new byte[command.dataLen];
                    SocketHelper.StreamRead(netStream, ref flagData, (int)command.dataLen);

                    string strResXml = Encoding.UTF8.GetString(flagData);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strResXml);
                    XmlElement xmlRespRoot = (XmlElement)xmlDoc.SelectSingleNode("NSFTPResponse");
                    XmlElement xmlRes = (XmlElement)xmlRespRoot.SelectSingleNode("AddResponse");
                    int iCmd = int.Parse(xmlRespRoot.GetAttribute("cmd"));
                    int iErr = int.Parse(xmlRespRoot.GetAttribute("error"));
                    int iLen = int.Parse(xmlRespRoot.GetAttribute("len"));
                    string strUriRsp = xmlRespRoot.GetAttribute("uri");
                    if (iErr == (int)NSFTP_ERROR.OK)
                    {
                        lstResult = new List<NSFTP_FileInfo>();
                        foreach (XmlNode xmlNode in xmlRes.ChildNodes)
                        {
                            NSFTP_FileInfo fi = new NSFTP_FileInfo();
                            fi.path = ((XmlElement)xmlNode).GetAttribute("path");
                            fi.bDir = ((XmlElement)xmlNode).GetAttribute("dir").Equals("1") ? true : false;
                            fi.modTime = ((XmlElement)xmlNode).GetAttribute("modtime");
                            if (!fi.bDir)
                                fi.fileSize = long.Parse(((XmlElement)xmlNode).GetAttribute("size"));
                            lstResult.Add(fi);
                        }
                    }
                }
                catch
                {
                    lstResult = null;
                }
                netStream.Close();
            }
            return lstResult;
        }

        public bool DeleteFileOrDir(string strUri)
        {
            bool bResult = false;
            if (RefreshTCPClient())
            {
                NetworkStream netStream = client.GetStream();
                netStream.ReadTimeout = 5000;
                try
                {
                    //发送请求包
                    XmlDocument xmlReqDoc = new XmlDocument();
                    XmlElement xmlRequest = xmlReqDoc.CreateElement("NSFTPRequest");
                    XmlElement xmlNSFTPReq = xmlReqDoc.CreateElement("AddRequest");
                    xmlRequest.AppendChild(xmlNSFTPReq);
                    xmlReqDoc.AppendChild(xmlRequest);
                    xmlRequest.SetAttribute("version", "1");
                    xmlRequest.SetAttribute("cmd", "" + (int)NSFTP_CMD.DEL);
                    xmlRequest.SetAttribute("uri", strUri);
                    byte[] send = SocketHelper.BuildPacketHeader((int)COMMAND_CONTROL_TYPE.TYPE_NSFTP_REQ, (UInt32)Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);
                    netStream.Write(send, 0, send.Length);
                    netStream.Write(Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml), 0, Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);

                    //读回复包
                    int cmdSize = Marshal.SizeOf(new COMMAND());
                    byte[] cmdBytes = new byte[cmdSize];
                    SocketHelper.StreamRead(netStream, ref cmdBytes, cmdSize);
                    IntPtr intPtr = Marshal.AllocHGlobal(cmdSize);
                    Marshal.Copy(cmdBytes, 0, intPtr, cmdSize);
                    COMMAND command = (COMMAND)Marshal.PtrToStructure(intPtr, new COMMAND().GetType());
                    Marshal.FreeHGlobal(intPtr);

                    byte[] flagData = new byte[command.dataLen];
                    SocketHelper.StreamRead(netStream, ref flagData, (int)command.dataLen);

                    string strResXml = Encoding.UTF8.GetString(flagData);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strResXml);
                    XmlElement xmlRespRoot = (XmlElement)xmlDoc.SelectSingleNode("NSFTPResponse");
                    int iErr = int.Parse(xmlRespRoot.GetAttribute("error"));
                    string strUriRsp = xmlRespRoot.GetAttribute("uri");
                    bResult = iErr == (int)NSFTP_ERROR.OK ? true : false;
                }
                catch
                {
                }

                netStream.Close();
            }

            return bResult;
        }

        public NSFTP_FileDetail GetFileInfo(string strUri)
        {
            NSFTP_FileDetail fd = null;
            if (RefreshTCPClient())
            {
                NetworkStream netStream = client.GetStream();
                netStream.ReadTimeout = 5000;
                try
                {
                    //发送请求包
                    XmlDocument xmlReqDoc = new XmlDocument();
                    XmlElement xmlRequest = xmlReqDoc.CreateElement("NSFTPRequest");
                    XmlElement xmlNSFTPReq = xmlReqDoc.CreateElement("AddRequest");
                    xmlRequest.AppendChild(xmlNSFTPReq);
                    xmlReqDoc.AppendChild(xmlRequest);
                    xmlRequest.SetAttribute("version", "1");
                    xmlRequest.SetAttribute("cmd", "" + (int)NSFTP_CMD.INFO);
                    xmlRequest.SetAttribute("uri", strUri);
                    byte[] send = SocketHelper.BuildPacketHeader((int)COMMAND_CONTROL_TYPE.TYPE_NSFTP_REQ, (UInt32)Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);
                    netStream.Write(send, 0, send.Length);
                    netStream.Write(Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml), 0, Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);

                    //读回复包
                    int cmdSize = Marshal.SizeOf(new COMMAND());
                    byte[] cmdBytes = new byte[cmdSize];
                    SocketHelper.StreamRead(netStream, ref cmdBytes, cmdSize);
                    IntPtr intPtr = Marshal.AllocHGlobal(cmdSize);
                    Marshal.Copy(cmdBytes, 0, intPtr, cmdSize);
                    COMMAND command = (COMMAND)Marshal.PtrToStructure(intPtr, new COMMAND().GetType());
                    Marshal.FreeHGlobal(intPtr);

                    byte[] flagData = new byte[command.dataLen];
                    SocketHelper.StreamRead(netStream, ref flagData, (int)command.dataLen);

                    string strResXml = Encoding.UTF8.GetString(flagData);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strResXml);
                    XmlElement xmlRespRoot = (XmlElement)xmlDoc.SelectSingleNode("NSFTPResponse");
                    if (xmlRespRoot != null)
                    {
                        XmlElement xmlRes = (XmlElement)xmlRespRoot.SelectSingleNode("AddResponse");
                        int iCmd = int.Parse(xmlRespRoot.GetAttribute("cmd"));
                        int iErr = int.Parse(xmlRespRoot.GetAttribute("error"));
                        int iLen = int.Parse(xmlRespRoot.GetAttribute("len"));
                        string strUriRsp = xmlRespRoot.GetAttribute("uri");
                        if (iErr == (int)NSFTP_ERROR.OK && xmlRes != null)
                        {
                            XmlNode xmlNode = xmlRes.ChildNodes[0];
                            fd = new NSFTP_FileDetail();
                            fd.size = long.Parse(((XmlElement)xmlNode).GetAttribute("size"));
                            fd.modTime = Convert.ToDateTime(((XmlElement)xmlNode).GetAttribute("modTime"));
                            fd.md5 = ((XmlElement)xmlNode).GetAttribute("md5");
                        }
                    }
                }
                catch
                {
                }

                netStream.Close();
            }

            return fd;
        }

        public Int64 DownloadFile(string uri, string dst, Int64 pos, Int64 toDownload, DlDelegate dlDelegate)
        {
            Int64 lDown = 0;
            if (RefreshTCPClient())
            {
                NetworkStream netStream = client.GetStream();
                FileStream fileStream = null;
                netStream.ReadTimeout = 5000;
                try
                {
                    XmlDocument xmlReqDoc = new XmlDocument();
                    XmlElement xmlRequest = xmlReqDoc.CreateElement("NSFTPRequest");
                    XmlElement xmlNSFTPReq = xmlReqDoc.CreateElement("AddRequest");
                    xmlRequest.AppendChild(xmlNSFTPReq);
                    xmlReqDoc.AppendChild(xmlRequest);
                    xmlRequest.SetAttribute("version", "1");
                    xmlRequest.SetAttribute("cmd", "" + (int)NSFTP_CMD.GET);
                    xmlRequest.SetAttribute("uri", uri);
                    xmlNSFTPReq.SetAttribute("pos", pos.ToString());
                    byte[] send = SocketHelper.BuildPacketHeader((int)COMMAND_CONTROL_TYPE.TYPE_NSFTP_REQ, (UInt32)Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);
                    netStream.Write(send, 0, send.Length);
                    netStream.Write(Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml), 0, Encoding.UTF8.GetBytes(xmlReqDoc.InnerXml).Length);

                    //读回复包
                    int cmdSize = Marshal.SizeOf(new COMMAND());
                    byte[] cmdBytes = new byte[cmdSize];
                    SocketHelper.StreamRead(netStream, ref cmdBytes, cmdSize);
                    IntPtr intPtr = Marshal.AllocHGlobal(cmdSize);
                    Marshal.Copy(cmdBytes, 0, intPtr, cmdSize);
                    COMMAND command = (COMMAND)Marshal.PtrToStructure(intPtr, new COMMAND().GetType());
                    Marshal.FreeHGlobal(intPtr);

                    byte[] flagData = new byte[command.dataLen];
                    SocketHelper.StreamRead(netStream, ref flagData, (int)command.dataLen);

                    string strResXml = Encoding.UTF8.GetString(flagData);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strResXml);
                    XmlElement xmlRespRoot = (XmlElement)xmlDoc.SelectSingleNode("NSFTPResponse");
                    if (xmlRespRoot != null)
                    {
                        XmlElement xmlRes = (XmlElement)xmlRespRoot.SelectSingleNode("AddResponse");
                        int iCmd = int.Parse(xmlRespRoot.GetAttribute("cmd"));
                        int iErr = int.Parse(xmlRespRoot.GetAttribute("error"));
                        if (iErr == (int)NSFTP_ERROR.OK)
                        {
                            //创建文件
                            fileStream = new FileStream(dst, FileMode.OpenOrCreate, FileAccess.Write);
                            fileStream.Seek(pos, SeekOrigin.Begin);
                            while (lDown < toDownload)
                            {
                                //每次下载4k
                                int iLen = 4096;
                                //如果不足4k则只下载剩余量
                                if (toDownload - lDown < iLen)
                                {
                                    iLen = (int)(toDownload - lDown);
                                }
                                flagData = new byte[iLen];
                                iLen = netStream.Read(flagData, 0, iLen);
                                if (iLen == 0)
                                {
                                    break;
                                }
                                lDown += iLen;
                                fileStream.Write(flagData, 0, iLen);

                                //显示下载进度
                                if (dlDelegate != null)
                                {
                                    if (!dlDelegate.Invoke(ref iLen))
                                        break;
                                }
                            }
                            fileStream.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debugger.Log(0, null, "exception ex=" + ex);
                    if (fileStream != null)
                        fileStream.Close();
                }
                netStream.Close();
            }

            return lDown;
        }

        private bool RefreshTCPClient()
        {
            if (client == null)
            {
                client = ConnectEx.Connect(uid, PortType.ServerPort);
            }
            else if (!client.Connected)
            {
                client.Close();
                client = ConnectEx.Connect(uid, PortType.ServerPort);
            }
            return client == null ? false : true;
        }
    }
}

/*
 * Opens a TcpClient to a computer looked up by uid in ComputerPool, on its server or user port, or
 * returns null when it cannot. A direct connection is tried first, with an 800 ms limit, but only
 * for router-type computers while console_always_transit is 0. If that attempt fails or is skipped
 * and forwarding is allowed, PushForwardCMD asks a server to set up forwarding. A second TcpClient
 * then connects to a transit server, sends a COMMAND header and a 64-byte "uid_session" id, and
 * waits for a TS_TUNNELSUCCESS reply. ConnectWithTimeout runs each timed connect with BeginConnect
 * and a ManualResetEvent that ConnectCallback sets.
 */
using System.Net.Sockets;
using System.Xml;
using System.IO;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using System;
using NSEC.Common;
using NSEC.Core.PO;
using NSEC.Core.Services;
using System.Threading;

namespace NSEC.Core.Util
{
    public static class ConnectEx
    {
        /// <summary>
        /// Passes forward as true, so it behaves exactly like Connect(uid, type), including the
        /// fall-back to the transit server.
        /// </summary>
        public static TcpClient ConnectDirectly(String uid, PortType type)
        {
            return Connect(uid, type, true);
        }
        /// <summary>
        /// Returns an open client or null, and every failure path, exceptions included, closes the
        /// client below. A uid missing from the pool makes com null, and the exception that follows
        /// is caught and yields null. The port is used only for the direct attempt; the transit
        /// path has its own host and port.
        /// </summary>
        public static TcpClient Connect(String uid, int port, PortType type, Boolean forward)
        {
            bool connected = false;
            TcpClient client = new TcpClient();
            try
            {
                Computer com = ComputerPool.GetInstance().GetComputer(uid);
                if (com.status != (Int32)COMPUTER_STATUS.S_OFFLINE)
                {
                    Logger.Log(LOG_LEVEL.INFO, $"ConnectEx!Connect {com.uid} directly ip:port = {com.ip}:{port}.");
                    // ---直接连接---
                    int transit_all = 0;
                    //置0，直联优先
                    GlobalConfig.GetInstance().GetConfigData("console_always_transit", ref transit_all);
                    // The direct attempt runs only when transit_all stays 0 and the computer is
                    // T_ROUTER, so an internet computer, for example, goes straight to the transit
                    // path.
                    if (transit_all == 0 && com.connection_type == C_Type.T_ROUTER)
                    {
                        connected = ConnectWithTimeout(client, com.ip, port, 800);
                    }
                    if (!connected)
                    {
                        // 强制直联
                        if (!forward)
                        {
                            // Without forwarding, a failed or skipped direct attempt is only
                            // logged and the method returns null.
                            Logger.Log(LOG_LEVEL.INFO, $"ConnectEx!Connect {com.uid} directly failed.");
                        }
                        else
                        {
                            // ---转发链接---
                            Logger.Log(LOG_LEVEL.INFO, $"ConnectEx!Connect {com.uid} forwarding.");
                            // Next(0, 65535) yields 0 to 65534, so the cast to ushort never wraps.
                            // The same value goes into the forward command and into the transit
                            // id, for example "A1_513".
                            int sessionID = new Random().Next(0, 65535);
                            // The first TcpClient may still carry a failed or pending
                            // BeginConnect, so a fresh one is used for the transit server.
                            client.Close();
                            client = new TcpClient();
                            // 1、至会用户管理中心请求转发连接
                            if (type == PortType.ServerPort)
                            {
                                // Command 102 is sent for the server port and 101 for the user
                                // port; any other port type sends no forward request but still
                                // tries the transit server.
                                PushForwardCMD(com.uid, 102, (ushort)sessionID);
                            }
                            else if (type == PortType.UserPort)
                            {
                                PushForwardCMD(com.uid, 101, (ushort)sessionID);
                            }
                            // 2、发起对转发服务器的连接请求
                            String transitip = AppProfile.ServIP;
                            int transitport = AppProfile.TransitPort;
                            // Internet computers use the host read from global_transit_server with
                            // fixed port 19010, and all others use AppProfile.ServIP and
                            // TransitPort. The host must be an IP literal because
                            // ConnectWithTimeout parses it with IPAddress.Parse.
                            if (com.connection_type == C_Type.T_INTERNET)
                            {
                                // 互联网机量使用互联网转发服务器
                                GlobalConfig.GetInstance().GetConfigData("global_transit_server", ref transitip);
                                transitport = 19010;
                            }
                            if (ConnectWithTimeout(client, transitip, transitport, 3000))
                            {

                                // 3、发起转发服务器连接标识
                                // 3.1 转发标识
                                short cmdcur = 0;
                                if (type == PortType.ServerPort)
                                {
                                    cmdcur = (short)CmdMap.TH_SERVERPORT;
                                }
                                else if (type == PortType.UserPort)
                                {
                                    cmdcur = (short)CmdMap.TH_USERPORT;
                                }
                                // The header's data length of 64 announces the fixed-size id block
                                // written next; cmdcur stays 0 for a type that is neither port.
                                byte[] header = SocketHelper.BuildPacketHeader(cmdcur, 64);
                                NetworkStream stream = client.GetStream();
                                stream.Write(header, 0, header.Length);
                                // 3.2 转发ID
                                header = new byte[64];
                                string para = $"{com.uid}_{sessionID}";
                                // The id is encoded with Encoding.Default and zero-padded to 64
                                // bytes, so "A1_513" fills 6 bytes and leaves 58 zeros. An id
                                // longer than 64 bytes makes Array.Copy throw, which ends in null.
                                Array.Copy(Encoding.Default.GetBytes(para), 0, header, 0, Encoding.Default.GetBytes(para).Length);
                                stream.Write(header, 0, header.Length);

                                // 4、进入隧道通信阶段
                                client.ReceiveTimeout = 8000;
                                COMMAND cm = new COMMAND();
                                byte[] buffer = new byte[Marshal.SizeOf(cm)];
                                stream.Read(buffer, 0, Marshal.SizeOf(cm));
                                client.ReceiveTimeout = 0;
                                // The raw reply bytes are copied to unmanaged memory so
                                // Marshal.PtrToStructure can read them as a COMMAND, and that
                                // memory is freed right after.
                                IntPtr p1 = Marshal.AllocHGlobal(Marshal.SizeOf(cm));
                                Marshal.Copy(buffer, 0, p1, Marshal.SizeOf(cm));
                                COMMAND reply = (COMMAND)Marshal.PtrToStructure(p1, cm.GetType());
                                Marshal.FreeHGlobal(p1);
                                // Any other reply command leaves connected false, so the client is
                                // closed and null is returned.
                                if (reply.command == (int)CmdMap.TS_TUNNELSUCCESS)
                                {
                                    // 进入正式的数据交换阶段
                                    connected = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Log(LOG_LEVEL.ERROR, "ConnectEx", exp.Message + "\r\n" + exp.StackTrace);
                connected = false;
            }
            if (!connected)
            {
                client.Close();
                return null;
            }
            return client;
        }
        /// <summary>
        /// Picks servPort or userPort from the pooled computer and delegates. An unknown uid or an
        /// offline computer returns null without connecting, and a port type that is neither leaves
        /// the port at 0.
        /// </summary>
        public static TcpClient Connect(String uid, PortType type, Boolean forward)
        {
            TcpClient client = null;
            Int32 port = 0;
            Computer com = ComputerPool.GetInstance().GetComputer(uid);
            if (com == null)
                return null;
            if (com.status != (Int32)COMPUTER_STATUS.S_OFFLINE)
            {
                if (type == PortType.ServerPort)
                {
                    port = com.servPort;
                }
                else if (type == PortType.UserPort)
                {
                    port = com.userPort;
                }
                client = Connect(uid, port, type, forward);
            }

            return client;
        }
        public static TcpClient Connect(String uid, PortType type)
        {
            return Connect(uid, type, true);
        }
        /// <summary>
        /// Returns true only if the client reports Connected after the wait. An unparsable address
        /// or any other exception gives false. A connect still pending at the timeout is not
        /// cancelled.
        /// </summary>
        public static bool ConnectWithTimeout(TcpClient client, String address, Int32 port, Int32 timeout)
        {
            bool result = false;
            ConnectState state = null;
            try
            {
                state = new ConnectState();
                state.tcpClient = client;
                client.BeginConnect(IPAddress.Parse(address), port,
                                new AsyncCallback(ConnectCallback), state);
                // WaitOne returns when ConnectCallback signals or after timeout milliseconds,
                // whichever comes first; its result is ignored and Connected decides.
                state.mrEve.WaitOne(timeout);

                if (client.Connected)
                {
                    result = true;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Signals the waiting ConnectWithTimeout and then completes the connect. A refused connect
        /// makes EndConnect throw, which is swallowed and leaves Connected false.
        /// </summary>
        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                ConnectState state = ar.AsyncState as ConnectState;
                if (ar.IsCompleted)
                {
                    state.mrEve.Set();
                    state.tcpClient.EndConnect(ar);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// One instance per ConnectWithTimeout call carries the client and an unsignalled event to
        /// the callback.
        /// </summary>
        private class ConnectState
        {
            public TcpClient tcpClient { get; set; }
            public ManualResetEvent mrEve { get; set; }
            public ConnectState()
            {
                mrEve = new ManualResetEvent(false);
            }
        }
        /// <summary>
        /// Sends a ForwardCMD request and ignores the reply. The session id and timeout go into a
        /// root element such as &lt;root session="513" timeout="3000" /&gt;, whose XML is UTF-8
        /// encoded and then Base64 encoded into the para attribute. It is sent as NSTP command 25
        /// tagged with global_webid: internet computers send it to global_transit_server on port
        /// 19011, and all others to ServIP on MasterPort. An unknown uid is only logged.
        /// </summary>
        private static void PushForwardCMD(String uid, int cmd, ushort sessionID, int timeout = 3000)
        {
            Computer com = ComputerPool.GetInstance().GetComputer(uid);
            if (com == null)
            {
                Logger.Log(LOG_LEVEL.ERROR, "Non_valid_user!!");
                return;
            }

            XmlDocument docParameters = new XmlDocument();
            XmlElement root = docParameters.CreateElement("root");
            docParameters.AppendChild(root);
            root.SetAttribute("session", sessionID.ToString());
            root.SetAttribute("timeout", timeout.ToString());

            XmlDocument fwReq = new XmlDocument();
            XmlElement reqEle = fwReq.CreateElement("ForwardCMD");
            fwReq.AppendChild(reqEle);
            reqEle.SetAttribute("uid", uid);
            reqEle.SetAttribute("cmd", cmd.ToString());
            reqEle.SetAttribute("para", Convert.ToBase64String(Encoding.UTF8.GetBytes(docParameters.InnerXml)));
            string wid = "";
            GlobalConfig.GetInstance().GetConfigData("global_webid", ref wid);
            NSConnection conn = null;
            try
            {
                if(com.connection_type == C_Type.T_INTERNET)
                {
                    // 请求分配互联网转发的决定谈事转发服务器
                    String transit_server_ip = "";
                    GlobalConfig.GetInstance().GetConfigData("global_transit_server", ref transit_server_ip);
                    conn = new NSConnection(transit_server_ip, 19011);
                }else
                    conn = new NSConnection(AppProfile.ServIP, AppProfile.MasterPort);

                NSTPRequest request = new NSTPRequest();
                request.cmd = 25;
                request.wid = wid;
                request.stream = new MemoryStream(Encoding.UTF8.GetBytes(fwReq.InnerXml));
                NSTP.TSSendRequest(conn, request);
            }
            catch (Exception exp)
            {
                Logger.Log(LOG_LEVEL.ERROR, "CONNECT_ERROR!!" + exp.Message);
            }
            if (conn != null)
            {
                conn.Close();
            }
        }


    }
}

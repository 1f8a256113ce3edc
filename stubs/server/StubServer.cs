// STAND-IN, not product code. It replaces the management server and the managed computers'
// agents on 127.0.0.1 so that NSEC.Core runs end to end: it stores, serves and records, and keeps
// none of the server's logic. Data folder layout:
//   files/<uri path>     the NSTP file store (TS_UPLOAD writes it, TS_DOWNLOAD serves it)
//   replies/<cmd>        the body answered to NSTP cmd <cmd>; without it: TS_ERROR_UNHANDLE
//   requests/<cmd>       the body of the last NSTP request with cmd <cmd>
//   requests/<cmd>.uid   the uid of that request's header
//   replies/http         the body answered to any HTTP request (the private-domain lookup)
//   requests/http        the URL of the last HTTP request
//   replies/agent-<command>   the body answered to agent COMMAND <command> (numbers in
//                        PO/COMMAND_CONTROL_TYPE.cs, Operations/PowerCommand.cs; raw 6, 8, 26);
//                        without it the agent closes the connection (it goes away)
//   replies/nsftp-<cmd>  the body answered to an NSFTP request (TYPE_NSFTP_REQ) of NSFTP_CMD <cmd>
//   replies/<name>.data  bytes sent after the reply <name>, from the request's "pos" (NSFTP GET)
//   requests/agent-<command>  the body of the last agent request; for TYPE_PROC_LIST the pid in
//                        its dataLen, as text
//   requests/relay       "<COMMAND code> <uid_session>" of the last relay connection
// Agent: every computer that the run gives AgentPort; power commands are echoed with no body.
// Relay (AppProfile.TransitPort): answers TS_TUNNELSUCCESS, then pipes bytes to the agent.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using NSEC.Core;
using NSEC.Core.Models.Operations;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Stub
{
    public class StubServer
    {
        public readonly string DataDir;
        public int MasterPort { get; private set; }
        public int HttpPort { get; private set; }
        public int RelayPort { get; private set; }
        public int AgentPort { get; private set; }

        public StubServer(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Path.Combine(DataDir, "files"));
            Directory.CreateDirectory(Path.Combine(DataDir, "replies"));
            Directory.CreateDirectory(Path.Combine(DataDir, "requests"));
        }

        /// <summary>
        /// Starts every listener; port 0 takes a free port.
        /// </summary>
        public void Start(int masterPort, int httpPort, int relayPort = 0, int agentPort = 0)
        {
            MasterPort = Listen(masterPort, ServeNstp);
            HttpPort = Listen(httpPort, ServeHttp);
            AgentPort = Listen(agentPort, ServeAgent);
            RelayPort = Listen(relayPort, ServeRelay);
        }

        public string FilePath(string uri)
        {
            return Path.Combine(DataDir, "files", uri.Replace('\\', '/').TrimStart('/'));
        }

        public string ReplyPath(string name)
        {
            return Path.Combine(DataDir, "replies", name);
        }

        public string RequestPath(string name)
        {
            return Path.Combine(DataDir, "requests", name);
        }

        private static int Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        try
                        {
                            using (client)
                            {
                                serve(client);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine("stub: " + e.Message);
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static byte[] ReadExactly(Stream stream, int len)
        {
            byte[] buffer = new byte[len];
            int done = 0;
            while (done < len)
            {
                int n = stream.Read(buffer, done, len - done);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                done += n;
            }
            return buffer;
        }

        private void ServeNstp(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            XmlDocument header = new XmlDocument();
            header.LoadXml(Encoding.UTF8.GetString(ReadExactly(stream, 512)).TrimEnd('\0'));
            XmlElement request = header.DocumentElement;
            int cmd = int.Parse(request.GetAttribute("cmd"));
            CompressionType reqComp = (CompressionType)int.Parse(request.GetAttribute("reqComp"));
            CompressionType resComp = (CompressionType)int.Parse(request.GetAttribute("resComp"));
            // len is the body's size as sent, after compression.
            byte[] body = CompressionHelper.DeCompress(reqComp, ReadExactly(stream, int.Parse(request.GetAttribute("len"))));
            string uri = request.GetAttribute("uri");

            int error = NSTPError.TS_ERROR_SUCCESS;
            byte[] reply = new byte[0];
            if (cmd == (int)CmdMap.TS_UPLOAD)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath(uri)));
                File.WriteAllBytes(FilePath(uri), body);
            }
            else if (cmd == (int)CmdMap.TS_DOWNLOAD)
            {
                if (File.Exists(FilePath(uri)))
                {
                    reply = File.ReadAllBytes(FilePath(uri));
                }
                else
                {
                    error = NSTPError.TS_ERROR_FILENOTFOUND;
                }
            }
            else
            {
                File.WriteAllText(RequestPath(cmd + ".uid"), request.GetAttribute("uid"));
                File.WriteAllBytes(RequestPath(cmd.ToString()), body);
                if (File.Exists(ReplyPath(cmd.ToString())))
                {
                    reply = File.ReadAllBytes(ReplyPath(cmd.ToString()));
                }
                else
                {
                    error = NSTPError.TS_ERROR_UNHANDLE;
                }
            }
            if (reply.Length > 0)
            {
                reply = CompressionHelper.Compress(resComp, reply);
            }

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("response");
            root.SetAttribute("error", error.ToString());
            root.SetAttribute("len", reply.Length.ToString());
            if (reply.Length > 0)
            {
                root.SetAttribute("resComp", ((int)resComp).ToString());
            }
            doc.AppendChild(root);
            byte[] packet = new byte[512 + reply.Length];
            byte[] xml = Encoding.UTF8.GetBytes(doc.InnerXml);
            Array.Copy(xml, packet, xml.Length);
            Array.Copy(reply, 0, packet, 512, reply.Length);
            stream.Write(packet, 0, packet.Length);
        }

        private void ServeAgent(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            while (true)
            {
                byte[] head;
                try
                {
                    head = ReadExactly(stream, 8);
                }
                catch (EndOfStreamException)
                {
                    return;
                }
                short command = BitConverter.ToInt16(head, 2);
                uint dataLen = BitConverter.ToUInt32(head, 4);
                byte[] body = command == (short)COMMAND_CONTROL_TYPE.TYPE_PROC_LIST
                    ? Encoding.UTF8.GetBytes(dataLen.ToString())
                    : ReadExactly(stream, (int)dataLen);
                File.WriteAllBytes(RequestPath("agent-" + command), body);
                byte[] reply = new byte[0];
                string name = "agent-" + command;
                int pos = 0;
                if (command == (short)COMMAND_CONTROL_TYPE.TYPE_NSFTP_REQ)
                {
                    XmlDocument request = new XmlDocument();
                    request.LoadXml(Encoding.UTF8.GetString(body));
                    name = "nsftp-" + request.DocumentElement.GetAttribute("cmd");
                    int.TryParse(((XmlElement)request.DocumentElement.FirstChild).GetAttribute("pos"), out pos);
                }
                if (!Enum.IsDefined(typeof(PowerCommand), command))
                {
                    if (!File.Exists(ReplyPath(name)))
                    {
                        return;
                    }
                    reply = File.ReadAllBytes(ReplyPath(name));
                }
                byte[] header = SocketHelper.BuildPacketHeader(command, (uint)reply.Length);
                stream.Write(header, 0, header.Length);
                stream.Write(reply, 0, reply.Length);
                if (File.Exists(ReplyPath(name + ".data")))
                {
                    byte[] data = File.ReadAllBytes(ReplyPath(name + ".data"));
                    stream.Write(data, pos, data.Length - pos);
                }
            }
        }

        private void ServeRelay(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            byte[] head = ReadExactly(stream, 8);
            string id = Encoding.Default.GetString(ReadExactly(stream, 64)).TrimEnd('\0');
            File.WriteAllText(RequestPath("relay"), BitConverter.ToInt16(head, 2) + " " + id);
            byte[] answer = SocketHelper.BuildPacketHeader((short)CmdMap.TS_TUNNELSUCCESS, 0);
            stream.Write(answer, 0, answer.Length);
            using (TcpClient agent = new TcpClient())
            {
                agent.Connect(IPAddress.Loopback, AgentPort);
                Thread back = new Thread(() => Pipe(agent, client)) { IsBackground = true };
                back.Start();
                Pipe(client, agent);
                back.Join();
            }
        }

        private static void Pipe(TcpClient from, TcpClient to)
        {
            try
            {
                from.GetStream().CopyTo(to.GetStream());
            }
            catch (Exception)
            {
            }
            try
            {
                to.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
            }
        }

        private void ServeHttp(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string requestLine = reader.ReadLine() ?? "";
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            string[] parts = requestLine.Split(' ');
            File.WriteAllText(RequestPath("http"), parts.Length > 1 ? parts[1] : "");
            byte[] body = File.Exists(ReplyPath("http")) ? File.ReadAllBytes(ReplyPath("http")) : new byte[0];
            string status = File.Exists(ReplyPath("http")) ? "200 OK" : "404 Not Found";
            byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.0 {status}\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}

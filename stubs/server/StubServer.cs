// STAND-IN, not product code. It replaces the management server and the managed computers'
// agents on 127.0.0.1 so that NSEC.Core runs end to end: it stores, serves and records, and keeps
// none of the server's logic. Data folder layout:
//   files/<uri path>     the NSTP file store (TS_UPLOAD writes it, TS_DOWNLOAD serves it)
//   replies/<cmd>        the body answered to NSTP cmd <cmd>; without it: TS_ERROR_UNHANDLE
//   requests/<cmd>       the body of the last NSTP request with cmd <cmd>
//   replies/http         the body answered to any HTTP request (the private-domain lookup)
//   requests/http        the URL of the last HTTP request
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using NSEC.Core;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Stub
{
    public class StubServer
    {
        public readonly string DataDir;
        public int MasterPort { get; private set; }
        public int HttpPort { get; private set; }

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
        public void Start(int masterPort, int httpPort)
        {
            MasterPort = Listen(masterPort, ServeNstp);
            HttpPort = Listen(httpPort, ServeHttp);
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
            // len is the body's size before compression: a GZip body is read until it gives that.
            int len = int.Parse(request.GetAttribute("len"));
            byte[] body = reqComp == CompressionType.GZip
                ? ReadExactly(new GZipStream(stream, CompressionMode.Decompress, true), len)
                : ReadExactly(stream, len);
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
            if (error != NSTPError.TS_ERROR_SUCCESS)
            {
                reply = new byte[0];
            }
            else if (reply.Length > 0)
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

/*
 * Fetches a remote file or directory listing over one TCP connection to the peer named by uid,
 * which ConnectEx locates. Connect must succeed first, since both requests need the client and
 * stream it sets, and Close releases them. Each request writes a SocketHelper packet header
 * holding a type code and the UTF-8 byte length of an XML body. It then writes the body and reads
 * a fixed-size COMMAND header whose dataLen sizes the payload that follows. Exceptions are
 * swallowed and reported as false.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using NSEC.Core.PO;

namespace NSEC.Core.Util
{
    public class CFClient
    {
        private TcpClient client;
        /// <summary>
        /// Requests and replies share this one stream in strict order, so calls must not overlap.
        /// </summary>
        private NetworkStream stream;
        private String uid;

        /// <summary>
        /// Sends a request element with uri and abs ("1" or "0") as packet type 6, then writes
        /// dataLen payload bytes to file; it returns true only when all of them arrived.
        /// </summary>
        public bool DownFileToFile(String uri, String file, bool abs)
        {
            bool ret = false;
            if (client != null && stream != null)
            {
                try
                {
                    XmlDocument msg = new XmlDocument();
                    XmlElement root = msg.CreateElement("request");
                    msg.AppendChild(root);

                    root.SetAttribute("uri", uri);
                    root.SetAttribute("abs", abs ? "1" : "0");

                    String sMsg = msg.InnerXml;

                    byte[] packHead = SocketHelper.BuildPacketHeader(6, (uint)Encoding.UTF8.GetBytes(sMsg).Length);

                    stream.Write(packHead, 0, packHead.Length);
                    stream.Write(Encoding.UTF8.GetBytes(sMsg), 0, Encoding.UTF8.GetBytes(sMsg).Length);

                    // Reading exactly the COMMAND size leaves the stream at the start of the
                    // payload.
                    int pksize = Marshal.SizeOf(typeof(COMMAND));
                    byte[] bytesHead = new byte[pksize];

                    SocketHelper.StreamRead(stream, ref bytesHead, pksize);

                    IntPtr pnt = Marshal.AllocHGlobal(pksize);
                    Marshal.Copy(bytesHead, 0, pnt, pksize);
                    COMMAND cmd = (COMMAND)Marshal.PtrToStructure(pnt, typeof(COMMAND));
                    Marshal.FreeHGlobal(pnt);

                    // A dataLen of 0 returns false and creates no file.
                    if (cmd.dataLen != 0)
                    {
                        // FileMode.Create overwrites an existing file.
                        FileStream fs = new FileStream(file, FileMode.Create);

                        int recvCount = 0;
                        try
                        {
                            while (recvCount < cmd.dataLen)
                            {
                                // Never reads past dataLen, so later bytes stay on the stream:
                                // dataLen 10000 reads 4096, 4096, then 1808.
                                int bufSize = 4096;
                                if ((cmd.dataLen - recvCount) < 4096)
                                {
                                    bufSize = (int)cmd.dataLen - recvCount;
                                }
                                byte[] buf = new byte[bufSize];
                                int len = stream.Read(buf, 0, bufSize);
                                // Zero bytes means the peer closed early; the throw skips ret =
                                // true, and bytes already written stay in the file.
                                if (len == 0)
                                {
                                    throw new Exception();
                                }
                                fs.Write(buf, 0, len);
                                recvCount += len;
                            }

                            ret = true;
                        }
                        catch (Exception)
                        {

                        }
                        fs.Close();
                    }
                }
                catch
                {

                }
            }

            return ret;
        }
        /// <summary>
        /// Requests the listing of uri as packet type 8 (rmtfile, cmd "1") and returns the UTF-8
        /// reply in xml, which is left unchanged on failure.
        /// </summary>
        public bool ListFiles(String uri, ref String xml)
        {
            bool ret = false;
            if (client != null && stream != null)
            {
                try
                {
                    // "docs" becomes "\docs" and an empty uri becomes "\"; a null uri throws and
                    // returns false.
                    if (uri.IndexOf('\\') != 0)
                    {
                        uri = @"\" + uri;
                    }
                    XmlDocument msg = new XmlDocument();
                    XmlElement root = msg.CreateElement("rmtfile");
                    msg.AppendChild(root);

                    root.SetAttribute("cmd", "1");
                    root.SetAttribute("path", uri);

                    String sMsg = msg.InnerXml;

                    byte[] packHead = SocketHelper.BuildPacketHeader(8, (uint)Encoding.UTF8.GetBytes(sMsg).Length);

                    stream.Write(packHead, 0, packHead.Length);
                    stream.Write(Encoding.UTF8.GetBytes(sMsg), 0, Encoding.UTF8.GetBytes(sMsg).Length);

                    int pksize = Marshal.SizeOf(typeof(COMMAND));
                    byte[] bytesHead = new byte[pksize];

                    if (!SocketHelper.StreamRead(stream, ref bytesHead, pksize))
                    {
                        throw new Exception();
                    }

                    IntPtr pnt = Marshal.AllocHGlobal(pksize);
                    Marshal.Copy(bytesHead, 0, pnt, pksize);
                    COMMAND cmd = (COMMAND)Marshal.PtrToStructure(pnt, typeof(COMMAND));
                    Marshal.FreeHGlobal(pnt);

                    byte[] data = new byte[cmd.dataLen];

                    if (!SocketHelper.StreamRead(stream, ref data, (int)cmd.dataLen))
                    {
                        throw new Exception();
                    }

                    xml = Encoding.UTF8.GetString(data);

                    ret = true;
                }
                catch
                {

                }
            }

            return ret;
        }

        public CFClient(String uid)
        {
            this.uid = uid;
        }

        public bool Connect()
        {
            bool ret = false;
            client = ConnectEx.Connect(uid, PortType.ServerPort);
            if (client != null)
            {
                // A read waiting over 3000 ms throws, which the request methods turn into false.
                client.ReceiveTimeout = 3000;
                stream = client.GetStream();
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// TcpClient.Connected reflects the last socket operation, so a dropped peer may still read
        /// as connected.
        /// </summary>
        public Boolean Connected()
        {
            return client != null && client.Connected;
        }

        /// <summary>
        /// Both fields are null-checked, so this can run even when Connect failed.
        /// </summary>
        public void Close()
        {
            if (stream != null)
            {
                stream.Close();
            }
            if (client != null)
            {
                client.Close();
            }
        }
    }
}

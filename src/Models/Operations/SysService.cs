/*
 * Asks a terminal for its system service details and returns them as a DataTable.
 * GetSysServiceDetails connects to the terminal's server port and sends a header-only request. It
 * reads a COMMAND reply whose dataLen gives the size of the XML that follows, then loads that XML
 * into a DataSet and returns its first table. Any failure along the way returns an empty
 * DataTable.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Operations
{
    public class SysService
    {
        public static DataTable GetSysServiceDetails(string uid)
        {
            DataTable dataTable = new DataTable();
            TcpClient tcpClient = null;
            NetworkStream networkStream = null;
            try
            {
                tcpClient = ConnectEx.Connect(uid, PortType.ServerPort);
                if (tcpClient != null)
                {
                    // The request carries command code 26 and no payload.
                    byte[] header = SocketHelper.BuildPacketHeader(26, 0U);
                    networkStream = tcpClient.GetStream();
                    networkStream.Write(header, 0, header.Length);
                    // The reply header is read as one COMMAND-sized block and marshaled through
                    // unmanaged memory to obtain dataLen.
                    COMMAND reply = default(COMMAND);
                    int size = Marshal.SizeOf(reply);
                    byte[] replyBuffer = new byte[size];
                    SocketHelper.StreamRead(networkStream, ref replyBuffer, size);
                    IntPtr ptr = Marshal.AllocHGlobal(size);
                    Marshal.Copy(replyBuffer, 0, ptr, size);
                    COMMAND command = (COMMAND)Marshal.PtrToStructure(ptr, reply.GetType());
                    Marshal.FreeHGlobal(ptr);
                    byte[] data;
                    using (MemoryStream dataStream = new MemoryStream())
                    {
                        byte[] chunkBuffer = new byte[4096];
                        long received = 0L;
                        // Reads exactly dataLen bytes in pieces of at most 4096, so a dataLen of
                        // 10000 asks for 4096, 4096 and then 1808. Read may return fewer bytes
                        // than asked, so received grows only by what arrived. A 0-byte read means
                        // the peer closed early, and the thrown exception goes to the outer catch.
                        while (received < (long)command.dataLen)
                        {
                            int chunk = 4096;
                            if ((long)command.dataLen - received < 4096L)
                            {
                                chunk = (int)((long)command.dataLen - received);
                            }
                            int read = networkStream.Read(chunkBuffer, 0, chunk);
                            if (read == 0)
                            {
                                throw new Exception();
                            }
                            dataStream.Write(chunkBuffer, 0, read);
                            received += (long)read;
                        }
                        data = dataStream.ToArray();
                    }
                    string xml = Encoding.UTF8.GetString(data);
                    if (!string.IsNullOrEmpty(xml))
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        // External resources are not resolved while the reply is loaded.
                        xmlDocument.XmlResolver = null;
                        try
                        {
                            xmlDocument.LoadXml(xml);
                            XmlNodeReader xmlNodeReader = new XmlNodeReader(xmlDocument);
                            DataSet dataSet = new DataSet();
                            // DataSet.ReadXml infers the table layout from the XML, and the first
                            // inferred table is returned. A parse failure keeps the empty table.
                            dataSet.ReadXml(xmlNodeReader);
                            xmlNodeReader.Close();
                            dataTable = dataSet.Tables[0];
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
            // The stream and client are closed once the try finishes, whether or not it succeeded.
            if (networkStream != null)
            {
                networkStream.Close();
            }
            if (tcpClient != null)
            {
                tcpClient.Close();
            }
            return dataTable;
        }
    }
}

using System.Threading;
using NSEC.Core.Util;
using NSEC.Core.PO;
using System.Text;
using System.Xml;
using System.Net;
using System.Net.Sockets;

namespace NSEC.Core.Services
{
    /// <summary>
    /// Announces the server address to the local network by UDP broadcast.
    /// </summary>
    public static class Broadcast
    {
        private const int PORT = 19006;
        private static int preTickCount = 0;
        public static void PushServerIP()
        {
            int TickCount = System.Environment.TickCount;
            // Throttles sends to at most one per 5 s. The check and update are unsynchronised, so
            // racing callers can both send.
            // Taken as unsigned, the difference also holds while TickCount is negative or wraps.
            if ((uint)(TickCount - preTickCount) > 5000)
            {
                preTickCount = TickCount;
                Thread t = new Thread(PushServerIPThread);
                t.IsBackground = true;
                t.Start();
            }
        }

        private static void PushServerIPThread()
        {
            string RemoteServerIP = AppProfile.ServIP;
            // A loopback address would be useless to other hosts, so the machine's active LAN IP
            // is sent instead when one is found. An address shorter than three characters throws
            // here.
            if (RemoteServerIP.Substring(0, 3).Equals("127"))
            {
                string temp = Net.GetLocalActivateIP();
                if (!string.IsNullOrEmpty(temp))
                {
                    RemoteServerIP = temp;
                }
            }
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Broadcast");
            root.SetAttribute("cmd", "1");
            root.SetAttribute("guid", AppProfile.ActivationState.Guid);
            XmlElement ret = doc.CreateElement("data");
            ret.SetAttribute("server", RemoteServerIP);
            root.AppendChild(ret);
            doc.AppendChild(root);

            byte[] sendData = Encoding.UTF8.GetBytes(doc.InnerXml);
            UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            IPEndPoint iep1 = new IPEndPoint(IPAddress.Parse("255.255.255.255"), PORT);
            // A failed send (no active interface, broadcast refused) is dropped, so it cannot end
            // the process from this background thread.
            try
            {
                u.Send(sendData, sendData.Length, iep1);
            }
            catch (SocketException)
            {
            }
            finally
            {
                u.Close();
            }
        }        
    }
}

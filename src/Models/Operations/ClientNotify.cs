/*
 * Builds an XML list of target terminals and sends it over NSTP as a bulletin request.
 * PushClientNotify writes a root "terminals" element carrying the mask and one "terminal" element
 * per uid, each repeating the mask, then hands the serialized text to PushNotifyByTcp.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using NSEC.Core.Util;
using System.Text;

namespace NSEC.Core.Models.Operations
{
    /// <summary>
    /// 客户端提示
    /// </summary>
    public class ClientNotify
    {
        /// <summary>
        /// 推送数据
        /// </summary>
        public static void PushClientNotify(int mask, List<string> uids)
        {
            var document = new XmlDocument();
			XmlDeclaration node = document.CreateXmlDeclaration("1.0", "UTF-8", null);
			document.AppendChild(node);

			XmlElement rootNode = document.CreateElement("terminals");
            rootNode.SetAttribute("mask", mask.ToString());
            document.AppendChild(rootNode);
            // An empty uid list still sends a root element that carries only the mask.
            foreach (string uid in uids)
            {
                XmlElement tterminal = document.CreateElement("terminal");
                tterminal.SetAttribute("mask", mask.ToString());
                tterminal.SetAttribute("uid", uid);
                rootNode.AppendChild(tterminal);
            }
            PushNotifyByTcp(document.InnerXml);
        }

        private static void PushNotifyByTcp(string data)
        {
            try
            {
                // The response is not inspected, and any exception from the send is logged and
                // swallowed, so callers never learn whether the push succeeded.
                NSTP.TSSendRequest(
                    new NSTPRequest
                    {
                        cmd = (ushort)NSTPCommand.TS_COMMAND_VSM_SET_BULLETIN,
                        stream = new MemoryStream(Encoding.UTF8.GetBytes(data))
                    });
            }
            catch
            {
                Logger.Log(LOG_LEVEL.ERROR,"PUSHNOTIFY_ERROR!!");
            }
        }
    }
}

/*
 * Packs chat account strings into Base64 XML and unpacks them. CreateXml writes one item element
 * per account under a ChatClosure root, each with the same fixed name attribute, and GetChats
 * reads back the account attribute of every element child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace NSEC.Core.Models.DesktopManagement
{

    /// <summary>
    /// 消息管理类
    /// </summary>
    public class ChatClosureData
    {
        /// <summary>
        /// XML 生成方法为BASE64(<ChatClosure><item/><item/></ChatClosure>)
        /// </summary>
        /// <returns></returns>
        public static string CreateXml(string[] items)
        {
            // Any exception, such as a null array, makes the method return null.
            try
            {
                var chatDoc = new XmlDocument();
                XmlElement chatEle = chatDoc.CreateElement("ChatClosure");
                chatDoc.AppendChild(chatEle);
                foreach (var item in items)
                {
                    XmlElement node = chatDoc.CreateElement("item");
                    node.SetAttribute("name", "QQ");
                    node.SetAttribute("account", item);
                    chatEle.AppendChild(node);
                }
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(chatDoc.InnerXml));
            }
            catch
            {
                return null;
            }
        }

        public static List<String> GetChats(String xml)
        {
            var items = new List<string>();
            if (!String.IsNullOrEmpty(xml))
            {
                // Invalid Base64 throws to the caller because decoding is outside the try; XML
                // errors and a missing account attribute are swallowed.
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(xml);
                    var chatNode = doc.SelectSingleNode("ChatClosure");
                    if (chatNode != null)
                    {
                        items.AddRange(
                            chatNode.ChildNodes.Cast<XmlNode>().Select(node => new { node, attributes = node.Attributes })
                                .Where(a => a.attributes != null)
                                .Select(a => a.attributes["account"].Value));
                    }
                }
                catch { }
            }
            return items;
        }
    }
}

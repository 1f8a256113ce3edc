/*
 * Converts mail control settings between a MailCtrlData object and Base64-encoded UTF-8 XML shaped
 * as a mail root with to and from children, each carrying an on flag and an item value. CreateXml
 * writes that shape and GetMailCtrlData reads it back, so the two must agree on element and
 * attribute names.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;

namespace NSEC.Core.Models.NetManagement
{
    public class MailCtrl
    {
        public static MailCtrlData GetMailCtrlData(string xml)
        {
            MailCtrlData data = new MailCtrlData();

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // Decoding sits outside the try, so null or non-Base64 input throws to the caller
            // rather than returning defaults.
            xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
            try
            {
                doc.LoadXml(xml);

                XmlNode mail = doc.SelectSingleNode("mail");

                if (mail != null && mail.ChildNodes.Count > 0)
                {
                    XmlNode to = mail.SelectSingleNode("to");

                    if (to != null && to.Attributes != null)
                    {
                        // If either attribute is missing, the lookup yields null and reading Value
                        // throws; the catch then returns the object as filled so far, e.g. ToOn
                        // set but To still null.
                        data.ToOn = to.Attributes["on"].Value;
                        data.To = to.Attributes["item"].Value;
                    }

                    to = mail.SelectSingleNode("from");

                    if (to != null && to.Attributes != null)
                    {
                        data.FromOn = to.Attributes["on"].Value;
                        data.From = to.Attributes["item"].Value;
                    }
                }
                return data;
            }
            catch
            {
                return data;
            }
        }

        public static string CreateXml(MailCtrlData data)
        {
            XmlDocument ret=new XmlDocument();

            XmlElement root = ret.CreateElement("mail");
            ret.AppendChild(root);

            XmlElement child = ret.CreateElement("to");
            child.SetAttribute("on", data.ToOn);
            child.SetAttribute("item", data.To);
            root.AppendChild(child);

            child = ret.CreateElement("from");
            child.SetAttribute("on", data.FromOn);
            child.SetAttribute("item", data.From);
            root.AppendChild(child);

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(ret.InnerXml));
        }
    }

    public class MailCtrlData
    {
        /// <summary>
        /// Flags default to "0" so a document without to or from still yields them.
        /// </summary>
        public string FromOn="0";
        public string From;
        public string ToOn="0";
        public string To;
    }
}

/*
 * Encodes a type number and a time string as attributes of a Nettime element in Base64 UTF-8 XML,
 * and decodes that form back into caller variables.
 */
using System;
using System.Text;
using System.Xml;
using NSEC.Core.Util;

namespace NSEC.Core.Models.NetManagement
{
    public class NettimeData
    {
        public static string CreateXml(int type, string time)
        {
            XmlDocument doc = new XmlDocument();

            XmlElement root = doc.CreateElement("Nettime");
            doc.AppendChild(root);
            root.SetAttribute("type", type.ToString());
            root.SetAttribute("time", time);

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.InnerXml));      
        }

        /// <summary>
        /// The ref arguments keep their incoming values when xml is null or empty, has no Nettime
        /// root, fails to parse or holds a type outside short range; if only time is missing, type
        /// is already updated.
        /// </summary>
        public static void GetNettimeInfos(string xml, ref short type, ref string times)        
        {
            if (!string.IsNullOrEmpty(xml))
            {
                // Invalid Base64 throws here, before the try.
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(xml);
                    XmlNode root = doc.SelectSingleNode("Nettime");

                    if (root != null && root.Attributes != null)
                    {
                        //状态，及上网的时间
                        type = Convert.ToInt16(root.Attributes["type"].Value);
                        times = root.Attributes["time"].Value;
                    }
                }
                catch { }
            }

        }
    }
}

/*
 * Converts a three-flag debug setting between a DebugConfigData object and a Base64 string of
 * UTF-8 XML of the form <DebugConfig ssl netfilter dtcore/>. GetDebugConfig decodes that string
 * and CreateXml produces it.
 */
using System;
using System.Text;
using System.Xml;

namespace NSEC.Core.Models.Setting
{
    public class AdvancedSetting
    {
        public static DebugConfigData GetDebugConfig(string xml) 
        {
            var data = new DebugConfigData();
            // The Base64 decoding happens outside the try block, so invalid Base64 throws to the
            // caller, while bad XML or missing attributes only stop the reading.
            xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
            try
            {
                var xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(xml);

                var xmlItem = xmldoc.SelectSingleNode("DebugConfig");
                if (xmlItem != null && xmlItem.Attributes != null)
                {
                    // Attributes are read in order. If one is missing or not a number, the ones
                    // before it keep their values and the rest stay 0.
                    data.ssl = Convert.ToInt16(xmlItem.Attributes["ssl"].Value);
                    data.netfilter = Convert.ToInt16(xmlItem.Attributes["netfilter"].Value);
                    data.dtcore = Convert.ToInt16(xmlItem.Attributes["dtcore"].Value);
                }
            }
            catch { }
            return data;
        }

        public static string CreateXml(DebugConfigData data)
        {
            var xmldoc = new XmlDocument();

            var xmlItem = xmldoc.CreateElement("DebugConfig");
            xmlItem.SetAttribute("ssl", data.ssl.ToString());
            xmlItem.SetAttribute("netfilter", data.netfilter.ToString());
            xmlItem.SetAttribute("dtcore", data.dtcore.ToString());
            xmldoc.AppendChild(xmlItem);

            // Only the element is encoded, without an XML declaration, and GetDebugConfig reads
            // this form back.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xmldoc.InnerXml)); 
        }
    }

    public class DebugConfigData
    {
        /// <summary>
        /// All flags start at 0, which GetDebugConfig returns when nothing could be read.
        /// </summary>
        public DebugConfigData() 
        {
            ssl = 0;
            netfilter = 0;
            dtcore = 0;
        }
        public short ssl { get; set; }
        public short netfilter { get; set; }
        public short dtcore { get; set; }
    }
}

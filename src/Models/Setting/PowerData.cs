/*
 * Converts power-saving settings to and from a Base64-encoded XML string holding a single power
 * element with monitor and sleep attributes. CreateXml encodes a PowerSavingInfo, and GetPower
 * reverses the process. Any value GetPower cannot read stays at -1, the default in
 * PowerSavingInfo.
 */
using System;
using System.Text;
using System.Xml;
using System.Text;

namespace NSEC.Core.Models.Setting
{
    public class PowerData
    {
        /// <summary>
        /// 创建待下发节能设置XML
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static string CreateXml(PowerSavingInfo item)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("power");
            root.SetAttribute("monitor", item.monitor.ToString());
            root.SetAttribute("sleep", item.sleep.ToString());
            xmlDoc.AppendChild(root);
            // The result is the Base64 of the XML's UTF-8 bytes; for example, monitor 10 and sleep
            // 30 encode <power monitor="10" sleep="30" />.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlDoc.InnerXml));
        }

        public static PowerSavingInfo GetPower(string xml)
        {
            PowerSavingInfo power = new PowerSavingInfo();
            if (!string.IsNullOrEmpty(xml))
            {
                // Base64 decoding sits outside the try, so input that is not valid Base64 throws
                // to the caller, while malformed XML is caught and yields the defaults.
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                try
                {
                    xDoc.LoadXml(xml);
                    XmlElement root = (XmlElement)xDoc.SelectSingleNode("power");
                    if (root != null)
                    {
                        // GetAttribute returns an empty string for a missing attribute, and that
                        // string goes to StringToInt with -1 as its fallback.
                        power.monitor = NSEC.Core.Util.CommonUtil.StringToInt(root.GetAttribute("monitor"), -1);
                        power.sleep = NSEC.Core.Util.CommonUtil.StringToInt(root.GetAttribute("sleep"), -1);
                        
                    }
                }
                catch
                {
                    //ignore
                }
            }
            return power;
        }
    }
    public class PowerSavingInfo
    {
        /// <summary>
        /// -1 is the value a field keeps when GetPower finds no readable setting for it.
        /// </summary>
        public int monitor = -1;
        public int sleep = -1;
    }
}

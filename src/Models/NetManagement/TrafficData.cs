/*
 * Converts traffic control settings held in TrafficCtrlInfo (on, time, down and up integers) to
 * and from Base64 UTF-8 XML with a single DisNet element carrying them as attributes.
 */
using System;
using System.Text;
using System.Xml;
using NSEC.Core.Util;

namespace NSEC.Core.Models.NetManagement
{
    public class TrafficCtrlData
    {
        public static string CreateXml(TrafficCtrlInfo item)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("DisNet");
            root.SetAttribute("on",item.on.ToString());
            root.SetAttribute("time",item.time.ToString());
            root.SetAttribute("down",item.down.ToString());
            root.SetAttribute("up",item.up.ToString());

            doc.AppendChild(root);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.InnerXml));
        }

        public static TrafficCtrlInfo GetTrafficCtrl(string xml)
        {
            TrafficCtrlInfo ctrl = new TrafficCtrlInfo();
            if (!string.IsNullOrEmpty(xml))
            {
                // Decoding is outside the try, so invalid Base64 throws; null or empty input skips
                // parsing and returns the defaults.
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
               
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                try
               {
                   doc.LoadXml(xml);

                   XmlElement root = (XmlElement)doc.SelectSingleNode("DisNet");

                   if (root!=null)
                   {
                       // GetAttribute gives an empty string for a missing attribute; the fallback
                       // passed for each one matches the TrafficCtrlInfo field initialiser: 0, 1,
                       // 300 and 300.
                       ctrl.on = CommonUtil.StringToInt(root.GetAttribute("on"), 0);
                       ctrl.time = CommonUtil.StringToInt(root.GetAttribute("time"), 1);
                       ctrl.down = CommonUtil.StringToInt(root.GetAttribute("down"), 300);
                       ctrl.up = CommonUtil.StringToInt(root.GetAttribute("up"), 300);
                   }
               }
               catch
               {

               }
            }
            return ctrl;
        }
    }

    /// <summary>
    /// These initial values serve both for a fresh object and for whatever parsing leaves unset.
    /// </summary>
    public class TrafficCtrlInfo
    {
        public int on = 0;
        public int time = 1;
        public int up = 300;
        public int down = 300;
    }
}

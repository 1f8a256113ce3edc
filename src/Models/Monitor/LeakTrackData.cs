using System;
using System.Text;
using System.Xml;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Monitor
{
    /// <summary>
    /// Leak tracking: settings of policy 17 and the suffix list that the server keeps.
    /// </summary>
    public class LeakTrackData
    {
        private static LeakTrackData instance;

        public static LeakTrackData GetInstance()
        {
            return instance ?? (instance = new LeakTrackData());
        }

        private LeakTrackData()
        {
        }

        /// <summary>
        /// Default settings of policy 17, Base64 of UTF-8 XML.
        /// </summary>
        public string CreateXml(string on)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("leak");
            root.SetAttribute("on", on);
            xmlDoc.AppendChild(root);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlDoc.InnerXml));
        }

        /// <summary>
        /// Downloads the suffix list into ConfigDir; false when the download failed.
        /// </summary>
        public bool DownloadSuffixDB()
        {
            return NSTP.TSDownloadFileToFile("\\static\\config\\suffix.db", string.Format("{0}\\suffix.db", AppProfile.ConfigDir));
        }
    }
}

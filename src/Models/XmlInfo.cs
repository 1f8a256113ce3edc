using System;
using System.Text;
using System.Xml;
using NSEC.Core;
using NSEC.Core.Util;

namespace NSecMgr.Models
{
    /// <summary>
    /// A computer's documents kept by the server under \static\data\computer\{uid}\.
    /// </summary>
    public static class XmlInfo
    {
        public static XmlDocument GetComputerMonitor(string uid)
        {
            return Download(uid, "monitor");
        }

        public static XmlDocument GetComputerPolicy(string uid)
        {
            return Download(uid, "policy");
        }

        public static XmlDocument GetComputerSoft(string uid)
        {
            return Download(uid, "software");
        }

        public static XmlDocument HardwareDoc(string uid)
        {
            return Download(uid, "hardware");
        }

        public static XmlDocument GetDiskInfo(string uid)
        {
            return Download(uid, "disk");
        }

        /// <summary>
        /// Null when the file is absent or not XML.
        /// </summary>
        private static XmlDocument Download(string uid, string name)
        {
            // The uid goes into the path as given; the file is asked for uncompressed, and a null
            // buffer gives null.
            byte[] content = NSTP.TSDownloadFileToBuffer(string.Format("\\static\\data\\computer\\{0}\\{1}.xml", uid, name), CompressionType.UnCompression);
            if (content == null)
            {
                return null;
            }
            try
            {
                // A null XmlResolver keeps DTDs and external entities from being fetched while
                // parsing.
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                // Decoded as UTF-8 whatever encoding the XML declaration names.
                doc.LoadXml(Encoding.UTF8.GetString(content));
                return doc;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

using System;
using System.Text;
using System.Xml;

namespace NSEC.Core.Models.Monitor
{
    public static class SmartSnapData
    {
        /// <summary>
        /// Settings of policy 18, Base64 of UTF-8 XML: a root named by name holding the other
        /// three as attributes.
        /// </summary>
        public static string CreateXml(string name, string interval, string quality, string days)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement(name);
            root.SetAttribute("interval", interval);
            root.SetAttribute("quality", quality);
            root.SetAttribute("days", days);
            xmlDoc.AppendChild(root);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlDoc.InnerXml));
        }
    }
}

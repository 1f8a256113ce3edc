/*
 * Converts DLP client settings between a DlpSettingData object and Base64-encoded UTF-8 XML, with
 * GetConfigInfos reading and CreateXml writing the same layout. The XML has a dlp root holding set
 * and display elements, a pwd element with a nested check, and senior with a nested global
 * element. A setting absent from the XML keeps its DlpSettingData default.
 */
using System;
using System.Xml;
using NSEC.Core.Util;
using System.Text;

namespace NSEC.Core.Models.DLP
{
    public class DlpSetting
    {
        public static DlpSettingData GetConfigInfos(string xml)
        {
            var item = new DlpSettingData();
            // Decoding happens before the try, so null input throws ArgumentNullException and
            // invalid Base64 throws FormatException to the caller.
            xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                XmlNode config = doc.SelectSingleNode("dlp");
                // An element's Attributes is an empty collection rather than null, so this check
                // passes for the attribute-less root that CreateXml writes.
                if (config != null && config.Attributes != null)
                {
                    // Each section reads named attributes with .Value, so a section missing one
                    // attribute throws. The catch then returns the fields read so far, and later
                    // sections keep their defaults. For example, a display element without ticon
                    // sets dlpicon but leaves ticon, security, the password fields and globalPath
                    // unchanged.
                    XmlNode child = config.SelectSingleNode("set");
                    if (child != null && child.Attributes != null)
                    {
                        // shotoff is stored under the offline_working_time attribute; the property
                        // and attribute names differ.
                        item.shotoff = child.Attributes["offline_working_time"].Value;
                    }
                    child = config.SelectSingleNode("display");
                    if (child != null && child.Attributes != null)
                    {
                        item.dlpicon = child.Attributes["dlpicon"].Value;
                        item.ticon = child.Attributes["ticon"].Value;
                        item.security = child.Attributes["security"].Value;
                    }
                    child = config.SelectSingleNode("pwd");
                    if (child != null && child.Attributes != null)
                    {
                        item.pwdNecessary = child.Attributes["necessary"].Value;
                        item.pwdComplexity = child.Attributes["complexity"].Value;
                        item.pwdSelf = child.Attributes["self"].Value;
                        item.pwdDeadline = child.Attributes["deadline"].Value;
                    }
                    // pwd is fetched again to reach its nested check element.
                    XmlNode pwd = config.SelectSingleNode("pwd");
                    if (pwd != null)
                    {
                        child = pwd.SelectSingleNode("check");
                        if (child != null && child.Attributes != null)
                        {
                            item.pwdTime = child.Attributes["time"].Value;
                            item.pwdCount = child.Attributes["count"].Value;
                            item.pwdLock = child.Attributes["lock"].Value;
                            item.pwdAlarm = child.Attributes["alarm"].Value;
                        }
                    }
                    XmlNode senior = config.SelectSingleNode("senior");
                    if (senior != null)
                    {
                        child = senior.SelectSingleNode("global");
                        if (child != null && child.Attributes != null)
                        {
                            item.globalPath = child.Attributes["path"].Value;
                        }
                    }
                }
            }
            catch { }
            return item;
        }
        public static string CreateXml(DlpSettingData item)
        {
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("dlp");
            doc.AppendChild(root);

            XmlElement child = doc.CreateElement("set");
            child.SetAttribute("offline_working_time", item.shotoff);
            root.AppendChild(child);
            child = doc.CreateElement("display");
            child.SetAttribute("dlpicon", item.dlpicon);
            child.SetAttribute("ticon", item.ticon);
            child.SetAttribute("security", item.security);
            root.AppendChild(child);
            XmlElement pwd = doc.CreateElement("pwd");
            pwd.SetAttribute("necessary", item.pwdNecessary);
            pwd.SetAttribute("complexity", item.pwdComplexity);
            pwd.SetAttribute("self", item.pwdSelf);
            pwd.SetAttribute("deadline", item.pwdDeadline);
            root.AppendChild(pwd);
            // check is appended inside pwd rather than the root, which is where GetConfigInfos
            // looks for it.
            child = doc.CreateElement("check");
            child.SetAttribute("time", item.pwdTime);
            child.SetAttribute("count", item.pwdCount);
            child.SetAttribute("lock", item.pwdLock);
            child.SetAttribute("alarm", item.pwdAlarm);
            pwd.AppendChild(child);
            XmlElement senior = doc.CreateElement("senior");
            root.AppendChild(senior);
            child = doc.CreateElement("global");
            child.SetAttribute("path", item.globalPath);
            senior.AppendChild(child);
            // Same encoding as the policy XML: InnerXml text, then UTF-8 bytes, then Base64.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.InnerXml));
        }
    }
    /// <summary>
    /// Every setting defaults to "0" except globalPath, which starts null; values are kept as the
    /// strings read, with no range or format check.
    /// </summary>
    public class DlpSettingData
    {
        public DlpSettingData()
        {
            shotoff = "0";
            dlpicon = "0";
            ticon = "0";
            security = "0";
            pwdNecessary = "0";
            pwdComplexity = "0";
            pwdSelf = "0";
            pwdDeadline = "0";
            pwdTime = "0";
            pwdCount = "0";
            pwdLock = "0";
            pwdAlarm = "0";
        }
        public string shotoff { get; set; }
        public string dlpicon { get; set; }
        public string ticon { get; set; }
        public string security { get; set; }
        public string pwdNecessary { get; set; }
        public string pwdComplexity { get; set; }
        public string pwdSelf { get; set; }
        public string pwdDeadline { get; set; }
        public string pwdTime { get; set; }
        public string pwdCount { get; set; }
        public string pwdLock { get; set; }
        public string pwdAlarm { get; set; }
        public string globalPath { get; set; }
    }
}

/*
 * Converts file transfer control settings between ExternalFileData and Base64 UTF-8 XML with a
 * TransFileCtrl root. The root carries per-channel flags (IM, Browser, Mail, Others), an optional
 * size range and an optional file type list, and each Other child holds one image value. CreateXml
 * always writes every attribute, so GetScSettingData reading its output enters both optional
 * branches.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Globalization;
using NSEC.Core.Util;

namespace NSEC.Core.Models.NetManagement
{
    public class ExternalFile
    {
        public static ExternalFileData GetScSettingData(string xml)
        {
            ExternalFileData data = new ExternalFileData();

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // Decoding is outside the try, so invalid Base64 throws; any later failure returns the
            // partly filled object.
            xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
            try
            {
                doc.LoadXml(xml);

                XmlNode node = doc.SelectSingleNode("TransFileCtrl");

                if (node != null && node.Attributes!=null)
                {
                    data.Chat = CommonUtil.AttributesZero(node.Attributes["IM"]).ToString();
                    data.Browser = CommonUtil.AttributesZero(node.Attributes["Browser"]).ToString();
                    data.Mail = CommonUtil.AttributesZero(node.Attributes["Mail"]).ToString();
                    data.Others = CommonUtil.AttributesZero(node.Attributes["Others"]).ToString();

                    // size_start and size_end are needed whenever size exists; a missing one
                    // throws, and later fields, including file types and Other children, stay at
                    // their defaults.
                    if (node.Attributes["size"] != null)
                    {
                        data.Sizelimit = node.Attributes["size"].Value;
                        // Decimals are read and written with the invariant culture, so "1.5"
                        // round-trips the same whatever the machine's locale.
                        data.SizeStart = Convert.ToDecimal(node.Attributes["size_start"].Value, CultureInfo.InvariantCulture);
                        data.SizeEnd = Convert.ToDecimal(node.Attributes["size_end"].Value, CultureInfo.InvariantCulture);
                    }

                    if (node.Attributes["file_type"] != null)
                    {
                        data.TypeFlg = node.Attributes["file_type"].Value;
                        data.FileType = node.Attributes["types"].Value;
                    }


                    // Children with other names are ignored; an Other element without image throws
                    // and ends parsing.
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child.Name.Equals("Other") && child.Attributes != null)
                        {
                            data.OtherDetails.Add(child.Attributes["image"].Value);
                        }
                    }
                }

                return data;
            }
            catch
            {
                return data;
            }
        }

        public static string CreateXml(ExternalFileData data)
        {
            XmlDocument ret = new XmlDocument();

            XmlElement root = ret.CreateElement("TransFileCtrl");
            ret.AppendChild(root);

            root.SetAttribute("IM",data.Chat);
            root.SetAttribute("Browser",data.Browser);
            root.SetAttribute("Mail",data.Mail);
            root.SetAttribute("Others", data.Others);
            root.SetAttribute("size",data.Sizelimit);
            root.SetAttribute("size_start",data.SizeStart.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("size_end", data.SizeEnd.ToString(CultureInfo.InvariantCulture));

            root.SetAttribute("file_type",data.TypeFlg);
            root.SetAttribute("types",data.FileType);
            // One Other element per entry, in list order.
            foreach (var file in data.OtherDetails)
            {
                XmlElement cell=ret.CreateElement("Other");
                cell.SetAttribute("image",file);
                root.AppendChild(cell);
            }

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(ret.InnerXml));
        }
    }

    public class ExternalFileData
    {
        /// <summary>
        /// Flags and size limit default to "0", the range to 0 and the list to empty; FileType is
        /// left null.
        /// </summary>
        public ExternalFileData()
        {
            Chat = "0";
            Browser = "0";
            Mail = "0";
            Others = "0";
            Sizelimit = "0";
            SizeStart = 0;
            SizeEnd = 0;
            TypeFlg = "0";

            OtherDetails = new List<string>();
        }

        public string Chat;
        public string Browser;
        public string Mail;
        public string Others;

        public string Sizelimit;
        public decimal SizeStart;
        public decimal SizeEnd;
        public string TypeFlg;
        public string FileType; 

        public List<string> OtherDetails;

    }
}

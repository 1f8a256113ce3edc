/*
 * Holds DLP backup settings and converts them to and from Base64-encoded XML. CreateXml writes a
 * DLPBackUp as <backup> with a <normal> element of limits and time window, plus <contain> and
 * <except> lists. GetControlAttributes reads the same shape back, starting from the class defaults
 * so that absent parts keep them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using NSEC.Core.Util;

namespace NSEC.Core.Models.DLP {
    /// <summary>
    /// Defaults kept for any setting GetControlAttributes cannot read: size range 0 to 2097152,
    /// TimeSpan 60, Flow 1024 and a 00:00 to 23:59 window.
    /// </summary>
    public class DLPBackUp {
        public int SizeStart = 0;
        public int SizeEnd = 2097152;
        public int TimeSpan = 60;
        public int Flow = 1024;
        public string TimeStart = "00:00";
        public string TimeEnd = "23:59";

        public List<string> Contain = new List<string>();
        public List<string> Except = new List<string>();
    }

    public class DLPBackConfig {

        /// <summary>
        /// 写入XML
        /// </summary>
        public static string CreateXml(DLPBackUp item) {
            XmlDocument doc = new XmlDocument();

            XmlElement root_node = doc.CreateElement("backup");
            doc.AppendChild(root_node);

            XmlElement normal_node = doc.CreateElement("normal");
            //设置normal
            normal_node.SetAttribute("size_start", item.SizeStart.ToString());
            normal_node.SetAttribute("size_end", item.SizeEnd.ToString());
            normal_node.SetAttribute("time_span",item.TimeSpan.ToString());
            normal_node.SetAttribute("flow",item.Flow.ToString());
            normal_node.SetAttribute("time_start",item.TimeStart);
            normal_node.SetAttribute("time_end",item.TimeEnd);
            root_node.AppendChild(normal_node);

            //设置包含
            normal_node = doc.CreateElement("contain");
            root_node.AppendChild(normal_node);
            foreach(var it in item.Contain) {
                XmlElement contain_node = doc.CreateElement("item");
                contain_node.SetAttribute("type", it);
                normal_node.AppendChild(contain_node);
            }
            //设置排除
            normal_node = doc.CreateElement("except");
            root_node.AppendChild(normal_node);
            foreach (var it in item.Except) {
                XmlElement except_node = doc.CreateElement("item");
                except_node.SetAttribute("type", it);
                normal_node.AppendChild(except_node);
            }

            // Encoded the same way GetControlAttributes decodes: UTF-8 bytes of the XML, then
            // Base64.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.InnerXml));
        }

        /// <summary>
        /// 解析XML
        /// </summary>
        public static DLPBackUp GetControlAttributes(string xml) {
            DLPBackUp user_configs = new DLPBackUp();
            // Base64 decoding runs before the try, so malformed Base64 throws to the caller, while
            // malformed XML only leaves the defaults.
            xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
            try {
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);

                XmlNode root_node = doc.SelectSingleNode("backup");
                //解析normal node
                if(root_node != null) {
                    XmlNode normal_node = root_node.SelectSingleNode("normal");
                    if (normal_node != null && normal_node.Attributes != null) {
                        // Values read before a failing attribute are kept. For example, a missing
                        // time_start throws after the four numbers are set. The catch then skips
                        // contain and except, so both lists stay empty.
                        user_configs.SizeStart = CommonUtil.AttributesZero(normal_node.Attributes["size_start"]);
                        user_configs.SizeEnd = CommonUtil.AttributesZero(normal_node.Attributes["size_end"]);
                        user_configs.TimeSpan = CommonUtil.AttributesZero(normal_node.Attributes["time_span"]);
                        user_configs.Flow = CommonUtil.AttributesZero(normal_node.Attributes["flow"]);
                        user_configs.TimeStart = normal_node.Attributes["time_start"].Value;
                        user_configs.TimeEnd = normal_node.Attributes["time_end"].Value;
                    }
                    normal_node = root_node.SelectSingleNode("contain");
                    if (normal_node != null)
                    {
                        // Every child with attributes must carry type, or the exception ends
                        // parsing with the entries added so far.
                        foreach (XmlNode node in normal_node.ChildNodes)
                        {
                            if (node.Attributes != null)
                            {
                                user_configs.Contain.Add(node.Attributes["type"].Value);
                            }
                        }
                    }
                    normal_node = root_node.SelectSingleNode("except");
                    if (normal_node != null)
                    {
                        foreach (XmlNode node in normal_node.ChildNodes)
                        {
                            if (node.Attributes != null)
                            {
                                user_configs.Except.Add(node.Attributes["type"].Value);
                            }
                        }
                    }
                }
            }catch {}
            return user_configs;
        }
    }
}

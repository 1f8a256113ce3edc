using System;
using System.Xml;
using System.Text;
using System.Net.Sockets;

using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Core.Models.NetManagement {
    public class KeywordsData {        
        public static string CreateXml(string[] items) {
            string keywords = string.Empty;
            //以分号作为关键词间的分隔符
            foreach (var item in items) {
                keywords += string.Format("{0};", item);
            }            
            //关键词不为空，则构造Xml
            if (keywords != string.Empty) {
                XmlDocument xmlDocument = new XmlDocument();
                XmlElement xmlElement = xmlDocument.CreateElement("keywords");
                //根节点属性是关键词列表
                xmlElement.SetAttribute("items", keywords);
                xmlDocument.AppendChild(xmlElement);
                //字符流用Base64编码
                keywords = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlDocument.InnerXml));
            }
            return keywords;
        }
        public static string[] GetKeywords(string xml) {
            string[] keywords = new string[] { };
            if (xml != string.Empty && xml != null) {
                //字符流用Base64解码
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                XmlDocument xmlDocument = new XmlDocument();
                try {
                    xmlDocument.LoadXml(xml);
                    XmlNode xmlNode = xmlDocument.SelectSingleNode("keywords");
                    if (xmlNode != null && xmlNode.Attributes != null) {
                        //从根节点属性中获取关键词列表
                        keywords = xmlNode.Attributes["items"].Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                }
                catch {
                }
            }
            return keywords;
        }
    }
}

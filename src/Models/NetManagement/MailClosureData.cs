/*
 * Serializes a list of mail account strings as Base64 of UTF-8 XML: a declaration, then a
 * MailClosure root with one item element per account.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;


namespace NSEC.Core.Models.NetManagement
{
    /// <summary>
    /// 邮件账户处理类
    /// </summary>
    public class MailClosureData
    {
		/// <summary>
		/// A null list makes the loop throw, which is caught and turned into null; an empty list
		/// still gives a root with no children.
		/// </summary>
		public string CreateXml(List<string> mailMsg)
		{
			try
			{
                XmlDocument doc = new XmlDocument();
                XmlDeclaration xmlDec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(xmlDec);
				XmlElement root = doc.CreateElement("MailClosure");
				doc.AppendChild(root);
				foreach (var item in mailMsg)
				{
					XmlElement nodeItem = doc.CreateElement("item");
					nodeItem.SetAttribute("account", item);
					root.AppendChild(nodeItem);
				}
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.InnerXml));
			}
			catch (Exception)
			{
                return null;
			}
		}
    }
}

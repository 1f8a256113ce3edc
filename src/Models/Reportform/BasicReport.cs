/*
 * Asks the server for per-computer work statistics over a set of dates. Each method joins its
 * lists into semicolon-terminated strings and sets them as attributes of a single basicreport
 * element. It sends that XML as command 34 through NSTP.TSSendRequest and passes back the UTF-8
 * text of the reply buffer through its out parameter. A non-success error code or a thrown
 * exception gives false with an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Reportform
{
    public class BasicReport
    {
        /// <summary>
        /// Lists are joined with a trailing separator, so uids a and b become "a;b;", and empty
        /// lists give empty attributes. The joins and the XML building sit outside the try, so a
        /// null list throws to the caller instead of returning false.
        /// </summary>
        public static bool GetBasicReport(List<string> uids, List<string> dates, out string xml)
        {
            bool res = false;
            string uidstr = "";
            string datestr = "";
            foreach (var item in uids)
            {
                uidstr += item + ";";
            }
            foreach (var item in dates)
            {
                datestr += item + ";";
            }
            XmlDocument doc = new XmlDocument();
            XmlElement element = doc.CreateElement("basicreport");
            element.SetAttribute("uids", uidstr);
            element.SetAttribute("dates", datestr);
            doc.AppendChild(element);
            NSTPRequest req = new NSTPRequest
            {
                cmd = 34,
                stream = new MemoryStream(Encoding.UTF8.GetBytes(doc.InnerXml))
            };
            try
            {
                NSTPResponse response = NSTP.TSSendRequest(req);
                if (response.error == NSTPError.TS_ERROR_SUCCESS)
                {
                    res = true;
                    xml = Encoding.UTF8.GetString(response.buffer);
                }
                else
                {
                    xml = "";
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LOG_LEVEL.ERROR,"GetBasicReport." + ex.Message);
                res = false;
                xml = "";
            }
            return res;
        }
        /// <summary>
        /// 获取计算机基本信息
        /// </summary>
        /// <returns></returns>
        public static bool GetSoftReport(List<string> dates,out string xml)
        {
            bool res = false;
            string datestr = "";
            foreach (var item in dates)
            {
                datestr += item + ";";
            }
            XmlDocument doc = new XmlDocument();
            XmlElement element = doc.CreateElement("basicreport");
            // The request is the same as in GetBasicReport, but uids is fixed to "*" in place of a
            // uid list; the result is true only when the server answers TS_ERROR_SUCCESS.
            element.SetAttribute("uids", "*");
            element.SetAttribute("dates", datestr);
            doc.AppendChild(element);
            NSTPRequest req = new NSTPRequest
            {
                cmd = 34,
                stream = new MemoryStream(Encoding.UTF8.GetBytes(doc.InnerXml))
            };
            try
            {
                NSTPResponse response = NSTP.TSSendRequest(req);
                if (response.error == NSTPError.TS_ERROR_SUCCESS)
                {
                    res = true;
                    xml = Encoding.UTF8.GetString(response.buffer);
                }
                else
                {
                    xml = "";
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LOG_LEVEL.ERROR, "GetSoftReport." + ex.Message);
                res = false;
                xml = "";
            }
            return res;
        }
    }
}

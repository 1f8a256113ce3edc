/*
 * Fetches a user's session list as an XML file named by uid through NSTP. Each child of its
 * sessions root becomes a SessionInfo with pid, session id, port and user name. A null download,
 * empty text or bad XML yields an empty or partial list rather than an exception.
 */
using NSEC.Core.Util;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace NSEC.Core.Models.Service
{
    /// <summary>
    /// All four fields are kept as strings, as read from the attributes.
    /// </summary>
    public class SessionInfo
    {
        /// <summary>
        /// 进程id
        /// </summary>
        public string PID;

        /// <summary>
        /// 会话id
        /// </summary>
        public string SessionID;

        /// <summary>
        /// 端口
        /// </summary>
        public string Port;

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName;
    }

    public class PCSession
    {
        /// <summary>
        /// 获取用户会话
        /// </summary>
        /// <param name="uid">UID</param>
        /// <returns>会话</returns>
        public static List<SessionInfo> GetSessionInfo(string uid)
        {
            List<SessionInfo> lstSessions = new List<SessionInfo>();
            // The uid is inserted into the path as given, e.g. uid "abc" gives
            // \static\data\sessions\abc.dat.
            string fileName = String.Format("\\static\\data\\sessions\\{0}.dat", uid);
            string xmlContent = string.Empty;
            byte[] downContent = NSTP.TSDownloadFileToBuffer(fileName, CompressionType.UnCompression);
            // A null buffer leaves xmlContent empty, so the method returns an empty list.
            if (downContent != null)
            {
                xmlContent = Encoding.UTF8.GetString(downContent);
            }
            if (!string.IsNullOrEmpty(xmlContent))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(xmlContent);
                    XmlElement xmlSessions = (XmlElement)doc.SelectSingleNode("sessions");
                    if (xmlSessions != null)
                    {
                        foreach (XmlNode session in xmlSessions.ChildNodes)
                        {
                            // Non-element children, such as comments or text, have null Attributes
                            // and are skipped.
                            if (session.Attributes != null)
                            {
                                SessionInfo si = new SessionInfo
                                {
                                    PID = CommonUtil.IsNullAttributes(session.Attributes["pid"]),
                                    SessionID = CommonUtil.IsNullAttributes(session.Attributes["sid"]),
                                    Port = CommonUtil.IsNullAttributes(session.Attributes["port"]),
                                    UserName = CommonUtil.IsNullAttributes(session.Attributes["user"])
                                };
                                //设置会话
                                lstSessions.Add(si);
                            }
                        }
                    }
                }
                catch { }
            }
            // A parse error is swallowed; sessions added before it are still returned.
            return lstSessions;
        }
    }
}

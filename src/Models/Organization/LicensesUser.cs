/*
 * Holds data for the license-assignment view and sends per-department license counts to the
 * server. LicensesUser describes one row, a computer or a department, and ItemId/ParentId link the
 * rows into a tree. LicensesDept carries a department's key, name, granted counts and computer uid
 * list. SendAuth serialises a list of LicensesDept objects to XML and hands it to NSTP as a
 * request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Organization
{
    /// <summary>
    /// 可视化权限设置中的计算机信息类
    /// </summary>
    public class LicensesUser
    {
        public string userName { get; set; }   
        
        /// <summary>
        /// 终端编号
        /// </summary>
        public string uid { get; set; }

        public string deptName { get; set; }
        /// <summary>
        /// 部门编号
        /// </summary>
        public string deptID { get; set; }

        public string ip { get; set; }

        public int status { get; set; }

        public string nis { get; set; }

        public string des { get; set; }
        /// <summary>
        /// 授权模块
        /// </summary>
        public ComputerLicenses license { get; set; }

        public short licenseDes { get; set; }

        public int ImageIndex { get; set; }

        public string ItemId { get; set; }
        public string ParentId { get; set; }

        /// <summary>
        /// 0为计算机  1为部门
        /// </summary>
        public int Type { get; set; }
    }

    public class LicensesDept
    {
        /// <summary>
        /// 部门编号
        /// </summary>
        public string key;
        /// <summary>
        /// 部门名称
        /// </summary>
        public string value;
        /// <summary>
        /// 已经授权的实时网络审计数
        /// </summary>
        public int nisAlready;

        /// <summary>
        /// 已经授权的桌面审计数
        /// </summary>
        public int desAlready;

        /// <summary>
        /// 该部门下授权的计算机编号列表
        /// </summary>
        public List<String> uids = new List<string>();

        /// <summary>
        /// 下发权限
        /// </summary>
        /// <param name="auth"></param>
        public static void SendAuth(List<LicensesDept> auth)
        {
            // Builds an auth root with one item per department, taking uid from key and nis/des
            // from the already-granted counts; value and uids are not written. For example, key
            // "D1" with nisAlready 3 and desAlready 2 gives <item uid="D1" nis="3" des="2" />.
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("auth");
            xmlDoc.AppendChild(root);
            foreach (LicensesDept dept in auth)
            {
                XmlElement element = xmlDoc.CreateElement("item");
                element.SetAttribute("uid", dept.key);
                element.SetAttribute("nis", dept.nisAlready.ToString());
                element.SetAttribute("des", dept.desAlready.ToString());
                root.AppendChild(element);
            }
            NSTPRequest request = new NSTPRequest()
            {
                cmd = 58,
                stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(xmlDoc.InnerXml))
            };
            // A send failure is logged with its stack trace and not rethrown, so the caller gets
            // no signal that it failed.
            try
            {
                NSTP.TSSendRequest(request);
            }
            catch (Exception ex)
            {
                Logger.Log(LOG_LEVEL.ERROR, "AUTH_UPDATE_ERROR!", ex.StackTrace);
            }

        }
    }
}

/*
 * Stores per-user device-control switches: a fixed set of device keys is held in a Hashtable,
 * serialized to Base64 XML and written to tbl_devcon. DevBanDatas supplies the defaults,
 * GetDevBanInfos overlays a stored string onto such a table, and CreateXml turns the table back
 * into the string. devconInfo upserts that string for many users, while devconModify updates one
 * user and first stamps that user's tbl_policy row with the server time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.DesktopManagement
{
    /// <summary>
    /// 设备使用管理封装
    /// </summary>
    public class DevBanData
    {
        /// <summary>
        /// 设备使用管理设置,xml形式存储在数据库中
        /// </summary>
        /// <param name="uids"></param>
        /// <param name="devpolicy"></param>
        /// <returns></returns>
        public int devconInfo(List<string> uids, string devpolicy)
        {
            MySqlConnection con = DataCon.GetConnection();
            // Starts at 1 so any exception reports failure; 0 means every uid was upserted, and
            // uids done before a failure stay written since there is no transaction.
            int ret = 1;
            try
            {
                con.Open();
                foreach (var uid in uids)
                {
                    const string instr =
                        "INSERT INTO tbl_devcon (uid, policyxml) VALUES (@uid, @policyxml) " +
                        "ON DUPLICATE KEY UPDATE policyxml = @policyxml;";
                    using (var cmd = new MySqlCommand(instr, con))
                    {
                        cmd.Parameters.AddWithValue("@policyxml", devpolicy);
                        cmd.Parameters.AddWithValue("@uid", uid);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
                ret = 0;
            }
            catch
            {
                ret = 1;
            }
            con.Close();
            return ret;
        }

        /// <summary>
        /// 设备使用管理设置,修改XML 存储
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="devpolicy"></param>
        /// <returns></returns>
        public int devconModify(string uid, string devpolicy)
        {
            var ret = 1;
            MySqlConnection con = DataCon.GetConnection();
            // Two plain UPDATEs run in order, the date first and then the XML. A uid with no
            // tbl_devcon row is not inserted yet still returns 0, because affected-row counts are
            // ignored; if the second statement fails, the new date stays.
            var cmd = new MySqlCommand("UPDATE tbl_policy SET update_date = @date WHERE uid = @uid", con);
            cmd.Parameters.AddWithValue("@date", ServerInfo.GetInstance().GetServerTime());
            cmd.Parameters.AddWithValue("@uid", uid);
            try
            {
                con.Open();
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                cmd = new MySqlCommand("UPDATE tbl_devcon SET policyxml = @policyxml WHERE uid = @uid",
                                       con);
                cmd.Parameters.AddWithValue("@policyxml", devpolicy);
                cmd.Parameters.AddWithValue("@uid", uid);
                cmd.ExecuteNonQuery();
                ret = 0;
            }
            catch
            {
                ret = 1;
            }
            if (cmd != null)
                cmd.Dispose();
            con.Close();
            return ret;
        }

        /// <summary>
        /// 公共终端设备管理数据
        /// </summary>
        /// <returns></returns>
        public static Hashtable DevBanDatas()
        {
            // Each of the five keys maps to the string "0"; values stay strings because CreateXml
            // writes them with ToString and GetDevBanInfos stores strings back.
            var hdevcon = new Hashtable
                              {
                                  {"cd", "0"}, {"blueTooth", "0"}, {"print", "0"}, {"external", "0"}, {"wifi", "0"}
                              };
            return hdevcon;
        }
        /// <summary>
        /// 创建XML序列化字符串
        /// </summary>
        /// <returns></returns>
        public static string CreateXml(Hashtable policy)
        {
            //xml 存储格式：
            //     BASE64(<Devs><item name="" disable=""></item>……<Devs>)
            var devdoc = new XmlDocument();
            XmlElement devs = devdoc.CreateElement("Devs");
            devdoc.AppendChild(devs);
            // Hashtable enumeration order is not defined, so item order in the XML can vary;
            // GetDevBanInfos matches by name, so the order does not matter there.
            foreach (DictionaryEntry de in policy)
            {
                XmlElement ele = devdoc.CreateElement("item");
                ele.SetAttribute("name", de.Key.ToString());
                ele.SetAttribute("disable", de.Value.ToString());
                devs.AppendChild(ele);
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(devdoc.InnerXml));
        }

        /// <summary>
        /// 从XML字符串中获取终端设备管理信息
        /// </summary>
        /// <param name="policy"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static void GetDevBanInfos(ref Hashtable policy, string xml)
        {
            // Overlays stored values onto the caller's table in place: names in the XML overwrite,
            // absent keys keep their defaults, unknown names are added. Null or empty xml changes
            // nothing.
            if (!string.IsNullOrEmpty(xml))
            {
                // Invalid Base64 throws to the caller; XML errors or a missing name or disable
                // attribute end the loop in the silent catch, with earlier entries already
                // applied.
                xml = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(xml);
                    XmlNode devcon = doc.SelectSingleNode("Devs");
                    if (devcon != null && devcon.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode devitem in devcon.ChildNodes)
                        {
                            if (devitem.Attributes == null) continue;
                            policy[devitem.Attributes["name"].Value] = devitem.Attributes["disable"].Value;
                        }
                    }
                }
                catch
                {
                    ;
                }
            }
        }
    }
}

/*
 * Stores per-user group policy switches as Base64 XML in tbl_gpolicy. GPolicy supplies default
 * keys all set to "0", GetGPolicyInfos overlays a stored string onto such a table, and CreateXml
 * serializes the table back. gpolicyInfo upserts the string for every row of a user table, and
 * gpolicyModify updates one user after stamping that user's tbl_policy row with the server time.
 * GetGpolicy reads one user's row straight from the database and parses it into a table of Int16
 * states.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.DesktopManagement
{
    public class GroupPolicyData
    {
        /// <summary>
        /// 配置组策略,组策略设置,xml形式存储在数据库中
        /// </summary>
        /// <param name="userTable"></param>
        /// <param name="gpolicy"></param>
        /// <returns></returns>
        public static int gpolicyInfo(DataTable userTable, string gpolicy)
        {
            // Each row of userTable needs a UID column, and every row gets the same string.
            // Returns 0 on success and 1 on any exception, with rows before the failure left
            // written.
            MySqlConnection con = DataCon.GetConnection();
            int ret = 1;
            try
            {
                con.Open();
                foreach (DataRow dr in userTable.Rows)
                {
                    const string instr =
                        "INSERT INTO tbl_gpolicy (uid, gpolicy) VALUES (@uid, @gpolicy) " +
                        "ON DUPLICATE KEY UPDATE gpolicy = @gpolicy;";
                    using (var cmd = new MySqlCommand(instr, con))
                    {
                        cmd.Parameters.AddWithValue("@uid", dr["UID"]);
                        cmd.Parameters.AddWithValue("@gpolicy", gpolicy);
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

        //策略修改
        public static int gpolicyModify(string uid, string gpolicy)
        {
            var ret = 1;
            MySqlConnection con = DataCon.GetConnection();
            // The date update runs before the policy update; a missing tbl_gpolicy row is not
            // inserted yet returns 0, and a failure in the second statement leaves the new date in
            // place.
            var cmd = new MySqlCommand("UPDATE tbl_policy SET update_date = @date WHERE uid = @uid", con);
            cmd.Parameters.AddWithValue("@date", ServerInfo.GetInstance().GetServerTime());
            cmd.Parameters.AddWithValue("@uid", uid);
            try
            {
                con.Open();
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                cmd = new MySqlCommand("UPDATE tbl_gpolicy SET gpolicy = @gpolicy WHERE uid = @uid",
                                       con);
                cmd.Parameters.AddWithValue("@gpolicy", gpolicy);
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

        public static Hashtable GetGpolicy(string uid)
        {
            // Returns an empty table when the user has no row, null when the stored root has no
            // children or anything fails, and otherwise name to state with states boxed as Int16,
            // unlike GetGPolicyInfos, which keeps strings.
            MySqlConnection con = DataCon.GetConnection();
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            Hashtable hgpolicy = new Hashtable();
            string _xml = string.Empty;
            var cmd = new MySqlCommand("SELECT gpolicy FROM tbl_gpolicy WHERE uid = @uid", con);
            cmd.Parameters.AddWithValue("@uid", uid);
            try
            {
                con.Open();
                MySqlDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // Only the first row is read; the Base64 bytes are loaded as a stream, so
                    // XmlDocument detects the text encoding itself.
                    _xml = reader.GetValue(0).ToString();
                    var ms = new MemoryStream(Convert.FromBase64String(_xml));
                    doc.Load(ms);
                    var grole = doc.SelectSingleNode("GPolicy");
                    // An empty root sets the result to null; the loop below then adds nothing, so
                    // null is returned.
                    if (grole.ChildNodes.Count == 0)
                    {
                        hgpolicy = null;
                    }
                    foreach (XmlNode roleitem in grole.ChildNodes)
                    {
                        // A repeated name makes Hashtable.Add throw, and a non-numeric state makes
                        // Convert.ToInt16 throw; both land in the catch and return null.
                        hgpolicy.Add(roleitem.Attributes["name"].Value, Convert.ToInt16(roleitem.Attributes["state"].Value));
                    }
                }
            }
            catch
            {
                hgpolicy = null;
            }
            if (cmd != null)
                cmd.Dispose();
            con.Close();

            return hgpolicy;
        }

        /// <summary>
        /// 公共组策略数据
        /// </summary>
        /// <returns></returns>
        public static Hashtable GPolicy()
        {
            // Eight default keys, each holding the string "0".
            var hgpolicy = new Hashtable
                               {
                                   {"taskmgr", "0"},
                                   {"regedit", "0"},
                                   {"cmd", "0"},
                                   {"panel", "0"},
                                   {"setup", "0"},
                                   {"share", "0"},
                                   {"mmc", "0"},
                                   {"netconfig", "0"}
                               };
            return hgpolicy;
        }

        /// <summary>
        /// 创建XML序列化字符串
        /// </summary>
        /// <returns></returns>
        public static string CreateXml(Hashtable policy)
        {
            //xml 存储格式：
            //     BASE64(<GPolicy><item name="" state=""></item>……<GPolicy>)
            var gpodoc = new XmlDocument();
            XmlElement gpolicies = gpodoc.CreateElement("GPolicy");
            gpodoc.AppendChild(gpolicies);
            // Item order follows Hashtable enumeration, which is not defined; readers look items
            // up by name.
            foreach (DictionaryEntry de in policy)
            {
                XmlElement gpoele = gpodoc.CreateElement("item");
                gpoele.SetAttribute("name", de.Key.ToString());
                gpoele.SetAttribute("state", de.Value.ToString());
                gpolicies.AppendChild(gpoele);
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(gpodoc.InnerXml));
        }
        /// <summary>
        /// 从XML字符串中获取组策略信息
        /// </summary>
        /// <param name="policy"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static void GetGPolicyInfos(ref Hashtable policy, string xml)
        {
            // Overlays stored states onto the caller's table in place as strings: names missing
            // from the XML keep their values, new names are added, and null or empty xml changes
            // nothing. Invalid Base64 throws to the caller; XML errors are swallowed with earlier
            // entries applied.
            if (!string.IsNullOrEmpty(xml))
            {
                xml = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(xml);
                    XmlNode gpolicy = doc.SelectSingleNode("GPolicy");
                    if (gpolicy != null && gpolicy.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode item in gpolicy.ChildNodes)
                        {
                            if (item.Attributes == null) continue;
                            policy[item.Attributes["name"].Value] = item.Attributes["state"].Value;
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

/*
 * Manages administrator accounts. Rows in tbl_admin hold the id, name, hashed password and super
 * flag, and a per-account XML token file holds the permission flags. CreateAccount inserts the row
 * and then calls UpdateAdmin, which builds the token XML and uploads it through NSTP. AdminParse
 * turns token bytes back into an AccountInfo. The other methods check names, delete, list, or
 * change passwords directly in tbl_admin, each on its own connection from DataCon, and report
 * failure by returning false or an empty collection instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using System.Xml;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Setting
{
    /// <summary>
    /// 账户设置
    /// </summary>
    public static class AccountSetting
    {
        /// <summary>
        /// Succeeds only if both the row insert and the token upload succeed. UpdateAdmin is called
        /// only after a successful insert.
        /// </summary>
        public static bool CreateAccount(AccountInfo admin)
        {
            var bResult = false;
            using (var con = DataCon.GetConnection())
            {
                using (var cmd = new MySqlCommand("INSERT INTO tbl_admin (id, name, create_date, password, super_admin) VALUES (@id, @name, NOW(), @password, @super)", con))
                {
                    cmd.Parameters.AddWithValue("@id", admin.id);
                    cmd.Parameters.AddWithValue("@name", admin.name);
                    // Only the value returned by HashHelper.GetMD5 is stored, never the plain
                    // password. TblAdminModify hashes the same way, so the stored values stay
                    // comparable.
                    cmd.Parameters.AddWithValue("@password", HashHelper.GetMD5(admin.password));
                    cmd.Parameters.AddWithValue("@super", admin.super);
                    try
                    {
                        con.Open();
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        bResult = true;
                    }
                    catch
                    {
                        Logger.Log(LOG_LEVEL.ERROR, "ADMIN_INSERT_ERROR!!");
                    }
                }
                con.Close();
            }
            if (bResult)
                bResult = UpdateAdmin(admin);
            return bResult;
        }

        /// <summary>
        /// Builds the token XML for the account from its permission strings and uploads it; returns
        /// the result of the upload, or false if saving the file or the upload throws.
        /// </summary>
        public static bool UpdateAdmin(AccountInfo admin)
        {
            var bResult = false;


            // When recording is off ("0"), every recording sub-flag is forced to "0", so the token
            // never enables a sub-record without the master switch.
            if (admin.record.Equals("0"))
                admin.im = admin.web = admin.file = admin.mail = admin.leak = admin.screen = admin.soft = "0";

            var sOrg = string.Empty;
            var sPOrg = string.Empty;

            // Organisation lists are written only when management is "1"; otherwise item and
            // parent are empty strings.
            if(admin.management.Equals("1"))
            {
                // Empty org names are dropped and each remaining one is followed by ";": ["a", "",
                // "b"] becomes "a;b;".
                sOrg = admin.orgs.Where((org) =>{ return !string.IsNullOrEmpty(org); }).
                    Aggregate(sOrg, (current, org) => current + string.Format("{0};", org));
                // Parent orgs are joined the same way, except that empty entries are not filtered
                // out.
                sPOrg = admin.parents.Aggregate(sPOrg, (current, org) => current + string.Format("{0};", org));
            }

            var xmlDoc = new XmlDocument();

            var xmlItem = xmlDoc.CreateElement("token");
            xmlItem.SetAttribute("name", admin.name);
            // super is converted to a boolean, so any nonzero value is written as "True" and zero
            // as "False".
            xmlItem.SetAttribute("super", Convert.ToBoolean(admin.super).ToString());
            xmlDoc.AppendChild(xmlItem);

            var element = xmlDoc.CreateElement("record");
            element.SetAttribute("on", admin.record);
            element.SetAttribute("im", admin.im);
            element.SetAttribute("web", admin.web);
            element.SetAttribute("file", admin.file);
            element.SetAttribute("mail", admin.mail);
            element.SetAttribute("leak", admin.leak);
            element.SetAttribute("screen", admin.screen);
            element.SetAttribute("soft", admin.soft);
            xmlItem.AppendChild(element);

            element = xmlDoc.CreateElement("policy");
            element.SetAttribute("on", admin.policy);
            xmlItem.AppendChild(element);

            element = xmlDoc.CreateElement("system");
            element.SetAttribute("on", admin.system);
            xmlItem.AppendChild(element);

            element = xmlDoc.CreateElement("operation");
            element.SetAttribute("on", admin.operation);
            xmlItem.AppendChild(element);



            // The org element is written only for non-super accounts, so a super admin's token
            // carries no organisation limits.
            if (!Convert.ToBoolean(admin.super))
            {
                element = xmlDoc.CreateElement("org");
                element.SetAttribute("on", admin.management);
                element.SetAttribute("item", sOrg);
                element.SetAttribute("parent", sPOrg);
                xmlItem.AppendChild(element);
            }

            element = xmlDoc.CreateElement("des");
            element.SetAttribute("agent", admin.agentadmin);
            xmlItem.AppendChild(element);

            try
            {
                // The file is first saved under the temp folder as <name>.token, then uploaded to
                // the token folder with the same file name, and then the local copy is deleted.
                var tempPath = string.Format("{0}\\{1}.token",Path.GetTempPath(), admin.name);

                xmlDoc.Save(tempPath);
                // 新建
                var remotePath = string.Format("\\static\\data\\token\\{0}.token", admin.name);
                // The upload's return value becomes the method's result, and the temp file is
                // removed whichever way the upload ends.
                bResult = NSTP.TSUploadFile(tempPath, remotePath);
                File.Delete(tempPath);
            }
            catch (Exception ex)
            {
                Logger.Log(LOG_LEVEL.ERROR, "ADMIN_VERIFICATION_FAILED!", ex.StackTrace);
            }

            return bResult;
        }

        /// <summary>
        /// Reads a UTF-8 token produced by UpdateAdmin. Fields whose elements are missing keep
        /// their AccountInfo defaults, and a parse error returns whatever was filled in before it.
        /// </summary>
        public static AccountInfo AdminParse(byte[] buffer)
        {
            var col_info = new AccountInfo();


            var xmlDoc = new XmlDocument();
            // With no resolver set, the loader does not fetch external resources referenced by the
            // XML.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.LoadXml(Encoding.UTF8.GetString(buffer));
                var xmlItem = xmlDoc.SelectSingleNode("token");
                if (xmlItem != null)
                {
                    if (xmlItem.Attributes != null)
                        col_info.name = xmlItem.Attributes["name"].Value;

                    var element = (XmlElement)xmlItem.SelectSingleNode("record");
                    if (element != null)
                    {
                        col_info.record = element.GetAttribute("on");

                        // The recording sub-flags are read only when the record element has an
                        // "im" attribute. soft falls back to "0" when its attribute is absent.
                        if (element.HasAttribute("im"))
                        {
                            col_info.im = element.GetAttribute("im");
                            col_info.web = element.GetAttribute("web");
                            col_info.file = element.GetAttribute("file");
                            col_info.mail = element.GetAttribute("mail");
                            col_info.leak = element.GetAttribute("leak");
                            col_info.screen = element.GetAttribute("screen");
                            col_info.soft = element.Attributes["soft"] == null ? "0" : element.GetAttribute("soft");
                        }
                    }

                    element = (XmlElement)xmlItem.SelectSingleNode("policy");
                    if (element != null)
                        col_info.policy = element.GetAttribute("on");

                    element = (XmlElement)xmlItem.SelectSingleNode("system");
                    if (element != null)
                        col_info.system = element.GetAttribute("on");

                    element = (XmlElement)xmlItem.SelectSingleNode("operation");
                    if (element != null)
                        col_info.operation = element.GetAttribute("on");

                    element = (XmlElement)xmlItem.SelectSingleNode("org");
                    if (element != null)
                    {
                        col_info.management = element.GetAttribute("on");
                        // The trailing ";" written by UpdateAdmin produces a final empty entry:
                        // "a;b;" yields ["a", "b", ""]. UpdateAdmin drops that empty entry on the
                        // next save. The parent attribute and super are not read back here.
                        col_info.orgs = element.GetAttribute("item").Split(';').ToList();
                    }

                    element = (XmlElement)xmlItem.SelectSingleNode("des");
                    if (element != null)
                        col_info.agentadmin = element.GetAttribute("agent");
                }
            }
            catch
            {
            }
            return col_info;
        }

        /// <summary>
        /// 尝试插入admin数据库表。检查管理员名称是否存在
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsAccountAlreadyExist(string name)
        {
            // Returns true only when COUNT(*) for the name is above zero. A failed query or
            // conversion returns false, the same answer as "not found".
            bool bResult = false;
            var con = DataCon.GetConnection();
            var sql_command = "SELECT COUNT(*) AS COUNT FROM tbl_admin WHERE name= @username;";
            using (var cmd = new MySqlCommand(sql_command, con))
            {
                cmd.Parameters.AddWithValue("@username", name);
                try
                {
                    con.Open();
                    var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                    cmd.Parameters.Clear();
                    if (reader.Read())
                    {
                        try
                        {
                            //有重复的管理员存在
                            if (Convert.ToInt32(reader.GetValue(0)) > 0)
                                bResult = true;
                        }
                        catch { }
                    }
                    reader.Close();
                }
                catch { }
            }
            con.Close();
            return bResult;
        }

        /// <summary>
        /// 删除管理员账号
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool DeleteAccount(string name)
        {
            // Returns true whenever the DELETE runs without an exception, including when no row
            // had that name.
            bool delflg = false;
            var con = DataCon.GetConnection();
            var sql_command = "DELETE FROM tbl_admin WHERE name = @name";
            using (var cmd = new MySqlCommand(sql_command, con))
            {
                cmd.Parameters.AddWithValue("@name", name);
                try
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    delflg = true;
                }
                catch { }
            }
            con.Close();
            return delflg;
        }

        /// <summary>
        /// 账号设置中查询需要的数据,嵌套在账户设置中的记录文件同步中
        /// </summary>
        /// <returns></returns>
        public static List<AccountInfo> GetAdminyData()
        {
            // Lists all admins with super admins first. A NULL super_admin is read as 0, which
            // makes type the ordinary-admin label. Any error returns the admins read so far.
            var admins = new List<AccountInfo>();
            var con = DataCon.GetConnection();

            try
            {
                con.Open();
                var sql_command = "SELECT id,name,super_admin FROM tbl_admin ORDER BY super_admin DESC";
                using (var cmd = new MySqlCommand(sql_command, con))
                {
                    var reader = cmd.ExecuteReader();
                    if(reader != null)
                    {
                        while(reader.Read())
                        {
                            var admin = new AccountInfo()
                            {
                                id = reader["id"].ToString(),
                                name = reader["name"].ToString(),
                                super = reader["super_admin"] is DBNull ? 0 : Convert.ToInt32(reader["super_admin"]),
                            };
                            admin.type = admin.super == 0 ? "普通管理员" : "超级管理员";
                            admins.Add(admin);
                        }
                    }
                    if(reader != null)
                        reader.Close();
                }
            }
            catch {}
            finally
            {
                con.Close();
            }
            return admins;
        }

        /// <summary>
        /// Maps id to name for all admins. If ids repeat, the later row overwrites the earlier one,
        /// and any error returns what was read up to that point.
        /// </summary>
        public static Hashtable GetAdminData()
        {
            var admins = new Hashtable();
            
            var con = DataCon.GetConnection();
            try
            {
                con.Open();
                var sql_command = "SELECT id,name FROM tbl_admin ORDER BY super_admin DESC";
                using (var cmd = new MySqlCommand(sql_command, con))
                {
                    var reader = cmd.ExecuteReader();
                    if (reader != null)
                    {
                        while (reader.Read())
                        {
                            admins[reader["id"].ToString()] = reader["name"].ToString();
                        }
                    }
                    if (reader != null)
                        reader.Close();
                }
            }
            catch { }
            finally
            {
                con.Close();
            }
            return admins;
        }

        /// <summary>
        /// 编辑管理员，插入并成功则返回true
        /// </summary>
        /// <param name="id"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool TblAdminModify(string id, string password)
        {
            // Replaces the stored password hash for the id. As with DeleteAccount, true only means
            // the UPDATE ran, not that a row matched.
            bool bResult = false;

            var con = DataCon.GetConnection();
            var sql_command = "UPDATE tbl_admin SET password = @password WHERE id = @id";
            using (var cmd = new MySqlCommand(sql_command, con))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@password", HashHelper.GetMD5(password));
                try
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    bResult = true;
                }
                catch {}
            }
            con.Dispose();
            return bResult;
        }
    }
}

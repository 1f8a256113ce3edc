/*
 * Moves software rules, each a software entry with its own program rules, between the MySQL tables
 * tbl_des_softs and tbl_des_apps, an XML layout and an encrypted file. GetDesSofts reads both
 * tables in one batch and links the two kinds of row only through the comma-joined guid list in
 * sub_apps. InsertSoftsRule writes each software row and then its program rows as upserts.
 * CreateXml(filename, softs) writes the encrypted XML, and GetSofts parses the same layout back.
 * InitDlpApps imports a des_rules.dat file from the config directory on a background thread when
 * the app table is empty, then deletes the file. Most database methods swallow exceptions and
 * report failure as an empty result or -1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using NSEC.Core.Models.Common;
using NSEC.Core.Models.Operations;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;
using System.Xml;
using DataCon = NSEC.Core.Util.DataCon;

namespace NSEC.Core.Models.DLP
{
    /// <summary>
    /// Static data access and conversion helpers for software rules, program rules and control
    /// attributes. Each database method opens its own connection from DataCon and closes it before
    /// returning.
    /// </summary>
    public class DLPType
    {
        #region app start or close send notify

        /// <summary>
        /// Stores policy 1004 with State 1 and Uid "*", then sends notification type 1 to the uid
        /// of every computer that ComputerPool reports as normal.
        /// </summary>
        public static void AppNotify()
        {
            // Additional is set to an empty string rather than left unset, so the stored record
            // always carries a value for it.
            Policy2Datas notice = new Policy2Datas
            {
                PolicyId = 1004,
                State = 1,
                Uid = "*",
                Additional = ""
            };

            CommonMonitorPolicyData.Policy2_Update(notice);
            // Only the uid of each computer is needed, because PushClientNotify takes a list of
            // uids.
            var computerList = (from computer in ComputerPool.GetInstance().GetNormalComputers() select computer.uid).ToList();
            ClientNotify.PushClientNotify(1, computerList);

        }

        #endregion

        #region policy

        /// <summary>
        /// Returns the distinct values of the type column in tbl_des_softs as a one-column table.
        /// Any failure yields an empty DataTable, so callers cannot tell an error from an empty
        /// table.
        /// </summary>
        public static DataTable GetTypes()
        {
            DataTable dt = new DataTable();
            MySqlConnection con = DataCon.GetConnection();
            // DISTINCT drops repeats, so each type appears once however many software rows share
            // it.
            MySqlCommand cmd = new MySqlCommand("SELECT DISTINCT type FROM tbl_des_softs", con);
            try
            {
                con.Open();
                using (MySqlDataAdapter dad = new MySqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    dad.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        dt = ds.Tables[0];
                    }
                }
                // ReSharper disable EmptyGeneralCatchClause
            }
            catch { }
            // ReSharper restore EmptyGeneralCatchClause
            cmd.Dispose();
            // The connection is closed here rather than in a finally block. Because the catch
            // above swallows every exception, this line is still reached after a failure.
            con.Close();

            return dt;
        }

        #endregion

        #region desApps

        /// <summary>
        /// 获取所有软件规则信息
        /// </summary>
        /// <returns></returns>
        public static List<SoftRuleData> GetDesSofts()
        {
            // Two SELECTs run in one batch. Software rows come back ordered by type, and official
            // is cast to char before Convert.ToInt16 reads it. The second SELECT returns every app
            // row, whether or not any software lists it.
            const string sql = "SELECT guid,sub_apps,name,des,type,icon16,CAST(official AS char(12))official,version,crypt_suffix FROM tbl_des_softs ORDER BY type;"
            + " SELECT guid,des,process,sha256_official,sha256,validation_type,control_attributes,l1_ctrl,l2_ctrl,custom_excpath FROM tbl_des_apps;";

            MySqlConnection con = DataCon.GetConnection();
            DataTable dtSoft = new DataTable();
            DataTable dtApp = new DataTable();
            using (MySqlCommand cmd = new MySqlCommand(sql, con))
            {
                try
                {
                    con.Open();
                    using (MySqlDataAdapter dad = new MySqlDataAdapter(cmd))
                    {
                        DataSet ds = new DataSet();
                        dad.Fill(ds);
                        // The adapter fills one table per SELECT in statement order, so Tables[0]
                        // holds software rows and Tables[1] holds app rows.
                        if (ds.Tables.Count > 0)
                        {
                            dtSoft = ds.Tables[0];
                            dtApp = ds.Tables[1];
                        }
                    }
                    // ReSharper disable EmptyGeneralCatchClause
                }
                catch { }
                // ReSharper restore EmptyGeneralCatchClause
                cmd.Dispose();
            }
            con.Close();

            //提取软件规则信息
            var result = new List<SoftRuleData>();
            // This loop runs outside the try. An icon16 value that is not valid Base64, or an
            // official value that is not numeric, throws out of the method.
            foreach (DataRow row in dtSoft.Rows)
            {
                //新增软件信息
                var item = new SoftRuleData
                {
                    Guid = row["guid"].ToString(),
                    Name = row["name"].ToString(),
                    Des = row["des"].ToString(),
                    Type = row["type"].ToString(),
                    Icon16 = row["icon16"].ToString(),
                    Official = Convert.ToInt16(row["official"]),
                    Version = row["version"].ToString(),
                    Icon = Convert.FromBase64String(row["icon16"].ToString()),
                    SubApps =
                        row["sub_apps"].ToString()
                            .Split(',')
                            .Where(s => !string.IsNullOrEmpty(s))
                            .ToList<string>()
                };

                // OfficialImg is "0" only when Official equals 5; every other value, 0 included,
                // gives "1".
                item.OfficialImg = item.Official == 5 ? "0" : "1";

                // crypt_suffix is semicolon-separated. When the column is NULL, CryptSuffix stays
                // the empty list set by the field initializer instead of becoming null.
                if (row["crypt_suffix"] != null && row["crypt_suffix"] != DBNull.Value)
                {
                    item.CryptSuffix =
                        row["crypt_suffix"].ToString()
                            .Split(';')
                            .Where(s => !string.IsNullOrEmpty(s))
                            .ToList<string>();
                }

                result.Add(item);
            }

            // Each app row is attached to the first software, in type order, whose SubApps
            // contains its guid. An app listed by no software is dropped from the result. An app
            // listed by two software rows goes only to the first of them.
            foreach (DataRow row in dtApp.Rows)
            {
                var guid = row["guid"].ToString();
                //提取软件规则子项
                var soft = result.Find(s => s.SubApps.Contains(guid));
                if (soft != null)
                {
                    var app = new AppRuleData
                    {
                        Guid = guid,
                        Des = row["des"].ToString(),
                        Process = row["process"].ToString(),
                        Sha256Official = row["sha256_official"].ToString(),
                        Sha256 = row["sha256"].ToString(),
                        ValidationType = Convert.ToInt16(row["validation_type"]),
                        ControlAttributes = row["control_attributes"].ToString(),
                        L1Ctrl = row["l1_ctrl"].ToString(),
                        L2Ctrl = row["l2_ctrl"].ToString()
                    };

                    // Same splitting rule as crypt_suffix: "C:\a;D:\b;" becomes ["C:\a","D:\b"],
                    // and NULL leaves the empty list in place.
                    if (row["custom_excpath"] != null && row["custom_excpath"] != DBNull.Value)
                    {
                        app.CustomExcpath =
                            row["custom_excpath"].ToString()
                                .Split(';')
                                .Where(s => !string.IsNullOrEmpty(s))
                                .ToList<string>();
                    }

                    soft.Apps.Add(app);
                }
            }
            return result;
        }

        /// <summary>
        /// 保存软件规则
        /// </summary>
        /// <param name="rules"></param>
        /// <returns></returns>
        public static int InsertSoftsRule(List<SoftRuleData> rules)
        {
            // Sums the row counts reported by every statement that succeeds, so the result does
            // not equal the number of rules. It becomes -1 if a software upsert or the connection
            // fails.
            int count = 0;

            string sqlSoft = "INSERT INTO tbl_des_softs (guid,sub_apps,name,des,type,icon16,official,version,crypt_suffix) VALUES ";
            // An existing software row is updated on a duplicate key, but official is not in the
            // update list, so an existing row keeps its stored official value.
            sqlSoft += " (@guid,@apps,@name,@des,@type,@icon16,@official,@version,@suffix) ON DUPLICATE KEY UPDATE ";
            sqlSoft += " sub_apps=@apps,name=@name,des=@des,type=@type,version=@version,icon16=@icon16,crypt_suffix=@suffix;";

            // ON DUPLICATE KEY UPDATE overwrites an existing program row. IGNORE turns other
            // insert errors that MySQL can downgrade into warnings, so those rows do not raise an
            // exception.
            string sqlApp = "INSERT IGNORE INTO tbl_des_apps(guid,des,process,sha256_official,sha256,validation_type,control_attributes,l1_ctrl,l2_ctrl,custom_excpath) ";
            sqlApp += " VALUES (@guid,@des,@process,@sha256Official,@sha256,@validationType,@controlAttributes,@l1,@l2,@customExcpath)";
            sqlApp += " ON DUPLICATE KEY UPDATE des=@des,process=@process,sha256_official=@sha256Official,sha256=@sha256 ";
            sqlApp += " ,validation_type=@validationType,control_attributes=@controlAttributes,l1_ctrl=@l1,l2_ctrl=@l2,custom_excpath=@customExcpath";

            MySqlConnection con = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = con;
                try
                {
                    con.Open();
                    // One command object is reused for every statement. Parameters are cleared
                    // between statements because both SQL texts use @guid and @des with different
                    // values.
                    foreach (SoftRuleData rule in rules)
                    {
                        cmd.Parameters.AddWithValue("@guid", rule.Guid);
                        // SubApps is joined with a trailing comma, so ["a","b"] becomes "a,b,".
                        // GetDesSofts drops the empty last piece when splitting, and FIND_IN_SET
                        // in DeleteSoftsRule matches each guid in this form.
                        cmd.Parameters.AddWithValue("@apps", rule.SubApps.Aggregate(string.Empty, (current, s) => current + string.Format("{0},", s)));
                        cmd.Parameters.AddWithValue("@name", rule.Name);
                        cmd.Parameters.AddWithValue("@des", rule.Des);
                        cmd.Parameters.AddWithValue("@type", rule.Type);
                        cmd.Parameters.AddWithValue("@icon16", rule.Icon16);
                        cmd.Parameters.AddWithValue("@official", rule.Official);
                        cmd.Parameters.AddWithValue("@version", rule.Version);
                        // CryptSuffix is joined the same way but with ';', so [".x",".y"] is
                        // stored as ".x;.y;".
                        cmd.Parameters.AddWithValue("@suffix",
                            rule.CryptSuffix.Aggregate(string.Empty, (current, s) => current + string.Format("{0};", s)));

                        cmd.CommandText = sqlSoft;
                        // The software row is written before its apps. A failure here jumps to the
                        // outer catch, which skips this rule's apps and every rule after it.
                        count += cmd.ExecuteNonQuery();
                        // Clearing is required here: the app parameters reuse the names @guid and
                        // @des, and the collection does not accept a second parameter of the same
                        // name.
                        cmd.Parameters.Clear();

                        cmd.CommandText = sqlApp;
                        foreach (AppRuleData app in rule.Apps)
                        {
                            cmd.Parameters.AddWithValue("@guid", app.Guid);
                            cmd.Parameters.AddWithValue("@des", app.Des);
                            cmd.Parameters.AddWithValue("@process", app.Process);
                            cmd.Parameters.AddWithValue("@sha256Official", app.Sha256Official);
                            cmd.Parameters.AddWithValue("@sha256", app.Sha256);
                            cmd.Parameters.AddWithValue("@validationType", app.ValidationType);
                            cmd.Parameters.AddWithValue("@controlAttributes", app.ControlAttributes);
                            cmd.Parameters.AddWithValue("@l1", app.L1Ctrl);
                            cmd.Parameters.AddWithValue("@l2", app.L2Ctrl);
                            cmd.Parameters.AddWithValue("@customExcpath",
                                app.CustomExcpath.Aggregate(string.Empty, (current, s) => current + string.Format("{0};", s)));

                            cmd.CommandText = sqlApp;
                            // Each app has its own try. A failing app is skipped and not counted,
                            // and the loop goes on with the next app of the same rule.
                            try
                            {
                                count += cmd.ExecuteNonQuery();
                                // ReSharper disable EmptyGeneralCatchClause
                            }
                            catch { }
                            // ReSharper restore EmptyGeneralCatchClause
                            finally
                            {
                                // Runs on success and on failure alike, so the next app always
                                // starts with an empty parameter collection.
                                cmd.Parameters.Clear();
                            }
                        }
                    }
                    // ReSharper disable EmptyGeneralCatchClause
                }
                catch { count = -1; }
                // ReSharper restore EmptyGeneralCatchClause
            }
            con.Close();

            return count;
        }

        /// <summary>
        /// 删除软件规则
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public static int DeleteSoftsRule(string guid)
        {
            // Returns the combined row count of both DELETE statements, or -1 on error.
            int count;

            // App rows go first because the subquery reads sub_apps from the software row that the
            // second statement removes; in reverse order the subquery would find nothing. Any app
            // whose guid is in that list is deleted, even when another software also lists it.
            string sql = "DELETE FROM tbl_des_apps WHERE FIND_IN_SET(guid,(SELECT sub_apps FROM tbl_des_softs WHERE guid=@guid))";
            sql += "; DELETE FROM tbl_des_softs WHERE guid = @guid";


            MySqlConnection con = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = con;
                cmd.CommandText = sql;
                // The same @guid value serves both statements. For an unknown guid the subquery
                // yields NULL, FIND_IN_SET matches no rows, and the method returns 0.
                cmd.Parameters.AddWithValue("@guid", guid);
                try
                {
                    con.Open();
                    count = cmd.ExecuteNonQuery();
                    // ReSharper disable EmptyGeneralCatchClause
                }
                catch { count = -1; }
                // ReSharper restore EmptyGeneralCatchClause
                cmd.Dispose();
            }
            con.Close();

            return count;
        }


        #endregion

        #region import des rule

        /// <summary>
        /// 获取数据库中DES规则数量
        /// </summary>
        /// <returns></returns>
        public static int GetDesCount()
        {
            // Stays 0 when the query fails. InitDesApps treats 0 as an empty table, so a database
            // failure here still leads it to attempt an import.
            var count = 0;
            string sql = "SELECT COUNT(*)count FROM tbl_des_apps;";
            MySqlConnection con = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand(sql, con))
            {
                try
                {
                    con.Open();
                    using (MySqlDataAdapter dad = new MySqlDataAdapter(cmd))
                    {
                        DataSet ds = new DataSet();
                        dad.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            // COUNT(*) always returns exactly one row, so Rows[0] exists whenever
                            // the query succeeds.
                            count = Convert.ToInt32(ds.Tables[0].Rows[0]["count"]);
                        }
                    }
                    // ReSharper disable EmptyGeneralCatchClause
                }
                catch { }
                // ReSharper restore EmptyGeneralCatchClause
                cmd.Dispose();
            }
            con.Close();
            return count;
        }

        #endregion

        #region File DB

        /// <summary>
        /// Returns the sha256, file_name and file_path of every row in tbl_app_db. Any failure
        /// yields an empty DataTable.
        /// </summary>
        public static DataTable GetAppDbs()
        {
            DataTable dt = new DataTable();
            MySqlConnection con = DataCon.GetConnection();
            MySqlCommand cmd = new MySqlCommand("SELECT sha256,file_name,file_path FROM tbl_app_db", con);
            try
            {
                con.Open();
                using (MySqlDataAdapter dad = new MySqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    dad.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        dt = ds.Tables[0];
                    }
                }
                // ReSharper disable EmptyGeneralCatchClause
            }
            catch { }
            // ReSharper restore EmptyGeneralCatchClause
            cmd.Dispose();
            con.Close();

            return dt;
        }

        /// <summary>
        /// 修改指定程序的规则
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        public static int ModifyAppRule(AppRuleData rule)
        {
            // Rows affected by the update: 0 when no row has the guid, -1 on error.
            int count;
            // custom_excpath is not in the SET list, so a rule edited through this method keeps
            // its stored exclusion paths whatever CustomExcpath holds.
            const string sql = "UPDATE tbl_des_apps SET des=@des,process=@process,sha256_official=@sha256Official,sha256=@sha256 "
                   + " ,validation_type=@validationType,control_attributes=@controlAttributes,l1_ctrl=@l1,l2_ctrl=@l2 WHERE guid=@guid";

            MySqlConnection con = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Parameters.AddWithValue("@guid", rule.Guid);
                cmd.Parameters.AddWithValue("@des", rule.Des);
                cmd.Parameters.AddWithValue("@process", rule.Process);
                cmd.Parameters.AddWithValue("@sha256Official", rule.Sha256Official);
                cmd.Parameters.AddWithValue("@sha256", rule.Sha256);
                cmd.Parameters.AddWithValue("@validationType", rule.ValidationType);
                cmd.Parameters.AddWithValue("@controlAttributes", rule.ControlAttributes);
                cmd.Parameters.AddWithValue("@l1", rule.L1Ctrl);
                cmd.Parameters.AddWithValue("@l2", rule.L2Ctrl);
                cmd.CommandText = sql;
                cmd.Connection = con;
                try
                {
                    con.Open();
                    count = cmd.ExecuteNonQuery();
                    // ReSharper disable EmptyGeneralCatchClause
                }
                catch { count = -1; }
                // ReSharper restore EmptyGeneralCatchClause
                cmd.Dispose();
            }
            con.Close();

            return count;
        }

        /// <summary>
        /// 删除指定guid的data
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static int DeleteAppRule(List<string> keys)
        {
            // Deletes only program rows. Software rows that list these guids in sub_apps keep
            // them, and GetDesSofts simply finds no matching app row for them.
            int count = 0;
            string guid = string.Empty;
            MySqlConnection con = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                // Builds one placeholder per key while binding the values as parameters. For keys
                // ["x","y"] the text becomes "@guid0,@guid1," and @guid0="x", @guid1="y".
                for (int i = 0; i < keys.Count; i++)
                {
                    guid += string.Format("@guid{0},", i);
                    cmd.Parameters.AddWithValue("@guid" + i, keys[i]);
                }
                // Drops the trailing comma. With an empty key list guid is "" and Substring(0, -1)
                // throws ArgumentOutOfRangeException outside the try, so callers must pass at
                // least one key.
                guid = guid.Substring(0, guid.Length - 1);
                cmd.CommandText = string.Format("DELETE FROM tbl_des_apps WHERE guid IN ( {0} )", guid);
                cmd.Connection = con;
                try
                {
                    con.Open();
                    count = cmd.ExecuteNonQuery();
                    // ReSharper disable EmptyGeneralCatchClause
                }
                catch { count = -1; }
                // ReSharper restore EmptyGeneralCatchClause
                cmd.Dispose();
            }
            con.Close();
            return count;
        }

        #endregion

        #region control attributes

        /// <summary>
        /// 创建Xml字符串
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static string CreateXml(ControlAttributes item)
        {
            // Element and attribute names here must match GetControlAttributes. Several differ
            // from the property names: ChildClose is written as ChildTerminate, ParentVerify and
            // Trigger both as On, Global as GlobalPath and ProcessDir as ProcessPath.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("control");
            doc.AppendChild(root);

            XmlElement node = doc.CreateElement("Normal");
            node.SetAttribute("DirQuery", item.DirQuery);
            root.AppendChild(node);

            node = doc.CreateElement("Permission");
            node.SetAttribute("ChildInherit", item.ChildInherit);
            node.SetAttribute("ChildTerminate", item.ChildClose);
            node.SetAttribute("ParentInherit", item.ParentInherit);
            node.SetAttribute("ChildRemove", item.ChildRemove);
            root.AppendChild(node);

            node = doc.CreateElement("ParentVerify");
            node.SetAttribute("On", item.ParentVerify);
            node.SetAttribute("Explorer", item.Explorer);
            node.SetAttribute("Svchost", item.Svchost);
            root.AppendChild(node);

            node = doc.CreateElement("Trigger");
            node.SetAttribute("On", item.Trigger);
            node.SetAttribute("GlobalPath", item.Global);
            node.SetAttribute("ProcessPath", item.ProcessDir);
            node.SetAttribute("OpenFile", item.OpenFile);
            root.AppendChild(node);

            // The document has no XML declaration, so InnerXml is just the control element. Its
            // UTF-8 bytes are Base64 encoded so the result can be stored in the control_attributes
            // column as plain text.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(doc.InnerXml));
        }

        public static ControlAttributes GetControlAttributes(string xml)
        {
            // Every field starts at "0" from the constructor, so an element that is missing from
            // the XML leaves its fields at "0".
            var result = new ControlAttributes();

            // Decoding runs before the try, so a null or non-Base64 input throws out of the method
            // instead of returning the defaults.
            xml = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(xml));

            try
            {
                // With XmlResolver set to null, external resources that the XML refers to are not
                // fetched while loading.
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);
                XmlNode root = doc.SelectSingleNode("control");
                if (root != null)
                {
                    XmlNode node = root.SelectSingleNode("Normal");
                    // A missing element is skipped, but a missing attribute on a present element
                    // makes .Value throw. The catch below then ends parsing, so fields read before
                    // that point keep their values and later fields stay "0".
                    if (node != null && node.Attributes != null)
                    {
                        result.DirQuery = node.Attributes["DirQuery"].Value;
                    }
                    node = root.SelectSingleNode("Permission");
                    if (node != null && node.Attributes != null)
                    {
                        result.ChildInherit = node.Attributes["ChildInherit"].Value;
                        result.ChildClose = node.Attributes["ChildTerminate"].Value;
                        result.ParentInherit = node.Attributes["ParentInherit"].Value;
                        result.ChildRemove = node.Attributes["ChildRemove"].Value;
                    }
                    node = root.SelectSingleNode("ParentVerify");
                    if (node != null && node.Attributes != null)
                    {
                        result.ParentVerify = node.Attributes["On"].Value;
                        result.Explorer = node.Attributes["Explorer"].Value;
                        result.Svchost = node.Attributes["Svchost"].Value;
                    }
                    node = root.SelectSingleNode("Trigger");
                    if (node != null && node.Attributes != null)
                    {
                        result.Trigger = node.Attributes["On"].Value;
                        result.Global = node.Attributes["GlobalPath"].Value;
                        result.ProcessDir = node.Attributes["ProcessPath"].Value;
                        result.OpenFile = node.Attributes["OpenFile"].Value;
                    }
                }
                // ReSharper disable EmptyGeneralCatchClause
            }
            catch { }
            // ReSharper restore EmptyGeneralCatchClause
            return result;
        }

        #endregion


        #region xml

        /// <summary>
        /// 生成xml文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="softs"></param>
        /// <returns></returns>
        public static bool CreateXml(string filename, List<SoftRuleData> softs)
        {
            // The root name "des_sofs" must match the name GetSofts looks for, or the file reads
            // back as an empty list.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("des_sofs");
            doc.AppendChild(root);

            foreach (SoftRuleData soft in softs)
            {
                XmlElement node = doc.CreateElement("item");
                node.SetAttribute("guid", soft.Guid);
                // Uses the same trailing-separator joins as InsertSoftsRule, so ["a","b"] becomes
                // "a,b," and GetSofts splits it back the same way.
                node.SetAttribute("sub_apps", soft.SubApps.Aggregate(string.Empty, (current, s) => current + string.Format("{0},", s)));
                node.SetAttribute("name", soft.Name);
                node.SetAttribute("des", soft.Des);
                node.SetAttribute("type", soft.Type);
                node.SetAttribute("icon16", soft.Icon16);
                node.SetAttribute("official", soft.Official.ToString());
                node.SetAttribute("version", soft.Version);
                node.SetAttribute("crypt_suffix", soft.CryptSuffix.Aggregate(string.Empty, (current, s) => current + string.Format("{0};", s)));
                root.AppendChild(node);

                foreach (AppRuleData app in soft.Apps)
                {
                    XmlElement nodeC = doc.CreateElement("app");
                    nodeC.SetAttribute("guid", app.Guid);
                    nodeC.SetAttribute("des", app.Des);
                    nodeC.SetAttribute("process", app.Process);
                    nodeC.SetAttribute("sha256_official", app.Sha256Official);
                    nodeC.SetAttribute("sha256", app.Sha256);
                    nodeC.SetAttribute("validation_type", app.ValidationType.ToString());
                    nodeC.SetAttribute("control_attributes", app.ControlAttributes);
                    nodeC.SetAttribute("l1_ctrl", app.L1Ctrl);
                    nodeC.SetAttribute("l2_ctrl", app.L2Ctrl);
                    nodeC.SetAttribute("custom_excpath", app.CustomExcpath.Aggregate(string.Empty, (current, s) => current + string.Format("{0};", s)));
                    // Program rules are nested under their software element. GetSofts attaches
                    // them by this nesting, not by sub_apps.
                    node.AppendChild(nodeC);
                }
            }

            bool result = false;
            try
            {
                // The whole XML text is encrypted with DesMethod.Encrypt before writing.
                // InitDesApps reverses this with DesMethod.Decrypt.
                string outStr = DesMethod.Encrypt(doc.InnerXml);
                using (StreamWriter sw = new StreamWriter(filename))
                {
                    sw.Write(outStr);
                    sw.Flush();
                    sw.Close();
                }
                result = true;
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, and the method returns false. A partly written
                // file can remain if the write itself failed.
                Logger.Log(LOG_LEVEL.ERROR, "DLP_RULE_DOWN_ERROR!!", ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// 导入des_apps
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static List<SoftRuleData> GetSofts(XmlDocument doc)
        {
            // Returns every software element that parsed fully. Elements that fail are skipped
            // silently, and an error outside the loop returns what was collected up to that point.
            var result = new List<SoftRuleData>();
            try
            {
                // A document whose root is not des_sofs gives an empty list, not an error.
                XmlNode root = doc.SelectSingleNode("des_sofs");
                if (root != null)
                {
                    foreach (XmlNode node in root.ChildNodes)
                    {
                        // Comment and text nodes have no Attributes collection, so they are
                        // skipped here.
                        if (node.Attributes != null)
                        {
                            // Each software element has its own try. A missing attribute, a
                            // non-numeric official or validation_type, or a bad icon16 drops that
                            // software together with all its apps, and the loop goes on.
                            try
                            {
                                var item = new SoftRuleData
                                {
                                    Guid = node.Attributes["guid"].Value,
                                    SubApps =
                                        node.Attributes["sub_apps"].Value.Split(',').Where(s => !string.IsNullOrEmpty(s)).ToList
                                            <string>(),
                                    Name = node.Attributes["name"].Value,
                                    Des = node.Attributes["des"].Value,
                                    Type = node.Attributes["type"].Value,
                                    Icon16 = node.Attributes["icon16"].Value,
                                    Official = Convert.ToInt32(node.Attributes["official"].Value),
                                    Version = CommonUtil.IsNullAttributes(node.Attributes["version"]),
                                    Icon = Convert.FromBase64String(node.Attributes["icon16"].Value)
                                };
                                // crypt_suffix is optional: when the attribute is absent,
                                // CryptSuffix keeps its empty list.
                                if (node.Attributes["crypt_suffix"] != null)
                                {
                                    item.CryptSuffix =
                                        node.Attributes["crypt_suffix"].Value.Split(';')
                                            .Where(s => !string.IsNullOrEmpty(s))
                                            .ToList<string>();
                                }
                                item.OfficialImg = item.Official == 5 ? "0" : "1";
                                // Every child of the item element becomes a program rule. It is
                                // not checked against sub_apps, so an app nested here but missing
                                // from sub_apps is stored by InsertSoftsRule and yet not linked
                                // back by GetDesSofts.
                                foreach (XmlNode nodec in node.ChildNodes)
                                {
                                    if (nodec != null)
                                    {
                                        var child = new AppRuleData
                                        {
                                            Guid = nodec.Attributes["guid"].Value,
                                            Des = nodec.Attributes["des"].Value,
                                            Process = nodec.Attributes["process"].Value,
                                            Sha256Official = nodec.Attributes["sha256_official"].Value,
                                            Sha256 = nodec.Attributes["sha256"].Value,
                                            ValidationType = Convert.ToInt32(nodec.Attributes["validation_type"].Value),
                                            ControlAttributes = nodec.Attributes["control_attributes"].Value,
                                            L1Ctrl = nodec.Attributes["l1_ctrl"].Value,
                                            L2Ctrl = nodec.Attributes["l2_ctrl"].Value,
                                            CustomExcpath = CommonUtil.IsNullAttributes(nodec.Attributes["custom_excpath"])
                                                .Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList<string>()
                                        };

                                        item.Apps.Add(child);
                                    }
                                }
                                result.Add(item);
                                // ReSharper disable EmptyGeneralCatchClause
                            }
                            catch { }
                            // ReSharper restore EmptyGeneralCatchClause
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LOG_LEVEL.ERROR, "DLP_INSERT_ERROR!!", ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// get softs rule version
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static List<SoftRuleData> GetSoftsVersions(List<string> keys)
        {
            // Returns SoftRuleData objects holding only Guid and Version for the guids found.
            // Unknown guids are simply absent, and any database error returns an empty list.
            string sqlIn = string.Empty;
            var result = new List<SoftRuleData>();
            MySqlConnection con = DataCon.GetConnection();
            using (var cmd = new MySqlCommand())
            {
                // Uses the same @guid0,@guid1,… placeholder technique as DeleteAppRule. An empty
                // key list likewise throws at the Substring call, outside the try.
                for (int i = 0; i < keys.Count; i++)
                {
                    sqlIn += string.Format("@guid{0},", i);
                    cmd.Parameters.AddWithValue("@guid" + i, keys[i]);
                }
                sqlIn = sqlIn.Substring(0, sqlIn.Length - 1);
                cmd.CommandText = string.Format("SELECT guid,version FROM tbl_des_softs WHERE guid IN ( {0} )", sqlIn);
                cmd.Connection = con;
                try
                {
                    con.Open();
                    DataTable dt = new DataTable();
                    using (MySqlDataAdapter dad = new MySqlDataAdapter(cmd))
                    {
                        DataSet ds = new DataSet();
                        dad.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            dt = ds.Tables[0];
                        }
                    }

                    result.AddRange(dt.Rows.Cast<DataRow>().Select(row => new SoftRuleData
                    {
                        Guid = row["guid"].ToString(),
                        Version = row["version"].ToString()
                    }));
                    // ReSharper disable EmptyGeneralCatchClause
                }
                catch { }
                // ReSharper restore EmptyGeneralCatchClause
                cmd.Dispose();
            }
            con.Close();
            return result;
        }

        #endregion
    }

    /// <summary>
    /// Holds only a name, which must be given to the constructor.
    /// </summary>
    public class DlpRuleDatas
    {
        public DlpRuleDatas(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    /// <summary>
    /// One software rule. Its program rules are kept both as guids in SubApps and as objects in
    /// Apps, and the database keeps only the SubApps list as the link.
    /// </summary>
    public class SoftRuleData
    {
        public RulePermission Permission;

        public string Guid { get; set; }

        public string Name { get; set; }

        public string Des { get; set; }

        public string Type { get; set; }

        public string Icon16 { get; set; }

        /// <summary>
        /// Read from the database as Int16 and from XML as Int32. OfficialImg is derived from this
        /// value.
        /// </summary>
        public int Official { get; set; }

        public string Version { get; set; }

        public string VersionOld { get; set; }

        /// <summary>
        /// Raw bytes decoded from the Base64 text in Icon16. Both readers fill it, and neither
        /// writer uses it.
        /// </summary>
        public byte[] Icon { get; set; }

        /// <summary>
        /// Set to "0" when Official is 5 and to "1" otherwise, by both GetDesSofts and GetSofts.
        /// </summary>
        public string OfficialImg { get; set; }     //官方标志

        //本软件加密后缀
        public List<string> CryptSuffix = new List<string>(); 
        //软件guid list
        public List<string> SubApps = new List<string>();
        //所包含程序规则
        public List<AppRuleData> Apps = new List<AppRuleData>();
    }

    /// <summary>
    /// One program rule, keyed by Guid and referenced from a software's SubApps list.
    /// </summary>
    public class AppRuleData
    {
        /// <summary>
        /// The string properties start empty rather than null. Guid is left unset and stays null
        /// until assigned.
        /// </summary>
        public AppRuleData()
        {
            Des = "";
            Process = "";
            Sha256Official = "";
            Sha256 = "";
            ControlAttributes = "";
            L1Ctrl = "";
            L2Ctrl = "";
        }

        public string Guid { get; set; }

        public string Des { get; set; }

        public string Process { get; set; }

        public string Sha256Official { get; set; }

        public string Sha256 { get; set; }

        public int ValidationType { get; set; }

        /// <summary>
        /// Holds the Base64 text produced by DLPType.CreateXml(ControlAttributes) and read back by
        /// GetControlAttributes.
        /// </summary>
        public string ControlAttributes { get; set; }

        public string L1Ctrl { get; set; }

        public string L2Ctrl { get; set; }

        public List<string> CustomExcpath = new List<string>(); 

        public RuleOperation Operation;
    }

    public class ControlAttributes
    {
        /// <summary>
        /// Every setting defaults to "0". GetControlAttributes relies on this for any element
        /// absent from the XML.
        /// </summary>
        public ControlAttributes()
        {
            DirQuery = "0";
            ChildInherit = "0";
            ChildClose = "0";
            ParentInherit = "0";
            ChildRemove = "0";
            ParentVerify = "0";
            Explorer = "0";
            Svchost = "0";
            Trigger = "0";
            Global = "0";
            ProcessDir = "0";
            OpenFile = "0";
        }
        public string DirQuery { get; set; }

        public string ChildInherit { get; set; }

        public string ChildClose { get; set; }

        public string ParentInherit { get; set; }

        public string ChildRemove { get; set; }

        public string ParentVerify { get; set; }

        public string Explorer { get; set; }

        public string Svchost { get; set; }

        public string Trigger { get; set; }

        public string Global { get; set; }

        public string ProcessDir { get; set; }

        public string OpenFile { get; set; }
    }

    public class InitDlpApps
    {
        /// <summary>
        /// Created on the first GetInstance call. The constructor starts the import, so calling
        /// GetInstance is what triggers it.
        /// </summary>
        private static InitDlpApps _instance;

        public static InitDlpApps GetInstance()
        {
            // The null check and the assignment are separate steps with no lock.
            return _instance ?? (_instance = new InitDlpApps());
        }

        /// <summary>
        /// Runs the import on a background thread so GetInstance returns at once. IsBackground
        /// means the thread does not keep the process alive.
        /// </summary>
        private InitDlpApps()
        {
            var t = new System.Threading.Thread(InitDesApps) { IsBackground = true };
            t.Start(); 
        }

        //导入des_rules到数据库中
        private void InitDesApps()
        {
            // The file name is joined to ConfigDir with a backslash separator.
            string pathFile = string.Format("{0}\\des_rules.dat", AppProfile.ConfigDir);
            if (File.Exists(pathFile))
            {
                // The import runs only when tbl_des_apps reports no rows, so existing rules are
                // never overwritten from the file.
                if (DLPType.GetDesCount() <= 0)
                {
                    try
                    {
                        string fileContent = GetDesAppsByFile(pathFile);
                        // The file holds text produced by CreateXml(filename, softs): decrypt
                        // first, then parse as XML.
                        fileContent = DesMethod.Decrypt(fileContent);
                        var doc = new XmlDocument { XmlResolver = null };
                        doc.LoadXml(fileContent);
                        var softs = DLPType.GetSofts(doc);
                        if (softs.Count > 0)
                        {
                            // Called only when GetSofts found at least one software. Its return
                            // value, including -1, is not checked.
                            DLPType.InsertSoftsRule(softs);
                        }
                    }
                    catch
                    {
                        // Any failure during decryption, parsing or insertion is logged, and
                        // execution continues to the delete below.
                        Logger.Log(LOG_LEVEL.ERROR, "DESAPPS_FIRST_IMPORT_ERROR!!");
                    }
                }
                // The file is deleted whenever it exists: after a successful import, after a
                // failed one, and when the import was skipped because rules were already present.
                File.Delete(pathFile);
            }
        }

        //获取本地DES_APPS文件
        public static string GetDesAppsByFile(string filename)
        {
            // Reads the whole file as one byte array and decodes it with Encoding.Default. The
            // result is the encrypted text that DesMethod.Decrypt expects.
            string result;
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                byte[] byData = new byte[stream.Length];
                stream.Read(byData, 0, (int)stream.Length);
                result = System.Text.Encoding.Default.GetString(byData);
            }
            return result;
        }
    }
}

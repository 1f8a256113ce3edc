/*
 * Reads and writes DLP policies stored in tbl_policy2 and the linked zone rows of tbl_des_zone. A
 * policy's settings travel as XML that CreateXml builds from a DlpPolicyInfo and encodes as Base64
 * over UTF-8. Policy_Update stores a parameter string in the zone's parameter column, and
 * GetPolicyXml and GetProcessGuid decode that column in the same layout. GetDlpPolicy and
 * GetDesZone return raw rows; each database method opens its own connection from DataCon and
 * closes it before returning. DlpPolicyInfo and OutFileData are the in-memory form of the XML,
 * with string flags defaulting to "0", and ZoneData carries the values for an update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using NSEC.Core.Models.Operations;
using NSEC.Core.Util;
using System.Xml;
using System.Globalization;
using System.Text;

namespace NSEC.Core.Models.DLP
{
    public class DlpPolicyData
    {
        /// <summary>
        /// Joins the policy to its zone through tbl_policy2.additional = tbl_des_zone.id, so name
        /// and des come from the zone row. Any error is swallowed and a fresh table with no columns
        /// is returned.
        /// </summary>
        public static DataTable GetDlpPolicy(int policyId)
        {
            DataTable dt = new DataTable();
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand("SELECT policy_id,state,T02.name,T02.des,T01.uids,additional,update_date,parameter,normal,rule,external_file" +
                " FROM tbl_policy2 T01,tbl_des_zone T02 WHERE T01.additional = T02.id AND T01.id=@id ", conn))
            {
                cmd.Parameters.AddWithValue("@id", policyId);
                try
                {
                    DataSet dataSet = new DataSet();
                    conn.Open();
                    using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                    {
                        adapter.Fill(dataSet);
                    }
                    // Fill creates the result table even when no row matches, so an unknown policy
                    // id gives a table with columns and zero rows.
                    dt = dataSet.Tables[0];
                }
                catch { }
                cmd.Parameters.Clear();
            }
            conn.Close();
            return dt;
        }

        /// <summary>
        /// 授权软件规则
        /// </summary>
        public static DataTable GetDesZone(string id)
        {
            // Returns every column of the zone row with this id; when the query throws, the result
            // is a fresh table with no columns. The id is bound as a string parameter.
            DataTable result = new DataTable();
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand(" SELECT * FROM tbl_des_zone WHERE id = @id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                try
                {
                    using (DataSet data = new DataSet())
                    {
                        conn.Open();
                        using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                        {
                            adapter.Fill(data);
                        }
                        result = data.Tables[0];
                    }
                }
                catch { }
                cmd.Parameters.Clear();
            }
            conn.Close();
            return result;
        }

        /// <summary>
        /// Collects the decrypt element's process attribute from the policy XML of every zone row,
        /// at most one entry per row.
        /// </summary>
        public static List<string> GetProcessGuid()
        {
            //关联进程
            List<string> ret = new List<string>();
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand(" SELECT parameter FROM tbl_des_zone; "
                , conn))
            {
                try
                {
                    conn.Open();
                    // With CloseConnection, closing the reader also closes conn; the Close at the
                    // end runs on every path.
                    MySqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    // One document serves every row, and each LoadXml replaces its whole content.
                    XmlDocument xmlDoc = new XmlDocument();
                    // A null resolver stops the parser from fetching external resources named in
                    // the stored XML.
                    xmlDoc.XmlResolver = null;
                    while (reader.Read())
                    {
                        // Null and empty parameter values are skipped without touching the
                        // document.
                        if (reader["parameter"] != DBNull.Value && reader["parameter"] != null && !String.IsNullOrEmpty(reader["parameter"].ToString()))
                        {
                            string xml = reader["parameter"].ToString();
                            // Decoding sits outside the inner try, so a value that is not valid
                            // Base64 reaches the outer catch and ends the loop, returning only the
                            // processes collected so far.
                            xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                            try
                            {
                                xmlDoc.LoadXml(xml);
                                // If dlp or normal is missing, the chained calls throw, and the
                                // inner catch skips just this row.
                                XmlNode decrypt = xmlDoc.SelectSingleNode("dlp").SelectSingleNode("normal").SelectSingleNode("decrypt");
                                if (decrypt != null && decrypt.Attributes != null)
                                    ret.Add(CommonUtil.IsNullAttributes(decrypt.Attributes["process"]));
                            }
                            catch { }
                        }
                    }
                }
                catch
                { }
                finally
                {
                    cmd.Dispose();
                }
            }
            conn.Close();
            return ret;
        }

        /// <summary>
        /// Updates the policy row and its zone row in one transaction with a single two-statement
        /// command. Both rows receive the same name and description, and the zone's parameter
        /// column, which GetPolicyXml and GetProcessGuid decode as Base64 XML, is replaced by
        /// item.Parameter.
        /// </summary>
        public static int Policy_Update(ZoneData item)
        {
            string policysql = "UPDATE tbl_policy2 SET update_date = NOW(),name = @name,des=@des WHERE id = @id;";
            string zonesql = " UPDATE tbl_des_zone SET init_time = NOW(),name = @name,des=@des,parameter=@parameter WHERE id = @zoneid;";
            policysql += zonesql;
            int ret = -1;
            MySqlConnection conn = DataCon.GetConnection();
            // Opening happens outside the try, so a connection failure propagates to the caller
            // instead of returning -1.
            conn.Open();
            MySqlTransaction tran = conn.BeginTransaction();
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(policysql, conn, tran))
                {
                    // PolicyId selects the tbl_policy2 row and Guid selects the tbl_des_zone row;
                    // @name and @des are shared by both statements.
                    cmd.Parameters.AddWithValue("@id", item.PolicyId);
                    cmd.Parameters.AddWithValue("@zoneid", item.Guid);
                    cmd.Parameters.AddWithValue("@name", item.Name);
                    cmd.Parameters.AddWithValue("@des", item.Des);
                    cmd.Parameters.AddWithValue("@parameter", item.Parameter);
                    // ret receives the affected-row count reported for the whole batch and stays
                    // -1 when anything in the try throws.
                    ret = cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    tran.Commit();
                }
            }
            catch (Exception e)
            {
                // Rolling back undoes both updates, so neither table is left changed when one
                // statement fails.
                tran.Rollback();
                Logger.Log(LOG_LEVEL.ERROR, "DESZONE_COMMIT_FALIED", e.StackTrace);
            }
            // The transaction and connection are released after either commit or rollback.
            tran.Dispose();
            conn.Close();
            return ret;
        }

        /// <summary>
        /// Writes a dlp root with four sections: normal (decrypt, outfile and option elements),
        /// backup (an on flag plus a size child), outfile (normal and senior children) and apps
        /// (global flags plus one item per application). The name outfile appears both under normal
        /// and at the root; GetPolicyXml tells them apart by searching relative to the parent node.
        /// </summary>
        public static string CreateXml(DlpPolicyInfo item)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("dlp");
            doc.AppendChild(root);

            XmlElement normal = doc.CreateElement("normal");
            root.AppendChild(normal);
            XmlElement child = doc.CreateElement("decrypt");
            child.SetAttribute("apply", item.ApplyDecrypt);
            child.SetAttribute("direct", item.DirectDecrypt);
            child.SetAttribute("backup", item.BackupDecrypt);
            child.SetAttribute("process", item.ProcessDecrypt);
            child.SetAttribute("agent", item.AgentAdmin);
            normal.AppendChild(child);
            child = doc.CreateElement("outfile");
            child.SetAttribute("apply", item.ApplyOutfile);
            child.SetAttribute("direct", item.DirectOutfile);
            child.SetAttribute("backup", item.BackupOutfile);
            normal.AppendChild(child);
            child = doc.CreateElement("option");
            child.SetAttribute("delete", item.Delete);
            child.SetAttribute("fromnetwork", item.FromNetwork);
            child.SetAttribute("network", item.Network);
            child.SetAttribute("rar", item.Rar);
            child.SetAttribute("closeapp", item.Closeapp);
            normal.AppendChild(child);
            XmlElement backup = doc.CreateElement("backup");
            backup.SetAttribute("on", item.IsBackUp);
            root.AppendChild(backup);
            child = doc.CreateElement("size");
            child.SetAttribute("on", item.IsSpecifiedSize);
            // Invariant culture writes decimals with a dot, e.g. 1.5 stays "1.5" on any machine
            // locale. GetPolicyXml parses with the same culture, so the value reads back
            // unchanged.
            child.SetAttribute("size", item.BackupSize.ToString(CultureInfo.InvariantCulture));
            backup.AppendChild(child);

            XmlElement outfile = doc.CreateElement("outfile");
            root.AppendChild(outfile);
            child = doc.CreateElement("normal");
            // Count and day limits are written as invariant decimal text, so 3 and 7 become
            // count="3" and day="7".
            child.SetAttribute("count", item.OutFile.MaxCount.ToString(CultureInfo.InvariantCulture));
            child.SetAttribute("day", item.OutFile.MaxDay.ToString(CultureInfo.InvariantCulture));
            child.SetAttribute("type", item.OutFile.Type);
            outfile.AppendChild(child);
            child = doc.CreateElement("senior");
            child.SetAttribute("modifiable", item.OutFile.Modifiable);
            child.SetAttribute("print", item.OutFile.Printable);
            child.SetAttribute("shot", item.OutFile.Shots);
            child.SetAttribute("delete", item.OutFile.AutoDelete);
            outfile.AppendChild(child);
            XmlElement apps = doc.CreateElement("apps");
            apps.SetAttribute("print", item.Print);
            apps.SetAttribute("shot", item.Shot);
            apps.SetAttribute("clipboard", item.Clipboard);
            apps.SetAttribute("net", item.Net);
            root.AppendChild(apps);

            // Only the id and the five flags of each DlpRuleTreeData are stored; Name, ParentId,
            // ImageIndex, Type and Flg are lost on a round trip.
            foreach (var tmp in item.Apps)
            {
                child = doc.CreateElement("item");
                child.SetAttribute("guid", tmp.ItemId);
                child.SetAttribute("mode", tmp.Mode);
                child.SetAttribute("print", tmp.Print);
                child.SetAttribute("shot", tmp.Shot);
                child.SetAttribute("clipboard", tmp.ClipBoard);
                child.SetAttribute("net", tmp.Net);
                apps.AppendChild(child);
            }
            // InnerXml carries no XML declaration; the text is encoded as UTF-8 and then Base64,
            // the form GetPolicyXml and GetProcessGuid decode.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.InnerXml));
        }

        /// <summary>
        /// Rebuilds a DlpPolicyInfo from the Base64 string; null or empty input returns the
        /// constructor defaults.
        /// </summary>
        public static DlpPolicyInfo GetPolicyXml(string xml)
        {
            DlpPolicyInfo ret = new DlpPolicyInfo();
            if (!String.IsNullOrEmpty(xml))
            {
                // Base64 decoding sits outside the try, so an invalid string throws to the caller,
                // while XML errors below are swallowed.
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                // Sections are read in the order normal, backup, outfile, apps, and a missing
                // section leaves its fields at the defaults. Many reads use .Value directly, so an
                // element that exists but lacks one of those attributes throws. The catch then
                // returns the fields filled so far and skips every later section. For example, a
                // size element without a size attribute sets IsSpecifiedSize but leaves
                // BackupSize, OutFile and Apps at their defaults.
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(xml);
                    XmlNode root = doc.SelectSingleNode("dlp");
                    if(root!=null)
                    {
                        //加载常规设置
                        XmlNode xmlteml = root.SelectSingleNode("normal");
                        if (xmlteml != null)
                        {
                            XmlNode child = xmlteml.SelectSingleNode("decrypt");
                            if (child != null && child.Attributes != null)
                            {
                                ret.ApplyDecrypt = CommonUtil.IsNullAttributes(child.Attributes["apply"]);
                                ret.DirectDecrypt = CommonUtil.IsNullAttributes(child.Attributes["direct"]);
                                ret.BackupDecrypt = CommonUtil.IsNullAttributes(child.Attributes["backup"]);
                                ret.ProcessDecrypt = CommonUtil.IsNullAttributes(child.Attributes["process"]);
                                // AgentAdmin passes through CommonUtil.AttributesZero and is
                                // converted to a string, unlike the other decrypt attributes.
                                ret.AgentAdmin = CommonUtil.AttributesZero(child.Attributes["agent"]).ToString();
                            }
                            child = xmlteml.SelectSingleNode("outfile");
                            if (child != null && child.Attributes != null)
                            {
                                ret.ApplyOutfile = CommonUtil.IsNullAttributes(child.Attributes["apply"]);
                                ret.DirectOutfile = CommonUtil.IsNullAttributes(child.Attributes["direct"]);
                                ret.BackupOutfile = CommonUtil.IsNullAttributes(child.Attributes["backup"]);
                            }
                            child = xmlteml.SelectSingleNode("option");
                            if (child != null && child.Attributes != null)
                            {
                                ret.Delete = CommonUtil.IsNullAttributes(child.Attributes["delete"]);
                                ret.FromNetwork = CommonUtil.IsNullAttributes(child.Attributes["fromnetwork"]);
                                ret.Network = CommonUtil.IsNullAttributes(child.Attributes["network"]);
                                ret.Rar = CommonUtil.IsNullAttributes(child.Attributes["rar"]);
                                ret.Closeapp = CommonUtil.IsNullAttributes(child.Attributes["closeapp"]);
                            }
                        }
                        //备份
                        xmlteml = root.SelectSingleNode("backup");
                        if (xmlteml != null)
                        {
                            if (xmlteml.Attributes != null)
                            {
                                ret.IsBackUp=CommonUtil.IsNullAttributes(xmlteml.Attributes["on"]);
                            }
                            XmlNode child = xmlteml.SelectSingleNode("size");
                            if(child!=null && child.Attributes!=null)
                            {
                                ret.IsSpecifiedSize = child.Attributes["on"].Value;
                                ret.BackupSize = Convert.ToDecimal(child.Attributes["size"].Value, CultureInfo.InvariantCulture);                            
                            }
                        }
                        //外出文件
                        xmlteml = root.SelectSingleNode("outfile");
                        if (xmlteml != null)
                        {
                            XmlNode child = xmlteml.SelectSingleNode("normal");
                            if (child != null && child.Attributes != null)
                            {
                                // Count and day must parse as invariant decimals; a non-numeric
                                // value such as "abc" throws and ends parsing at this section.
                                ret.OutFile.MaxCount = Convert.ToDecimal(child.Attributes["count"].Value, CultureInfo.InvariantCulture);
                                ret.OutFile.MaxDay = Convert.ToDecimal(child.Attributes["day"].Value, CultureInfo.InvariantCulture);
                                ret.OutFile.Type =child.Attributes["type"].Value;
                            }
                            child = xmlteml.SelectSingleNode("senior");
                            if(child!=null && child.Attributes!=null)
                            {
                                ret.OutFile.Modifiable = child.Attributes["modifiable"].Value;
                                ret.OutFile.Printable = child.Attributes["print"].Value;
                                ret.OutFile.Shots = child.Attributes["shot"].Value;
                                ret.OutFile.AutoDelete = child.Attributes["delete"].Value;
                            }
                        }
                        //加载应用规则
                        xmlteml = root.SelectSingleNode("apps");
                        if (xmlteml != null)
                        {
                            if (xmlteml.Attributes != null)
                            {
                                ret.Print = xmlteml.Attributes["print"].Value;
                                ret.Shot = xmlteml.Attributes["shot"].Value;
                                ret.Clipboard = xmlteml.Attributes["clipboard"].Value;
                                ret.Net = xmlteml.Attributes["net"].Value;
                            }
                            // Every child with attributes becomes an application rule. Text and
                            // comment nodes have null Attributes and are skipped, while an element
                            // missing guid, mode, print, shot, clipboard or net throws into the
                            // outer catch.
                            ret.Apps.AddRange(
                            from XmlNode node in xmlteml.ChildNodes.Cast<XmlNode>()
                                where node.Attributes != null
                                select new DlpRuleTreeData
                                {
                                    ItemId = node.Attributes["guid"].Value,
                                    Mode = node.Attributes["mode"].Value,
                                    Print = node.Attributes["print"].Value,
                                    Shot = node.Attributes["shot"].Value,
                                    ClipBoard = node.Attributes["clipboard"].Value,
                                    Net = node.Attributes["net"].Value
                                }
                                );
                        }
                    }
                }
                catch { }
            }
            return ret;
        }
    }

    /// <summary>
    /// Defaults give an out-file rule with zero count and days, type "*" and every option "0";
    /// these stay when the XML has no root-level outfile section.
    /// </summary>
    public class OutFileData : EventArgs
    {
        public OutFileData()
        {
            MaxCount = 0;
            MaxDay = 0;
            Type = "*";
            Modifiable = "0";
            Printable = "0";
            Shots = "0";
            AutoDelete = "0";
        }
        public Decimal MaxCount{get;set;}
        public Decimal MaxDay{get;set;}
        public string Type { get; set; }
        public string Modifiable { get; set; }
        public string Printable { get; set; }
        public string Shots { get; set; }
        public string AutoDelete { get; set; }
    }

    public class DlpPolicyInfo
    {
        /// <summary>
        /// BackupSize starts at 100. ProcessDecrypt is the only string property the constructor
        /// leaves null, so it stays null when no decrypt element is read.
        /// </summary>
        public DlpPolicyInfo()
        {
            OutFile = new OutFileData();
            Apps = new List<DlpRuleTreeData>();
            ApplyDecrypt = "0";
            DirectDecrypt = "0";
            BackupDecrypt = "0";
            IsBackUp = "0";
            IsSpecifiedSize = "0";
            BackupSize = 100;
            ApplyOutfile = "0";
            DirectOutfile = "0";
            BackupOutfile = "0";
            Delete = "0";
            FromNetwork = "0";
            Network = "0";
            Rar = "0";
            Closeapp = "0";
            AgentAdmin = "0";
            Print = "0";
            Shot = "0";
            Clipboard = "0";
            Net = "0";
        }
        public OutFileData OutFile { get; set; }
        public List<DlpRuleTreeData> Apps { get; set; }
        public String ApplyDecrypt{get;set;}
        public String DirectDecrypt{get;set;}
        public String ProcessDecrypt { get; set; }
        public String BackupDecrypt{get;set;}
        public String IsBackUp{get;set;}
        public String IsSpecifiedSize{get;set;}
        public Decimal BackupSize{get;set;}
        public String ApplyOutfile{get;set;}
        public String DirectOutfile{get;set;}
        public String BackupOutfile{get;set;}
        public String Delete{get;set;}
        public String FromNetwork{get;set;}
        public String Network{get;set;}
        public String Rar{get;set;}
        public String Closeapp { get; set; }
        public string AgentAdmin { get; set; }
        public String Print{get;set;}
        public String Shot{get;set;}
        public String Clipboard{get;set;}
        public String Net{get;set;}
    }

    /// <summary>
    /// Holds the values Policy_Update binds: PolicyId picks the policy row, Guid the zone row, and
    /// Name, Des and Parameter are written to them.
    /// </summary>
    public class ZoneData
    {
        public ZoneData()
        {
            Valid = 1;
        }
        public Int32 PolicyId { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Des { get; set; }
        public string Parameter { get; set; }
        public Int32 Valid { get; set; }
    }
}

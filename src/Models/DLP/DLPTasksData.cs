/*
 * Reads, saves and deletes disk tasks and their per-computer progress rows in MySQL, and packs a
 * task's shutdown setting into a Base64 XML string. Each data method opens its own connection from
 * DataCon and closes it before returning, so no connection state is shared between calls.
 * GetTaskInfos builds a DLPTaskInfo per task row, and that constructor unpacks the Additional
 * string with GetAdditional and turns the joined progress count into a percentage. UpdateTasks
 * stores the exclusion list joined with ';', which the constructor splits back, and CreateXml
 * builds the Additional string that GetAdditional reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;
using System.Xml;

namespace NSEC.Core.Models.DLP
{
    public class DLPTasksData
    {
        public static List<DLPTaskInfo> GetTaskInfos()
        {
            // The LEFT JOIN counts each task's process rows in state 2 as "rate", giving 0 to
            // tasks with no such rows, and lists the newest tasks first.
            string sqlStatement = "SELECT T01.*,(CASE WHEN T02.count IS NULL THEN 0 ELSE T02.count END)rate FROM tbl_des_tasks T01 " +
                                 " LEFT JOIN (SELECT COUNT(*)count,guid FROM tbl_des_tasks_process WHERE state = 2 GROUP BY guid) T02" +
                                  " ON T01.guid = T02.guid ORDER BY date DESC;";
            List<DLPTaskInfo> computers = new List<DLPTaskInfo>();
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand(sqlStatement, conn))
            {
                try
                {
                    conn.Open();
                    // CloseConnection closes the connection when the reader is closed, so the
                    // later conn.Close() only matters if Open or ExecuteReader failed.
                    using (MySqlDataReader dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                    {
                        while (dr.Read())
                        {
                            computers.Add(new DLPTaskInfo(dr));
                        }
                        dr.Close();
                    }
                }                
                catch { }
                cmd.Dispose();
            }
            conn.Close();
            return computers;
        }

        public static int UpdateTasks(DLPTaskInfo item)
        {
            string sql = "INSERT IGNORE INTO tbl_des_tasks(guid,name,uids,include_file,exclusion_path,additional,date,type) ";
            sql += " VALUES (@guid,@name,@uids,@include,@exclusion,@additional,NOW(),@type)";
            // When the insert hits a duplicate key, the existing row is updated instead, and its
            // date keeps the time of the first insert. MySQL reports 1 affected row for an insert,
            // 2 for a changed row and 0 for an unchanged one.
            sql += " ON DUPLICATE KEY UPDATE name=@name,uids=@uids,include_file=@include,exclusion_path=@exclusion,additional=@additional,type=@type";
            int result;
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;                
                try
                {
                    cmd.Parameters.AddWithValue("@guid", item.Guid);
                    cmd.Parameters.AddWithValue("@name", item.Name);
                    cmd.Parameters.AddWithValue("@uids", item.Uids);
                    cmd.Parameters.AddWithValue("@include", item.IncludeFile);
                    // Joins the paths with a trailing separator, e.g. ["C:\a","D:\b"] becomes
                    // "C:\a;D:\b;", and the reader drops the empty last piece when splitting.
                    cmd.Parameters.AddWithValue("@exclusion", (item.ExclusionPath.Aggregate(string.Empty, (current, s) => current + string.Format("{0};", s))));
                    cmd.Parameters.AddWithValue("@additional", item.Additional);
                    cmd.Parameters.AddWithValue("@type", Convert.ToInt32(item.Type));
                    conn.Open();
                    cmd.CommandText = sql;
                    result = cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                }
                catch
                {
                    // -1 marks any failure, including an empty ExclusionPath list or an error
                    // opening the connection.
                    result = -1;
                }                
            }
            conn.Close();
            return result;
        }

        public static int DeleteTask(string guid)
        {
            int result;
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                // Both deletes run in one command sharing @guid, removing the progress rows before
                // the task row itself.
                cmd.CommandText = "DELETE FROM tbl_des_tasks_process WHERE guid=@guid; DELETE FROM tbl_des_tasks WHERE guid=@guid";
                cmd.Parameters.AddWithValue("@guid", guid);
                try
                {
                    conn.Open();
                    result = cmd.ExecuteNonQuery();
                }                
                catch
                {
                    result = -1;
                }
                cmd.Dispose();
            }
            conn.Close();
            return result;
        }

        /// <summary>
        /// Produces &lt;tasks&gt;&lt;power shutdown="..."/&gt;&lt;/tasks&gt;, UTF-8 encoded and
        /// then Base64 encoded; GetAdditional reads it back.
        /// </summary>
        public static string CreateXml(string shutdown)
        {
            var objXml = new XmlDocument();
            var root = objXml.CreateElement("tasks");
            objXml.AppendChild(root);
            var power = objXml.CreateElement("power");
            power.SetAttribute("shutdown", shutdown);
            root.AppendChild(power);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(objXml.InnerXml));
        }

        /// <summary>
        /// Returns false for a null or empty string or when the tasks or power element is missing;
        /// otherwise it returns true unless shutdown is exactly "0", so CreateXml("1") gives true
        /// and CreateXml("0") gives false.
        /// </summary>
        public static bool GetAdditional(string xml)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(xml))
            {
                xml = Encoding.UTF8.GetString((Convert.FromBase64String(xml)));
                var objXml = new XmlDocument();
                objXml.XmlResolver = null;
                objXml.LoadXml(xml);
                var root = objXml.SelectSingleNode("tasks");
                if (root != null)
                {
                    var power = root.SelectSingleNode("power");
                    if (power != null && null != power.Attributes)
                        result = !power.Attributes["shutdown"].Value.Equals("0");
                }
            }
            return result;
        }

        public static List<DLPTaskProcessData> GetProcesses(string guid)
        {
            List<DLPTaskProcessData> datas = new List<DLPTaskProcessData>();
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Parameters.AddWithValue("@guid", guid);
                cmd.CommandText = "SELECT * FROM tbl_des_tasks_process WHERE guid=@guid;";
                cmd.Connection = conn;
                try
                {
                    conn.Open();
                    using (MySqlDataReader dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                    {
                        while (dr.Read())
                        {
                            datas.Add(new DLPTaskProcessData(dr));
                        }
                        dr.Close();
                    }
                }
                catch { }
                finally
                {
                    cmd.Dispose();
                }                
            }
            conn.Close();
            return datas;
        }                     
    }

    public class DLPTaskInfo
    {
        public DLPTaskInfo()
        {
            // new DateTime() is DateTime.MinValue, the date used by a task that was not read from
            // the database.
            Date = new DateTime();
        }        

        /// <summary>
        /// Encryption maps to one label, and every other type maps to the other.
        /// </summary>
        private string Des(DLPTasksType type)
        {
            if (type == DLPTasksType.Encryption)
                return "全盘加密";
            return "全盘解密";
        }

        public DLPTaskInfo(MySqlDataReader dr)
        {
            Guid = dr["guid"].ToString();
            Name = dr["name"].ToString();
            Uids = dr["uids"].ToString();
            // "*" stands for every computer, taken from the uids that ComputerPool's
            // GetDesComputers returns when the task is read, rather than from the stored string.
            if (Uids.Equals("*"))
            {
                UidList.AddRange(ComputerPool.GetInstance().GetDesComputers().Select(desComputer => desComputer.uid));
            }
            else
            {
                // Splitting on ';' and dropping empty pieces means "a;b;" gives ["a","b"].
                UidList = Uids.Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList();
            }            
            IncludeFile = dr["include_file"].ToString();
            ExclusionPath = dr["exclusion_path"].ToString().Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList();
            Additional = dr["additional"].ToString();
            // Must run after Additional is set, since Power is decoded from that string.
            Power = DLPTasksData.GetAdditional(Additional);
            Date = Convert.ToDateTime(dr["date"]);
            Type = (DLPTasksType) Convert.ToInt32(dr["type"]);
            TypeDes = Des(Type);
            // The percentage is done rows over target computers, rounded to three places first,
            // e.g. rate 1 with 3 uids gives 0.333 × 100, about 33.3; a task with no uids gives 0,
            // avoiding division by zero.
            Rate = UidList.Count <= 0 ? 0 : Math.Round(Convert.ToDouble(dr["rate"]) / UidList.Count, 3) * 100;
        }

        public string Guid;
        public string Name { get; set; }
        public string TypeDes { get; set; }
        public string IncludeFile;
        public string Additional = string.Empty;
        public List<string> ExclusionPath = new List<string>();
        public DateTime Date { get; set; }
        public string Uids = string.Empty;
        public List<string> UidList = new List<string>();
        public List<string> Progress = new List<string>();
        public DLPTasksType Type;
        public bool Power;
        public double Rate { get; set; }
    }        

    /// <summary>
    /// One computer's progress row for a task, keyed by task guid and uid; GetTaskInfos counts the
    /// rows in state 2.
    /// </summary>
    public class DLPTaskProcessData
    {
        public DLPTaskProcessData()
        {
        }

        public DLPTaskProcessData(MySqlDataReader dr)
        {
            Guid = dr["guid"].ToString();
            Uid = dr["uid"].ToString();
            BeginTime = dr["begin_time"].ToString();
            // A NULL end time, presumably for a computer that has not finished, becomes an empty
            // string rather than a date text.
            EndTime = dr["end_time"] == null || dr["end_time"] == DBNull.Value ? string.Empty : dr["end_time"].ToString();
            State = Convert.ToInt32(dr["state"]);
        }

        public string Guid;
        public string Uid;        
        public int State { get; set; }
        /// <summary>
        /// StateDes, Rank, Dept and Uname are not filled from the reader and keep their defaults
        /// until set elsewhere.
        /// </summary>
        public string StateDes { get; set; }
        public int Rank;
        public string Dept { get; set; }
        public string Uname { get; set; }
        public string BeginTime { get; set; }
        public string EndTime { get; set; }
    }
}

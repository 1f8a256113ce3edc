/*
 * Reads and writes software-distribution tasks in MySQL and turns rows into view objects.
 * GetAllDatas and DistributionProcessInfo.GetProcesses load task rows and per-terminal progress
 * rows, and wrap each DataRow in DistributionData or DistributionProcessData. Those constructors
 * do the parsing and derive labels, target lists and the completion rate. UpdateTasks inserts or
 * overwrites a task and stores its icon as Base64. CreateXml and GetAdditional form a pair: extra
 * options are packed into a small XML element, Base64-encoded for storage, and decoded back the
 * same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using NSEC.Core.PO;
using System.IO;
using System.Xml;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Operations
{
    public class GetDistributionData
    {
        /// <summary>
        /// 从数据库中读取数据
        /// </summary>
        public static List<DistributionData> GetAllDatas()
        {
            var command = new MySqlCommand();
            // The subquery counts process rows with state 2 for each guid. The LEFT JOIN plus CASE
            // gives tasks with no such rows a rate of 0 instead of NULL, and the newest tasks come
            // first. The DistributionData constructor later divides this count by the number of
            // target uids.
            string cmdText = "SELECT T01.*,(CASE WHEN T02.count IS NULL THEN 0 ELSE T02.count END)rate  FROM tbl_om_distribution T01 ";
            cmdText += " LEFT JOIN (SELECT COUNT(*)count,guid FROM tbl_om_distribution_process WHERE state = 2 GROUP BY guid) T02";
            cmdText += " ON T01.guid = T02.guid ORDER BY date DESC;";
            
            var items = new List<DistributionData>();
            MySqlConnection connection = DataCon.GetConnection();

            try
            {
                connection.Open();
                command.CommandText = cmdText;
                command.Connection = connection;

                using (var adapter = new MySqlDataAdapter(command))
                {
                    var ds = new DataSet();
                    adapter.Fill(ds);

                    if (ds.Tables.Count > 0)
                    {
                        // Each row is parsed by the DistributionData constructor. An exception
                        // here or in the query lands in the empty catch, so the caller gets an
                        // empty or partial list and no error.
                        items.AddRange(from DataRow row in ds.Tables[0].Rows select new DistributionData(row));
                    }
                }
            }
            catch { }

            // These lines run after the try whether or not it failed, releasing the command and
            // the connection.
            command.Dispose();
            connection.Close();

            return items;
        }

        /// <summary>
        /// 新增或更新
        /// </summary>
        public static int UpdateTasks(DistributionData item)
        {
            // INSERT IGNORE combined with ON DUPLICATE KEY UPDATE makes this an upsert. A new key
            // inserts a row, while an existing key has every column overwritten. In both cases
            // date is refreshed to the database's NOW().
            string cmdText = "INSERT IGNORE INTO tbl_om_distribution(guid,name,type,raw_name,dst_path,runas,uids,additional,date,icon16,size) ";
            cmdText += " VALUES (@guid,@name,@type,@rawname,@dstpath,@runas,@uids,@additional,NOW(),@icon16,@size) ON DUPLICATE KEY ";
            cmdText += " UPDATE name=@name,type=@type,raw_name=@rawname,dst_path=@dstpath,runas=@runas,uids=@uids,additional=@additional,date=NOW(),icon16=@icon16,size=@size";

            int result;
            MySqlConnection connection = DataCon.GetConnection();
            using (var command = new MySqlCommand())
            {
                command.Connection = connection;

                try
                {
                    command.Parameters.AddWithValue("@guid", item.Guid);
                    command.Parameters.AddWithValue("@name", item.Name);
                    // The enum is stored as its integer value, and DistributionData casts it back
                    // when reading.
                    command.Parameters.AddWithValue("@type", Convert.ToInt32(item.Type));
                    command.Parameters.AddWithValue("@rawname", item.RawName);
                    command.Parameters.AddWithValue("@dstpath", item.DstPath);
                    command.Parameters.AddWithValue("@runas", item.Runas);
                    command.Parameters.AddWithValue("@uids", item.Uids);
                    command.Parameters.AddWithValue("@additional", item.Additional);
                    // The icon bytes are stored as Base64 text. A null Icon16 makes Convert throw,
                    // which lands in the catch and returns -1.
                    command.Parameters.AddWithValue("@icon16", Convert.ToBase64String(item.Icon16));
                    command.Parameters.AddWithValue("@size", item.Size);

                    connection.Open();
                    command.CommandText = cmdText;
                    // The result is MySQL's affected-row count. Any failure, including a
                    // connection that cannot open, returns -1 instead.
                    result = command.ExecuteNonQuery();

                    command.Parameters.Clear();
                }
                catch
                {
                    result = -1;
                }

                command.Dispose();
            }

            connection.Close();
            return result;
        }

        /// <summary>
        /// 创建附加信息的XML文档
        /// </summary>
        public static string CreateXml(DisAdditional data)
        {
            // Only a root element is created, with no XML declaration, and the four DisAdditional
            // fields become its attributes. The text is UTF-8 encoded and then Base64 encoded,
            // which is the form GetAdditional decodes.
            var document = new XmlDocument();
            XmlElement rootNode = document.CreateElement("distribution");

            document.AppendChild(rootNode);
            rootNode.SetAttribute("note",data.note);
            rootNode.SetAttribute("msg", data.msg);
            rootNode.SetAttribute("execute", data.execute);
            rootNode.SetAttribute("cmd", data.cmd);

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(document.InnerXml));
        }

        /// <summary>
        /// 解析xml获取附加信息
        /// </summary>
        public static DisAdditional GetAdditional(string xml)
        {
            var disAdd = new DisAdditional();

            if (!string.IsNullOrEmpty(xml))
            {
                // Reverses CreateXml by going from Base64 to UTF-8 bytes to XML text. Input that
                // is not valid Base64 or XML throws to the caller, since nothing here catches it.
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));

                var document = new XmlDocument();
                // With XmlResolver set to null, the document does not resolve external resources
                // while loading.
                document.XmlResolver = null;
                document.LoadXml(xml);
                XmlNode xNode = document.SelectSingleNode("distribution");
                // If there is no "distribution" root, the defaults are returned: empty msg and
                // cmd, and null note and execute.
                if (xNode != null && xNode.Attributes != null)
                {
                    disAdd.note = xNode.Attributes["note"].Value;
                    disAdd.msg = xNode.Attributes["msg"].Value;
                    disAdd.execute = xNode.Attributes["execute"].Value;
                    disAdd.cmd = xNode.Attributes["cmd"].Value;
                }
            }

            return disAdd;
        }
    }

    /// <summary>
    /// 每一个分发任务的处理情况
    /// </summary>
    public class DistributionProcessInfo
    {
        /// <summary>
        /// 获取分发任务的所有处理表
        /// </summary>
        public static List<DistributionProcessData> GetProcesses(string guid)
        {
            // filesource names where a terminal got the file. A NULL source, or 'ffffff' in any
            // letter case, maps to the server label. Otherwise it is the user_name of the computer
            // whose uid matches source, which is NULL when no computer matches.
            string cmdText = "SELECT guid,uid,begin_time,end_time,state,(CASE WHEN source IS NULL THEN '服务器' ";
            cmdText += " WHEN LOWER(source) = 'ffffff' THEN '服务器' ELSE (SELECT user_name FROM tbl_computer WHERE uid=source) END)filesource ";
            cmdText += " FROM tbl_om_distribution_process WHERE guid=@guid; ";

            var items = new List<DistributionProcessData>();
            var connection = DataCon.GetConnection();

            using (var command = new MySqlCommand())
            {
                command.Parameters.AddWithValue("@guid", guid);
                command.CommandText = cmdText;
                command.Connection = connection;

                try
                {
                    connection.Open();

                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        var ds = new DataSet();
                        adapter.Fill(ds);

                        if (ds.Tables.Count > 0)
                        {
                            items.AddRange(from DataRow row in ds.Tables[0].Rows select new DistributionProcessData(row));
                        }
                    }
                }
                catch { }
                finally
                {
                    command.Dispose();
                }
            }

            connection.Close();

            return items;
        }
    }

    /// <summary>
    /// 每一个分发任务的处理情况
    /// </summary>
    public class DistributionProcessData
    {
        public DistributionProcessData() { }

        public DistributionProcessData(DataRow dr)
        {
            Guid = dr["guid"].ToString();
            Uid = dr["uid"].ToString();
            BeginTime = dr["begin_time"].ToString();
            // An unfinished task has a NULL end_time, which is shown as an empty string.
            EndTime = (dr["end_time"] == null || dr["end_time"] == DBNull.Value) ? string.Empty : dr["end_time"].ToString();
            State = Convert.ToInt32(dr["state"]);

            // Falls back to the server label when the subquery in GetProcesses found no matching
            // computer.
            FileSource = dr["FileSource"] == DBNull.Value ? "服务器" : dr["FileSource"].ToString();
        }

        /// <summary>
        /// 状态码
        /// </summary>
        public int State { get; set; }
        /// <summary>
        /// 数据库中的guid
        /// </summary>
        public string Guid;
        /// <summary>
        /// 状态描述
        /// </summary>
        public string StateDes { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public string Dept { get; set; }
        /// <summary>
        /// 计算机名
        /// </summary>
        public string Uname { get; set; }
        /// <summary>
        /// 开始时间
        /// </summary>
        public string BeginTime { get; set; }
        /// <summary>
        /// 结束时间
        /// 如果没分发完成，结束时间为空
        /// </summary>
        public string EndTime { get; set; }

        public string Uid;

        public string FileSource { get; set; }

        public int Rank;
    }

    /// <summary>
    /// 分发相关一条数据
    /// </summary>
    public class DistributionData
    {
        /// <summary>
        /// Maps the three known distribution types to their display labels; any other value yields
        /// an empty string.
        /// </summary>
        private string Des(DistributionType type)
        {
            string str = string.Empty;

            switch (type)
            {
                case DistributionType.File:
                    str = "分发文件";
                    break;
                case DistributionType.Application:
                    str = "分发软件";
                    break;
                case DistributionType.Patch:
                    str = "分发补丁";
                    break;
            }

            return str;
        }

        public DistributionData()
        {
            // Date holds DateTime's default value until a row supplies one.
            Date = new DateTime();
        }

        /// <summary>
        /// 通过一行数据构造对象
        /// </summary>
        /// <param name="dr"></param>
        public DistributionData(DataRow dr)
        {
            Guid = dr["guid"].ToString();
            Name = dr["name"].ToString();
            RawName = dr["raw_name"].ToString();
            DstPath = dr["dst_path"].ToString();

            // FileName keeps only the last path segment of RawName, so "C:\pkg\setup.exe" gives
            // "setup.exe". An empty RawName leaves FileName null.
            if (!string.IsNullOrEmpty(RawName))
            {
                FileName = Path.GetFileName(RawName);
            }

            Runas = Convert.ToInt32(dr["runas"]);
            Uids = dr["uids"].ToString();
            // "*" targets every computer that ComputerPool returns from GetNisComputers, resolved
            // when the row is read, so the list follows the current pool. Otherwise uids are
            // ';'-separated with empty pieces dropped, so "a;b;" gives two targets.
            if (Uids.Equals("*"))
            {
                UidList.AddRange(ComputerPool.GetInstance().GetNisComputers().Select(desComputer => desComputer.uid));
            }
            else
            {
                UidList = Uids.Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList();
            }

            //总数为零的下载率应该为零，否则会出现log错误
            if (UidList.Count <= 0)
            {
                Rate = 0;
            }
            else
            {
                // Rate is the share of targets with state-2 process rows, rounded to three
                // decimals and then scaled to a percentage. For example, 2 finished of 3 targets
                // gives 0.667 * 100, about 66.7.
                Rate = Math.Round(Convert.ToDouble(dr["rate"]) / UidList.Count, 3) * 100;
            }
            Additional = dr["additional"].ToString();
            Date = Convert.ToDateTime(dr["date"]);
            Type = (DistributionType)Convert.ToInt32(dr["type"]);
            TypeDes = Des(Type);
            
            // Decodes the Base64 written by UpdateTasks. A value that is not valid Base64 throws
            // out of the constructor.
            Icon16 = Convert.FromBase64String(dr["icon16"].ToString());

            // SizeDes is the display form of Size, produced by CommonUtil.GetFlowData.
            Size = long.Parse(dr["size"].ToString());
            SizeDes = CommonUtil.GetFlowData(Size);
        }
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 分发类型
        /// </summary>
        public string TypeDes { get; set; }
        /// <summary>
        /// 分发日期
        /// </summary>
        public DateTime Date { get; set; }
        /// <summary>
        /// 当前分发情况描述：未开始、正在分发、100%
        /// </summary>
        public string State { get; set; }
        /// <summary>
        /// 图标
        /// </summary>
        public byte[] Icon16 { get; set; }

        public double Rate { get; set; }

        public string SizeDes { get; set; }

        public string Guid;

        public long Size;

        public string RawName;

        public string DstPath;

        public int Runas;

        public string Additional = string.Empty;

        public string Uids = string.Empty;

        /// <summary>
        /// Starts as an empty list so the "*" branch of the row constructor can append to it.
        /// </summary>
        public List<string> UidList = new List<string>();

        public List<string> Progress = new List<string>();

        public DistributionType Type = DistributionType.File;

        public string Note = "0";

        public string FileMsg = string.Empty;

        public string SoftMsg = string.Empty;

        public string PatchMsg = string.Empty;

        public string Execute = "0";

        public string SoftCmd = string.Empty;

        public string PatchCmd = string.Empty;
    }

    /// <summary>
    /// Holds the extra options that CreateXml serializes to Base64 XML and GetAdditional restores.
    /// msg and cmd default to empty strings, while note and execute default to null.
    /// </summary>
    public class DisAdditional
    {
        /// <summary>
        /// 客户端提示信息
        /// </summary>
        public string msg = string.Empty;
        /// <summary>
        /// 是否显示
        /// </summary>
        public string note;
        /// <summary>
        /// 是否执行
        /// </summary>
        public string execute;
        /// <summary>
        /// 执行命令
        /// </summary>
        public string cmd = string.Empty;
    }
}

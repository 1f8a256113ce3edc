/*
 * Loads alert records from tbl_alert, optionally filtered by type, and turns each into an
 * AlertInfo with display labels. The SQL itself produces the type and level text. Each row's uid
 * is resolved against ComputerPool to get a user name or to drop the row. Rows come newest first,
 * and an error ends the read with whatever was collected so far.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MySql.Data.MySqlClient;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Operations
{
    public class MessageCenterData
    {
        /// <summary>
        /// 获取信息（如果type传-1 则获取为所有信息）
        /// </summary>
        public static List<AlertInfo> GetMessage(int type)
        {
            var items = new List<AlertInfo>();
            var connection = DataCon.GetConnection();
            var cmdText = new StringBuilder();
            // Type and level codes outside the listed ones get an empty label, and rows with a
            // NULL uid never appear.
            cmdText.Append("SELECT *,CASE type WHEN 0 THEN '聊天敏感词告警' WHEN 1 THEN '违规进程' WHEN 2 THEN '解密申请' WHEN 3 THEN '移动存储设备插入告警' ELSE '' END AS typemsg ");
            cmdText.Append(" ,CASE level WHEN 0 THEN '信息' WHEN 2 THEN '警告' WHEN 4 THEN '紧急' ELSE '' END AS levelmsg ");
            cmdText.Append(" FROM tbl_alert WHERE uid IS NOT NULL");
            // -1 means no type filter. The parameter below is added only when this clause is, so
            // the two checks must stay in step.
            if (type != -1)
            {
                cmdText.Append(" AND type = @type");
            }
            cmdText.Append(" ORDER BY time DESC");

            using (var command = new MySqlCommand(cmdText.ToString(), connection))
            {
                try
                {
                    connection.Open();

                    if (type != -1)
                    {
                        command.Parameters.AddWithValue("@type", type);
                    }

                    // CloseConnection makes closing the reader also close the connection.
                    MySqlDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                    while (reader.Read())
                    {
                        // A row that fails to convert is skipped on its own, and the loop goes on.
                        try
                        {
                            var info = new AlertInfo
                            {
                                uid = reader["uid"].ToString()
                            };

                            // A uid unknown to the pool is labeled as the server when it is
                            // "ffffffff" and as "-" otherwise. A known computer for which
                            // IsPCUnAuth is true is left out entirely.
                            Computer c = ComputerPool.GetInstance().GetComputer(info.uid);
                            if (c == null)
                            {
                                info.uname = info.uid.Equals("ffffffff") ? "服务器" : "-";
                            }
                            else
                            {
                                if (c.IsPCUnAuth()) continue;
                                info.uname = c.userName;
                            }

                            info.id = reader["id"].ToString();
                            info.time = Convert.ToDateTime(reader["time"]);
                            info.level = (AlertLevel)Convert.ToInt32(reader["level"]);
                            info.state = (AlertState)Convert.ToInt32(reader["state"]);
                            info.message = reader["message"] == DBNull.Value ? "" : reader["message"].ToString();
                            // isread is 0 only for state 0 and 1 for any other state.
                            info.isread = Convert.ToInt32(reader["state"]) == 0 ? 0 : 1;
                            info.typemsg = reader["typemsg"].ToString();
                            info.levelmsg = reader["levelmsg"].ToString();

                            items.Add(info);
                        }
                        catch
                        {

                        }
                    }
                    reader.Close();
                }
                catch
                {

                }
            }

            connection.Close();
            
            return items;
        }
    }
}

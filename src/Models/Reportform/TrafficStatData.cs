/*
 * Reports per-computer network traffic from a local SQLite file, traffic.db, in the roaming
 * application-data folder. GetTrafficData picks a date range by flag and sums upload and download
 * per uid from tfrecord. It formats the sums with CommonUtil.GetFlowData, attaches department,
 * user name and IP from ComputerPool, and sets each row's share of the grand total. The rows come
 * back sorted by that share, highest first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MySql.Data.MySqlClient;
using NSEC.Core.Services;
using NSEC.Core.Util;
using System.Data.SQLite;

namespace NSEC.Core.Models.Reportform
{
    public static class TrafficStatReport
    {
        private static readonly string dbFile = string.Format(@"{0}\Nsecsoft\Nsec\Console\data\traffic.db", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        /// <summary>
        /// 获取空流量客户端数据
        /// </summary>
        /// <param name="flg">查询的时间范围flag</param>
        /// <returns></returns>
        public static List<TrafficData> GetTrafficData(int flg)
        {
            var tbl = new List<TrafficData>();
           
            try
            {
                // Any exception, such as a missing tfrecord table, is written to the debugger, and
                // the rows read up to that point are still returned.
                using (SQLiteConnection m_mainDbConnection = new SQLiteConnection("Data Source=" + dbFile))
                {
                    m_mainDbConnection.Open();
                    string cmd = "SELECT uid,sum(up) as up,sum(down) as down,(sum(up) + sum(down)) as total FROM tfrecord ";
                    // Case 1 keeps dates after three days ago, that is, today and the two days
                    // before. Cases 1 to 3 use SQLite's date('now'), which is UTC, while cases 0
                    // and 4 use the local clock. An unlisted flag adds neither WHERE nor GROUP BY,
                    // so all rows are summed into a single row.
                    switch (flg)
                    {
                        case 0:
                            cmd += string.Format("WHERE date = '{0}' GROUP BY uid", DateTime.Now.ToString("yyyy-MM-dd"));
                            break;
                        case 1:
                            cmd += "WHERE date('now','-3 day') < date GROUP BY uid";
                            break;
                        case 2:
                            cmd += "WHERE date('now','-7 day') < date GROUP BY uid";
                            break;
                        case 3:
                            cmd += "WHERE date('now','-1 month') < date GROUP BY uid";
                            break;
                        case 4:
                            // On day 15 of a month, AddDays(-14) reaches the 1st and AddMonths(-1)
                            // moves to the 1st of the previous month, while AddDays(-15) gives
                            // that previous month's last day, so the range covers exactly the
                            // previous month.
                            DateTime begintime = DateTime.Now.AddDays(1 - DateTime.Now.Day).AddMonths(-1);
                            DateTime endtime = DateTime.Now.AddDays(-DateTime.Now.Day);
                            cmd += string.Format(" WHERE date >= '{0}' AND date <= '{1}' GROUP BY uid", begintime.ToString("yyyy-MM-dd"), endtime.ToString("yyyy-MM-dd"));
                            break;
                    }
                    SQLiteCommand mCommand = m_mainDbConnection.CreateCommand();
                    mCommand.CommandText = cmd;
                    var sqLiteDataReader = mCommand.ExecuteReader();
                    if (sqLiteDataReader != null)
                    {
                        double total = 0;
                        while (sqLiteDataReader.Read())
                        {
                            TrafficData td = new TrafficData();
                            td.uid = sqLiteDataReader["uid"] == null ? "" : sqLiteDataReader["uid"].ToString();
                            td.up = CommonUtil.GetFlowData(Convert.ToDouble(sqLiteDataReader["up"]));
                            td.down = CommonUtil.GetFlowData(Convert.ToDouble(sqLiteDataReader["down"]));
                            td.total = CommonUtil.GetFlowData(Convert.ToDouble(sqLiteDataReader["total"]));
                            td.totalTmp = Convert.ToDouble(sqLiteDataReader["total"]);
                            // The total is added before the ComputerPool check, so rows skipped
                            // below still count in the denominator and the listed rates can sum to
                            // less than 100.
                            total += td.totalTmp;
                            // Rows with an empty uid are kept, but without department, name or IP.
                            if (!string.IsNullOrEmpty(td.uid))
                            {
                                var com = ComputerPool.GetInstance().UserInfo[td.uid] as PO.Computer;
                                if (com == null)
                                    continue;
                                td.dept = com.deptName;
                                td.name = com.userName;
                                td.ip = com.ip;
                            }
                            tbl.Add(td);
                        }
                        mCommand.Dispose();
                        sqLiteDataReader.Dispose();
                        m_mainDbConnection.Close();
                        SQLiteConnection.ClearPool(m_mainDbConnection);
                        GC.Collect();

                        if (total != 0)
                        {
                            foreach (var item in tbl)
                            {
                                // Shares are rounded to two decimals before scaling, so 1 of 3
                                // gives 0.33 and a rate of 33; with a zero total every rate stays
                                // 0.
                                item.rate =Math.Round( item.totalTmp / total,2) * 100;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GC.Collect();
                Debugger.Log(0, null, ex.ToString());
            }
            return tbl.OrderByDescending(a => a.rate).ToList();
        }
    }

    public class TrafficData
    {
        public string dept { get; set; }
        public string name { get; set; }
        public string ip { get; set; }
        public string uid { get; set; }
        public string up { get; set; }
        public string down { get; set; }
        /// <summary>
        /// Raw numeric sum used to compute rate, while total holds the same value formatted for
        /// display.
        /// </summary>
        public double totalTmp { get; set; }
        public string total { get; set; }
        public double rate { get; set; }
    }
}

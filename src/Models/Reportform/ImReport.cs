/*
 * Keeps a local SQLite copy of server-side chat counts under the roaming application-data folder
 * and reports per-user totals from it. DownloadImDb replaces the local file with the
 * gzip-compressed server copy. ImTimesData then reads that file, joins each uid with ComputerPool
 * details and works out each user's share of the total. ImTimesData returns an empty list while no
 * local file exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NSEC.Core.Services;
using NSEC.Core.Util;
using System.Data.SQLite;

namespace NSEC.Core.Models.Reportform
{
    public class ImReport
    {
        private static readonly string DbFile = string.Format(@"{0}\Nsecsoft\Nsec\Console\data\imstat.db", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

        /// <summary>
        /// 下载聊天数据库
        /// </summary>
        /// <returns></returns>
        public static bool DownloadImDb()
        {
            bool res = false;
            try
            {
                string dir = Path.GetDirectoryName(DbFile);
                if (dir != null && !Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
                // Deleting first means that if the download fails, no local file remains and
                // ImTimesData returns an empty list; any exception here, including from directory
                // creation, makes the method return false.
                File.Delete(DbFile);
                res = NSTP.TSDownloadFileToFile(@"\static\data\imstat.db", DbFile, CompressionType.GZip);
            }
            catch { }
            return res;
        }

        public static List<WebTimesInfo> ImTimesData(List<string> dates)
        {
            string datestr = string.Empty;
            // Builds one placeholder per date, so three dates give "@d0,@d1,@d2" once the trailing
            // comma is cut. An empty list leaves an empty string, and Substring with length -1
            // then throws before the try is reached.
            for (int i = 0; i < dates.Count; i++)
            {
                datestr += string.Format("@d{0},", i);
            }
            datestr = datestr.Substring(0, datestr.Length - 1);
            var tbl = new List<WebTimesInfo>();
            double tmptotalcount = 0;
            // The connection is created unconnected so the finally block can close it even when
            // the database file is missing.
            SQLiteConnection m_dbConnection = new SQLiteConnection();
            try{
                if (File.Exists(DbFile))
                {
                    m_dbConnection = DataCon.GetSQLite(DbFile);
                    m_dbConnection.Open();
                    string cmd = string.Format("SELECT sum(count) as count,uid FROM imcount WHERE date IN ({0}) GROUP BY uid", datestr);
                    using (SQLiteCommand mCommand = m_dbConnection.CreateCommand())
                    {
                        mCommand.CommandText = cmd;
                        for (int i = 0; i < dates.Count; i++)
                        {
                            mCommand.Parameters.AddWithValue("@d" + i, dates[i]);
                        }
                        var SqLiteDataReader = mCommand.ExecuteReader();
                        if (SqLiteDataReader != null)
                        {
                            while (SqLiteDataReader.Read())
                            {
                                try
                                {
                                    var wti = new WebTimesInfo();
                                    wti.Uid = SqLiteDataReader["uid"].ToString();
                                    var com = ComputerPool.GetInstance().GetComputer(wti.Uid);
                                    // Uids unknown to ComputerPool are dropped and add nothing to
                                    // the total, so the rates are shares among listed users only.
                                    if (com == null)
                                        continue;
                                    wti.Uname = com.userName;
                                    wti.Dept = com.deptName;
                                    wti.Ip = com.ip;
                                    wti.WebTimes = Convert.ToDouble(SqLiteDataReader["count"]);
                                    tmptotalcount += wti.WebTimes;
                                    tbl.Add(wti);
                                }
                                catch(Exception ex) { Debugger.Log(0, null, "error:" + ex.Message); }                              
                            }
                        }
                        if (SqLiteDataReader != null) SqLiteDataReader.Dispose();
                    }
                }    
            }
            catch { }
            finally
            {
                // ClearPool drops the pooled connections to the file, so no handle to it stays
                // open after the call.
                m_dbConnection.Close();
                SQLiteConnection.ClearPool(m_dbConnection);
		GC.Collect();
            }
            // Rate is a percentage with one decimal place. Counts 30 and 10 give a total of 40 and
            // rates of 75 and 25, and a count of 1 in 3 gives 0.333 and then 33.3.
            if (tmptotalcount > 0)
            {
                foreach (var item in tbl)
                {
                    double rate = item.WebTimes/tmptotalcount;
                    item.Rate = Math.Round(rate, 3)*100;
                }
            }
            
            return tbl;
        }
    }
}

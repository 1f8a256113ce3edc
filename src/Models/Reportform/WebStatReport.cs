/*
 * Builds web-access statistics from the browsing records in tbl_webrecord for charts and report
 * tables, with each row returned as a WebTimesInfo. WebTimesData and ImTimesData count records per
 * computer over a preset period chosen by flg. GetWebsReport counts per computer for chosen
 * months, can filter by department and cap the row count, and also reports the earliest record
 * date. AccessFlow and DomainCount group records by the domain taken from each URL. Every method
 * builds its SQL, reads rows on a fresh connection from DataCon, sums a running total, and then
 * sets each item's Rate to its share of that total as a percentage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Reportform
{
    /// <summary>
    /// Stateless holder of static report queries; each call opens and closes its own connection.
    /// </summary>
    public class WebStatReport
    {
        /// <summary>
        /// 报表配置一————上网次数统计（Top10图表）
        /// </summary>
        /// <param name="flg">0今天，1昨天，2最近一周，3上个月，4上上月</param>
        /// <returns></returns>
        public static List<WebTimesInfo> WebTimesData(int flg)
        {
            // Returns one entry per computer uid with its record count, joined to tbl_computer and
            // tbl_dept for user name, IP and department name; Rate is filled in afterwards from
            // the summed counts.
            List<WebTimesInfo> list = new List<WebTimesInfo>();
            double total = 0;
            var con = DataCon.GetConnection();

            var sql_command = "SELECT COUNT(*) as times,T01.uid,T02.user_name,T02.ip,T03.dept_name FROM tbl_webrecord T01" +
                              " ,tbl_computer T02,tbl_dept T03 WHERE T01.uid=T02.uid AND T02.dept=T03.id ";
          
            // flg picks the date window: 0 is today, 1 is exactly yesterday, 2 is the last week up
            // to today, 3 is the previous calendar month and 4 is the month before that, because
            // PERIOD_DIFF compares year-month numbers. Any other value adds no date condition, so
            // all records are counted.
            switch (flg)
            {
                case 0:
                    sql_command = sql_command + " AND DATE_SUB(CURDATE(), INTERVAL 0 DAY) <= date(T01.date)";
                    break;
                case 1:
                    sql_command = sql_command + " AND DATE_SUB(CURDATE(), INTERVAL 1 DAY) = date(T01.date)";
                    break;
                case 2:
                    sql_command = sql_command + " AND DATE_SUB(CURDATE(), INTERVAL 1 WEEK) <= date(T01.date)";
                    break;
                case 3:
                    sql_command = sql_command + " AND PERIOD_DIFF(DATE_FORMAT(NOW(),'%Y%m'),DATE_FORMAT(T01.date,'%Y%m')) = 1";
                    break;
                case 4:
                    sql_command = sql_command + " AND PERIOD_DIFF(DATE_FORMAT(NOW(),'%Y%m'),DATE_FORMAT(T01.date,'%Y%m')) = 2";
                    break;
            }
            // Grouping by uid gives one row per computer, and COUNT(*) becomes the "times" column
            // that WebTimesInfo reads.
            sql_command += " GROUP BY T01.uid";

            using (var cmd = new MySqlCommand(sql_command, con))
            {
                // Any failure while opening or querying is swallowed, so the caller gets whatever
                // rows were read so far, possibly an empty list.
                try
                {
                    con.Open();
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                    {
                        while (reader.Read())
                        {
                            // A row that fails to convert is logged to an attached debugger and
                            // skipped, and the loop carries on with the next row.
                            try
                            {
                                total += Convert.ToDouble(reader["times"]);
                                list.Add(new WebTimesInfo(reader));
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Debugger.Log(0, null, "Web error:" + ex.Message);
                            }
                        }
                        reader.Close();
                    }
                }
                catch {}
            }

            con.Close();

            // Rate is the share rounded to three decimals, then scaled to a percent: 7 of 30
            // records gives 0.2333, rounded to 0.233, so Rate is 23.3. The guard leaves every Rate
            // at 0 when nothing was counted, which avoids dividing by zero.
            if (total > 0)
            {
                foreach (var info in list)
                {
                    var a = info.WebTimes / total;
                    info.Rate = System.Math.Round(a, 3) * 100;
                }
            }
            return list;
        }

        /// <summary>
        /// Per-computer counts for a set of "yyyy-MM" month strings. div filters by department id,
        /// and user, when positive, caps the number of rows returned. mindate receives the date of
        /// the earliest record in the whole table, or the current time if there is none. Rates are
        /// computed like WebTimesData's.
        /// </summary>
        public static List<WebTimesInfo> GetWebsReport(List<string> months, string div, int user, ref DateTime mindate)
        {
            List<WebTimesInfo> list = new List<WebTimesInfo>();

            double total = 0;

            MySqlCommand cmd = new MySqlCommand();

            var sql_cmd = " SELECT COUNT(*) as times,T01.uid,T02.user_name,T02.ip,T03.dept_name ";
            sql_cmd += " FROM tbl_webrecord T01,tbl_computer T02,tbl_dept T03";
            sql_cmd += " WHERE T01.uid=T02.uid ";
            // The months are ORed inside one bracketed group: with two months the text becomes AND
            // ( ... = @month0 OR ... = @month1, and the bracket is closed below. Each month is
            // passed as its own parameter.
            for (int i = 0; i < months.Count; i++)
            {

                sql_cmd += string.Format(" {1} DATE_FORMAT(T01.date,'%Y-%m') = @month{0}", i, i == 0 ? "AND (" : "OR");
                cmd.Parameters.AddWithValue("@month" + i, months[i]);
            }
            // The closing bracket is added only when the loop opened one. An empty list therefore
            // adds no month filter at all.
            if (months.Count > 0) sql_cmd += ")";

            sql_cmd += " AND T02.dept=T03.id ";

            // An empty or null div leaves departments unfiltered; otherwise only rows whose
            // tbl_dept id equals div are kept.
            if (!string.IsNullOrEmpty(div))
            {
                sql_cmd += " AND T03.id=@div";
                cmd.Parameters.AddWithValue("@div", div);
            }

            sql_cmd += " GROUP BY T01.uid";

            // LIMIT comes after GROUP BY, so it caps the number of computers returned and not the
            // number of records counted.
            if (user > 0)
            {
                sql_cmd += " LIMIT @user";
                cmd.Parameters.AddWithValue("@user", user);
            }

            // A second statement is appended, so one round trip returns two result sets. The
            // earliest date is taken over all of tbl_webrecord, without the month or department
            // filters.
            sql_cmd += "; SELECT MIN(date)mindate FROM tbl_webrecord; ";
            var con = DataCon.GetConnection();

            cmd.Connection = con;
            cmd.CommandText = sql_cmd;

            try
            {
                con.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    // The loop walks each result set and tells them apart by the first column's
                    // name. The statistics set starts with "times", and the date set starts with
                    // its "mindate" alias.
                    do
                    {
                        //每次查询有两个结果集，第一个结果为上网统计，第二个结果为最早记录时间
                        var name = reader.GetName(0);

                        if (name.Equals("mindate"))
                        {
                            //最先时间
                            try
                            {
                                // Only the first row is read. A NULL minimum, which means an empty
                                // table, gives the current time. A conversion error leaves the
                                // caller's mindate unchanged.
                                if (reader.Read())
                                    mindate = reader["mindate"] == null || reader["mindate"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(reader["mindate"]);

                            }
                            catch { }
                        }
                        else
                        {
                            while (reader.Read())
                            {
                                try
                                {
                                    list.Add(new WebTimesInfo(reader));
                                    total += Convert.ToDouble(reader["times"]);
                                }
                                catch { }
                            }
                        }
                    } while (reader.NextResult());
                    reader.Close();
                }
            }
            catch
            {
            }

            cmd.Dispose();
            con.Close();

            // Same percentage rule as in WebTimesData, applied to the rows of the first result
            // set.
            if (total > 0)
            {
                foreach (var info in list)
                {
                    var a = info.WebTimes / total;
                    info.Rate = System.Math.Round(a, 3) * 100;
                }
            }
            return list;
        }

        /// <summary>
        /// Counts one computer's visits per domain within the flg window, which uses the same
        /// values as WebTimesData. Each record adds 1 to the count for its domain, and the result
        /// has one entry per domain with Domain, WebTimes, Ip and Rate set.
        /// </summary>
        public static List<WebTimesInfo> AccessFlow(int flg, string uid)
        {
            List<WebTimesInfo> list = new List<WebTimesInfo>();
            WebTimesInfo info;

            var hash = new Hashtable();

            double total = 0;

            var con = DataCon.GetConnection();
            var sql_command = "SELECT T01.uid,T02.ip,T03.dept_name,T01.url FROM tbl_webrecord T01, " +
                              " tbl_computer T02,tbl_dept T03 WHERE T01.uid=T02.uid AND T02.dept=T03.id ";
            switch (flg)
            {
                case 0:
                    sql_command = sql_command + " AND DATE_SUB(CURDATE(), INTERVAL 0 DAY) <= date(T01.date)";
                    break;
                case 1:
                    sql_command = sql_command + " AND DATE_SUB(CURDATE(), INTERVAL 1 DAY) = date(T01.date)";
                    break;
                case 2:
                    sql_command = sql_command + " AND DATE_SUB(CURDATE(), INTERVAL 1 WEEK) <= date(T01.date)";
                    break;
                case 3:
                    sql_command = sql_command + " AND PERIOD_DIFF(DATE_FORMAT(NOW(),'%Y%m'),DATE_FORMAT(T01.date,'%Y%m')) = 1";
                    break;
                case 4:
                    sql_command = sql_command + " AND PERIOD_DIFF(DATE_FORMAT(NOW(),'%Y%m'),DATE_FORMAT(T01.date,'%Y%m')) = 2";
                    break;
            }
            // The uid filter is always appended after the date condition, so only the given
            // computer's records are read.
            sql_command += " AND T01.uid = @uid";

            System.Diagnostics.Debugger.Log(0, null, "sqlcommand=" + sql_command);

            using (var cmd = new MySqlCommand(sql_command, con))
            {
                cmd.Parameters.AddWithValue("@uid", uid);
                try
                {
                    con.Open();
                    var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                    cmd.Parameters.Clear();

                    while (reader.Read())
                    {
                        try
                        {

                            // Records with no URL are skipped and do not add to the total.
                            if (reader["url"] == null)
                                continue;

                            if (reader["url"] == DBNull.Value)
                                continue;


                            info = new WebTimesInfo();
                            // The URL is reduced to its domain by GetDomain; when that yields an
                            // empty string, the full URL string is used as the key.
                            var url = GetDomain.GetDomainFromUrl(reader["url"].ToString());

                            url = string.IsNullOrEmpty(url) ? reader["url"].ToString() : url;

                            // The Hashtable keys entries by domain. The first record creates the
                            // entry, and later records for the same domain raise its count by 1.
                            // The fresh object made above is discarded in that case.
                            if (hash.Contains(url))
                            {
                                info = hash[url] as WebTimesInfo;
                                if (info == null)
                                    continue;

                                info.WebTimes += 1;
                            }
                            else
                            {
                                info.Domain = url;
                                info.WebTimes = 1;
                                // The IP comes from the first record seen for the domain. Since
                                // all rows share one uid, it is normally the same for every entry.
                                info.Ip = reader["ip"].ToString();
                            }
                            hash[url] = info;

                            // The total counts the records that were kept, so the Rates of all
                            // entries add up to about 100.
                            total += 1;
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debugger.Log(0, null, "error:" + ex.Message);
                        }
                    }

                    reader.Close();
                }
                catch { }
            }

            con.Close();

            // The list is filled only when at least one record was counted, so an empty window
            // returns an empty list. Entries come out in Hashtable order, which is not the order
            // of the records.
            if (total > 0)
            {
                foreach (DictionaryEntry en in hash)
                {
                    info = en.Value as WebTimesInfo;
                    if (info != null)
                    {
                        var a = info.WebTimes / total;
                        info.Rate = System.Math.Round(a, 3) * 100;
                    }
                    list.Add(info);
                }
            }
            return list;

        }

        /// <summary>
        /// Runs the same per-computer count query as WebTimesData for the same flg values, but
        /// copies the columns into WebTimesInfo one by one instead of using its reader constructor.
        /// </summary>
        public static List<WebTimesInfo> ImTimesData(int flg)
        {
            List<WebTimesInfo> list = new List<WebTimesInfo>();
            double total = 0;

            var con = DataCon.GetConnection();
            var sql_command = "SELECT COUNT(*) as times,T01.uid,T02.user_name,T02.ip,T03.dept_name FROM tbl_webrecord T01" +
                              " ,tbl_computer T02,tbl_dept T03 WHERE T01.uid=T02.uid AND T02.dept=T03.id ";
            switch (flg)
            {
                case 0:
                    sql_command = sql_command + " AND DATE_SUB(CURDATE(), INTERVAL 0 DAY) <= date(T01.date)";
                    break;
                case 1:
                    sql_command = sql_command + " AND DATE_SUB(CURDATE(), INTERVAL 1 DAY) = date(T01.date)";
                    break;
                case 2:
                    sql_command = sql_command + " AND DATE_SUB(CURDATE(), INTERVAL 1 WEEK) <= date(T01.date)";
                    break;
                case 3:
                    sql_command = sql_command + " AND PERIOD_DIFF(DATE_FORMAT(NOW(),'%Y%m'),DATE_FORMAT(T01.date,'%Y%m')) = 1";
                    break;
                case 4:
                    sql_command = sql_command + " AND PERIOD_DIFF(DATE_FORMAT(NOW(),'%Y%m'),DATE_FORMAT(T01.date,'%Y%m')) = 2";
                    break;
            }
            sql_command += " GROUP BY T01.uid";

            using (var cmd = new MySqlCommand(sql_command, con))
            {
                try
                {
                    con.Open();
                    var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                    cmd.Parameters.Clear();

                    while (reader.Read())
                    {
                        try
                        {
                            var info = new WebTimesInfo();
                            info.Uid = reader["uid"].ToString();
                            info.Uname = reader["user_name"].ToString();
                            info.Dept = reader["dept_name"].ToString();
                            info.Ip = reader["ip"].ToString();
                            info.WebTimes = Convert.ToDouble(reader["times"]);
                            total += info.WebTimes;
                            list.Add(info);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debugger.Log(0, null, "error:" + ex.Message);
                        }
                    }

                    reader.Close();
                }
                catch { }
            }

            con.Close();

            if (total > 0)
            {
                foreach (var info in list)
                {
                    var a = info.WebTimes / total;
                    info.Rate = System.Math.Round(a, 3) * 100;
                }
            }
            return list;
        }

        /// <summary>
        /// Counts records per domain across all computers within the flg window. SQL first groups
        /// by full URL, and this code then merges URLs that share a domain, summing their counts.
        /// </summary>
        public static List<WebTimesInfo> DomainCount(int flg)
        {
            List<WebTimesInfo> list = new List<WebTimesInfo>();
            WebTimesInfo info;

            var hash = new Hashtable();

            double total = 0;

            var con = DataCon.GetConnection();
            var sql_command = "SELECT COUNT(*) AS times,uid,url FROM  " +
                              " tbl_webrecord WHERE ";
            switch (flg)
            {
                case 0:
                    sql_command = sql_command + " DATE_SUB(CURDATE(), INTERVAL 0 DAY) <= date(date)";
                    break;
                case 1:
                    sql_command = sql_command + " DATE_SUB(CURDATE(), INTERVAL 1 DAY) = date(date)";
                    break;
                case 2:
                    sql_command = sql_command + " DATE_SUB(CURDATE(), INTERVAL 1 WEEK) <= date(date)";
                    break;
                case 3:
                    sql_command = sql_command + " PERIOD_DIFF(DATE_FORMAT(NOW(),'%Y%m'),DATE_FORMAT(date,'%Y%m')) = 1";
                    break;
                case 4:
                    sql_command = sql_command + " PERIOD_DIFF(DATE_FORMAT(NOW(),'%Y%m'),DATE_FORMAT(date,'%Y%m')) = 2";
                    break;
            }
            // Each result row is one distinct URL with its record count in "times". Several rows
            // can map to the same domain below.
            sql_command += " GROUP BY url";

            using (var cmd = new MySqlCommand(sql_command, con))
            {
                try
                {
                    con.Open();
                    var reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                    cmd.Parameters.Clear();

                    while (reader.Read())
                    {
                        try
                        {

                            if (reader["url"] == null)
                                continue;

                            if (reader["url"] == DBNull.Value)
                                continue;


                            info = new WebTimesInfo();
                            var url = GetDomain.GetDomainFromUrl(reader["url"].ToString());

                            url = string.IsNullOrEmpty(url) ? reader["url"].ToString() : url;

                            // Merging adds the URL's count, not 1. For example, two URLs on one
                            // domain with 3 and 5 records produce a single entry with WebTimes 8.
                            if (hash.Contains(url))
                            {
                                info = hash[url] as WebTimesInfo;
                                if (info == null)
                                    continue;

                                info.WebTimes += Convert.ToDouble(reader["times"]);
                            }
                            else
                            {
                                info.Domain = url;
                                info.WebTimes = Convert.ToDouble(reader["times"]);
                            }
                            hash[url] = info;

                            // The total sums every counted URL row, so it matches the sum of all
                            // domain counts used for Rate.
                            total += Convert.ToDouble(reader["times"]);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debugger.Log(0, null, "error:" + ex.Message);
                        }
                    }

                    reader.Close();
                }
                catch { }
            }

            con.Close();

            // As in AccessFlow, the output list is built from the Hashtable only when something
            // was counted, and its order is not defined.
            if (total > 0)
            {
                foreach (DictionaryEntry en in hash)
                {
                    info = en.Value as WebTimesInfo;
                    if (info != null)
                    {
                        var a = info.WebTimes / total;
                        info.Rate = System.Math.Round(a, 3) * 100;
                    }
                    list.Add(info);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// One row of a web report. Depending on the method, it describes either a computer (Uid,
    /// Uname, Dept, Ip) or a domain (Domain), with a count in WebTimes and a percentage share in
    /// Rate.
    /// </summary>
    public class WebTimesInfo
    {
        public WebTimesInfo() { }
        /// <summary>
        /// Reads dept_name, ip, uid, user_name and times from the current row. The reader must
        /// include all five columns, which is why the per-domain methods use the empty constructor
        /// instead.
        /// </summary>
        public WebTimesInfo(MySqlDataReader reader)
        {
            Dept = reader["dept_name"].ToString();
            Ip = reader["ip"].ToString();
            Uid = reader["uid"].ToString();
            Uname = reader["user_name"].ToString();
            WebTimes = Convert.ToDouble(reader["times"]);
        }

        /// <summary>
        /// ID
        /// </summary>
        public string Uid { get; set; }
        /// <summary>
        /// 姓名
        /// </summary>
        public string Uname { get; set; }
        /// <summary>
        /// 部门
        /// </summary>
        public string Dept { get; set; }
        /// <summary>
        /// IP
        /// </summary>
        public string Ip { get; set; }
        /// <summary>
        /// 访问次数
        /// </summary>
        public double WebTimes { get; set; }
        /// <summary>
        /// 比例
        /// </summary>
        public double Rate { get; set; }
        /// <summary>
        /// Set only by the per-domain reports; it holds the domain key, or the full URL when no
        /// domain could be extracted.
        /// </summary>
        public string Domain { get; set; }
    }
}

/*
 * Produces per-computer run, idle, IM and web time statistics from two sources. GetStatXml sends a
 * timestat request with the chosen dates as command 35 through GetTimeStat and parses the XML
 * reply. It fills TimeStat rows with user, department and IP from ComputerPool and with durations
 * formatted by CommonUtil.ConvertTime. GetTimeStatInfos instead queries the MySQL tables directly
 * for a preset date range and returns the raw DataTable. Both return an empty result rather than
 * throwing when the request or query fails.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Reportform
{
    public static class TimeStatReport
    {
        /// <summary>
        /// 获取运行情况统计
        /// </summary>
        /// <param name="dates"></param>
        /// <returns></returns>
        public static List<TimeStat> GetStatXml(List<string> dates)
        {
            List<TimeStat> tbl = new List<TimeStat>();
            try
            {
                string xml;
                bool res = GetTimeStat(dates, out xml);
                if (res && !string.IsNullOrEmpty(xml))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);
                    // The reply's root element must be TimeStat; otherwise SelectSingleNode yields
                    // null, enumerating it throws, and the outer catch returns the empty list.
                    // Each child carries the attributes UID, Run, Idle, IM and Web.
                    foreach (XmlNode node in doc.SelectSingleNode("TimeStat"))
                    {
                        try
                        {
                            TimeStat ts = new TimeStat()
                            {
                                Uid = node.Attributes["UID"] == null ? "" : node.Attributes["UID"].Value
                            };
                            if (!string.IsNullOrEmpty(ts.Uid))
                            {
                                // Entries whose UserInfo lookup doesn't yield a Computer are
                                // skipped, as are entries with an empty UID.
                                var com = ComputerPool.GetInstance().UserInfo[ts.Uid] as NSEC.Core.PO.Computer;
                                if (com == null)
                                {
                                    continue;
                                }
                                ts.Uname = com.userName;
                                ts.Dept = com.deptName;
                                ts.IP = com.ip;
                                // A missing or non-numeric duration attribute throws here, and the
                                // inner catch drops just that entry while the loop moves on to the
                                // rest.
                                ts.Run = CommonUtil.ConvertTime(int.Parse(node.Attributes["Run"].Value));
                                ts.Idle = CommonUtil.ConvertTime(int.Parse(node.Attributes["Idle"].Value));
                                ts.Im = CommonUtil.ConvertTime(int.Parse(node.Attributes["IM"].Value));
                                ts.Web = CommonUtil.ConvertTime(int.Parse(node.Attributes["Web"].Value));
                                tbl.Add(ts);
                            }
                        }
                        catch
                        { }
                    }
                }
            }
            catch { }
            return tbl;
        }
        /// <summary>
        /// 获取计算机运行情况统计
        /// </summary>
        /// <param name="dates"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
        static bool GetTimeStat(List<string> dates, out string xml)
        {
            // This method has no try of its own, so a failure in TSSendRequest reaches the catch
            // in GetStatXml. Dates are joined as "d1;d2;" on a single timestat element, and a
            // non-success reply gives false and an empty string.
            bool res = false;
            string datestr = "";
            foreach (var item in dates)
            {
                datestr += item + ";";
            }

            XmlDocument doc = new XmlDocument();
            XmlElement element = doc.CreateElement("timestat");
            element.SetAttribute("dates", datestr);
            doc.AppendChild(element);

            NSTPRequest req = new NSTPRequest
            {
                cmd = 35,
                stream = new MemoryStream(Encoding.UTF8.GetBytes(doc.InnerXml))
            };
            NSTPResponse response = NSTP.TSSendRequest(req);
            if (response.error == NSTPError.TS_ERROR_SUCCESS)
            {
                res = true;
                xml = Encoding.UTF8.GetString(response.buffer);
            }
            else
            {
                xml = "";
            }
            return res;
        }
        public static DataTable GetTimeStatInfos(int date)
        {
            MySqlConnection con = DataCon.GetConnection();
            DataTable dt = new DataTable();
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" SELECT (T02.user_name)Uname, (T03.dept_name)Dept, SUM(T01.os_idle)os_idle, (SUM(T01.os_run))os_run ");
            // Idle, Run, Im and Web are returned as empty-string columns, while the summed values
            // come back as os_idle, os_run, iim and iweb.
            strSql.Append(" ,(SUM(T01.im))iim,(SUM(T01.web))iweb ,(T01.uid)Uid,(T02.ip)IP,''Idle,''Run,''Im,''Web");
            strSql.Append("  FROM tbl_stat_basic T01, tbl_computer T02, tbl_dept T03");
            // Excludes computers whose mark has its lowest bit set: mark 5 is binary 101 and is
            // left out, while mark 4 is 100 and is kept.
            strSql.Append("  WHERE T01.uid = T02.uid AND T02.dept = T03.id AND RIGHT(BIN(T02.mark), 1) != 1  ");
            // 0 selects today only, 1 the last three days, 2 the last seven days, 3 everything
            // from the same day last month on, and 4 the whole previous calendar month. Any other
            // value adds no date filter and sums all records.
            switch (date)
            {
                case 0: strSql.Append(" AND DATE_SUB(CURDATE(), INTERVAL 0 DAY) <= date(T01.date)"); break;//当天
                case 1: strSql.Append(" AND DATE_SUB(CURDATE(), INTERVAL 2 DAY) <= date(T01.date)"); break;
                case 2: strSql.Append(" AND DATE_SUB(CURDATE(), INTERVAL 6 DAY) <= date(T01.date)"); break;
                case 3: strSql.Append(" AND DATE_SUB(CURDATE(), INTERVAL 1 MONTH) <= date(T01.date)"); break;
                case 4: strSql.Append(" AND PERIOD_DIFF(DATE_FORMAT(NOW(),'%Y%m'),DATE_FORMAT(T01.date,'%Y%m')) = 1"); break;
            }
            strSql.Append(" GROUP BY T01.uid ORDER BY T02.dept DESC");
            using (MySqlCommand cmd = new MySqlCommand(strSql.ToString(), con))
            {
                // Any connection or query error leaves the empty DataTable created above as the
                // result.
                try
                {
                    con.Open();
                    using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                    {
                        DataSet ds = new DataSet();
                        da.Fill(ds);
                        if (ds.Tables.Count > 0)
                            dt = ds.Tables[0];
                    }
                }
                catch
                { }
            }
            con.Close();
            return dt;
        }
    }
    public class TimeStat
    {
        public string Uid { get; set; }
        public string Uname { get; set; }
        public string Dept { get; set; }
        public string Run { get; set; }
        public string Idle { get; set; }
        public string Im { get; set; }
        public string Web { get; set; }
        public string IP { get; set; }
    }
}

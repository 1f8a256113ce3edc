/*
 * Builds the rows of a per-process online-time report for the given user ids and dates.
 * UserWorkStatData.InitWsData supplies one statistics object whose SoftTable maps process names to
 * Soft entries. Each entry becomes one ImReportInfo holding its description, formatted time, raw
 * time and share of the overall SoftTimes total. A null statistics object gives an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using NSEC.Core.Util;

namespace NSEC.Core.Models
{
    public class ImReportData
    {
        //取得上网时长统计数据
        public static List<ImReportInfo> WebTimesData(List<string> uids,List<string> dates)
        {
            List<ImReportInfo> fileinfo = new List<ImReportInfo>();
            WorkStat wsdata = UserWorkStatData.InitWsData(uids, dates);
            if (wsdata != null)
            {
                foreach (DictionaryEntry de in wsdata.SoftTable)
                {
                    ImReportInfo info = new ImReportInfo();
                    // Each table entry yields exactly one row, and rows keep the table's
                    // enumeration order; a value that is not a Soft still adds a row that has only
                    // the process name filled in.
                    info.ProcessNm = de.Key as string;
                    Soft s = de.Value as Soft;
                    if (s != null)
                    {
                        info.Des = s.Des;
                        info.Run = CommonUtil.ConvertTime(s.Run);
                        info.WebTimes = s.Run;
                        double r = s.Run / wsdata.SoftTimes;
                        // The share is rounded to three decimals before scaling, so r = 0.12345
                        // becomes 0.123 and then about 12.3 percent.
                        info.Rate = Math.Round(r, 3) * 100;
                    }
                    fileinfo.Add(info);
                }
            }

            return fileinfo;
        }
    }
}

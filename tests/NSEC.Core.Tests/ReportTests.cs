using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using NSEC.Core.Models;
using NSEC.Core.Models.Reportform;
using Xunit;

namespace NSEC.Core.Tests
{
    /// <summary>
    /// Reports: R1–R6 of the jobs.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Stands for %APPDATA% in traffic.db and imstat.db, one folder per run.
        /// </summary>
        private static readonly string AppData = Path.Combine(Path.GetTempPath(), "nsec-report-" + Process.GetCurrentProcess().Id);
        private static readonly string TrafficDb = Path.Combine(AppData, "Nsecsoft", "Nsec", "Console", "data", "traffic.db");

        /// <summary>
        /// Two OS elements give Run 3600+60=3660. a.exe appears in both Soft logs, 30+45=75,
        /// keeping the later des A2 and the last Log "new". x.com sums to 2+3=5, and the shares are
        /// 75/(75+25)=75% and 25%.
        /// </summary>
        private const string WorkStatXml =
            "<WorkStat><OS Run=\"3600\" Idle=\"600\" IM=\"120\" Web=\"300\"/><OS Run=\"60\"/>" +
            "<Soft Log=\"old\"><s image=\"a.exe\" des=\"A\" run=\"30\"/></Soft>" +
            "<Soft Log=\"new\"><s image=\"a.exe\" des=\"A2\" run=\"45\"/><s image=\"b.exe\" run=\"25\"/></Soft>" +
            "<Web><w name=\"x.com\" times=\"2\"/><w name=\"x.com\" times=\"3\"/></Web></WorkStat>";

        static ReportTests()
        {
            // Both reports build their file names from ApplicationData once; under Mono it is XDG_CONFIG_HOME.
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            // The report classes fix their file paths in their static constructors, so they run
            // here while XDG_CONFIG_HOME points at AppData. Once run they never run again, and the
            // variable can then be put back for everything else.
            RuntimeHelpers.RunClassConstructor(typeof(TrafficStatReport).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(ImReport).TypeHandle);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
        }

        public ReportTests()
        {
            Env.Init();
        }

        private static XmlElement Sent(int cmd)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Env.Request(cmd));
            return doc.DocumentElement;
        }

        private static object Sqlite(string file, string sql, params object[] args)
        {
            // SQLite creates the file but not its folder.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + file))
            {
                con.Open();
                using (SQLiteCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < args.Length; i++)
                    {
                        // Arguments bind by position as @p0, @p1 and so on.
                        cmd.Parameters.AddWithValue("@p" + i, args[i]);
                    }
                    return cmd.ExecuteScalar();
                }
            }
        }

        private static void Traffic(string uid, long up, long down, DateTime date)
        {
            // Dates are stored as yyyy-MM-dd text.
            Sqlite(TrafficDb, "CREATE TABLE IF NOT EXISTS tfrecord (uid TEXT, up INTEGER, down INTEGER, date TEXT);" +
                              "INSERT INTO tfrecord VALUES (@p0,@p1,@p2,@p3)", uid, up, down, date.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Days on both sides of every range edge, from today back to the month before last.
        /// </summary>
        private static List<DateTime> EdgeDates()
        {
            DateTime today = DateTime.Today, first = today.AddDays(1 - today.Day);
            // The offsets straddle each edge: 0/1 today, 2/3 three days, 6/7/8 seven and eight
            // days. Distinct drops coinciding days, for example today is first on the 1st.
            // Descending order puts today at index 0, and at most 13 dates keep 1 << i inside an
            // int.
            return new[] { 0, 1, 2, 3, 6, 7, 8 }.Select(d => today.AddDays(-d))
                .Concat(new[] { today.AddMonths(-1), today.AddMonths(-1).AddDays(-1), first, first.AddDays(-1), first.AddMonths(-1), first.AddMonths(-1).AddDays(-1) })
                .Distinct().OrderByDescending(d => d).ToList();
        }

        /// <summary>
        /// The indexes of the dates in the range of flg: 0 today, 1 three days, 2 weekDays days,
        /// 3 from monthFrom, 4 the previous calendar month, others all.
        /// </summary>
        private static IEnumerable<int> InRange(List<DateTime> dates, int flg, int weekDays, DateTime monthFrom)
        {
            DateTime today = DateTime.Today, first = today.AddDays(1 - today.Day);
            // Flag 2 starts weekDays - 1 days back so today is included: with 7, it starts at
            // today - 6.
            DateTime[] from = { today, today.AddDays(-2), today.AddDays(1 - weekDays), monthFrom, first.AddMonths(-1) };
            // && binds tighter than ||, and flg > 4 short-circuits, so from[flg] is read only for
            // flags 0 to 4. The upper bound (before the first of this month) applies to flag 4
            // alone.
            return Enumerable.Range(0, dates.Count).Where(i => flg > 4 || dates[i] >= from[flg] && (flg < 4 || dates[i] < first));
        }

        /// <summary>
        /// Makes DateTime.Now read as now (Mono keeps the local zone in TimeZoneInfo's cache);
        /// ClearCachedData puts the real one back.
        /// </summary>
        private static void SetNow(DateTime now)
        {
            TimeZoneInfo zone = TimeZoneInfo.CreateCustomTimeZone("report-test", TimeSpan.Zero, "report-test", "report-test");
            // CreateCustomTimeZone rejects offsets beyond fourteen hours and parts of a minute, so
            // the offset goes into the private field instead. Local time is then UTC plus (now -
            // UtcNow), which is now at this instant and runs on from there.
            typeof(TimeZoneInfo).GetField("_baseUtcOffset", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(zone, now - DateTime.UtcNow);
            object cache = typeof(TimeZoneInfo).GetField("s_cachedData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            cache.GetType().GetField("_localTimeZone", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cache, zone);
            Assert.Equal(now.Date, DateTime.Now.Date);
        }

        [Fact]
        public void WorkStatIsReadFromTheServer()
        {
            try
            {
                Env.Reply(34, WorkStatXml);
                WorkStat ws = UserWorkStatData.InitWsData(new List<string> { Env.Alice, Env.Bob }, new List<string> { "2026-12-01", "2026-12-02" });
                Assert.Equal("PC-0001;PC-0002;", Sent(34).GetAttribute("uids"));
                Assert.Equal("2026-12-01;2026-12-02;", Sent(34).GetAttribute("dates"));
                Assert.Equal(new[] { 3660, 600, 120, 300 }, new[] { ws.Run, ws.Idle, ws.IM, ws.Web });
                Assert.Equal("new", ws.Log);
                Assert.Equal(75, ws.GetSoft("a.exe").Run);
                Assert.Equal("A2", ws.GetSoft("a.exe").Des);
                Assert.Equal(5, ws.GetWeb("x.com"));
                Assert.Equal(-1, ws.GetWeb("y.com"));

                // The file's first OS becomes 7200, so Run is 7200+60=7260.
                Env.PutFile("\\static\\data\\workstat\\PC-0001\\2026-12-01.xml", WorkStatXml.Replace("3600", "7200"));
                Assert.Equal(7260, UserWorkStatData.InitSoftData(Env.Alice, "2026-12-01").Run);
            }
            finally
            {
                // Clearing the reply and the file keeps them from reaching other tests.
                Env.Reply(34, null);
                Env.PutFile("\\static\\data\\workstat\\PC-0001\\2026-12-01.xml", (byte[])null);
            }
        }

        [Fact]
        public void WorkStatIsNullWithoutGoodData()
        {
            List<string> dates = new List<string> { "2026-12-01" };
            try
            {
                Env.Reply(34, WorkStatXml);
                Assert.NotNull(UserWorkStatData.InitWsData(new List<string>(), dates));
                // An empty uid list is sent as "*".
                Assert.Equal("*", Sent(34).GetAttribute("uids"));
                Env.Reply(34, null);
                Assert.Null(UserWorkStatData.InitWsData(null, dates));
                Env.Reply(34, "<Other><OS Run=\"1\"/></Other>");
                Assert.Null(UserWorkStatData.InitWsData(new List<string> { Env.Alice }, dates));
                // An s entry without an image attribute makes the whole result null.
                Env.Reply(34, "<WorkStat><OS Run=\"1\"/><Soft><s run=\"5\"/></Soft></WorkStat>");
                Assert.Null(UserWorkStatData.InitWsData(new List<string> { Env.Alice }, dates));

                Assert.Null(UserWorkStatData.InitSoftData(Env.Alice, "1999-01-01"));
                Env.PutFile("\\static\\data\\workstat\\PC-0001\\1999-01-02.xml", "<WorkStat><OS");
                Assert.Null(UserWorkStatData.InitSoftData(Env.Alice, "1999-01-02"));
            }
            finally
            {
                Env.Reply(34, null);
                Env.PutFile("\\static\\data\\workstat\\PC-0001\\1999-01-02.xml", (byte[])null);
            }
        }

        [Fact]
        public void SoftwareSharesAreOverTheRunOfEveryEntry()
        {
            try
            {
                Env.Reply(34, WorkStatXml);
                List<ImReportInfo> shares = ImReportData.WebTimesData(new List<string> { Env.Alice }, new List<string> { "2026-12-01" });
                ImReportInfo a = shares.Single(s => s.ProcessNm == "a.exe");
                // Run is 75 seconds shown as h:mm:ss; WebTimes carries the same 75.
                Assert.Equal(("A2", "00:01:15", 75.0), (a.Des, a.Run, a.WebTimes));
                Assert.Equal(new[] { 75.0, 25.0 }, shares.OrderBy(s => s.ProcessNm).Select(s => s.Rate));
                Env.Reply(34, null);
                Assert.Empty(ImReportData.WebTimesData(new List<string> { Env.Alice }, new List<string> { "2026-12-01" }));
            }
            finally
            {
                Env.Reply(34, null);
            }
        }

        [Fact]
        public void TimeStatFromTheServerKeepsKnownComputers()
        {
            try
            {
                // Only PC-0001 survives: PC-GONE is unknown, PC-0002 has an unreadable Run, and
                // the last u has no UID.
                Env.Reply(35, "<TimeStat><u UID=\"PC-0001\" Run=\"3725\" Idle=\"60\" IM=\"0\" Web=\"7200\"/>" +
                              "<u UID=\"PC-GONE\" Run=\"1\" Idle=\"1\" IM=\"1\" Web=\"1\"/><u UID=\"PC-0002\" Run=\"x\"/><u Run=\"1\"/></TimeStat>");
                TimeStat alice = Assert.Single(TimeStatReport.GetStatXml(new List<string> { "2026-12-01", "2026-12-02" }));
                Assert.Equal("2026-12-01;2026-12-02;", Sent(35).GetAttribute("dates"));
                Assert.Equal(("alice", "研发部", "127.0.0.1"), (alice.Uname, alice.Dept, alice.IP));
                // 3725 s is 1 h 2 min 5 s, and 7200 s is two hours.
                Assert.Equal(new[] { "01:02:05", "00:01:00", "00:00:00", "02:00:00" }, new[] { alice.Run, alice.Idle, alice.Im, alice.Web });
                Env.Reply(35, "<Other/>");
                Assert.Empty(TimeStatReport.GetStatXml(new List<string> { "2026-12-01" }));
            }
            finally
            {
                Env.Reply(35, null);
            }
        }

        [Fact]
        public void TimeStatFromTheDatabaseTakesTheRangeOfEachFlag()
        {
            List<DateTime> dates = EdgeDates();
            try
            {
                // RPT-2's mark 3 has the lowest bit set, so only RPT-1 may appear.
                Env.Sql("INSERT INTO tbl_computer (uid,user_name,dept,ip,mark) VALUES ('RPT-1','r1',@p0,'10.0.0.1',2),('RPT-2','r2',@p0,'10.0.0.2',3)", Env.DevDept);
                for (int i = 0; i < dates.Count; i++)
                {
                    // Noon keeps each record inside its day; RPT-2 gets the same rows so only the
                    // mark separates the two.
                    Env.Sql("INSERT INTO tbl_stat_basic (uid,date,os_run,os_idle,im,web) VALUES ('RPT-1',@p0,@p1,1,2,3),('RPT-2',@p0,1,1,1,1)", dates[i].AddHours(12), 1 << i);
                }
                foreach (int flg in new[] { 0, 1, 2, 3, 4, 9 })
                {
                    // A computer whose mark has the lowest bit set is left out.
                    DataRow row = Assert.Single(TimeStatReport.GetTimeStatInfos(flg).Select("Uid LIKE 'RPT-%'"));
                    Assert.Equal(("RPT-1", "r1", "研发部", "10.0.0.1"), ((string)row["Uid"], (string)row["Uname"], (string)row["Dept"], (string)row["IP"]));
                    // Each date's row weighs 1 << i, so the sum names exactly which dates the flag
                    // took.
                    Assert.Equal(InRange(dates, flg, 7, DateTime.Today.AddMonths(-1)).Sum(i => 1 << i), Convert.ToInt32(row["os_run"]));
                }
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_stat_basic WHERE uid LIKE 'RPT-%'; DELETE FROM tbl_computer WHERE uid LIKE 'RPT-%'");
            }
        }

        [Fact]
        public void TrafficIsSummedPerKnownComputer()
        {
            try
            {
                // Alice has up 1024 and down 2048+1024=3072, so 4KB in total. The grand total,
                // PC-GONE included, is 16384, so Bob's 8192 is 50% and Alice's 4096 is 25%. Rows
                // come largest total first.
                Traffic(Env.Alice, 1024, 2048, DateTime.Today);
                Traffic(Env.Alice, 0, 1024, DateTime.Today);
                Traffic(Env.Bob, 8192, 0, DateTime.Today);
                Traffic("PC-GONE", 4096, 0, DateTime.Today);
                List<TrafficData> rows = TrafficStatReport.GetTrafficData(0);
                Assert.Equal(new[] { Env.Bob, Env.Alice }, rows.Select(r => r.uid));
                Assert.Equal(("bob", "销售部", "8KB", "0KB", "8KB"), (rows[0].name, rows[0].dept, rows[0].up, rows[0].down, rows[0].total));
                Assert.Equal(("1KB", "3KB", "4KB"), (rows[1].up, rows[1].down, rows[1].total));
                // The total of the shares keeps the rows of computers the pool does not know.
                Assert.Equal(new[] { 50.0, 25.0 }, rows.Select(r => r.rate));
            }
            finally
            {
                // Removing the folder gives each traffic test an empty traffic.db; the insert
                // recreates the table.
                Directory.Delete(AppData, true);
            }
        }

        [Fact]
        public void TrafficTakesTheRangeOfEachFlag()
        {
            List<DateTime> dates = EdgeDates();
            try
            {
                for (int i = 0; i < dates.Count; i++)
                {
                    Traffic(Env.Alice, 1 << i, 0, dates[i]);
                }
                // The traffic month starts the day after SQLite's date('now','-1 month'); on 15
                // May that is '…-04-15', so monthFrom is 16 April.
                DateTime monthFrom = DateTime.Parse((string)Sqlite(TrafficDb, "SELECT date('now','-1 month')")).AddDays(1);
                foreach (int flg in new[] { 0, 1, 2, 3, 4 })
                {
                    Assert.Equal(InRange(dates, flg, 7, monthFrom).Sum(i => 1 << i), TrafficStatReport.GetTrafficData(flg).Single(r => r.uid == Env.Alice).totalTmp);
                }

                // On 31 March the previous month is February, from its first day.
                foreach (string day in new[] { "2027-01-29", "2027-01-31", "2027-02-01", "2027-02-28", "2027-03-01" })
                {
                    // Only 1 and 28 February weigh 1 and the edge days around them weigh 100, so a
                    // total of 2 proves exactly February was taken.
                    Traffic(Env.Bob, day == "2027-02-01" || day == "2027-02-28" ? 1 : 100, 0, DateTime.Parse(day));
                }
                // Noon leaves half a day before the running clock could carry DateTime.Now past 31
                // March.
                SetNow(new DateTime(2027, 3, 31, 12, 0, 0));
                Assert.Equal(2, TrafficStatReport.GetTrafficData(4).Single(r => r.uid == Env.Bob).totalTmp);
            }
            finally
            {
                TimeZoneInfo.ClearCachedData();
                Directory.Delete(AppData, true);
            }
        }

        [Fact]
        public void ImCountsComeFromTheDownloadedDatabase()
        {
            // The database is built outside AppData so it can be uploaded as bytes and still
            // survive the folder's removal.
            string made = AppData + "-imstat.db";
            List<string> dates = new List<string> { "2026-12-01", "2026-12-02" };
            try
            {
                // In the two dates Alice has 30+30=60 and Bob only 40; 3 December is outside them
                // and PC-GONE is dropped, so the rates are 60/100 and 40/100.
                Sqlite(made, "CREATE TABLE imcount (date TEXT, uid TEXT, count INTEGER);" +
                             "INSERT INTO imcount VALUES ('2026-12-01',@p0,30),('2026-12-02',@p0,30),('2026-12-02',@p1,40)," +
                             "('2026-12-03',@p1,100),('2026-12-01','PC-GONE',500)", Env.Alice, Env.Bob);
                Env.PutFile("\\static\\data\\imstat.db", File.ReadAllBytes(made));
                Assert.True(ImReport.DownloadImDb());
                List<WebTimesInfo> rows = ImReport.ImTimesData(dates).OrderBy(r => r.Uid).ToList();
                Assert.Equal(new[] { Env.Alice, Env.Bob }, rows.Select(r => r.Uid));
                Assert.Equal(("alice", "研发部", "127.0.0.1"), (rows[0].Uname, rows[0].Dept, rows[0].Ip));
                Assert.Equal(new[] { 60.0, 40.0 }, rows.Select(r => r.WebTimes));
                // Computers the pool does not know count neither as rows nor in the total.
                Assert.Equal(new[] { 60.0, 40.0 }, rows.Select(r => r.Rate));

                // A failed download leaves no old copy behind.
                Env.PutFile("\\static\\data\\imstat.db", (byte[])null);
                // With the server file gone the download fails, and the next line checks that no
                // stale rows remain.
                Assert.False(ImReport.DownloadImDb());
                Assert.Empty(ImReport.ImTimesData(dates));
            }
            finally
            {
                Env.PutFile("\\static\\data\\imstat.db", (byte[])null);
                File.Delete(made);
                Directory.Delete(AppData, true);
            }
        }

        [Fact]
        public void WebVisitsAreCountedPerComputerAndDomain()
        {
            // The first day of the month before last, at 10:00, falls in flag 4's range.
            DateTime day = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-2).AddHours(10);
            try
            {
                Env.Sql("INSERT INTO tbl_computer (uid,user_name,dept,ip,mark) VALUES ('RPT-1','r1',@p0,'10.0.0.1',0),('RPT-2','r2',@p1,'10.0.0.2',0)", Env.DevDept, Env.SalesDept);
                // The http, https and bare forms all count under the same domain. RPT-9 has no
                // computer row: it is left out per computer but counted in DomainCount, which
                // gives a.rpt.example 4.
                Env.Sql("INSERT INTO tbl_webrecord (uid,url,date) VALUES ('RPT-1','http://a.rpt.example/x',@p0),('RPT-1','https://a.rpt.example/y',@p0)," +
                        "('RPT-1','b.rpt.example',@p0),('RPT-2','http://a.rpt.example/z',@p0),('RPT-9','http://a.rpt.example/q',@p0)", day);

                List<WebTimesInfo> visits = WebStatReport.WebTimesData(4).Where(w => w.Uid.StartsWith("RPT-")).OrderBy(w => w.Uid).ToList();
                Assert.Equal(new[] { "RPT-1", "RPT-2" }, visits.Select(w => w.Uid));
                Assert.Equal(("r1", "研发部", "10.0.0.1"), (visits[0].Uname, visits[0].Dept, visits[0].Ip));
                Assert.Equal(new[] { 3.0, 1.0 }, visits.Select(w => w.WebTimes));
                Assert.Equal(new[] { 75.0, 25.0 }, visits.Select(w => w.Rate));
                Assert.Equal(new[] { 3.0, 1.0 }, WebStatReport.ImTimesData(4).Where(w => w.Uid.StartsWith("RPT-")).OrderBy(w => w.Uid).Select(w => w.WebTimes));

                List<WebTimesInfo> flow = WebStatReport.AccessFlow(4, "RPT-1").OrderBy(w => w.Domain).ToList();
                Assert.Equal(new[] { "a.rpt.example", "b.rpt.example" }, flow.Select(w => w.Domain));
                Assert.Equal(new[] { 2.0, 1.0 }, flow.Select(w => w.WebTimes));
                // RPT-1 went to a twice and b once: 2/3 and 1/3.
                Assert.Equal(new[] { 66.7, 33.3 }, flow.Select(w => Math.Round(w.Rate, 1)));
                Assert.Equal(new[] { 4.0, 1.0 }, WebStatReport.DomainCount(4).Where(w => w.Domain.EndsWith(".rpt.example")).OrderBy(w => w.Domain).Select(w => w.WebTimes));

                DateTime mindate = DateTime.MaxValue;
                // The department filter leaves RPT-1's three visits. mindate starts at MaxValue so
                // the report can only lower it.
                List<WebTimesInfo> month = WebStatReport.GetWebsReport(new List<string> { day.ToString("yyyy-MM") }, Env.DevDept, 0, ref mindate);
                Assert.Equal(3.0, Assert.Single(month, w => w.Uid.StartsWith("RPT-")).WebTimes);
                Assert.True(mindate <= day);
                Assert.Single(WebStatReport.GetWebsReport(new List<string> { day.ToString("yyyy-MM") }, null, 1, ref mindate));
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_webrecord WHERE uid LIKE 'RPT-%'; DELETE FROM tbl_computer WHERE uid LIKE 'RPT-%'");
            }
        }

        [Fact]
        public void WebVisitsTakeTheRangeOfEachFlag()
        {
            List<DateTime> dates = EdgeDates();
            DateTime today = DateTime.Today, first = today.AddDays(1 - today.Day);
            // 0 today, 1 yesterday, 2 eight days, 3 last month, 4 the month before last.
            Func<DateTime, bool>[] inRange = { d => d == today, d => d == today.AddDays(-1), d => d >= today.AddDays(-7),
                d => d < first && d >= first.AddMonths(-1), d => d < first.AddMonths(-1) && d >= first.AddMonths(-2) };
            try
            {
                Env.Sql("INSERT INTO tbl_computer (uid,user_name,dept,ip,mark) VALUES ('RPT-1','r1',@p0,'10.0.0.1',0)", Env.DevDept);
                foreach (DateTime date in dates)
                {
                    Env.Sql("INSERT INTO tbl_webrecord (uid,url,date) VALUES ('RPT-1','http://rpt.example/p',@p0)", date.AddHours(12));
                }
                foreach (int flg in new[] { 0, 1, 2, 3, 4 })
                {
                    double count = dates.Count(inRange[flg]);
                    Assert.Equal(count, WebStatReport.WebTimesData(flg).Single(w => w.Uid == "RPT-1").WebTimes);
                    Assert.Equal(count, WebStatReport.ImTimesData(flg).Single(w => w.Uid == "RPT-1").WebTimes);
                    Assert.Equal(count, Assert.Single(WebStatReport.AccessFlow(flg, "RPT-1")).WebTimes);
                    Assert.Equal(count, WebStatReport.DomainCount(flg).Single(w => w.Domain == "rpt.example").WebTimes);
                }
                // The monthly report takes a record of any of the months given.
                DateTime mindate = DateTime.MaxValue;
                List<string> months = new List<string> { first.AddMonths(-1).ToString("yyyy-MM"), first.AddMonths(-2).ToString("yyyy-MM") };
                // The monthly report sums both given months, the ranges of flags 3 and 4.
                Assert.Equal(dates.Count(inRange[3]) + dates.Count(inRange[4]), WebStatReport.GetWebsReport(months, null, 0, ref mindate).Single(w => w.Uid == "RPT-1").WebTimes);
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_webrecord WHERE uid LIKE 'RPT-%'; DELETE FROM tbl_computer WHERE uid LIKE 'RPT-%'");
            }
        }
    }
}

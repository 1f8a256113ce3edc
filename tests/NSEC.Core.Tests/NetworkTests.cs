using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using NSEC.Core.Models.NetManagement;
using NSEC.Core.Models.Operations;
using NSEC.Core.Util;
using Xunit;

namespace NSEC.Core.Tests
{
    /// <summary>
    /// Network management and operations through the server: N1–N7 of the jobs.
    /// </summary>
    public class NetworkTests
    {
        private const string WebsUri = "\\static\\config\\webs.xml";

        /// <summary>
        /// Forces the shared set-up before any test in this class runs.
        /// </summary>
        public NetworkTests()
        {
            Env.Init();
        }

        private static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        [Fact]
        public void PolicyCodecsRoundTrip()
        {
            Assert.Equal(new[] { "赌博", "游戏" }, KeywordsData.GetKeywords(KeywordsData.CreateXml(new[] { "赌博", "游戏" })));

            Assert.Contains("<MailClosure><item account=\"a@x.cn\" /><item account=\"b@x.cn\" /></MailClosure>",
                Decode(new MailClosureData().CreateXml(new List<string> { "a@x.cn", "b@x.cn" })));

            // FromOn is left unset and reads back as "0".
            MailCtrlData mail = MailCtrl.GetMailCtrlData(MailCtrl.CreateXml(new MailCtrlData { ToOn = "1", To = "boss@x.cn", From = "me@x.cn" }));
            Assert.Equal(new[] { "1", "boss@x.cn", "0", "me@x.cn" }, new[] { mail.ToOn, mail.To, mail.FromOn, mail.From });

            // ref arguments need a value before the call.
            short type = 0;
            string times = null;
            NettimeData.GetNettimeInfos(NettimeData.CreateXml(2, "08:00-12:00;"), ref type, ref times);
            Assert.Equal(2, type);
            Assert.Equal("08:00-12:00;", times);

            TrafficCtrlInfo ctrl = TrafficCtrlData.GetTrafficCtrl(TrafficCtrlData.CreateXml(new TrafficCtrlInfo { on = 1, time = 5, down = 100, up = 50 }));
            Assert.Equal(new[] { 1, 5, 100, 50 }, new[] { ctrl.on, ctrl.time, ctrl.down, ctrl.up });

            ExternalFileData file = new ExternalFileData { Chat = "1", Mail = "1", Sizelimit = "1", SizeStart = 1.5m, SizeEnd = 20, TypeFlg = "1", FileType = ".doc;" };
            file.OtherDetails.Add("ftp.exe");
            // Read back where the decimal separator is a comma.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 1.5 as "1,5", so SizeStart only survives if the reader does not use the
            // current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            ExternalFileData fileRead;
            try
            {
                fileRead = ExternalFile.GetScSettingData(ExternalFile.CreateXml(file));
            }
            finally
            {
                // Restored on this thread even on failure, so later tests keep their culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // Browser and Others are left unset and read back as "0".
            Assert.Equal(new[] { "1", "0", "1", "0", "1", "1", ".doc;" },
                new[] { fileRead.Chat, fileRead.Browser, fileRead.Mail, fileRead.Others, fileRead.Sizelimit, fileRead.TypeFlg, fileRead.FileType });
            Assert.Equal(1.5m, fileRead.SizeStart);
            Assert.Equal(20m, fileRead.SizeEnd);
            Assert.Equal(new[] { "ftp.exe" }, fileRead.OtherDetails);

            WebSelectedInfo web = WebsiteLibData.GetWebInfos(WebsiteLibData.CreateWebAdditional(
                new WebSelectedInfo { name = "游戏", keyword = "game.cn", livetime = "7", type = "1" }));
            Assert.Equal(new[] { "游戏", "game.cn", "7", "1" }, new[] { web.name, web.keyword, web.livetime, web.type });

            DisAdditional extra = GetDistributionData.GetAdditional(GetDistributionData.CreateXml(
                new DisAdditional { note = "1", msg = "请安装", execute = "1", cmd = "setup.exe /s" }));
            Assert.Equal(new[] { "1", "请安装", "1", "setup.exe /s" }, new[] { extra.note, extra.msg, extra.execute, extra.cmd });
        }

        [Fact]
        public void LiveTrafficKeepsOnlyKnownComputers()
        {
            try
            {
                // Bytes are shown in binary units: 2621440 is 2.5MB/S, 10240 is 10KB/S, 3145728 is
                // 3MB and 524288 is 512KB.
                Env.Reply(NSTPCommand.TS_CMD_GET_TRAFFIC_MONITOR, "<netTrafficDtoes>" +
                    $"<netTrafficDto uid=\"{Env.Alice}\" ip=\"127.0.0.1\" down=\"2621440\" up=\"10240\" totalDown=\"3145728\" totalUp=\"524288\"/>" +
                    "<netTrafficDto uid=\"PC-9999\" ip=\"127.0.0.9\" down=\"1\" up=\"1\"/>" +
                    "<netTrafficDto ip=\"127.0.0.2\"/></netTrafficDtoes>");
                List<RealTimeNetTrafficData> list = new RealTimeNetTraffic().NetList;
                // Three entries give two rows; the second shows "-" for uid and name and 0KB/S
                // down.
                Assert.Equal(2, list.Count);
                Assert.Equal(new[] { "alice", "127.0.0.1", "2.5MB/S", "10KB/S", "3MB", "512KB" },
                    new[] { list[0].userName, list[0].ip, list[0].down, list[0].up, list[0].totalDown, list[0].totalUp });
                Assert.Equal(new[] { "-", "-", "0KB/S" }, new[] { list[1].UID, list[1].userName, list[1].down });

                // An empty body and an error reply both give an empty list.
                Env.Reply(NSTPCommand.TS_CMD_GET_TRAFFIC_MONITOR, "");
                Assert.Empty(new RealTimeNetTraffic().NetList);
                Env.Reply(NSTPCommand.TS_CMD_GET_TRAFFIC_MONITOR, null);
                Assert.Empty(new RealTimeNetTraffic().NetList);
            }
            finally
            {
                Env.Reply(NSTPCommand.TS_CMD_GET_TRAFFIC_MONITOR, null);
            }
        }

        [Fact]
        public void OneComputersSpeedIsPolled()
        {
            UserNetTraffic traffic = UserNetTraffic.GetInstance();
            double down = -1, up = -1;
            try
            {
                // Values are shown divided by 1024: 2048 reads as 2, 1024 as 1.
                Env.Reply(NSTPCommand.TS_CMD_GET_USER_TRAFFIC_MONITOR, "<netTrafficDto down=\"2048\" up=\"1024\"/>");
                traffic.InitUserTraffic(Env.Alice);
                // Polling runs apart from this thread, so the result is waited for for up to 10
                // seconds.
                Assert.True(SpinWait.SpinUntil(() => { traffic.GetUserNetTraffic(ref down, ref up); return down == 2 && up == 1; }, 10000));
                // The stub keeps the uid of the last request in a ".uid" file beside it.
                Assert.Equal(Env.Alice, File.ReadAllText(Env.Stub.RequestPath(NSTPCommand.TS_CMD_GET_USER_TRAFFIC_MONITOR + ".uid")));

                // With the reply removed, the request errors and both speeds read 0.
                Env.Reply(NSTPCommand.TS_CMD_GET_USER_TRAFFIC_MONITOR, null);
                traffic.InitUserTraffic(Env.Alice);
                Assert.True(SpinWait.SpinUntil(() => { traffic.GetUserNetTraffic(ref down, ref up); return down == 0 && up == 0; }, 10000));

                // Polls come every five seconds: after a second for one in flight, none may follow.
                traffic.DestroyUserTraffic();
                Thread.Sleep(1000);
                Env.ClearRequest(NSTPCommand.TS_CMD_GET_USER_TRAFFIC_MONITOR);
                Thread.Sleep(5500);
                Assert.Null(Env.Request(NSTPCommand.TS_CMD_GET_USER_TRAFFIC_MONITOR));
            }
            finally
            {
                // Stopped again here in case an assert failed before polling was stopped above.
                traffic.DestroyUserTraffic();
                Env.Reply(NSTPCommand.TS_CMD_GET_USER_TRAFFIC_MONITOR, null);
            }
        }

        [Fact]
        public void WebBanListIsSavedPerComputer()
        {
            // The uids are not in tbl_computer; saving does not need them there.
            DataTable users = new DataTable();
            users.Columns.Add("UID");
            users.Rows.Add("NET-WB-1");
            users.Rows.Add("NET-WB-2");
            try
            {
                Assert.Equal(0, WebBanData.webbanlistModify(users, "游戏", "game.cn", "7", 0));
                // Saving again replaces each computer's list, so NET-WB-2 keeps only this entry.
                Assert.Equal(0, WebBanData.webbanlistModify(users, "购物", "shop.cn", "30", 1));
                DataTable rows = WebBanData.GetWebbanIDData("NET-WB-2").Tables[0];
                Assert.Equal(1, rows.Rows.Count);
                Assert.Equal(new object[] { "购物", "shop.cn", "30", 1 },
                    new[] { rows.Rows[0]["classname"], rows.Rows[0]["keywords"], rows.Rows[0]["livetime"], rows.Rows[0]["blackorwhite"] });

                DataTable noUid = new DataTable();
                noUid.Columns.Add("ID");
                noUid.Rows.Add("NET-WB-3");
                // A table without a UID column is refused with 1.
                Assert.Equal(1, WebBanData.webbanlistModify(noUid, "游戏", "game.cn", "7", 0));
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_webbanlist WHERE uid LIKE 'NET-WB-%';");
            }
        }

        [Fact]
        public void WebsiteLibraryIsFetchedResolvedAndPublished()
        {
            // The store file, the local copy and the master port are all put back afterwards.
            string local = Path.Combine(AppProfile.ConfigDir, "webs.xml");
            byte[] stored = Env.GetFile(WebsUri);
            byte[] kept = File.Exists(local) ? File.ReadAllBytes(local) : null;
            int master = AppProfile.MasterPort;
            try
            {
                // "游戏" appears twice: categories are listed once, in first-seen order, and sites
                // are grouped by category, giving 1, 3, 2.
                Env.PutFile(WebsUri, "<Webs><Category name=\"游戏\"><item id=\"1\" name=\"4399\" keyword=\"4399.com\"/></Category>" +
                    "<Category name=\"购物\"><item id=\"2\" name=\"淘宝\" keyword=\"taobao.com\"/></Category>" +
                    "<Category name=\"游戏\"><item id=\"3\" name=\"7k7k\" keyword=\"7k7k.com\"/></Category></Webs>");
                Assert.True(WebsiteLibData.GetWebLib());
                WebsiteLibData lib = new WebsiteLibData();
                Assert.Equal(new[] { "游戏", "购物" }, lib.GetWebTypeData());
                Assert.Equal(new[] { "1", "3", "2" }, WebsiteLibData.DrawselfwebsList().Select(w => w.id));
                // Empty entries between the ';' are skipped and the ids keep their order.
                List<WebSelectedInfo> chosen = lib.GetWebInfo(";3;;2");
                Assert.Equal(new[] { "7k7k", "淘宝" }, chosen.Select(w => w.name));

                chosen.Add(new WebSelectedInfo { type = "新闻", name = "新浪", keyword = "sina.com", id = "4" });
                Assert.Equal(0, lib.CreateXmlFile(chosen));
                // The published store file matches the local one byte for byte.
                Assert.Equal(File.ReadAllBytes(local), Env.GetFile(WebsUri));
                Assert.Equal(new[] { "游戏", "购物", "新闻" }, lib.GetWebTypeData());

                // The port is taken and released, so nothing listens on it and publishing fails
                // with 1.
                TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                AppProfile.MasterPort = ((IPEndPoint)closed.LocalEndpoint).Port;
                closed.Stop();
                Assert.Equal(1, lib.CreateXmlFile(chosen));
            }
            finally
            {
                AppProfile.MasterPort = master;
                // A null copy deletes the store file again.
                Env.PutFile(WebsUri, stored);
                if (kept == null)
                {
                    File.Delete(local);
                }
                else
                {
                    File.WriteAllBytes(local, kept);
                }
            }
        }

        [Fact]
        public void NoticeIsPushedToTheChosenComputers()
        {
            // Cleared so the request read below comes from this push.
            Env.ClearRequest(NSTPCommand.TS_COMMAND_VSM_SET_BULLETIN);
            ClientNotify.PushClientNotify(3, new List<string> { Env.Alice, Env.Bob });
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Env.Request(NSTPCommand.TS_COMMAND_VSM_SET_BULLETIN));
            Assert.Equal("3", doc.DocumentElement.GetAttribute("mask"));
            Assert.Equal(new[] { Env.Alice, Env.Bob }, doc.SelectNodes("terminals/terminal").Cast<XmlElement>().Select(e => e.GetAttribute("uid")));
        }

        [Fact]
        public void DistributionTasksShowTheirRateAndProgress()
        {
            // 3145728 bytes shows as "3MB".
            DistributionData task = new DistributionData
            {
                Guid = "NET-D-1", Name = "补丁", Type = DistributionType.Patch, RawName = "kb1.exe", DstPath = "C:\\tmp",
                Uids = Env.Alice + ";" + Env.Carol + ";", Icon16 = new byte[] { 1, 2 }, Size = 3145728
            };
            try
            {
                Assert.Equal(1, GetDistributionData.UpdateTasks(task));
                // Alice got it from Bob and finished; Bob's row has no source; Carol's has
                // 'FFFFFF'. Both Bob and Carol read as "服务器", and only Alice's row has an end
                // time.
                Env.Sql("INSERT INTO tbl_om_distribution_process (guid,uid,state,source,end_time) VALUES " +
                        "(@p0,@p1,2,@p2,NOW()),(@p0,@p3,1,NULL,NULL),(@p0,@p2,1,'FFFFFF',NULL);", task.Guid, Env.Alice, Env.Bob, Env.Carol);
                DistributionData read = GetDistributionData.GetAllDatas().Single(d => d.Guid == task.Guid);
                Assert.Equal(new[] { Env.Alice, Env.Carol }, read.UidList);
                // Reads 50 with Alice's row at state 2 and Carol's at 1.
                Assert.Equal(50, read.Rate);
                Assert.Equal(new[] { "补丁", "分发补丁", "3MB", "kb1.exe" }, new[] { read.Name, read.TypeDes, read.SizeDes, read.FileName });
                Assert.Equal(task.Icon16, read.Icon16);

                List<DistributionProcessData> progress = DistributionProcessInfo.GetProcesses(task.Guid);
                Assert.Equal(new[] { "bob", "服务器", "服务器" }, progress.Select(p => p.FileSource));
                Assert.Equal(new[] { false, true, true }, progress.Select(p => p.EndTime == string.Empty));

                // "*" is expanded, here to Alice and Bob, and the call returns 2.
                task.Uids = "*";
                Assert.Equal(2, GetDistributionData.UpdateTasks(task));
                read = GetDistributionData.GetAllDatas().Single(d => d.Guid == task.Guid);
                Assert.Equal(new[] { Env.Alice, Env.Bob }, read.UidList.OrderBy(u => u));

                task.Icon16 = null;
                // Without an icon the task is refused with -1.
                Assert.Equal(-1, GetDistributionData.UpdateTasks(task));
            }
            finally
            {
                // Both tables are cleared, since the rows above go in outside UpdateTasks.
                Env.Sql("DELETE FROM tbl_om_distribution WHERE guid = @p0; DELETE FROM tbl_om_distribution_process WHERE guid = @p0;", task.Guid);
            }
        }
    }
}

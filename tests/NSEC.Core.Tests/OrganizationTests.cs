using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using NSEC.Core.Models.DLP;
using NSEC.Core.Models.Operations;
using NSEC.Core.Models.Organization;
using NSEC.Core.Models.Others;
using NSEC.Core.Models.Service;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;
using Xunit;

namespace NSEC.Core.Tests
{
    /// <summary>
    /// Organisation, console data and pop-ups: O1–O12 of the jobs.
    /// </summary>
    public class OrganizationTests
    {
        /// <summary>
        /// A uid of its own, so the test can insert and delete its computer row without touching
        /// the shared fixture computers.
        /// </summary>
        private const string Pc = "PC-ORG-1";

        public OrganizationTests()
        {
            // xUnit builds a new instance for every test, so this runs before each one.
            Env.Init();
        }

        [Fact]
        public void DepartmentsAreListedReadEditedAndAdded()
        {
            try
            {
                // Insert reports success as 0, not as a row count.
                Assert.Equal(0, DivInfoSettingData.tblDeptInsert("mgr", "测试部", "note", "010-1234567"));
                string id = (string)Env.Scalar("SELECT id FROM tbl_dept WHERE dept_name='测试部'");
                Assert.True(Guid.TryParse(id, out _));
                Assert.Contains(DivInfoSettingData.GetDepts().Rows.Cast<DataRow>(), r => (string)r["id"] == id);

                // Update returns the affected row count: 1 here, 0 for an unknown id. It changes
                // name and parent only, so the manager set on insert survives.
                Assert.Equal(1, DivInfoSettingData.Dept_Update(Env.RootDept, "测试二部", id));
                DataRow row = DivInfoSettingData.GetDeptInfo(id).Tables[0].Rows[0];
                Assert.Equal("测试二部", row["dept_name"]);
                Assert.Equal(Env.RootDept, row["parent"]);
                Assert.Equal("mgr", row["dept_manager"]);
                Assert.Equal(0, DivInfoSettingData.Dept_Update(Env.RootDept, "x", "no-such-dept"));
            }
            finally
            {
                // Both names are removed because the test can fail before or after the rename.
                Env.Sql("DELETE FROM tbl_dept WHERE dept_name IN ('测试部','测试二部')");
            }
        }

        [Fact]
        public void ComputersAreRenamedMovedMarkedAndDeleted()
        {
            try
            {
                // Starts with mark 128 so the next step shows the bit is added: 128 | 64 = 192,
                // not replaced by 64.
                Env.Sql("INSERT INTO tbl_computer (uid,user_name,dept,mark) VALUES (@p0,'old',@p1,128)", Pc, Env.DevDept);
                Assert.Equal(1, UserInfoSettingData.SetUserInfo(Pc, "new", Env.SalesDept));
                Assert.Equal(0, UserInfoSettingData.TerminalSet(Pc, 64));
                Assert.Equal(192, Convert.ToInt32(Env.Scalar("SELECT mark FROM tbl_computer WHERE uid=@p0", Pc)));
                Assert.Equal(Env.SalesDept, Env.Scalar("SELECT dept FROM tbl_computer WHERE uid=@p0", Pc));

                // Old and new values match, so there is nothing to change and the batch returns
                // -1.
                PCsInfoData same = new PCsInfoData { Uid = Pc, Dept = "销售部", DeptN = "销售部", Uname = "new", UnameN = "new" };
                Hashtable divs = new Hashtable { { "销售部", Env.SalesDept } };
                Assert.Equal(-1, UserInfoSettingData.BatchModifyUsers(new List<PCsInfoData> { same }, divs));
                // A department name mapped to "" is created by the batch, and the new id is
                // written back into this table.
                divs["新建部"] = "";
                PCsInfoData moved = new PCsInfoData { Uid = Pc, Dept = "销售部", DeptN = "新建部", Uname = "new", UnameN = "newer" };
                Assert.True(UserInfoSettingData.BatchModifyUsers(new List<PCsInfoData> { moved }, divs) > 0);
                string dept = (string)Env.Scalar("SELECT id FROM tbl_dept WHERE dept_name='新建部'");
                Assert.Equal(dept, divs["新建部"]);
                Assert.Equal(dept, Env.Scalar("SELECT dept FROM tbl_computer WHERE uid=@p0", Pc));
                Assert.Equal("newer", Env.Scalar("SELECT user_name FROM tbl_computer WHERE uid=@p0", Pc));

                // The second delete finds no row and returns 0.
                Assert.Equal(1, UserInfoSettingData.TerminalDel(Pc));
                Assert.Equal(0, UserInfoSettingData.TerminalDel(Pc));
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_computer WHERE uid=@p0", Pc);
                Env.Sql("DELETE FROM tbl_dept WHERE dept_name='新建部'");
            }
        }

        [Fact]
        public void PcDetailsMergeTheDownloadWithThePool()
        {
            try
            {
                // PC-ELSEWHERE is not in the pool and must not appear. Alice's flags are "1"/"0"
                // and her RTS is empty, which show as "开启", "关闭" and "-".
                Env.PutFile("\\static\\data\\pcinfo.db", $"<PCsInfo><PC uid=\"{Env.Alice}\" pc=\"alice-pc\" mac=\"00-11\" PF=\"1\" FS=\"0\" RTS=\"\"/>" +
                                                         "<PC uid=\"PC-ELSEWHERE\" pc=\"x\"/></PCsInfo>");
                Assert.True(PCsInfo.DownPCsinfo());
                List<PCsInfoData> list = PCsInfo.GetPCsInfo();
                // The list is driven by the pool, not by the download. Bob has no entry in the
                // file and gets "-" fields.
                Assert.Equal(new[] { Env.Alice, Env.Bob, Env.Carol }, list.Select(p => p.Uid).OrderBy(u => u));
                PCsInfoData alice = list.Single(p => p.Uid == Env.Alice);
                Assert.Equal(new[] { "alice-pc", "00-11", "开启", "关闭", "-", "-", "研发部", "研发部", "alice" },
                    new[] { alice.Pc, alice.Mac, alice.Pf, alice.Fs, alice.Rts, alice.Age, alice.Dept, alice.DeptN, alice.UnameN });
                Assert.Equal("-", list.Single(p => p.Uid == Env.Bob).Pc);
            }
            finally
            {
                // The cast picks the byte[] overload. A bare null would be ambiguous with the
                // string overload.
                Env.PutFile("\\static\\data\\pcinfo.db", (byte[])null);
            }
        }

        [Fact]
        public void ComputerDocumentsAreRead()
        {
            string dir = "\\static\\data\\computer\\" + Env.Alice + "\\";
            try
            {
                // active_status 0 gives the offline text with offline_time. StatInfo has no mail
                // attribute, so Mail reads "0".
                Env.PutFile(dir + "monitor.xml", "<computerDto user_name=\"alice\"><SysInfo cpu=\"i5\" ram=\"8G\" os=\"Linux\" pc_name=\"pc1\" ip=\"127.0.0.1\"/>" +
                                                 "<OtherInfo version=\"3.1\" active_status=\"0\" offline_time=\"2026-12-12 09:00\"/><StatInfo web_risk_count=\"3\" leak_count=\"1\"/></computerDto>");
                // Two policy ids are listed, but only one comes back as a row.
                Env.PutFile(dir + "policy.xml", $"<policyDtoes><policy policyId=\"4\" uid=\"{Env.Alice}\"/><policy policyId=\"23\" uid=\"{Env.Alice}\"/></policyDtoes>");
                Env.PutFile(dir + "software.xml", "<software><item name=\"editor\" version=\"1.0\" publisher=\"p\"/></software>");
                // The nested i5 item becomes its own row after CPU, with ParentName "1". Top-level
                // items have "".
                Env.PutFile(dir + "hardware.xml", "<root><item name=\"CPU\"><item name=\"i5\"/></item><item name=\"Disk\"/></root>");
                // free = 1 GiB and total = 4 GiB give 1.0, 4.0 and a used share of (4 − 1) / 4 =
                // 75.0.
                Env.PutFile(dir + "disk.xml", "<DiskInfo><disk name=\"C:\" type=\"NTFS\" sys=\"1\" free=\"1073741824\" total=\"4294967296\"/></DiskInfo>");

                BasicInfo basic = UserInfo.GetUserBasicInfo(Env.Alice);
                Assert.Equal(new[] { "alice", "i5", "8G", "Linux", "pc1", "127.0.0.1", "3.1", "离线 (离线时间: 2026-12-12 09:00)", "3", "1", "0" },
                    new[] { basic.user, basic.cpu, basic.ram, basic.os, basic.pcName, basic.ip, basic.version, basic.state, basic.Web, basic.Leak, basic.Mail });

                UserInfo info = new UserInfo();
                DataTable policies = info.GetPolicyInfo(Env.Alice);
                Assert.Equal("网站黑名单", policies.Rows.Cast<DataRow>().Single()["policyName"]);
                DataRow soft = info.GetSoftInfo(Env.Alice).Rows[0];
                // The fourth column has no source attribute and stays "".
                Assert.Equal(new object[] { "editor", "1.0", "p", "" }, soft.ItemArray);
                DataTable hardware = info.GetHardware(Env.Alice);
                Assert.Equal(new[] { "CPU", "i5", "Disk" }, hardware.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
                Assert.Equal(new[] { "", "1", "" }, hardware.Rows.Cast<DataRow>().Select(r => r["ParentName"].ToString()));
                DataRow disk = info.GetDiskInfo(Env.Alice).Rows[0];
                Assert.Equal(new object[] { "C:", "NTFS", "1", 1.0, 4.0, 75.0 }, disk.ItemArray);

                // active_status 1 shows plain "在线" with no time.
                Env.PutFile(dir + "monitor.xml", "<computerDto><OtherInfo active_status=\"1\"/></computerDto>");
                Assert.Equal("在线", UserInfo.GetUserBasicInfo(Env.Alice).state);
                Env.PutFile(dir + "policy.xml", "<policyDtoes/>");
                Env.PutFile(dir + "software.xml", "<software/>");
                // An empty document yields null, not an empty table.
                Assert.Null(info.GetPolicyInfo(Env.Alice));
                Assert.Null(info.GetSoftInfo(Env.Alice));
            }
            finally
            {
                foreach (string name in new[] { "monitor", "policy", "software", "hardware", "disk" })
                {
                    Env.PutFile(dir + name + ".xml", (byte[])null);
                }
            }
        }

        [Fact]
        public void MissingOrBrokenDownloadsGiveTheEmptyResult()
        {
            string dir = "\\static\\data\\computer\\" + Env.Bob + "\\";
            try
            {
                // With no file, the download reports false, yet the list is empty rather than
                // null.
                Env.PutFile("\\static\\data\\pcinfo.db", (byte[])null);
                Assert.False(PCsInfo.DownPCsinfo());
                Assert.Empty(PCsInfo.GetPCsInfo());

                UserInfo info = new UserInfo();
                // Every per-computer reader returns null when its file is missing.
                Assert.Null(UserInfo.GetUserBasicInfo(Env.Bob));
                Assert.Null(info.GetPolicyInfo(Env.Bob));
                Assert.Null(info.GetSoftInfo(Env.Bob));
                Assert.Null(info.GetHardware(Env.Bob));
                Assert.Null(info.GetDiskInfo(Env.Bob));
                // Truncated XML must also give null rather than throw.
                Env.PutFile(dir + "disk.xml", "<DiskInfo><disk");
                Assert.Null(info.GetDiskInfo(Env.Bob));

                // Sessions use an empty list, not null, for both missing and broken files.
                Assert.Empty(PCSession.GetSessionInfo(Env.Bob));
                Env.PutFile("\\static\\data\\sessions\\" + Env.Bob + ".dat", "<sessions><session");
                Assert.Empty(PCSession.GetSessionInfo(Env.Bob));
            }
            finally
            {
                Env.PutFile(dir + "disk.xml", (byte[])null);
                Env.PutFile("\\static\\data\\sessions\\" + Env.Bob + ".dat", (byte[])null);
            }
        }

        [Fact]
        public void DeptLicencesAreSent()
        {
            LicensesDept.SendAuth(new List<LicensesDept> { new LicensesDept { key = Env.DevDept, value = "研发部", nisAlready = 2, desAlready = 1 } });
            XmlDocument doc = new XmlDocument();
            // The request sent to the server is read back. Item uid is the department key, and
            // nis/des carry nisAlready/desAlready.
            doc.LoadXml(Env.Request(58));
            XmlElement item = (XmlElement)doc.SelectSingleNode("auth/item");
            Assert.Equal(new[] { Env.DevDept, "2", "1" }, new[] { item.GetAttribute("uid"), item.GetAttribute("nis"), item.GetAttribute("des") });
        }

        [Fact]
        public void SessionsAreReadFromTheDownload()
        {
            string uri = "\\static\\data\\sessions\\" + Env.Alice + ".dat";
            try
            {
                // The comment node must not count as a session. A session with only pid gets ""
                // for user.
                Env.PutFile(uri, "<sessions><session pid=\"10\" sid=\"1\" port=\"3389\" user=\"alice\"/><!-- x --><session pid=\"11\"/></sessions>");
                List<SessionInfo> sessions = PCSession.GetSessionInfo(Env.Alice);
                Assert.Equal(2, sessions.Count);
                Assert.Equal(new[] { "10", "1", "3389", "alice" }, new[] { sessions[0].PID, sessions[0].SessionID, sessions[0].Port, sessions[0].UserName });
                Assert.Equal("", sessions[1].UserName);
            }
            finally
            {
                Env.PutFile(uri, (byte[])null);
            }
        }

        [Fact]
        public void BrandingComesFromResources()
        {
            ResText text = ResData.GetResText();
            Assert.Equal("NSEC", text.ProductName);
            Assert.Equal("NSEC", text.CopyRightEN);
            Assert.StartsWith("NSEC", text.License);
            foreach (Image image in new[] { ResData.GetLogonBanner(), ResData.GetSplashImage(), ResData.GetAboutImage(),
                                            ResData.GetAboutBannerImage(), ResData.GetHelpImage(), ResData.GetFeedbackImage() })
            {
                // The test resources are 1 pixel wide. Each image is disposed because GDI+ holds
                // native handles.
                Assert.Equal(1, image.Width);
                image.Dispose();
            }
            using (Icon icon = ResData.GetICON())
            {
                Assert.Equal(1, icon.Width);
            }
        }

        [Fact]
        public void UiConfigMarksTheVariant()
        {
            string file = Path.Combine(AppProfile.ConfigDir, "ui.cfg");
            // File.Delete ignores a missing file but throws if the directory is missing, so the
            // directory is created first.
            Directory.CreateDirectory(AppProfile.ConfigDir);
            try
            {
                File.Delete(file);
                // Only the file's presence matters: an empty ui.cfg is enough to set isNSEC.
                Assert.False(new AgentData().isNSEC);
                File.WriteAllText(file, "");
                Assert.True(new AgentData().isNSEC);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PopupsComeOneAtATimeInOrder()
        {
            Popups popups = Popups.GetInstance();
            GlobalState state = GlobalState.GetInstance();
            // Drains up to five pop-ups left by earlier tests, so the queue starts empty.
            for (int i = 0; i < 5 && popups.GetPopups() != null; i++)
            {
            }
            try
            {
                Env.Reply(64, $"<DeApps><DeApp guid=\"g1\" uid=\"{Env.Alice}\" reason=\"r\" time=\"2001-01-01 00:00:00\" count=\"1\" state=\"2\">" +
                              "<approval_process><step result=\"2\" rand=\"1\" name=\"s1\" type=\"0\" person=\"1\" processor=\"\">" +
                              $"<p processor=\"{Env.AdminId}\" result=\"2\" reason=\"\"/></step></approval_process></DeApp></DeApps>");
                Env.Sql("INSERT INTO tbl_om_distribution (guid,name) VALUES ('org-g1','补丁包')");
                // end_time is one second ahead, so the finished distribution falls inside the
                // window the pop-up check looks at.
                Env.Sql("INSERT INTO tbl_om_distribution_process (guid,uid,end_time,state) VALUES ('org-g1',@p0,NOW() + INTERVAL 1 SECOND,2)", Env.Alice);
                Env.Reply(NSTPCommand.TS_CLIENT_HOMEPOPUP, "<PopAlert type=\"0\" level=\"2\" message=\"关键词\"/>");
                Env.Reply(NSTPCommand.TS_CLIENT_CENTERSTATE, "<servstate down=\"2048\" up=\"1024\" unreadalert=\"1\" servversion=\"5.1.0\"/>");
                // The replies are picked up by background polling, so this waits up to 15 s for
                // both the unread count and the latest pop-up.
                Assert.True(SpinWait.SpinUntil(() => state.UnreadAlert == 1 && state.LatestPopup.content == "关键词", 15000));

                // Each call yields one pop-up, in this order: decrypt request, distribution,
                // alert; then null.
                Assert.Equal("有1个解密申请等待审批", popups.GetPopups().content);
                Assert.Equal("补丁包分发完成", popups.GetPopups().content);
                PopupsInfo alert = popups.GetPopups();
                Assert.Equal("聊天敏感关键词报警", alert.title);
                Assert.Equal(PopupsImage.Warning, alert.image);
                Assert.Null(popups.GetPopups());
            }
            finally
            {
                Env.Reply(64, null);
                Env.Reply(NSTPCommand.TS_CLIENT_HOMEPOPUP, null);
                // unreadalert goes back to 0, and the wait makes sure the poller has seen it
                // before the next test.
                Env.Reply(NSTPCommand.TS_CLIENT_CENTERSTATE, "<servstate down=\"2048\" up=\"1024\" unreadalert=\"0\" servversion=\"5.1.0\"/>");
                Env.Sql("DELETE FROM tbl_om_distribution_process WHERE guid='org-g1'");
                Env.Sql("DELETE FROM tbl_om_distribution WHERE guid='org-g1'");
                Assert.True(SpinWait.SpinUntil(() => state.UnreadAlert == 0, 15000));
                // Discards anything queued while cleaning up.
                popups.GetPopups();
            }
        }

        [Fact]
        public void HomeCountsTodayAndAlerts()
        {
            // Counts are compared as differences, so rows already in the shared tables do not
            // matter.
            HomeDataInfo before = HomeData.GetHomeData();
            try
            {
                foreach (string table in new[] { "tbl_webrecord", "tbl_mail", "tbl_leaktrack" })
                {
                    // One row is 7 s after midnight today and one 7 s before, so only the first
                    // counts as today: +1 each.
                    Env.Sql($"INSERT INTO {table} (date) VALUES (CURDATE() + INTERVAL 7 SECOND),(CURDATE() - INTERVAL 7 SECOND)");
                }
                Env.Sql("INSERT INTO tbl_record_imsession (time) VALUES (CURDATE() + INTERVAL 7 SECOND),(CURDATE() + INTERVAL 7 SECOND)");
                // Three of these alerts have state 0, which gives Unreaded +3.
                Env.Sql("INSERT INTO tbl_alert (uid,type,state) VALUES ('ORG-H',2,0),('ORG-H',2,0),('ORG-H',1,1),('ORG-H',3,0)");
                HomeDataInfo after = HomeData.GetHomeData();
                Assert.Equal(new double[] { 1, 2, 1, 1, 3, 2, 2 },
                    new[] { after.Web - before.Web, after.Im - before.Im, after.Mail - before.Mail, after.Leak - before.Leak,
                            after.Unreaded - before.Unreaded, after.Violation - before.Violation, after.Decrypt - before.Decrypt });
            }
            finally
            {
                foreach (string table in new[] { "tbl_webrecord", "tbl_mail", "tbl_leaktrack" })
                {
                    // Deletes by the exact timestamps inserted, leaving other rows alone.
                    Env.Sql($"DELETE FROM {table} WHERE date IN (CURDATE() + INTERVAL 7 SECOND, CURDATE() - INTERVAL 7 SECOND)");
                }
                Env.Sql("DELETE FROM tbl_record_imsession WHERE time = CURDATE() + INTERVAL 7 SECOND");
                Env.Sql("DELETE FROM tbl_alert WHERE uid='ORG-H'");
            }
        }

        [Fact]
        public void AlertListNamesTypesAndUsers()
        {
            try
            {
                // The 2001 times let the test filter its own rows.
                Env.Sql("INSERT INTO tbl_alert (uid,time,type,level,state,message) VALUES " +
                        "(@p0,'2001-01-01 00:00:03',1,4,0,'bad.exe'),('ffffffff','2001-01-01 00:00:02',0,0,1,NULL)," +
                        "('PC-GONE','2001-01-01 00:00:01',1,2,0,'m'),(@p1,'2001-01-01 00:00:04',1,0,0,'unauth'),(NULL,'2001-01-01 00:00:05',1,0,0,'none')",
                        Env.Alice, Env.Dave);
                List<AlertInfo> all = MessageCenterData.GetMessage(-1).Where(a => a.time.Year == 2001).ToList();
                // Newest first. Dave's row and the NULL-uid row are left out, "ffffffff" is shown
                // as the server, and a uid outside the pool shows "-".
                Assert.Equal(new[] { "alice", "服务器", "-" }, all.Select(a => a.uname));
                Assert.Equal(new[] { "违规进程", "紧急", "bad.exe", "0" }, new[] { all[0].typemsg, all[0].levelmsg, all[0].message, all[0].isread.ToString() });
                // A NULL message reads as "", and state 1 marks it read.
                Assert.Equal(new[] { "聊天敏感词告警", "信息", "", "1" }, new[] { all[1].typemsg, all[1].levelmsg, all[1].message, all[1].isread.ToString() });
                Assert.Equal(AlertState.Read, all[1].state);
                Assert.Equal(new[] { Env.Alice, "PC-GONE" }, MessageCenterData.GetMessage(1).Where(a => a.time.Year == 2001).Select(a => a.uid));
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_alert WHERE time BETWEEN '2001-01-01 00:00:01' AND '2001-01-01 00:00:05'");
            }
        }

        [Fact]
        public void RestrictedAdminSeesOnlyItsDepartmentsAndParents()
        {
            ComputerPool pool = ComputerPool.GetInstance();
            try
            {
                // The token limits this admin to DevDept, with RootDept as its parent, so the pool
                // keeps those two departments and their computers.
                Logon.Parse(Env.Token(Env.DevDept + ";", Env.RootDept + ";"));
                pool.GetOrgAndTerminals();
                Assert.Equal(new[] { Env.Alice, Env.Dave }, pool.GetAllComputers().Select(c => c.uid).OrderBy(u => u));
                Assert.Equal(2, pool.GetDepts().Count);
                Assert.Equal(2, pool.TotalCount);
            }
            finally
            {
                // An empty token lifts the limit, and the pool must reload to count all four
                // computers again.
                Logon.Parse(Env.Token(""));
                pool.GetOrgAndTerminals();
            }
            Assert.Equal(4, pool.TotalCount);
        }

        [Fact]
        public void TextHelpersConvert()
        {
            // Zero units are dropped: 3601 s = 1 h 0 min 1 s, which gives "1小时1秒".
            Assert.Equal(new[] { "1小时1秒", "2分", "0秒" }, new[] { CommonUtil.converTime(3601), CommonUtil.converTime(120), CommonUtil.converTime(0) });
            // 3725 = 1·3600 + 2·60 + 5. TimeToString parses the same form back.
            Assert.Equal("01:02:05", CommonUtil.ConvertTime(3725));
            Assert.Equal(3725, CommonUtil.TimeToString("01:02:05"));
            // 1536 / 1024 = 1.5 KB; 2 << 20 is 2 MiB.
            Assert.Equal(new[] { "1.5KB/S", "2MB/S", "2KB", "3.5MB" }, new[] { CommonUtil.GetRateData(1536), CommonUtil.GetRateData(2 << 20),
                                                                              CommonUtil.GetFlowData(2048), CommonUtil.GetFlowData(3.5 * (1 << 20)) });
            // The fallback is returned for both unparsable and null input.
            Assert.Equal(new[] { 12, 7, 7 }, new[] { CommonUtil.StringToInt("12", 7), CommonUtil.StringToInt("x", 7), CommonUtil.StringToInt(null, 7) });
            // Full-width spaces and tabs fold into single spaces, and the ends are trimmed.
            Assert.Equal("a b c", CommonUtil.Space("a\u3000 b \t c"));
            // U+3000 converts along with the full-width letters and digits. ToSbc is the inverse.
            Assert.Equal("AB1 ", CommonUtil.ToDbc("ＡＢ１\u3000"));
            Assert.Equal("ＡＢ１\u3000", new CommonUtil().ToSbc("AB1 "));
            Assert.Equal(new[] { true, true, true, false, true, false, true, true, false },
                new[] { CommonUtil.IsTel("010-62345678"), CommonUtil.IsTel("400-123-4567"), CommonUtil.IsTel("13812345678"), CommonUtil.IsTel("12345"),
                        CommonUtil.IsMobile("15912345678"), CommonUtil.IsMobile("12912345678"),
                        CommonUtil.IsEngOrChi("中文"), CommonUtil.IsEngOrChi("abc123"), CommonUtil.IsEngOrChi("中a") });
            using (Bitmap small = CommonUtil.ResizeImage(new Bitmap(4, 4), 2, 3))
            {
                Assert.Equal(new Size(2, 3), small.Size);
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<a n=\"5\"><b>7</b></a>");
            XmlNode a = doc.DocumentElement;
            // The "Null" helpers give text or "" for a null node; the "Zero" helpers give an int
            // or 0.
            Assert.Equal(new object[] { "7", "", "5", "", 7, 0, 5, 0 },
                new object[] { CommonUtil.IsNullNode(a.SelectSingleNode("b")), CommonUtil.IsNullNode(null), CommonUtil.IsNullAttributes(a.Attributes["n"]),
                               CommonUtil.IsNullAttributes(null), CommonUtil.NodeZero(a.SelectSingleNode("b")), CommonUtil.NodeZero(null),
                               CommonUtil.AttributesZero(a.Attributes["n"]), CommonUtil.AttributesZero(null) });
            // A Chinese character takes two columns; Mono's code page 936 drops a half one.
            Assert.Equal(new[] { "short", "one two...", "abcdef...", "安全管...", "安全管...", "Why?..." },
                new[] { Truncate.getDes("short", 10), Truncate.getDes("one two three", 10), Truncate.getDes("abcdefghijkl", 6),
                        Truncate.getDes("安全管理控制台系统", 6), Truncate.getDes("安全管理控制台系统", 7), Truncate.getDes("Why? Because", 4) });
            // The well-known lowercase hex MD5 of "a".
            Assert.Equal("0cc175b9c0f1b6a831c399e269772661", HashHelper.GetMD5("a"));
        }

        [Fact]
        public void EncodedWordsAreDecodedInHeaderText()
        {
            // Whitespace between two adjacent encoded words is dropped, while plain text keeps its
            // spaces.
            Assert.Equal("Re: 你好 world", RFC2047Decoder.Parse("Re: =?utf-8?B?5L2g?= =?utf-8?B?5aW9?= world"));
            // In Q encoding "_" is a space and "=3D" is "=".
            Assert.Equal("a b=c", RFC2047Decoder.Parse("=?utf-8?Q?a_b=3Dc?="));
            // An unterminated encoded word is left as written.
            Assert.Equal("x =?utf-8?B?5L2g", RFC2047Decoder.Parse("x =?utf-8?B?5L2g"));
            Assert.Equal("plain", RFC2047Decoder.Parse("plain"));
        }
    }
}

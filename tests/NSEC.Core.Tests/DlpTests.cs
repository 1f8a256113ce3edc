using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using NSEC.Core.Models.DLP;
using NSEC.Core.Services;
using NSEC.Core.Util;
using Xunit;

namespace NSEC.Core.Tests
{
    /// <summary>
    /// Data leak prevention: D1–D8 of the jobs.
    /// </summary>
    public class DlpTests
    {
        public DlpTests()
        {
            Env.Init();
        }

        /// <summary>
        /// 16×16 with one red pixel at (3,3). The tree test checks that pixel after the icon round
        /// trip.
        /// </summary>
        private static string Png()
        {
            using (Bitmap bitmap = new Bitmap(16, 16))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.SetPixel(3, 3, Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Adds one app row per guid and lists the same guids as SubApps, so a soft with two apps
        /// saves as three rows.
        /// </summary>
        private static SoftRuleData Soft(string guid, string type, int official, params string[] apps)
        {
            SoftRuleData soft = new SoftRuleData
            {
                Guid = guid, Name = "软件" + guid, Des = "说明", Type = type, Icon16 = Png(), Official = official,
                Version = "1.0", CryptSuffix = new List<string> { ".doc", ".xls" }, SubApps = apps.ToList()
            };
            foreach (string app in apps)
            {
                soft.Apps.Add(new AppRuleData
                {
                    Guid = app, Des = "程序", Process = app + ".exe", Sha256Official = "aa", Sha256 = "bb", ValidationType = 2,
                    ControlAttributes = "cc", L1Ctrl = "1", L2Ctrl = "2"
                });
            }
            return soft;
        }

        [Fact]
        public void ApprovalWorkflowsAreSavedListedAndDeleted()
        {
            DlpProcessData data = new DlpProcessData
            {
                guid = "dlp-p1", name = "外发审批", file_cout = "1", file_count_start = 2, file_count_end = 9,
                file_size = "1", file_size_start = 1, file_size_end = 50, dirs = new List<string> { "C:\\a", "D:\\b" }
            };
            // dlp-x is never given a tbl_admin row, unlike dlp-a1 to dlp-a4.
            data.process.Add(new DlpApprovalProcess { rank = 1, name = "主管", admin = { Env.AdminId, "dlp-x" }, person_type = "0" });
            data.process.Add(new DlpApprovalProcess
            {
                rank = 2, name = "总监", admin = { Env.AdminId, "dlp-a1", "dlp-a2", "dlp-a3", "dlp-x", "dlp-a4" }, person_type = "1", person = 3
            });
            try
            {
                Env.Sql("INSERT INTO tbl_admin (id,name) VALUES ('dlp-a1','a1'),('dlp-a2','a2'),('dlp-a3','a3'),('dlp-a4','a4');");
                Assert.Equal(1, DlpProcess.DlpProcess_Insert(data));
                DlpProcessData read = DlpProcess.DlpProcessInfo().Single(p => p.guid == "dlp-p1");
                Assert.Equal("外发审批", read.name);
                Assert.Equal(new[] { "C:\\a", "D:\\b" }, read.dirs);
                Assert.Equal(new object[] { "1", 2, 9, "1", 1, 50 },
                    new object[] { read.file_cout, read.file_count_start, read.file_count_end, read.file_size, read.file_size_start, read.file_size_end });
                Assert.Equal(new[] { Env.AdminId, "dlp-x" }, read.process[0].admin);
                Assert.Equal("全员", read.process[0].person_count);
                // dlp-x has no admin row, so only admin is named. person_type "0" shows as "全员".
                Assert.Equal("admin;", read.process[0].admin_name);
                // person 3 shows as "3人".
                Assert.Equal("3人", read.process[1].person_count);
                // Six ids are listed, but dlp-x has no tbl_admin row. The first four known names
                // are shown, followed by the total of all six ids.
                Assert.Equal("admin;a1;a2;a3 等 6 位管理员。", read.process[1].admin_name);
                Assert.Equal("外发审批", DlpProcess.DlpProcessInfo("dlp-p1")["dlp-p1"]);

                read.name = "改名";
                Assert.Equal(1, DlpProcess.DlpProcess_Update(read));
                read = DlpProcess.DlpProcessInfo().Single(p => p.guid == "dlp-p1");
                Assert.Equal("改名", read.name);
                Assert.Equal(new[] { "C:\\a", "D:\\b" }, read.dirs);
                // Updating an unknown guid changes 0 rows, and so does a second delete.
                Assert.Equal(0, DlpProcess.DlpProcess_Update(new DlpProcessData { guid = "dlp-none" }));

                Assert.Equal(1, DlpProcess.DlpProcess_Delete("dlp-p1"));
                Assert.Equal(0, DlpProcess.DlpProcess_Delete("dlp-p1"));
                Assert.Empty(DlpProcess.DlpProcessInfo("dlp-p1"));
            }
            finally
            {
                // Cleanup goes by guid and prefix, so it works even after a partial insert.
                Env.Sql("DELETE FROM tbl_des_process WHERE guid='dlp-p1'; DELETE FROM tbl_admin WHERE id LIKE 'dlp-a%';");
            }
        }

        [Fact]
        public void DecryptRequestsShowWhichStepsTheAdminMayActOn()
        {
            string me = Env.AdminId;
            Func<string, string, string, string> step = (rand, result, processors) =>
                $"<item rand=\"{rand}\" name=\"步骤{rand}\" result=\"{result}\" type=\"0\" person=\"0\" processor=\"\">{processors}</item>";
            Func<string, string, string> by = (id, result) => $"<p processor=\"{id}\" result=\"{result}\" reason=\"r-{id}\"/>";
            Func<string, string, string> request = (guid, uid) =>
                $"<DeApp guid=\"{guid}\" uid=\"{uid}\" reason=\"出差\" time=\"2026-12-13 09:00:00\" count=\"2\" state=\"2\"><approval_process>";
            try
            {
                Env.Reply(64, "<DeApps>" +
                    // approved the first step, the second (the first pending one) waits for me
                    request("r1", Env.Alice) + step("1", "1", by(me, "1")) + step("2", "2", by(me, "2") + by("dlp-x", "1")) + "</approval_process></DeApp>" +
                    // I rejected in the first pending step; my turn in a later step does not count yet
                    request("r2", Env.Bob) + step("1", "2", by(me, "0") + by("dlp-x", "2")) + step("2", "2", by(me, "2")) + "</approval_process></DeApp>" +
                    // not my step at all
                    request("r3", Env.Carol) + step("1", "2", by("dlp-x", "2")) + step("2", "2", by(me, "2")) + "</approval_process></DeApp>" +
                    // a computer the pool does not know
                    request("r4", "PC-GONE") + step("1", "2", by(me, "2")) + "</approval_process></DeApp></DeApps>");
                List<DeAppDatas> list = DlpApproval.DlpApprovalResult((int)ProcessState.Pending);
                // The (int)Pending passed in goes out as state "2".
                Assert.Equal("2", ((XmlElement)Doc(Env.Request(64)).SelectSingleNode("DeApp")).GetAttribute("state"));
                // r4 is left out because its computer is not in the pool.
                Assert.Equal(new[] { "r1", "r2", "r3" }, list.Select(d => d.guid));
                // Only r1 lets the admin act. In r2 the admin already rejected in the first
                // pending step, and r3's first pending step is not theirs.
                Assert.Equal(new[] { true, false, false }, list.Select(d => d.isApprval));
                Assert.Equal(new[] { "未处理", "已驳回", null }, list.Select(d => d.adminState));
                Assert.Equal("alice", list[0].uname);
                Assert.Equal("研发部", list[0].deptName);
                Assert.Equal(new DateTime(2026, 12, 13, 9, 0, 0), list[0].date);
                ProcessResult first = list[0].ApprovalProcesses[1].ProcessResults[0];
                Assert.Equal(new object[] { "admin", me, 2, "r-" + me }, new object[] { first.name, first.processor, first.result, first.reason });
                // dlp-x has no admin row, so its name comes back empty.
                Assert.Equal("", list[0].ApprovalProcesses[1].ProcessResults[1].name);

                Env.Reply(67, "");
                ProcessReq req = new ProcessReq { guid = "r1", rank = 2, processor = me, result = ProcessState.Approved, reason = "同意" };
                Assert.True(DlpApproval.DlpApprovalReq(req));
                XmlElement sent = (XmlElement)Doc(Env.Request(67)).SelectSingleNode("process");
                Assert.Equal(new[] { "r1", "2", me, "1", "同意" },
                    new[] { "guid", "rank", "processor", "result", "reason" }.Select(sent.GetAttribute));
                Env.Reply(67, null);
                Assert.False(DlpApproval.DlpApprovalReq(req));
                Env.Reply(64, null);
                Assert.Empty(DlpApproval.DlpApprovalResult((int)ProcessState.Pending));
            }
            finally
            {
                Env.Reply(64, null);
                Env.Reply(67, null);
            }
        }

        [Fact]
        public void DecryptRequestStateAndFilesAreKeptInTheDatabase()
        {
            try
            {
                // Backslashes are doubled inside the SQL literal, so one backslash is stored; the
                // raw_path check relies on that.
                Env.Sql("INSERT INTO tbl_des_deapp (id,state) VALUES ('dlp-r1',2);" +
                        "INSERT INTO tbl_des_deapp_file (file_id,deapp_id,raw_path,size) VALUES ('f1','dlp-r1','C:\\\\x.docx',10),('f2','dlp-r9','C:\\\\y.docx',5);");
                Assert.Equal(1, DlpApproval.Deapp_Update(new DeappData { id = "dlp-r1", state = 1, reason = "同意", processor = Env.AdminId }));
                // The update also sets replication_time, and the WHERE clause requires it to be
                // non-null.
                Assert.Equal("1|同意|" + Env.AdminId,
                    Env.Scalar("SELECT CONCAT_WS('|',state,replication_reason,processor) FROM tbl_des_deapp WHERE id='dlp-r1' AND replication_time IS NOT NULL"));
                DataTable files = DlpApproval.GetDeappFile("dlp-r1");
                // f2 belongs to another request, so only one row comes back.
                Assert.Equal(1, files.Rows.Count);
                Assert.Equal("C:\\x.docx", files.Rows[0]["raw_path"]);
                // A missing file_name comes back as "", not DBNull.
                Assert.Equal("", files.Rows[0]["file_name"]);
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_des_deapp WHERE id='dlp-r1'; DELETE FROM tbl_des_deapp_file WHERE file_id IN ('f1','f2');");
            }
        }

        private static XmlDocument Doc(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void EncryptionTasksShowTheirRateOverTheTargets()
        {
            DLPTaskInfo task = new DLPTaskInfo
            {
                Guid = "dlp-t1", Name = "加密", Uids = Env.Alice + ";" + Env.Carol + ";" + Env.Dave + ";", IncludeFile = ".doc",
                ExclusionPath = new List<string> { "C:\\Windows", "D:\\tmp" }, Additional = DLPTasksData.CreateXml("1"), Type = DLPTasksType.Encryption
            };
            try
            {
                Assert.Equal(1, DLPTasksData.UpdateTasks(task));
                Assert.Equal(1, DLPTasksData.UpdateTasks(new DLPTaskInfo
                {
                    Guid = "dlp-t2", Name = "解密", Uids = "*", Additional = DLPTasksData.CreateXml("0"), Type = DLPTasksType.Decryption
                }));
                Env.Sql("INSERT INTO tbl_des_tasks_process (guid,uid,state,end_time) VALUES " +
                        "('dlp-t1',@p0,2,NOW()),('dlp-t1',@p1,2,NOW()),('dlp-t1',@p2,1,NULL),('dlp-t2',@p0,2,NOW());", Env.Alice, Env.Carol, Env.Dave);
                Env.Sql("UPDATE tbl_des_tasks SET date='2026-01-02 03:04:05' WHERE guid='dlp-t1';");

                List<DLPTaskInfo> tasks = DLPTasksData.GetTaskInfos();
                DLPTaskInfo t1 = tasks.Single(t => t.Guid == "dlp-t1");
                DLPTaskInfo t2 = tasks.Single(t => t.Guid == "dlp-t2");
                // t1 is back-dated above, so the undated t2 is expected to come first.
                Assert.True(tasks.IndexOf(t2) < tasks.IndexOf(t1));
                // For t1, two of three targets have state 2, so the rate is 66.7. For t2, one of
                // two targets has a row, so the rate is 50.
                Assert.Equal(66.7, t1.Rate, 6);
                Assert.Equal(new[] { "C:\\Windows", "D:\\tmp" }, t1.ExclusionPath);
                Assert.True(t1.Power);
                Assert.Equal("全盘加密", t1.TypeDes);
                Assert.Equal(new[] { Env.Alice, Env.Carol }, t2.UidList.OrderBy(u => u));
                Assert.Equal(50, t2.Rate, 6);
                Assert.False(t2.Power);
                Assert.Equal(DLPTasksType.Decryption, t2.Type);
                Assert.False(DLPTasksData.GetAdditional(""));

                task.Name = "加密二";
                // Saving an existing guid reports 2 and a new one 1. The back-dated Date survives
                // the save.
                Assert.Equal(2, DLPTasksData.UpdateTasks(task));
                t1 = DLPTasksData.GetTaskInfos().Single(t => t.Guid == "dlp-t1");
                Assert.Equal("加密二", t1.Name);
                Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), t1.Date);

                List<DLPTaskProcessData> progress = DLPTasksData.GetProcesses("dlp-t1");
                Assert.Equal(3, progress.Count);
                // A NULL end_time is read as "".
                Assert.Equal("", progress.Single(p => p.Uid == Env.Dave).EndTime);
                Assert.NotEqual("", progress.Single(p => p.Uid == Env.Alice).EndTime);

                // 4 is the task row plus its three progress rows.
                Assert.Equal(4, DLPTasksData.DeleteTask("dlp-t1"));
                Assert.Empty(DLPTasksData.GetProcesses("dlp-t1"));
                Assert.DoesNotContain(DLPTasksData.GetTaskInfos(), t => t.Guid == "dlp-t1");
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_des_tasks WHERE guid LIKE 'dlp-t%'; DELETE FROM tbl_des_tasks_process WHERE guid LIKE 'dlp-t%';");
            }
        }

        [Fact]
        public void SoftwareRulesAreSavedShownAndEdited()
        {
            SoftRuleData office = Soft("dlp-s1", "dlp-office", 5, "dlp-a1", "dlp-a2");
            ControlAttributes control = new ControlAttributes { DirQuery = "1", ChildClose = "1", Svchost = "1", OpenFile = "1" };
            office.Apps[0].ControlAttributes = DLPType.CreateXml(control);
            int before = DLPType.GetDesCount();
            try
            {
                // 5 rows are two softs plus three apps (a1, a2, a3).
                Assert.Equal(5, DLPType.InsertSoftsRule(new List<SoftRuleData> { office, Soft("dlp-s2", "dlp-photo", 1, "dlp-a3") }));
                // The +3 matches the three app rows. Deleting a3 and then s1 with its two apps
                // brings the count back to the start.
                Assert.Equal(before + 3, DLPType.GetDesCount());
                List<string> types = DLPType.GetTypes().Rows.Cast<DataRow>().Select(r => r["type"].ToString()).ToList();
                Assert.Contains("dlp-office", types);
                Assert.Contains("dlp-photo", types);

                List<DlpRuleTreeData> tree = DLPRuleTree.GetTreeInfos("dlp-office");
                // The tree runs from root "0" to type node "2" to the soft, with each parent id
                // pointing one level up.
                Assert.Equal(new[] { "0", "2", "dlp-s1" }, tree.Select(n => n.ItemId));
                Assert.Equal(new[] { "-1", "0", "2" }, tree.Select(n => n.ParentId));
                Assert.Equal(new[] { 0, 1, 2 }, tree.Select(n => n.ImageIndex));
                Assert.Equal("dlp-office", tree[1].Name);
                Assert.Equal(new[] { 2 }, DLPRuleTree.Icons.Keys);
                // The red pixel set in Png survives the round trip into the icon keyed by image
                // index 2.
                Assert.Equal(Color.Red.ToArgb(), DLPRuleTree.Icons[2].GetPixel(3, 3).ToArgb());
                // 2 is the two type nodes, dlp-office and dlp-photo.
                Assert.Equal(2, DLPRuleTree.GetTreeInfos(null).Count(n => n.Type == 2 && n.Name.StartsWith("dlp-")));

                SoftRuleData read = DLPType.GetDesSofts().Single(s => s.Guid == "dlp-s1");
                Assert.Equal(new[] { "dlp-a1", "dlp-a2" }, read.Apps.Select(a => a.Guid));
                Assert.Equal(new[] { ".doc", ".xls" }, read.CryptSuffix);
                Assert.Equal("0", read.OfficialImg);
                Assert.Equal(Convert.FromBase64String(office.Icon16), read.Icon);
                ControlAttributes back = DLPType.GetControlAttributes(read.Apps[0].ControlAttributes);
                // Attributes that were left unset read back as "0".
                Assert.Equal(new[] { "1", "0", "1", "0", "0", "0", "0", "1", "0", "0", "0", "1" },
                    new[] { back.DirQuery, back.ChildInherit, back.ChildClose, back.ParentInherit, back.ChildRemove, back.ParentVerify,
                            back.Explorer, back.Svchost, back.Trigger, back.Global, back.ProcessDir, back.OpenFile });

                // A second save keeps the official mark that the first one gave.
                SoftRuleData photo = Soft("dlp-s2", "dlp-photo", 5, "dlp-a3");
                photo.Version = "2.0";
                DLPType.InsertSoftsRule(new List<SoftRuleData> { photo });
                // The first save gave Official 1 and the mark "1". The second save changes the
                // version to 2.0 but keeps that mark.
                Assert.Equal("1", DLPType.GetDesSofts().Single(s => s.Guid == "dlp-s2").OfficialImg);
                Assert.Equal(new[] { "1.0", "2.0" },
                    DLPType.GetSoftsVersions(new List<string> { "dlp-s1", "dlp-s2" }).OrderBy(s => s.Guid).Select(s => s.Version));

                AppRuleData app = read.Apps[1];
                app.Process = "winword.exe";
                Assert.Equal(1, DLPType.ModifyAppRule(app));
                Assert.Equal("winword.exe", Env.Scalar("SELECT process FROM tbl_des_apps WHERE guid='dlp-a2'"));
                Assert.Equal(1, DLPType.DeleteAppRule(new List<string> { "dlp-a3" }));
                // 3 is the soft plus its two apps.
                Assert.Equal(3, DLPType.DeleteSoftsRule("dlp-s1"));
                Assert.Equal(before, DLPType.GetDesCount());

                Env.Sql("INSERT INTO tbl_app_db (sha256,file_name,file_path) VALUES ('dlp-sha','a.exe','C:\\\\a.exe');");
                DataRow db = DLPType.GetAppDbs().Rows.Cast<DataRow>().Single(r => r["sha256"].ToString() == "dlp-sha");
                Assert.Equal("C:\\a.exe", db["file_path"]);
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_des_softs WHERE guid LIKE 'dlp-s%'; DELETE FROM tbl_des_apps WHERE guid LIKE 'dlp-a%';" +
                        "DELETE FROM tbl_app_db WHERE sha256='dlp-sha';");
            }
        }

        [Fact]
        public void ExportedRulesImportBackTheSame()
        {
            SoftRuleData soft = Soft("dlp-e1", "dlp-office", 5, "dlp-b1", "dlp-b2");
            string file = Path.GetTempFileName();
            Assert.True(DLPType.CreateXml(file, new List<SoftRuleData> { soft }));
            XmlDocument doc = new XmlDocument();
            // The exported file is decrypted before it parses as XML.
            doc.LoadXml(DesMethod.Decrypt(InitDlpApps.GetDesAppsByFile(file)));
            SoftRuleData read = DLPType.GetSofts(doc).Single();
            Func<SoftRuleData, object[]> softFields = s => new object[]
                { s.Guid, s.Name, s.Des, s.Type, s.Icon16, s.Official, s.Version, string.Join(";", s.CryptSuffix), string.Join(",", s.SubApps) };
            Func<AppRuleData, object[]> appFields = a => new object[]
                { a.Guid, a.Des, a.Process, a.Sha256Official, a.Sha256, a.ValidationType, a.ControlAttributes, a.L1Ctrl, a.L2Ctrl };
            Assert.Equal(softFields(soft), softFields(read));
            Assert.Equal(soft.Apps.Select(appFields), read.Apps.Select(appFields));
            Assert.Equal("0", read.OfficialImg);
            Assert.Equal(Convert.FromBase64String(soft.Icon16), read.Icon);
            File.Delete(file);
        }

        [Fact]
        public void BundledRulesAreImportedOnlyIntoAnEmptyTable()
        {
            string file = string.Format("{0}\\des_rules.dat", AppProfile.ConfigDir);
            // Import happens only into an empty table, so the test needs it empty at the start.
            Assert.Equal(0, DLPType.GetDesCount());
            try
            {
                DLPType.CreateXml(file, new List<SoftRuleData> { Soft("dlp-f1", "dlp-office", 5, "dlp-c1") });
                InitDlpApps.GetInstance();
                Env.WaitFor(() => !File.Exists(file));
                Assert.Equal(new[] { "dlp-c1" }, DLPType.GetDesSofts().Single(s => s.Guid == "dlp-f1").Apps.Select(a => a.Guid));

                DLPType.CreateXml(file, new List<SoftRuleData> { Soft("dlp-f2", "dlp-office", 5, "dlp-c2") });
                // This second instance runs while the table already holds a rule. It removes the
                // file without importing it.
                Activator.CreateInstance(typeof(InitDlpApps), true);
                Env.WaitFor(() => !File.Exists(file));
                Assert.DoesNotContain(DLPType.GetDesSofts(), s => s.Guid == "dlp-f2");
                Assert.Equal(1, DLPType.GetDesCount());
            }
            finally
            {
                File.Delete(file);
                Env.Sql("DELETE FROM tbl_des_softs WHERE guid LIKE 'dlp-f%'; DELETE FROM tbl_des_apps WHERE guid LIKE 'dlp-c%';");
            }
        }

        [Fact]
        public void PolicyAndZoneAreReadAndSavedTogether()
        {
            DlpPolicyInfo info = new DlpPolicyInfo { ApplyDecrypt = "1", ProcessDecrypt = "dlp-proc", AgentAdmin = "1", Rar = "1", IsBackUp = "1", BackupSize = 100.5m, Net = "1" };
            info.OutFile.MaxCount = 3;
            info.OutFile.Type = ".doc";
            info.OutFile.Shots = "1";
            // The arguments map in order to ItemId, Mode, Print, Shot, ClipBoard and Net.
            info.Apps.Add(new DlpRuleTreeData("dlp-s1", "2", "1", "0", "1", "0"));
            try
            {
                Env.Sql("INSERT INTO tbl_des_zone (id,name,des,parameter,normal,rule,external_file) VALUES ('dlp-z1','区域','说明',@p0,'n','r','e');" +
                        "INSERT INTO tbl_policy2 (policy_id,state,name,uids,additional) VALUES (1001,1,'区域','*','dlp-z1');", DlpPolicyData.CreateXml(info));
                int id = Convert.ToInt32(Env.Scalar("SELECT id FROM tbl_policy2 WHERE additional='dlp-z1'"));
                DataTable policy = DlpPolicyData.GetDlpPolicy(id);
                Assert.Equal(1, policy.Rows.Count);
                Assert.Equal("区域", policy.Rows[0]["name"]);
                Assert.Equal("r", policy.Rows[0]["rule"]);
                Assert.Equal("e", DlpPolicyData.GetDesZone("dlp-z1").Rows[0]["external_file"]);
                Assert.Contains("dlp-proc", DlpPolicyData.GetProcessGuid());

                DlpPolicyInfo back = DlpPolicyData.GetPolicyXml(policy.Rows[0]["parameter"].ToString());
                // Print was never set and reads back as "0". MaxCount comes back as a decimal.
                Assert.Equal(new object[] { "1", "dlp-proc", "1", "1", "1", 100.5m, "1", "0", 3m, ".doc", "1" },
                    new object[] { back.ApplyDecrypt, back.ProcessDecrypt, back.AgentAdmin, back.Rar, back.IsBackUp, back.BackupSize, back.Net,
                                   back.Print, back.OutFile.MaxCount, back.OutFile.Type, back.OutFile.Shots });
                DlpRuleTreeData app = back.Apps.Single();
                Assert.Equal(new[] { "dlp-s1", "2", "1", "0", "1", "0" }, new[] { app.ItemId, app.Mode, app.Print, app.Shot, app.ClipBoard, app.Net });

                info.Rar = "0";
                // Both the policy row's name and des and the zone's parameter change, as the reads
                // below show.
                Assert.Equal(2, DlpPolicyData.Policy_Update(new ZoneData { PolicyId = id, Guid = "dlp-z1", Name = "新区域", Des = "新", Parameter = DlpPolicyData.CreateXml(info) }));
                Assert.Equal("新区域|新", Env.Scalar("SELECT CONCAT_WS('|',name,des) FROM tbl_policy2 WHERE id=@p0", id));
                policy = DlpPolicyData.GetDlpPolicy(id);
                Assert.Equal("新区域", policy.Rows[0]["name"]);
                Assert.Equal("0", DlpPolicyData.GetPolicyXml(policy.Rows[0]["parameter"].ToString()).Rar);
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_des_zone WHERE id='dlp-z1'; DELETE FROM tbl_policy2 WHERE additional='dlp-z1';");
            }
        }

        [Fact]
        public void ClientAndBackupSettingsRoundTrip()
        {
            DlpSettingData setting = new DlpSettingData { shotoff = "30", ticon = "1", pwdComplexity = "1", pwdDeadline = "90", pwdLock = "5", globalPath = "D:\\safe" };
            DlpSettingData readSetting = DlpSetting.GetConfigInfos(DlpSetting.CreateXml(setting));
            // Every field left unset reads back as "0".
            Assert.Equal(new[] { "30", "0", "1", "0", "0", "1", "0", "90", "0", "0", "5", "0", "D:\\safe" },
                new[] { readSetting.shotoff, readSetting.dlpicon, readSetting.ticon, readSetting.security, readSetting.pwdNecessary,
                        readSetting.pwdComplexity, readSetting.pwdSelf, readSetting.pwdDeadline, readSetting.pwdTime, readSetting.pwdCount,
                        readSetting.pwdLock, readSetting.pwdAlarm, readSetting.globalPath });

            DLPBackUp backup = new DLPBackUp { SizeStart = 1, SizeEnd = 99, TimeSpan = 30, Flow = 512, TimeStart = "08:00", TimeEnd = "18:00" };
            backup.Contain.AddRange(new[] { ".doc", ".xls" });
            backup.Except.Add(".tmp");
            DLPBackUp readBackup = DLPBackConfig.GetControlAttributes(DLPBackConfig.CreateXml(backup));
            Assert.Equal(new object[] { 1, 99, 30, 512, "08:00", "18:00", ".doc;.xls", ".tmp" },
                new object[] { readBackup.SizeStart, readBackup.SizeEnd, readBackup.TimeSpan, readBackup.Flow, readBackup.TimeStart,
                               readBackup.TimeEnd, string.Join(";", readBackup.Contain), string.Join(";", readBackup.Except) });
        }

        [Fact]
        public void StartNoticeIsStoredAndPushedToLicensedComputers()
        {
            try
            {
                Env.ClearRequest(NSTPCommand.TS_COMMAND_VSM_SET_BULLETIN);
                DLPType.AppNotify();
                // AppNotify enables policy 1004 for every uid with an empty additional, and the
                // finally block puts it back.
                Assert.Equal("1|*|", Env.Scalar("SELECT CONCAT_WS('|',state,uids,additional) FROM tbl_policy2 WHERE policy_id=1004"));
                XmlElement root = (XmlElement)Doc(Env.Request(NSTPCommand.TS_COMMAND_VSM_SET_BULLETIN)).SelectSingleNode("terminals");
                Assert.Equal("1", root.GetAttribute("mask"));
                // The bulletin goes to Alice, Bob and Carol.
                Assert.Equal(new[] { Env.Alice, Env.Bob, Env.Carol },
                    root.ChildNodes.Cast<XmlElement>().Select(t => t.GetAttribute("uid")).OrderBy(u => u));
            }
            finally
            {
                Env.Sql("UPDATE tbl_policy2 SET state=0,uids='*',additional='' WHERE policy_id=1004;");
            }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NSEC.Core.Models.Common;
using NSEC.Core.Models.DesktopManagement;
using NSEC.Core.Models.Setting;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;
using Xunit;

namespace NSEC.Core.Tests
{
    /// <summary>
    /// Policies, desktop management and settings: P1–P9 of the jobs.
    /// </summary>
    public class PolicyTests
    {
        public PolicyTests()
        {
            Env.Init();
        }

        private static string Decode(string base64)
        {
            // Additional holds Base64 of UTF-8 text.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        private static Policy2Datas Row(int policyId)
        {
            // Single throws unless the policy id has exactly one tbl_policy2 row.
            return CommonMonitorPolicyData.GetPolicy2Infos(policyId, UserType.Both).Single();
        }

        private static string[] Sorted(IEnumerable<string> uids)
        {
            // Uid lists have no fixed order, so they are sorted before comparing.
            return uids.OrderBy(u => u).ToArray();
        }

        [Fact]
        public void PolicyNamesAreKnownById()
        {
            Assert.Equal("泄密追踪", PolicyInfo.GetPolicyDetail(17).PolicyName);
            Assert.Equal("在鼠标键盘设定分钟无操作后，自动将屏幕锁定。", PolicyInfo.GetPolicyDetail(501).PolicyDes);
            // Id 23 has no known detail, and the lookup yields null rather than throwing.
            Assert.Null(PolicyInfo.GetPolicyDetail(23));
        }

        [Fact]
        public void ComputerPoliciesAreAssignedListedAndRemoved()
        {
            try
            {
                Assert.Equal(0, CommonMonitorPolicyData.WebMonPolicy(6, new List<string> { Env.Alice, Env.Bob }, "a1"));
                // A second call for the same uid replaces its additional text. IsExistPolicy still
                // finds one row.
                Assert.Equal(0, CommonMonitorPolicyData.WebMonPolicy(6, new List<string> { Env.Alice }, "a2"));
                // An empty uid list is a no-op that still returns 0.
                Assert.Equal(0, CommonMonitorPolicyData.WebMonPolicy(6, new List<string>(), "a3"));
                Assert.Equal(1, CommonMonitorPolicyData.IsExistPolicy(6, Env.Alice));
                Assert.Equal("a2", Env.Scalar("SELECT additional FROM tbl_policy WHERE policy_id=6 AND uid=@p0", Env.Alice));

                DataTable list = CommonMonitorPolicyData.GetMonitorPolicyData(6).Tables[0];
                Assert.Equal(new[] { "alice", "bob" }, list.Rows.Cast<DataRow>().Select(r => r["user_name"].ToString()).OrderBy(n => n));
                Assert.Equal("研发部", list.Select("uid='" + Env.Alice + "'")[0]["dept_name"]);

                Assert.Equal(0, new AppBanData().AppbanModify(new List<string> { Env.Alice, Env.Bob }, "8", "apps"));
                // Removing the policy for a uid also removes that uid's tbl_appban row, and other
                // uids keep theirs.
                Assert.Equal(0, CommonMonitorPolicyData.tblPolicyDelete(6, Env.Alice));
                Assert.Equal(0, CommonMonitorPolicyData.IsExistPolicy(6, Env.Alice));
                Assert.Equal(0L, Env.Scalar("SELECT COUNT(*) FROM tbl_appban WHERE uid=@p0", Env.Alice));
                Assert.Equal(1, CommonMonitorPolicyData.IsExistPolicy(6, Env.Bob));
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_policy WHERE policy_id=6; DELETE FROM tbl_appban WHERE uid IN (@p0,@p1);", Env.Alice, Env.Bob);
            }
        }

        [Fact]
        public void ARemovedComputerLeavesThePolicyTargets()
        {
            try
            {
                // Uid is "*" for every computer, or a list where each uid ends in ";".
                Assert.Equal(1, CommonMonitorPolicyData.Policy2_Insert(new Policy2Datas { PolicyId = 6, State = 1, Uid = "*", Additional = "" }));
                Assert.Equal(1, CommonMonitorPolicyData.Policy2_Insert(new Policy2Datas { PolicyId = 7, State = 1, Uid = Env.Bob + ";", Additional = "" }));
                Assert.Equal(1, CommonMonitorPolicyData.Policy2_Insert(new Policy2Datas { PolicyId = 9, State = 1, Uid = Env.Alice + ";" + Env.Bob + ";", Additional = "" }));
                CommonMonitorPolicyData.WebMonPolicy(7, new List<string> { Env.Bob, Env.Carol }, "");
                new DevBanData().devconInfo(new List<string> { Env.Bob }, "dev");

                // Bob is taken out of every listed row. A row whose only target was Bob is left
                // with Uid "" and state 0. Rows with other targets stay enabled.
                Assert.Equal(0, CommonMonitorPolicyData.RemovePolicyOnUser(new List<int> { 6, 7, 9 }, Env.Bob));

                // "*" becomes the other licensed computers; Dave has no licence.
                Assert.Equal(new[] { Env.Alice, Env.Carol }, Sorted(Row(6).UidList));
                Assert.Equal(1, Row(6).State);
                Assert.Equal("", Row(7).Uid);
                Assert.Equal(0, Row(7).State);
                Assert.Equal(Env.Alice + ";", Row(9).Uid);
                Assert.Equal(1, Row(9).State);
                // The per-computer tbl_policy row and Bob's device-control row go too, while
                // Carol's row is kept.
                Assert.Equal(0, CommonMonitorPolicyData.IsExistPolicy(7, Env.Bob));
                Assert.Equal(1, CommonMonitorPolicyData.IsExistPolicy(7, Env.Carol));
                Assert.Equal(0L, Env.Scalar("SELECT COUNT(*) FROM tbl_devcon WHERE uid=@p0", Env.Bob));

                // An empty id list returns 1.
                Assert.Equal(1, CommonMonitorPolicyData.RemovePolicyOnUser(new List<int>(), Env.Bob));
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_policy2 WHERE policy_id IN (6,7,9); DELETE FROM tbl_policy WHERE policy_id=7; DELETE FROM tbl_devcon WHERE uid=@p0;", Env.Bob);
            }
        }

        [Fact]
        public void SeededPoliciesExpandToLicensedComputersAndTakeAuditSwitches()
        {
            // The ids this test seeds or writes. They are cleared before and after so the seeding
            // starts from nothing.
            const string mine = "DELETE FROM tbl_policy2 WHERE policy_id IN (1,2,3,8,11,12,17,18,19,27);";
            try
            {
                Env.Sql(mine);
                Assert.Equal(0, CommonMonitorPolicyData.InsertPolicys());
                // Ids 8 and 19 are not among the seeded rows.
                Assert.Equal(new[] { 1, 2, 3, 11, 12, 17, 18, 27 },
                    CommonMonitorPolicyData.GetPolicy2Datas(-1).Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["policy_id"])).OrderBy(i => i));
                Assert.Equal("<leak on=\"1\" />", Decode(Row(17).Additional));
                Assert.Equal("<SmartSnap interval=\"15\" quality=\"2\" days=\"7\" />", Decode(Row(18).Additional));

                Assert.Equal(new[] { Env.Alice, Env.Bob, Env.Carol }, Sorted(Row(1).UidList));
                Assert.Equal(new[] { "alice", "bob", "carol" }, Row(1).UidModifyList.Select(u => u.UserName).OrderBy(n => n));
                // Des and Nis each keep only the computers licensed for that kind: Alice and
                // Carol, or Alice and Bob.
                Assert.Equal(new[] { Env.Alice, Env.Carol }, Sorted(CommonMonitorPolicyData.GetPolicy2Infos(1, UserType.Des).Single().UidList));
                Assert.Equal(new[] { Env.Alice, Env.Bob }, Sorted(CommonMonitorPolicyData.GetPolicy2Infos(1, UserType.Nis).Single().UidList));
                Assert.Equal("启用", Row(1).StateDes);

                Hashtable states = new Hashtable { { 8, 1 }, { 17, 1 }, { 2, 0 } };
                Hashtable additional = new Hashtable { { 8, "screen" }, { 17, "leak2" }, { 2, "dropped" } };
                string uids = Env.Alice + ";NO-SUCH;";
                // states and additional are keyed by policy id. The first list holds ids to insert
                // (8) and the second ids to update (17, 2).
                Assert.Equal(0, CommonMonitorPolicyData.UpdateAudit(states, additional, uids, new List<int> { 8 }, new List<int> { 17, 2 }));
                Assert.Equal("screen", CommonMonitorPolicyData.GetPolicy2Datas(8).Rows[0]["additional"]);
                Assert.Equal("leak2", Row(17).Additional);
                // An unknown uid stays in the target list but has no name, so only alice appears
                // among the names.
                Assert.Equal(new[] { Env.Alice, "NO-SUCH" }, Row(17).UidList);
                Assert.Equal(new[] { "alice" }, Row(17).UidModifyList.Select(u => u.UserName));
                Assert.Equal(0, Row(2).State);
                // With state 0 the stored additional is "", although "dropped" was passed.
                Assert.Equal("", Row(2).Additional);
                // With both id lists empty the call returns -2.
                Assert.Equal(-2, CommonMonitorPolicyData.UpdateAudit(states, additional, uids, new List<int>(), new List<int>()));

                Assert.Equal(0, CommonMonitorPolicyData.UpdatePolicy(19, "*", "k1", 1));
                // The call for an existing id rewrites uid, additional and state. State 0 shows as
                // "停用".
                Assert.Equal(0, CommonMonitorPolicyData.UpdatePolicy(19, Env.Bob + ";", "k2", 0));
                Assert.Equal(Env.Bob + ";", Row(19).Uid);
                Assert.Equal("k2", Row(19).Additional);
                Assert.Equal("停用", Row(19).StateDes);
            }
            finally
            {
                Env.Sql(mine);
            }
        }

        [Fact]
        public void PolicyRowsAreSavedUpdatedAndDeleted()
        {
            const string mine = "DELETE FROM tbl_policy2 WHERE policy_id IN (20,21,22,23);";
            try
            {
                Env.Sql(mine);
                Assert.Equal(1, CommonMonitorPolicyData.Policy2_Insert(new Policy2Datas { PolicyId = 20, State = 1, Uid = "*", Additional = "x" }));
                Assert.Equal(1, CommonMonitorPolicyData.Policy2_Insert(new Policy2Datas { PolicyId = 21, State = 1, Uid = "*", Additional = "x" }));
                Assert.Equal(1, CommonMonitorPolicyData.Policy2_Update(new Policy2Datas { PolicyId = 21, State = 1, Uid = Env.Bob + ";", Additional = "y" }));
                Assert.Equal("y", Row(21).Additional);

                // One batch: new targets for a row, a new named row, an edited row and the caller's SQL.
                Policy2Datas targets = Row(20);
                targets.Uid = Env.Carol + ";";
                Policy2Datas edited = Row(21);
                edited.Flg = Policy2Flg.Update;
                edited.State = 0;
                edited.Name = "夜间";
                edited.Uid = Env.Alice + ";";
                edited.Additional = "z";
                Policy2Datas added = new Policy2Datas { Flg = Policy2Flg.Insert, PolicyId = 22, State = 1, Name = "白天", Uid = "*", Additional = "w" };
                Hashtable batch = new Hashtable { { "a", targets }, { "b", edited }, { "c", added } };
                // Returns 4: three rows plus the caller's statement. The des update finds row 22
                // only if it runs after the insert in the same batch.
                Assert.Equal(4, CommonMonitorPolicyData.UpdatePolicy(batch, new List<string> { "UPDATE tbl_policy2 SET des=@des WHERE policy_id=22;" },
                    new Hashtable { { "@des", "说明" } }));
                Assert.Equal(Env.Carol + ";", Row(20).Uid);
                // A row with no Flg set gets new targets, and its additional is left as it was.
                Assert.Equal("x", Row(20).Additional);
                Assert.Equal(new object[] { 0, "夜间", Env.Alice + ";", "z" }, new object[] { Row(21).State, Row(21).Name, Row(21).Uid, Row(21).Additional });
                Assert.Equal("白天", Row(22).Name);
                Assert.Equal("说明", Env.Scalar("SELECT des FROM tbl_policy2 WHERE policy_id=22"));

                // Several edited and new rows in one batch: each keeps its own statement.
                Policy2Datas first = Row(21), second = Row(22);
                first.Flg = second.Flg = Policy2Flg.Update;
                first.Additional = "z2";
                second.Additional = "w2";
                batch = new Hashtable { { "a", first }, { "b", second },
                    { "c", new Policy2Datas { Flg = Policy2Flg.Insert, PolicyId = 23, State = 1, Name = "n1", Uid = "*", Additional = "" } },
                    { "d", new Policy2Datas { Flg = Policy2Flg.Insert, PolicyId = 23, State = 1, Name = "n2", Uid = "*", Additional = "" } } };
                // Two updates and two inserts under the same policy id each take their own
                // statement, so the count is 4 and both named rows exist.
                Assert.Equal(4, CommonMonitorPolicyData.UpdatePolicy(batch, null, null));
                Assert.Equal(new[] { "z2", "w2" }, new[] { Row(21).Additional, Row(22).Additional });
                Assert.Equal(new[] { "n1", "n2" }, CommonMonitorPolicyData.GetPolicy2Infos(23, UserType.Both).Select(p => p.Name).OrderBy(n => n));

                // This keeps the row and sets its state to 0. Policy2_Del further down deletes it
                // outright.
                Assert.Equal(0, CommonMonitorPolicyData.Policy2Del(22));
                Assert.Equal(0, Row(22).State);
                // Updating by Id changes state and additional and leaves Uid "*".
                Assert.Equal(1, CommonMonitorPolicyData.Policy2_UpdateById(new Policy2Datas { Id = Row(22).Id, State = 1, Additional = "v" }));
                Assert.Equal(new object[] { 1, "*", "v" }, new object[] { Row(22).State, Row(22).Uid, Row(22).Additional });

                // The caller's statements and the delete are one transaction.
                Assert.Equal(-1, CommonMonitorPolicyData.Policy2_DelById(Row(20).Id,
                    new List<string> { "UPDATE tbl_policy2 SET state=5 WHERE policy_id=@other;", "UPDATE tbl_no_such SET x=1;" }, new Hashtable { { "@other", 21 } }));
                Assert.Equal(0, Row(21).State);
                Assert.Single(CommonMonitorPolicyData.GetPolicy2Infos(20, UserType.Both));
                // 2 = the deleted row plus one statement.
                Assert.Equal(2, CommonMonitorPolicyData.Policy2_DelById(Row(20).Id,
                    new List<string> { "UPDATE tbl_policy2 SET state=5 WHERE policy_id=@other;" }, new Hashtable { { "@other", 21 } }));
                Assert.Empty(CommonMonitorPolicyData.GetPolicy2Infos(20, UserType.Both));
                Assert.Equal(5, Row(21).State);
                Assert.Equal(1, CommonMonitorPolicyData.Policy2_Del(21));
                Assert.Empty(CommonMonitorPolicyData.GetPolicy2Datas(21).Rows);
            }
            finally
            {
                Env.Sql(mine);
            }
        }

        [Fact]
        public void SoftwareCatalogueIsFetchedReadEditedAndPublished()
        {
            // The local copy of the catalogue. It is removed so the next fetch has to come from
            // the server.
            string local = Path.Combine(AppProfile.ConfigDir, "apps.xml");
            try
            {
                Env.PutFile("\\static\\config\\apps.xml",
                    "<Apps><Category name=\"游戏\"><item id=\"g1\" name=\"Solitaire\" sig=\"sol.exe\" type=\"0\"/>" +
                    "<item id=\"g2\" name=\"Mines\" sig=\"Minesweeper\" type=\"1\"/></Category>" +
                    "<Category name=\"聊天\"><item id=\"c1\" name=\"Chat\" sig=\"0123abcd\" type=\"2\"/></Category></Apps>");
                Assert.True(AppBanData.GetAppLib());
                Assert.Equal(new[] { "游戏", "聊天" }, new AppBanData().GetSoftTypeData().Rows.Cast<DataRow>().Select(r => r["typename"].ToString()));
                List<SoftInfoItem> apps = AppBanData.DrawAppList();
                // The keyword prefix follows type: 0 process name, 1 window name, 2 MD5.
                Assert.Equal(new[] { "进程名：sol.exe", "窗口名：Minesweeper", "MD5：0123abcd" }, apps.Select(a => a.Keyword));

                DataTable tree = new SoftBanListData().GetDataSource();
                Assert.Equal(6, tree.Rows.Count);
                DataRow chat = tree.Select("KeyFieldName='c1'")[0];
                Assert.Equal(new object[] { "聊天", 3, "2" }, new[] { chat["ParentFieldName"], chat["type"], chat["softtype"] });

                string livetime = "";
                // livetime is passed by ref so the value written into the XML is read back out.
                List<SoftInfoItem> read = AppBanData.GetApps(AppBanData.CreateXml(apps, "30"), ref livetime);
                Assert.Equal("30", livetime);
                Assert.Equal(apps.Select(a => a.Cat + a.ID + a.Name + a.Sig + a.Softtype + a.Keyword), read.Select(a => a.Cat + a.ID + a.Name + a.Sig + a.Softtype + a.Keyword));

                AppBanTree edit = new AppBanTree();
                edit.Remove(edit.Cats[0].Items[0]);
                edit.Add(new SoftInfoItem { Cat = "下载", ID = "d1", Name = "Get", Sig = "get.exe", Softtype = "0" });
                edit.Add(new SoftInfoItem { Cat = "聊天", ID = "c2", Name = "Talk", Sig = "talk.exe", Softtype = "0" });
                Assert.True(AppBanData.CreateXmlFile(edit.Cats.SelectMany(c => c.Items).ToList()));
                File.Delete(local);
                Assert.True(AppBanData.GetAppLib());
                // The removed g1 is gone. The new item joins its existing category, and the new
                // category comes last.
                Assert.Equal(new[] { "g2", "c1", "c2", "d1" }, AppBanData.DrawAppList().Select(a => a.ID));
            }
            finally
            {
                Env.PutFile("\\static\\config\\apps.xml", (byte[])null);
                File.Delete(local);
            }
            // With the server file and local copy gone, both readers return null.
            Assert.Null(new AppBanData().GetSoftTypeData());
            Assert.Null(new SoftBanListData().GetDataSource());
        }

        [Fact]
        public void FailedCataloguePublishIsReported()
        {
            int master = AppProfile.MasterPort;
            // Binds port 0 to get a free port and then stops listening, so connecting to it is
            // refused and the publish fails.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            try
            {
                AppProfile.MasterPort = port;
                Assert.False(AppBanData.CreateXmlFile(new List<SoftInfoItem> { new SoftInfoItem { Cat = "c", ID = "1", Name = "n", Sig = "s", Softtype = "0" } }));
            }
            finally
            {
                AppProfile.MasterPort = master;
                // Removes the local catalogue in case the failed publish wrote one.
                File.Delete(Path.Combine(AppProfile.ConfigDir, "apps.xml"));
            }
        }

        [Fact]
        public void DeviceControlIsStoredAndModified()
        {
            try
            {
                Hashtable devices = DevBanData.DevBanDatas();
                devices["print"] = "1";
                devices["usbkey"] = "1";
                DevBanData data = new DevBanData();
                Assert.Equal(0, data.devconInfo(new List<string> { Env.Alice, Env.Carol }, DevBanData.CreateXml(devices)));
                Hashtable read = DevBanData.DevBanDatas();
                DevBanData.GetDevBanInfos(ref read, (string)Env.Scalar("SELECT policyxml FROM tbl_devcon WHERE uid=@p0", Env.Carol));
                Assert.Equal(devices.Cast<DictionaryEntry>().OrderBy(d => d.Key), read.Cast<DictionaryEntry>().OrderBy(d => d.Key));

                CommonMonitorPolicyData.WebMonPolicy(7, new List<string> { Env.Carol }, "");
                // The date is pushed back so that the modify can be seen renewing it to the
                // server's date.
                Env.Sql("UPDATE tbl_policy SET update_date='2000-01-01' WHERE policy_id=7");
                // Only Carol's policy XML changes. Alice's row from the same insert is untouched.
                Assert.Equal(0, data.devconModify(Env.Carol, "changed"));
                Assert.Equal("changed", Env.Scalar("SELECT policyxml FROM tbl_devcon WHERE uid=@p0", Env.Carol));
                Assert.NotEqual("changed", Env.Scalar("SELECT policyxml FROM tbl_devcon WHERE uid=@p0", Env.Alice));
                Assert.Equal(ServerInfo.GetInstance().GetServerTime().Date, ((DateTime)Env.Scalar("SELECT update_date FROM tbl_policy WHERE policy_id=7 AND uid=@p0", Env.Carol)).Date);

                // Removing policy 7 for a uid also removes its device-control row.
                Assert.Equal(0, CommonMonitorPolicyData.tblPolicyDelete(7, Env.Carol));
                Assert.Equal(0L, Env.Scalar("SELECT COUNT(*) FROM tbl_devcon WHERE uid=@p0", Env.Carol));
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_policy WHERE policy_id=7; DELETE FROM tbl_devcon WHERE uid IN (@p0,@p1);", Env.Alice, Env.Carol);
            }
        }

        [Fact]
        public void GroupPolicyIsStoredModifiedAndRead()
        {
            try
            {
                Hashtable tools = GroupPolicyData.GPolicy();
                tools["cmd"] = "1";
                tools["regedit"] = "1";
                DataTable users = new DataTable();
                users.Columns.Add("UID");
                users.Rows.Add(Env.Bob);
                Assert.Equal(0, GroupPolicyData.gpolicyInfo(users, GroupPolicyData.CreateXml(tools)));
                Hashtable read = GroupPolicyData.GPolicy();
                GroupPolicyData.GetGPolicyInfos(ref read, (string)Env.Scalar("SELECT gpolicy FROM tbl_gpolicy WHERE uid=@p0", Env.Bob));
                Assert.Equal(tools.Cast<DictionaryEntry>().OrderBy(d => d.Key), read.Cast<DictionaryEntry>().OrderBy(d => d.Key));
                // Stored switches read back as short, not as the string "1".
                Assert.Equal((short)1, GroupPolicyData.GetGpolicy(Env.Bob)["cmd"]);

                tools["cmd"] = "0";
                // Modify replaces the stored XML for one uid. cmd drops to 0 and regedit stays 1.
                Assert.Equal(0, GroupPolicyData.gpolicyModify(Env.Bob, GroupPolicyData.CreateXml(tools)));
                Hashtable stored = GroupPolicyData.GetGpolicy(Env.Bob);
                Assert.Equal((short)0, stored["cmd"]);
                Assert.Equal((short)1, stored["regedit"]);
                // A uid with no row gives an empty table, not null.
                Assert.Empty(GroupPolicyData.GetGpolicy(Env.Dave));
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_gpolicy WHERE uid=@p0", Env.Bob);
            }
        }

        [Fact]
        public void SettingCodecsRoundTrip()
        {
            Assert.Equal(new[] { "10001", "10002" }, ChatClosureData.GetChats(ChatClosureData.CreateXml(new[] { "10001", "10002" })));

            DebugConfigData debug = AdvancedSetting.GetDebugConfig(AdvancedSetting.CreateXml(new DebugConfigData { ssl = 1, netfilter = 0, dtcore = 1 }));
            Assert.Equal(new short[] { 1, 0, 1 }, new[] { debug.ssl, debug.netfilter, debug.dtcore });

            PowerSavingInfo power = PowerData.GetPower(PowerData.CreateXml(new PowerSavingInfo { monitor = 10, sleep = 30 }));
            Assert.Equal(new[] { 10, 30 }, new[] { power.monitor, power.sleep });
        }

        [Fact]
        public void AdminAccountsKeepTheirPermissionsAndAnMD5Password()
        {
            const string uri = "\\static\\data\\token\\p8admin.token";
            // The empty entry in orgs is kept as it is, as the parsed result shows.
            AccountInfo admin = new AccountInfo
            {
                id = "admin-p8", name = "p8admin", password = "pw1", super = 0, management = "1", record = "0",
                policy = "1", operation = "1", agentadmin = "1",
                orgs = new List<string> { Env.DevDept, "" }, parents = new List<string> { Env.RootDept }
            };
            try
            {
                Assert.True(AccountSetting.CreateAccount(admin));
                // The password is stored as MD5 of the plain text, so it is compared with MySQL's
                // MD5().
                Assert.Equal(1L, Env.Scalar("SELECT COUNT(*) FROM tbl_admin WHERE id='admin-p8' AND password=MD5('pw1')"));
                Assert.True(AccountSetting.IsAccountAlreadyExist("p8admin"));
                // A second create with the same name fails.
                Assert.False(AccountSetting.CreateAccount(admin));

                AccountInfo parsed = AccountSetting.AdminParse(NSTP.TSDownloadFileToBuffer(uri));
                Assert.Equal("p8admin", parsed.name);
                // Switching records off switches off every kind of record.
                Assert.Equal(new[] { "0", "0", "0", "0", "0", "0", "0", "0" },
                    new[] { parsed.record, parsed.im, parsed.web, parsed.file, parsed.mail, parsed.leak, parsed.screen, parsed.soft });
                // system was not set and reads "0".
                Assert.Equal(new[] { "1", "0", "1", "1", "1" }, new[] { parsed.policy, parsed.system, parsed.operation, parsed.management, parsed.agentadmin });
                Assert.Equal(new[] { Env.DevDept, "" }, parsed.orgs);
                // Parents are written with a ";" after each id.
                Assert.Contains("parent=\"" + Env.RootDept + ";\"", Encoding.UTF8.GetString(Env.GetFile(uri)));

                parsed.record = "1";
                parsed.screen = "1";
                parsed.super = 1;
                Assert.True(AccountSetting.UpdateAdmin(parsed));
                AccountInfo again = AccountSetting.AdminParse(NSTP.TSDownloadFileToBuffer(uri));
                // Turning record on does not turn on the other kinds: im stays "0" and only screen
                // is set.
                Assert.Equal(new[] { "1", "0", "1" }, new[] { again.record, again.im, again.screen });
                Assert.Equal("0", again.management);

                AccountInfo listed = AccountSetting.GetAdminyData().Single(a => a.id == "admin-p8");
                Assert.Equal("普通管理员", listed.type);
                Assert.Equal(1, AccountSetting.GetAdminyData()[0].super);
                Assert.Equal("p8admin", AccountSetting.GetAdminData()["admin-p8"]);

                Assert.True(AccountSetting.TblAdminModify("admin-p8", "pw2"));
                // A password change is stored as MD5 as well.
                Assert.Equal(1L, Env.Scalar("SELECT COUNT(*) FROM tbl_admin WHERE id='admin-p8' AND password=MD5('pw2')"));

                Assert.True(AccountSetting.DeleteAccount("p8admin"));
                Assert.False(AccountSetting.IsAccountAlreadyExist("p8admin"));
            }
            finally
            {
                Env.Sql("DELETE FROM tbl_admin WHERE id='admin-p8'");
                Env.PutFile(uri, (byte[])null);
            }
        }
    }
}

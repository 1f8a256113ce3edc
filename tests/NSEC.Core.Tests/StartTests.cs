using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using NSEC.Core.Models.Others;
using NSEC.Core.Models.Service;
using NSEC.Core.Services;
using NSEC.Core.Util;
using Xunit;

namespace NSEC.Core.Tests
{
    /// <summary>
    /// Start and session: S1–S13 of the jobs.
    /// </summary>
    public class StartTests
    {
        public StartTests()
        {
            Env.Init();
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            LocalConfig config = LocalConfig.GetInstance();
            config.IPorWID = "nsec.example";
            config.IPorType = IPServerType.PublicDomain;
            config.LogonUserName = "operator";
            config.MailTip = false;
            config.Save();

            // A new instance from the non-public constructor reads the saved file, rather than
            // handing back the object that was just written to.
            LocalConfig read = (LocalConfig)Activator.CreateInstance(typeof(LocalConfig), true);
            Assert.Equal("nsec.example", read.IPorWID);
            Assert.Equal(IPServerType.PublicDomain, read.IPorType);
            Assert.Equal("operator", read.LogonUserName);
            Assert.False(read.MailTip);
        }

        [Fact]
        public void ConfigWithoutServTypeTakesANameForAPrivateDomain()
        {
            // The config has no ServType attribute, and Exp is not a number, which must read as 0.
            File.WriteAllText(Path.Combine(AppProfile.ConfigDir, "config.cfg"), "<config ServIP=\"web-42\" Exp=\"x\"/>");
            LocalConfig read = (LocalConfig)Activator.CreateInstance(typeof(LocalConfig), true);
            Assert.Equal(IPServerType.PrivateDomain, read.IPorType);
            Assert.Equal(0, read.Exp);
        }

        [Fact]
        public void ServerAddressIsResolvedInEachMode()
        {
            LocalConfig config = (LocalConfig)Activator.CreateInstance(typeof(LocalConfig), true);
            int master = AppProfile.MasterPort;
            try
            {
                config.IPorType = IPServerType.IP;
                config.IPorWID = "127.0.0.2";
                Assert.True(config.GetServInfo());
                Assert.Equal("127.0.0.2", AppProfile.ServIP);
                config.IPorWID = "not an ip";
                Assert.False(config.GetServInfo());

                config.IPorType = IPServerType.PrivateDomain;
                config.IPorWID = "web-42";
                // The reply carries master + 1, so the assertion below proves the port comes from
                // the answer and not from the old value.
                File.WriteAllText(Env.Stub.ReplyPath("http"), "ip=127.0.0.1&saas=1&port_master=" + (master + 1) + "&db_name=" + AppProfile.DBName);
                Assert.True(config.GetServInfo());
                Assert.EndsWith("wid_config.php?webid=web-42", File.ReadAllText(Env.Stub.RequestPath("http")));
                // '+' must be percent-encoded as %2B in the webid query.
                config.IPorWID = "web+42";
                Assert.True(config.GetServInfo());
                Assert.EndsWith("wid_config.php?webid=web%2B42", File.ReadAllText(Env.Stub.RequestPath("http")));
                Assert.Equal("127.0.0.1", AppProfile.ServIP);
                Assert.Equal(master + 1, AppProfile.MasterPort);
                // With no stub reply the lookup fails and GetServInfo returns false.
                File.Delete(Env.Stub.ReplyPath("http"));
                Assert.False(config.GetServInfo());

                config.IPorType = IPServerType.PublicDomain;
                config.IPorWID = "localhost";
                Assert.True(config.GetServInfo());
                Assert.True(IPAddress.IsLoopback(IPAddress.Parse(AppProfile.ServIP)));
            }
            finally
            {
                // ServIP, MasterPort and SaaSMode are process-wide, so they are restored for the
                // other tests.
                AppProfile.ServIP = "127.0.0.1";
                AppProfile.MasterPort = master;
                AppProfile.SaaSMode = false;
            }
        }

        [Fact]
        public void LogonSendsTheMD5AndParsesTheToken()
        {
            try
            {
                // An extra element after SessionID checks that the parser tolerates fields it does
                // not use.
                Env.Reply(NSTPCommand.TS_COMMAND_VSM_GETADMINTOKEN, Env.Token(Env.DevDept + ";", Env.RootDept + ";").Replace("</SessionID>", "</SessionID><otherInfo>12</otherInfo>"));
                string xml = Logon.GetAdminTokenRaw("admin", "secret");
                Assert.Contains("<password>" + HashHelper.GetMD5("secret") + "</password>", Env.Request(NSTPCommand.TS_COMMAND_VSM_GETADMINTOKEN));
                // Pins the hash helper to a fixed digest, so the request check above cannot pass
                // only because both sides share a bug.
                Assert.Equal("5eb65d433a752f20d1da4eb86c784c8a", HashHelper.GetMD5("secret"));
                Logon.Parse(xml);
                Assert.Equal("S-1", AppProfile.Token.SessionID);
                Assert.Equal(new[] { Env.DevDept }, AppProfile.Token.Orgs);
                Assert.Equal(ActivationState.Trial, AppProfile.ActivationState.State);

                // A null reply stands for no answer, and the raw token call then yields null.
                Env.Reply(NSTPCommand.TS_COMMAND_VSM_GETADMINTOKEN, null);
                Assert.Null(Logon.GetAdminTokenRaw("admin", "wrong"));
            }
            finally
            {
                // A valid token is restored so later tests keep a session.
                Env.Reply(NSTPCommand.TS_COMMAND_VSM_GETADMINTOKEN, Env.Token(""));
                Logon.Parse(Logon.GetAdminTokenRaw("admin", "admin"));
            }
        }

        [Fact]
        public void PoolHoldsTheOrganisation()
        {
            ComputerPool pool = ComputerPool.GetInstance();
            Assert.Equal(4, pool.TotalCount);
            Assert.Equal(2, pool.OnlineCount);
            Assert.Equal("研发部", pool.GetComputer(Env.Alice).deptName);
            Assert.Equal(207, pool.GetComputer(Env.Alice).version);
            Assert.Equal(3, pool.GetNormalComputers().Count);
            Assert.Equal(new[] { Env.Alice, Env.Bob }, pool.GetNisComputers().Select(c => c.uid).OrderBy(u => u));
            Assert.Equal(new[] { Env.Alice, Env.Carol }, pool.GetDesComputers().Select(c => c.uid).OrderBy(u => u));
            Assert.Equal(3, pool.GetDepts().Count);
            Assert.NotNull(pool.AllComputerInfo.SelectSingleNode("OrganizationInfo"));

            // Removal is local only; reloading from the server brings the computer back.
            pool.RemoveComputer(Env.Dave);
            Assert.Null(pool.GetComputer(Env.Dave));
            pool.GetOrgAndTerminals();
            Assert.NotNull(pool.GetComputer(Env.Dave));
        }

        [Fact]
        public void OldLoaderReadsDeptDtoes()
        {
            ComputerPool pool = ComputerPool.GetInstance();
            try
            {
                // Old-format reply shape (deptDtoes) for the legacy loader.
                Env.Reply(NSTPCommand.TS_CLIENT_SEARCH_TERMINAL,
                    "<deptDtoes><deptDto><id>d9</id><deptName>旧部门</deptName><computerDtos><uId>OLD-1</uId><userName>eve</userName>" +
                    "<ip>127.0.0.1</ip><servPort>7</servPort><pcActiveStatus>1</pcActiveStatus><mark>128</mark></computerDtos></deptDto></deptDtoes>");
                Assert.NotNull(pool.GetAllComputerInfo());
                Assert.Equal("旧部门", pool.GetComputer("OLD-1").deptName);
                Assert.Equal(7, pool.GetComputer("OLD-1").servPort);
                Assert.Equal(1, pool.OnlineCount);
                Assert.Equal(new[] { "OLD-1" }, ((System.Collections.ArrayList)pool.DeptInfo["d9"]).Cast<string>());
            }
            finally
            {
                // Reloads the normal organisation so later tests find the usual computers again.
                pool.GetOrgAndTerminals();
            }
            Assert.NotNull(pool.GetComputer(Env.Alice));
        }

        [Fact]
        public void MarkIsSentToTheServer()
        {
            // An empty reply counts as success and a null reply as failure.
            Env.Reply(NSTPCommand.TS_CLIENT_UPDATE_PCMARK, "");
            Assert.True(ComputerPool.GetInstance().SetPCMask(Env.Bob, 192));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Env.Request(NSTPCommand.TS_CLIENT_UPDATE_PCMARK));
            Assert.Equal(Env.Bob, doc.DocumentElement.GetAttribute("uid"));
            Assert.Equal("192", doc.DocumentElement.GetAttribute("mask"));
            Env.Reply(NSTPCommand.TS_CLIENT_UPDATE_PCMARK, null);
            Assert.False(ComputerPool.GetInstance().SetPCMask(Env.Bob, 192));
        }

        [Fact]
        public void ServerStateIsPolledWithTheLatestAlert()
        {
            GlobalState state = GlobalState.GetInstance();
            Assert.Equal(2.0, state.PacketDown);
            Assert.Equal("5.1.0", state.ServerVersion);
            try
            {
                Env.Reply(NSTPCommand.TS_CLIENT_HOMEPOPUP, "<PopAlert type=\"1\" level=\"4\" message=\"bad.exe\"/>");
                Env.Reply(NSTPCommand.TS_CLIENT_CENTERSTATE, "<servstate down=\"0\" up=\"0\" unreadalert=\"3\" servversion=\"5.1.1\"/>");
                // Centre state is polled in the background, so the test waits instead of asserting
                // at once.
                Env.WaitFor(() => state.UnreadAlert == 3 && state.LatestPopup.content == "bad.exe");
                Assert.Equal("违规进程", state.LatestPopup.title);
                Assert.Equal(NSEC.Core.PO.PopupsImage.Critical, state.LatestPopup.image);
            }
            finally
            {
                // Puts back the values asserted at the start of this test.
                Env.Reply(NSTPCommand.TS_CLIENT_CENTERSTATE, "<servstate down=\"2048\" up=\"1024\" unreadalert=\"0\" servversion=\"5.1.0\"/>");
                Env.WaitFor(() => state.UnreadAlert == 0);
            }
        }

        [Fact]
        public void ServerTimeRunsOnFromTheServersAnswer()
        {
            DateTime time = ServerInfo.GetInstance().GetServerTime();
            // The ten-minute window lets the clock run on from the server's answer without
            // depending on test timing.
            Assert.InRange(time, new DateTime(2026, 12, 13, 10, 0, 0), new DateTime(2026, 12, 13, 10, 10, 0));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int setns(int fd, int nstype);

        [Fact]
        public void ServerAddressIsBroadcastInsideANetworkNamespace()
        {
            // The process id in the name keeps concurrent runs from sharing or deleting each
            // other's namespace.
            string ns = "nsec-s9-" + System.Diagnostics.Process.GetCurrentProcess().Id;
            Func<string, int> ip = args =>
            {
                var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ip", args) { UseShellExecute = false });
                p.WaitForExit();
                return p.ExitCode;
            };
            Assert.Equal(0, ip("netns add " + ns));
            try
            {
                // The veth pair gives v0 an address, and the default route gives the broadcast an
                // outgoing interface inside the namespace.
                foreach (string step in new[] { "link set lo up", "link add v0 type veth peer name v1", "addr add 10.200.0.1/24 dev v0",
                                                "link set v0 up", "link set v1 up", "route add default dev v0" })
                {
                    Assert.Equal(0, ip("-n " + ns + " " + step));
                }
                string received = null;
                AppProfile.ServIP = "10.200.0.9";
                // setns affects only the calling thread, so a dedicated thread enters the
                // namespace and the test runner's own threads stay in the host namespace.
                Thread inside = new Thread(() =>
                {
                    using (FileStream handle = File.OpenRead("/var/run/netns/" + ns))
                    {
                        // 0x40000000 is CLONE_NEWNET. If setns fails, the thread returns, received
                        // stays null, and the test fails at LoadXml.
                        if (setns((int)handle.SafeFileHandle.DangerousGetHandle(), 0x40000000) != 0)
                        {
                            return;
                        }
                    }
                    // The listener is bound before PushServerIP runs, so the broadcast cannot go
                    // out before anyone is listening.
                    using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Any, 19006)))
                    {
                        // With the 5000 ms timeout, a broadcast that never arrives throws instead
                        // of hanging the run.
                        listener.Client.ReceiveTimeout = 5000;
                        Broadcast.PushServerIP();
                        IPEndPoint from = null;
                        received = Encoding.UTF8.GetString(listener.Receive(ref from));
                    }
                });
                inside.Start();
                inside.Join();
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(received);
                Assert.Equal("10.200.0.9", ((XmlElement)doc.SelectSingleNode("Broadcast/data")).GetAttribute("server"));
                Assert.Equal(AppProfile.ActivationState.Guid, doc.DocumentElement.GetAttribute("guid"));
            }
            finally
            {
                AppProfile.ServIP = "127.0.0.1";
                // The namespace is deleted even when a step fails; the exit code is ignored, since
                // setup may have failed before anything existed.
                ip("netns del " + ns);
            }
        }

        [Fact]
        public void ProductGuidStaysTheSame()
        {
            string guid = Helper.GetProductGUID();
            Assert.True(Guid.TryParse(guid, out _));
            Assert.Equal(guid, Helper.GetProductGUID());
            Assert.False(Helper.OutputDebug());
            // The test domain has no entry assembly until it runs a program, as the console is one.
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nvnviewer.exe"), new[] { "S10" });
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "\\TSData", Helper.GetTSDataDir());
        }

        [Fact]
        public void StartUpDownloadsLandInConfig()
        {
            // The files are deleted first so the wait below can only succeed on a fresh download.
            foreach (string name in new[] { "apps.xml", "webs.xml", "suffix.db" })
            {
                File.Delete(Path.Combine(AppProfile.ConfigDir, name));
            }
            Env.PutFile("\\static\\config\\apps.xml", "<Apps/>");
            Env.PutFile("\\static\\config\\webs.xml", "<Webs/>");
            Env.PutFile("\\static\\config\\suffix.db", ".doc;.xls;");
            BackWorker.StartWorker();
            // Waits on both the last file and the Guid, because the worker sets them
            // asynchronously.
            Env.WaitFor(() => File.Exists(Path.Combine(AppProfile.ConfigDir, "suffix.db")) && AppProfile.ActivationState.Guid.Length > 0);
            Assert.Equal(".doc;.xls;", File.ReadAllText(Path.Combine(AppProfile.ConfigDir, "suffix.db")));
            Assert.True(File.Exists(Path.Combine(AppProfile.ConfigDir, "apps.xml")));
            Assert.True(File.Exists(Path.Combine(AppProfile.ConfigDir, "webs.xml")));
            Assert.Equal(Helper.GetProductGUID(), AppProfile.ActivationState.Guid);
        }

        [Fact]
        public void LogLinesAreAppended()
        {
            // The unique mark finds this line among every file in the log directory.
            string mark = Guid.NewGuid().ToString();
            Logger.Log(LOG_LEVEL.ERROR, "StartTests", mark);
            string log = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log"))
                .Select(File.ReadAllText).FirstOrDefault(text => text.Contains(mark));
            Assert.Contains("[LEV:ERROR]StartTests!" + mark, log);
        }

        [Fact]
        public void NstpCallsCarryBodiesAndFiles()
        {
            Env.Reply(90, "answer");
            NSTPResponse response = NSTP.TSSendRequest(new NSTPRequest
            {
                cmd = 90,
                reqCompType = CompressionType.GZip,
                resCompType = CompressionType.GZip,
                stream = new MemoryStream(Encoding.UTF8.GetBytes("question"))
            });
            Assert.Equal(NSTPError.TS_ERROR_SUCCESS, response.error);
            Assert.Equal("answer", Encoding.UTF8.GetString(response.buffer));
            Assert.Equal("question", Env.Request(90));

            // The buffer download returns the text without the byte order mark, while the file
            // download below keeps all the bytes.
            Assert.True(NSTP.TSUploadFileFromBuffer(Encoding.UTF8.GetBytes("\uFEFFdata"), "\\static\\t\\a.txt"));
            Assert.Equal("data", Encoding.UTF8.GetString(NSTP.TSDownloadFileToBuffer("\\static\\t\\a.txt", CompressionType.GZip)));
            string local = Path.GetTempFileName();
            File.WriteAllText(local, "file");
            Assert.True(NSTP.TSUploadFile(local, "\\static\\t\\b.txt"));
            Assert.True(NSTP.TSDownloadFileToFile("\\static\\t\\a.txt", local, CompressionType.GZip));
            Assert.Equal(Encoding.UTF8.GetBytes("\uFEFFdata"), File.ReadAllBytes(local));
            Assert.True(NSTP.TSDownloadToFile(new NSTPRequest { cmd = (int)NSEC.Core.PO.CmdMap.TS_DOWNLOAD, uri = "\\static\\t\\b.txt" }, local));
            Assert.Equal("file", File.ReadAllText(local));
        }

        [Fact]
        public void ResponseHeaderInPiecesIsReadWhole()
        {
            // The header takes the first 512 bytes and the 6-byte body "answer" starts at offset
            // 512, so 512 + 6 = 518. Splitting at byte 100 makes the header arrive in two reads.
            byte[] reply = new byte[518];
            Encoding.UTF8.GetBytes("<response error=\"0\" len=\"6\"/>").CopyTo(reply, 0);
            Encoding.UTF8.GetBytes("answer").CopyTo(reply, 512);
            using (NSConnection con = new NSConnection("127.0.0.1", Env.Split(reply.Take(100).ToArray(), reply.Skip(100).ToArray())))
            {
                Assert.Equal("answer", Encoding.UTF8.GetString(NSTP.TSSendRequest(con, new NSTPRequest { cmd = 90 }).buffer));
            }
        }

        [Fact]
        public void ServerErrorsAreNotReadAsSuccess()
        {
            string local = Path.GetTempFileName();
            // The remote file does not exist; failure must come back as false or null, not as
            // empty success.
            Assert.False(NSTP.TSDownloadFileToFile("\\static\\t\\missing.txt", local));
            Assert.Null(NSTP.TSDownloadFileToBuffer("\\static\\t\\missing.txt"));
            // No reply is registered for command 91, which must surface as TS_ERROR_UNHANDLE.
            Assert.Equal(NSTPError.TS_ERROR_UNHANDLE, NSTP.TSSendRequest(new NSTPRequest { cmd = 91 }).error);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using NSEC.Core.Models.Operations;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;
using Xunit;

namespace NSEC.Core.Tests
{
    /// <summary>
    /// Agents of managed computers: A1–A8 of the jobs. Alice reaches the agent stand-in directly,
    /// Bob only through the relay (his direct port is closed), Carol is offline.
    /// </summary>
    public class AgentTests
    {
        public AgentTests()
        {
            // xUnit builds a new instance for every test, so Init runs before each one.
            Env.Init();
        }

        /// <summary>
        /// The agent stand-in's answer to a command (agent-N) or an NSFTP cmd (nsftp-N); null removes it.
        /// </summary>
        private static void Reply(string name, string body)
        {
            // File.Delete does not throw for a file that does not exist, so a finally block can
            // clear replies that were never set.
            if (body == null)
            {
                File.Delete(Env.Stub.ReplyPath(name));
            }
            else
            {
                File.WriteAllText(Env.Stub.ReplyPath(name), body);
            }
        }

        /// <summary>
        /// Returns null when the agent never got this request. Tests tell that apart from "" for a
        /// request with an empty body.
        /// </summary>
        private static string Request(string name)
        {
            string path = Env.Stub.RequestPath(name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// Clears the recorded request, so a later wait only passes on a request sent after this
        /// point.
        /// </summary>
        private static void Forget(string name)
        {
            File.Delete(Env.Stub.RequestPath(name));
        }

        /// <summary>
        /// len is always 0, and items go inside AddResponse. A nonzero error makes the call fail:
        /// false, null or 0, depending on the method.
        /// </summary>
        private static string NsftpReply(int cmd, int error, string items = "")
        {
            return $"<NSFTPResponse cmd=\"{cmd}\" error=\"{error}\" len=\"0\" uri=\"u\"><AddResponse>{items}</AddResponse></NSFTPResponse>";
        }

        [Fact]
        public void OnlineComputerIsReachedDirectlyAndOthersGetNoConnection()
        {
            // The request is cleared first, so the null check below shows that none of these
            // failed connects produced a relay forward.
            Env.ClearRequest(25);
            using (TcpClient client = ConnectEx.Connect(Env.Alice, PortType.ServerPort))
            {
                Assert.True(client.Connected);
            }
            Assert.Null(ConnectEx.Connect(Env.Carol, PortType.ServerPort));
            Assert.Null(ConnectEx.Connect("PC-NONE", PortType.UserPort));
            Assert.Null(ConnectEx.Connect("PC-NONE", 1, PortType.ServerPort, true));
            // With false here Bob's closed direct port is not forwarded either. Request 25 staying
            // empty below is the proof.
            Assert.Null(ConnectEx.Connect(Env.Bob, PortType.ServerPort, false));
            Assert.Null(Env.Request(25));
            // By the name "localhost" this connect fails within 800 ms, while the loop below
            // reaches the same port through 127.0.0.1.
            Assert.False(ConnectEx.ConnectWithTimeout(new TcpClient(), "localhost", Env.Stub.AgentPort, 800));

            // A connect that completes before the wait begins still counts.
            int failed = 0;
            // Two threads make 1000 connects each, so 2000 in all. A single miss fails the test,
            // and Interlocked keeps the shared count exact.
            ThreadStart connect = () =>
            {
                for (int i = 0; i < 1000; i++)
                {
                    using (TcpClient client = new TcpClient())
                    {
                        if (!ConnectEx.ConnectWithTimeout(client, "127.0.0.1", Env.Stub.AgentPort, 800))
                        {
                            Interlocked.Increment(ref failed);
                        }
                    }
                }
            };
            Thread[] threads = { new Thread(connect), new Thread(connect) };
            Array.ForEach(threads, t => t.Start());
            Array.ForEach(threads, t => t.Join());
            Assert.Equal(0, failed);
        }

        [Fact]
        public void ClosedDirectPortIsForwardedThroughTheRelay()
        {
            Env.ClearRequest(25);
            Assert.True(Power.SendPowerCommand(Env.Bob, PowerCommand.Restart));
            XmlDocument forward = new XmlDocument();
            forward.LoadXml(Env.Request(25));
            Assert.Equal(Env.Bob, forward.DocumentElement.GetAttribute("uid"));
            Assert.Equal("102", forward.DocumentElement.GetAttribute("cmd"));
            XmlDocument para = new XmlDocument();
            // The para attribute holds Base64 of UTF-8 XML, and the session id inside it has to
            // match what the relay received.
            para.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(forward.DocumentElement.GetAttribute("para"))));
            // The relay is told the command, then the computer uid and session joined by an
            // underscore.
            Assert.Equal(forward.DocumentElement.GetAttribute("cmd") + " " + Env.Bob + "_" + para.DocumentElement.GetAttribute("session"), Request("relay"));
            // An empty string means the restart reached the agent with an empty body; null would
            // mean it never arrived.
            Assert.Equal("", Request("agent-" + (short)PowerCommand.Restart));
        }

        [Fact]
        public void FilesAreListedAndDownloadedOnOneConnection()
        {
            Reply("agent-8", "<files><file name=\"a.txt\"/></files>");
            Reply("agent-6", "content");
            CFClient cf = new CFClient(Env.Alice);
            try
            {
                Assert.True(cf.Connect());
                string xml = null;
                Assert.True(cf.ListFiles("docs", ref xml));
                Assert.Equal("<files><file name=\"a.txt\"/></files>", xml);
                // "docs" is sent with a leading backslash added.
                Assert.Equal("<rmtfile cmd=\"1\" path=\"\\docs\" />", Request("agent-8"));
                string local = Path.GetTempFileName();
                Assert.True(cf.DownFileToFile("\\docs\\a.txt", local, true));
                Assert.Equal("content", File.ReadAllText(local));
                Assert.Equal("<request uri=\"\\docs\\a.txt\" abs=\"1\" />", Request("agent-6"));
                // An empty body fails the download, and removing the listing reply fails ListFiles
                // below.
                Reply("agent-6", "");
                Assert.False(cf.DownFileToFile("\\docs\\a.txt", local, true));
                Reply("agent-8", null);
                Assert.False(cf.ListFiles("docs", ref xml));
            }
            finally
            {
                // The replies are removed even when an assert fails, so the next test does not
                // answer from them.
                cf.Close();
                Reply("agent-8", null);
                Reply("agent-6", null);
            }

            // A listing that arrives in two pieces is read whole.
            byte[] listing = Encoding.UTF8.GetBytes("<files><file name=\"b.txt\"/></files>");
            Computer alice = ComputerPool.GetInstance().GetComputer(Env.Alice);
            // The header announces all 35 bytes of the listing, but the first write carries only
            // the header and 9 of them; the other 26 follow in a second write. ListFiles must keep
            // reading until the announced length has arrived.
            alice.servPort = Env.Split(SocketHelper.BuildPacketHeader(8, (uint)listing.Length).Concat(listing.Take(9)).ToArray(), listing.Skip(9).ToArray());
            cf = new CFClient(Env.Alice);
            try
            {
                string xml = null;
                Assert.True(cf.Connect() && cf.ListFiles("docs", ref xml));
                Assert.Equal("<files><file name=\"b.txt\"/></files>", xml);
            }
            finally
            {
                cf.Close();
                // The Computer comes from the shared pool, so its port is set back here; otherwise
                // later tests would still reach the two-piece sender.
                alice.servPort = Env.Stub.AgentPort;
            }
            Assert.False(new CFClient(Env.Carol).Connect());
        }

        [Fact]
        public void RemoteFilesAreListedInspectedAndDeletedByOneNsftp()
        {
            try
            {
                // One NSFTP instance serves every call below.
                NSFTP ftp = new NSFTP(Env.Alice);
                Reply("nsftp-1", NsftpReply(1, 0, "<disk name=\"C:\" type=\"fixed\" sys=\"NTFS\" total=\"100\" free=\"40\" sysvol=\"1\"/>"));
                NSFTP_DiskInfo disk = ftp.ListRoot().Single();
                Assert.Equal("C:", disk.volume);
                Assert.Equal(40, disk.lFree);
                Assert.Contains("uri=\"NSFTP://" + Env.Alice + "/Abs/\"", Request("agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_NSFTP_REQ));

                // ListDir is answered from the same cmd 1 reply as ListRoot. dir="1" becomes bDir
                // true.
                Reply("nsftp-1", NsftpReply(1, 0, "<f path=\"C:\\a\" dir=\"1\" modtime=\"t\"/><f path=\"C:\\b.txt\" dir=\"0\" modtime=\"t\" size=\"5\"/>"));
                var files = ftp.ListDir("NSFTP://" + Env.Alice + "/Abs/C:/");
                Assert.Equal(new[] { true, false }, files.Select(f => f.bDir));
                Assert.Equal(5, files[1].fileSize);

                Reply("nsftp-3", NsftpReply(3, 0, "<f size=\"5\" modTime=\"2026-12-13 10:00:00\" md5=\"abc\"/>"));
                NSFTP_FileDetail detail = ftp.GetFileInfo("NSFTP://" + Env.Alice + "/Abs/C:/b.txt");
                Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), detail.modTime);
                Assert.Equal("abc", detail.md5);

                Reply("nsftp-2", NsftpReply(2, 0));
                Assert.True(ftp.DeleteFileOrDir("NSFTP://" + Env.Alice + "/Abs/C:/b.txt"));
                // Error 5 turns a delete into false, and error 3 below makes ListRoot return null.
                Reply("nsftp-2", NsftpReply(2, 5));
                Assert.False(ftp.DeleteFileOrDir("NSFTP://" + Env.Alice + "/Abs/C:/b.txt"));
                Reply("nsftp-1", NsftpReply(1, 3));
                Assert.Null(ftp.ListRoot());
                Assert.Null(new NSFTP(Env.Carol).ListRoot());
            }
            finally
            {
                Reply("nsftp-1", null);
                Reply("nsftp-2", null);
                Reply("nsftp-3", null);
            }
        }

        [Fact]
        public void DownloadThatItsDelegateStopsEndsEarlyAndResumesFromPos()
        {
            // The pattern repeats every 251 bytes, and 251 is prime. A chunk written at the wrong
            // offset would therefore almost never match the expected bytes by chance.
            byte[] data = Enumerable.Range(0, 20000).Select(i => (byte)(i % 251)).ToArray();
            Reply("nsftp-4", NsftpReply(4, 0));
            File.WriteAllBytes(Env.Stub.ReplyPath("nsftp-4.data"), data);
            string local = Path.GetTempFileName();
            string uri = "NSFTP://" + Env.Alice + "/Abs/C:/big.bin";
            try
            {
                NSFTP ftp = new NSFTP(Env.Alice);
                int calls = 0;
                // The delegate returns true on its first call and false on its second, so the
                // download stops after two callbacks. It returns how many bytes it had written by
                // then.
                long first = ftp.DownloadFile(uri, local, 0, data.Length, (ref int len) => ++calls < 2);
                Assert.Equal(2, calls);
                Assert.InRange(first, 2, 8192);

                // This resumes at the byte count the stopped download returned. The request must
                // carry that value as pos, and the file must end up byte-identical, so the second
                // part is written after the first and not over it.
                long rest = ftp.DownloadFile(uri, local, first, data.Length - first, null);
                Assert.Equal(data.Length - first, rest);
                Assert.Contains("pos=\"" + first + "\"", Request("agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_NSFTP_REQ));
                Assert.Equal(data, File.ReadAllBytes(local));

                // A read that times out still closes the file, with all that came.
                File.Delete(local);
                // This asks for one byte more than the agent holds. The read ends on a timeout,
                // yet the call still reports all 20000 bytes, and they are in the closed file.
                Assert.Equal(data.Length, ftp.DownloadFile(uri, local, 0, data.Length + 1, null));
                Assert.Equal(data, File.ReadAllBytes(local));

                Reply("nsftp-4", NsftpReply(4, 2));
                Assert.Equal(0, ftp.DownloadFile(uri, local, 0, data.Length, null));
            }
            finally
            {
                Reply("nsftp-4", null);
                Reply("nsftp-4.data", null);
            }
        }

        [Fact]
        public void PowerCommandsReachTheAgent()
        {
            foreach (PowerCommand cmd in new[] { PowerCommand.Sleep, PowerCommand.Shutdown, PowerCommand.Restart })
            {
                // Old requests are cleared so the wait below only counts commands from this run.
                Forget("agent-" + (short)cmd);
            }
            Power.Sleep(Env.Alice);
            Power.Shutdown(Env.Alice);
            Power.Restart(Env.Alice);
            // This waits instead of asserting at once, so commands recorded after the calls return
            // still pass.
            Env.WaitFor(() => new[] { PowerCommand.Sleep, PowerCommand.Shutdown, PowerCommand.Restart }.All(c => Request("agent-" + (short)c) != null));
            Assert.False(Power.SendPowerCommand(Env.Carol, PowerCommand.Shutdown));
        }

        [Fact]
        public void SharedResourcesAreListedAndDeleted()
        {
            Reply("agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_SHARED_RES_ENUM,
                "<SharedRes><r name=\"docs\" type=\"disk\"/><r name=\"hp\" type=\"printer\"/><r type=\"disk\"/></SharedRes>");
            try
            {
                string xml;
                Assert.True(new SharedRes(Env.Alice).EnumSharedRes(out xml));
                var list = SharedRes.GetSharedResInfo(xml);
                // The entry with no name is left out, and the types come back as localized labels.
                Assert.Equal(new[] { "docs:目录", "hp:打印机" }, list.Select(r => r.name + ":" + r.type));
                // Input that is not XML yields an empty list, not an exception.
                Assert.Empty(SharedRes.GetSharedResInfo("not xml"));

                string del = "agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_SHARED_RES_DEL;
                Forget(del);
                Assert.True(new SharedRes(Env.Alice).DeleteSharedRes("docs"));
                Env.WaitFor(() => Request(del) != null);
                Assert.Equal("<SharedRes name=\"docs\" />", Request(del));
                Assert.False(new SharedRes(Env.Carol).EnumSharedRes(out xml));
                Reply("agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_SHARED_RES_ENUM, null);
                Assert.False(new SharedRes(Env.Alice).EnumSharedRes(out xml));
                Assert.False(new SharedRes(Env.Carol).DeleteSharedRes("docs"));
            }
            finally
            {
                Reply("agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_SHARED_RES_ENUM, null);
            }
        }

        [Fact]
        public void SystemServicesComeAsATable()
        {
            Reply("agent-26", "<Services><Service name=\"spooler\" state=\"running\"/><Service name=\"w32time\" state=\"stopped\"/></Services>");
            try
            {
                var table = SysService.GetSysServiceDetails(Env.Alice);
                Assert.Equal(new[] { "spooler:running", "w32time:stopped" }, table.Rows.Cast<System.Data.DataRow>().Select(r => r["name"] + ":" + r["state"]));
                // An offline computer gives a table with no columns, not null.
                Assert.Equal(0, SysService.GetSysServiceDetails(Env.Carol).Columns.Count);
            }
            finally
            {
                Reply("agent-26", null);
            }
        }

        [Fact]
        public void ProcessListIsPolledAndAKillIsSentOnce()
        {
            string list = "agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_PROC_LIST;
            // The second process has an empty image, and only one entry is expected, so it is
            // dropped.
            Reply(list, "<ProcList><p image=\"a.exe\" pid=\"10\" user=\"u\" memory=\"1024\" cpu=\"5\" path=\"C:\\a.exe\"/><p image=\"\" pid=\"11\" user=\"u\" memory=\"1\" cpu=\"0\"/></ProcList>");
            TaskMgr mgr = new TaskMgr(Env.Alice);
            try
            {
                Env.WaitFor(() => mgr.Status == 0 && mgr.GetProcessList().Count == 1);
                ProcessInfo proc = mgr.GetProcessList()[0];
                // A cpu of "5" is shown padded to two digits.
                Assert.Equal("05", proc.cpu);
                Assert.Equal("", proc.des);
                mgr.KillProcess(10);
                // The pid goes out in one request, and then the poll sends 0 again, so the kill is
                // sent once.
                Env.WaitFor(() => Request(list) == "10");
                Env.WaitFor(() => Request(list) == "0");
            }
            finally
            {
                mgr.Close();
                Reply(list, null);
            }
        }

        [Fact]
        public void TaskMgrStatusTellsWhyItStopped()
        {
            string list = "agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_PROC_LIST;
            Reply(list, "<ProcList/>");
            TaskMgr mgr = new TaskMgr(Env.Alice);
            // Status is 0 while polling works, 3 after the agent stops answering (with the list
            // emptied), and 2 for an offline computer.
            Env.WaitFor(() => mgr.Status == 0);
            Reply(list, null);
            Env.WaitFor(() => mgr.Status == 3);
            Assert.Empty(mgr.GetProcessList());

            TaskMgr offline = new TaskMgr(Env.Carol);
            Env.WaitFor(() => offline.Status == 2);
        }

        [Fact]
        public void RemoteDesktopStartsTheViewerBesideTheLibrary()
        {
            string args = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nvnviewer.args");
            // Deleted first, so the wait below only passes on arguments written by this start.
            File.Delete(args);
            Reply("agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_VNC_START, "<VNC port=\"5901\"/>");
            try
            {
                Assert.True(VNC.StartVNCViewer(Env.Alice));
                Env.WaitFor(() => File.Exists(args) && File.ReadAllText(args).Contains("127.0.0.1::5901"));
                Assert.False(VNC.StartVNCViewer(Env.Carol));
            }
            finally
            {
                Reply("agent-" + (short)COMMAND_CONTROL_TYPE.TYPE_VNC_START, null);
            }
        }
    }
}

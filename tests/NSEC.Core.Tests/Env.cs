using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySql.Data.MySqlClient;
using NSEC.Core.Models.Common;
using NSEC.Core.Models.Others;
using NSEC.Core.Util;
using NSEC.Stub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NSEC.Core.Tests
{
    /// <summary>
    /// What every test runs against, set up once per run as the start program sets up the
    /// library: the stand-in on free ports, a fresh MariaDB database loaded from db/schema.sql,
    /// the organisation below and the log-on of a super admin. Tests that change any of it put
    /// it back.
    /// </summary>
    public static class Env
    {
        public const string RootDept = "a0000000-0000-0000-0000-000000000001";
        public const string DevDept = "a0000000-0000-0000-0000-000000000002";
        public const string SalesDept = "a0000000-0000-0000-0000-000000000003";
        /// <summary>Online, NIS and DES licences, in DevDept; directly on the agent stand-in's port.</summary>
        public const string Alice = "PC-0001";
        /// <summary>Online, NIS licence, in SalesDept; its direct port is closed, so the relay carries it.</summary>
        public const string Bob = "PC-0002";
        /// <summary>Offline, DES licence, in SalesDept.</summary>
        public const string Carol = "PC-0003";
        /// <summary>Online, no licence, in DevDept.</summary>
        public const string Dave = "PC-0004";
        public const string AdminId = "admin-0001";

        public static readonly StubServer Stub;
        public static readonly string RepoDir;

        static Env()
        {
            RepoDir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(RepoDir, "db", "schema.sql")))
            {
                RepoDir = Path.GetDirectoryName(RepoDir.TrimEnd('/'));
            }
            string data = Path.Combine(Path.GetTempPath(), "nsec-test-" + Process.GetCurrentProcess().Id);
            if (Directory.Exists(data))
            {
                Directory.Delete(data, true);
            }
            Stub = new StubServer(data);
            Stub.Start(0, 0);
            AppProfile.MasterPort = Stub.MasterPort;
            AppProfile.TransitPort = Stub.RelayPort;
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Stub.HttpPort + "/");

            AppProfile.DBName = "mysql";
            string db = Environment.GetEnvironmentVariable("NSEC_TEST_DB") ?? "nsec_test";
            Sql($"DROP DATABASE IF EXISTS {db}; CREATE DATABASE {db} CHARACTER SET utf8mb4;");
            AppProfile.DBName = db;
            Sql(File.ReadAllText(Path.Combine(RepoDir, "db", "schema.sql")));
            Sql("INSERT INTO tbl_dept (id,parent,dept_name) VALUES (@p0,'','总部'),(@p1,@p0,'研发部'),(@p2,@p0,'销售部');",
                RootDept, DevDept, SalesDept);
            Sql("INSERT INTO tbl_computer (uid,user_name,dept,ip,mark) VALUES (@p0,'alice',@p4,'127.0.0.1',384)," +
                "(@p1,'bob',@p5,'127.0.0.1',128),(@p2,'carol',@p5,'127.0.0.1',256),(@p3,'dave',@p4,'127.0.0.1',0);",
                Alice, Bob, Carol, Dave, DevDept, SalesDept);
            Sql("INSERT INTO tbl_admin (id,name,password,super_admin) VALUES (@p0,'admin',MD5('admin'),1);", AdminId);

            Reply(NSTPCommand.TS_COMMAND_VSM_GETADMINTOKEN, Token(""));
            Reply(NSTPCommand.TS_CLIENT_QUERY_ORG_TERM, Organization);
            Reply(NSTPCommand.TS_CLIENT_CENTERSTATE, "<servstate down=\"2048\" up=\"1024\" unreadalert=\"0\" servversion=\"5.1.0\"/>");
            Reply(NSTPCommand.TS_CLIENT_SERVERTIME, "2026-12-13 10:00:00");
            Logon.Parse(Logon.GetAdminTokenRaw("admin", "admin"));
            PolicyInfo.InitPolicyInfo();
        }

        /// <summary>
        /// Runs the static set-up; test classes call it from their constructor.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>
        /// Waits until done() holds, for at most the given seconds, and fails the test if it never does.
        /// </summary>
        public static void WaitFor(Func<bool> done, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Listens on a free port and answers one connection with first and, a moment later,
        /// second, so that they arrive in two reads.
        /// </summary>
        public static int Split(byte[] first, byte[] second)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.GetStream().Write(first, 0, first.Length);
                    System.Threading.Thread.Sleep(300);
                    client.GetStream().Write(second, 0, second.Length);
                    client.GetStream().CopyTo(Stream.Null);
                }
                listener.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// The log-on reply of a super admin; orgs restricts it to those departments.
        /// </summary>
        public static string Token(string orgs, string parents = "")
        {
            return "<adminTokenDto><superAdmin>1</superAdmin><ID>" + AdminId + "</ID><AdminName>admin</AdminName>" +
                   "<SessionID>S-1</SessionID><token><org on=\"1\" item=\"" + orgs + "\" parent=\"" + parents + "\"/></token></adminTokenDto>";
        }

        public static string Organization
        {
            get
            {
                return "<OrganizationInfo><Organizations>" +
                       $"<Dept ID=\"{RootDept}\" Name=\"总部\" Parent=\"\"/>" +
                       $"<Dept ID=\"{DevDept}\" Name=\"研发部\" Parent=\"{RootDept}\"/>" +
                       $"<Dept ID=\"{SalesDept}\" Name=\"销售部\" Parent=\"{RootDept}\"/>" +
                       "</Organizations><Terminals>" +
                       Terminal(Alice, "alice", DevDept, 1, 384, Stub.AgentPort) +
                       Terminal(Bob, "bob", SalesDept, 1, 128) +
                       Terminal(Carol, "carol", SalesDept, 0, 256) +
                       Terminal(Dave, "dave", DevDept, 1, 0) +
                       "</Terminals></OrganizationInfo>";
            }
        }

        private static string Terminal(string uid, string name, string dept, int status, int mark, int port = 1)
        {
            return $"<Terminal uid=\"{uid}\" name=\"{name}\" parent_id=\"{dept}\" system_port=\"{port}\" user_port=\"{port}\" " +
                   $"status=\"{status}\" mark=\"{mark}\" connection_type=\"0\" ip=\"127.0.0.1\" version=\"3.1.207\"/>";
        }

        /// <summary>
        /// The body the stand-in answers to cmd; null removes it, so that cmd gets an error.
        /// </summary>
        public static void Reply(int cmd, string body)
        {
            string path = Stub.ReplyPath(cmd.ToString());
            if (body == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, body);
            }
        }

        /// <summary>
        /// The body of the last request with cmd, or null when there was none.
        /// </summary>
        public static string Request(int cmd)
        {
            string path = Stub.RequestPath(cmd.ToString());
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public static void ClearRequest(int cmd)
        {
            File.Delete(Stub.RequestPath(cmd.ToString()));
        }

        /// <summary>
        /// Puts a file in the stand-in's NSTP store; null removes it.
        /// </summary>
        public static void PutFile(string uri, byte[] content)
        {
            string path = Stub.FilePath(uri);
            if (content == null)
            {
                File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }

        public static void PutFile(string uri, string content)
        {
            PutFile(uri, content == null ? null : Encoding.UTF8.GetBytes(content));
        }

        public static byte[] GetFile(string uri)
        {
            string path = Stub.FilePath(uri);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>
        /// Runs SQL in the test database, with @p0, @p1... bound to args.
        /// </summary>
        public static int Sql(string sql, params object[] args)
        {
            using (MySqlConnection con = DataCon.GetConnection())
            {
                con.Open();
                return Command(con, sql, args).ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (MySqlConnection con = DataCon.GetConnection())
            {
                con.Open();
                return Command(con, sql, args).ExecuteScalar();
            }
        }

        private static MySqlCommand Command(MySqlConnection con, string sql, object[] args)
        {
            MySqlCommand cmd = new MySqlCommand(sql, con);
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i]);
            }
            return cmd;
        }
    }
}

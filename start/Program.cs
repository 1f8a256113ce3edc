using System;
using System.Threading;
using NSEC.Core;
using NSEC.Core.Models.Common;
using NSEC.Core.Models.DLP;
using NSEC.Core.Models.Others;
using NSEC.Core.Models.Service;
using NSEC.Core.PO;
using NSEC.Core.Services;

namespace NSEC.Start
{
    /// <summary>
    /// Starts the library as the console does when it opens, and prints what the console would
    /// show. Usage: NSEC.Start [user [password]]; without them the logon fields of config.cfg.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            LocalConfig config = LocalConfig.GetInstance();
            // Resolution must succeed before logon; exit code 2 marks this case, 1 a failed logon.
            if (!config.GetServInfo())
            {
                Console.Error.WriteLine($"logon failed: the server address {config.IPorWID} could not be resolved");
                return 2;
            }
            // A user given alone still takes the password from config.cfg.
            string user = args.Length > 0 ? args[0] : config.LogonUserName;
            string password = args.Length > 1 ? args[1] : config.LogonPassword;
            string xml = Logon.GetAdminTokenRaw(user, password);
            if (xml == null)
            {
                Console.Error.WriteLine($"logon failed: the server {AppProfile.ServIP}:{AppProfile.MasterPort} refused {user} or did not answer");
                return 1;
            }
            // Parse returns nothing: success shows only as a non-null AppProfile.Token.
            Logon.Parse(xml);
            if (AppProfile.Token == null)
            {
                Console.Error.WriteLine("logon failed: the server's answer holds no admin token");
                return 1;
            }

            PolicyInfo.InitPolicyInfo();
            InitDlpApps.GetInstance();
            BackWorker.StartWorker();
            ComputerPool pool = ComputerPool.GetInstance();
            GlobalState state = GlobalState.GetInstance();
            DLPType.AppNotify();

            Console.WriteLine($"logged on: {AppProfile.Token.AdminName}");
            Console.WriteLine($"computers: {pool.TotalCount} total, {pool.OnlineCount} online");
            Console.WriteLine($"server version: {state.ServerVersion}");
            Console.WriteLine($"unread alerts: {state.UnreadAlert}");
            Console.WriteLine($"server time: {ServerInfo.GetInstance().GetServerTime():yyyy-MM-dd HH:mm:ss}");

            // A background thread polling every 2 seconds, so it does not keep the process alive
            // once Main returns.
            new Thread(() =>
            {
                while (true)
                {
                    PopupsInfo popup = Popups.GetInstance().GetPopups();
                    if (popup != null)
                    {
                        Console.WriteLine($"pop-up: [{popup.image}] {popup.title}: {popup.content}");
                    }
                    Thread.Sleep(2000);
                }
            }) { IsBackground = true }.Start();
            // Runs until end of input; closing stdin ends the program with 0.
            while (Console.In.ReadLine() != null)
            {
            }
            return 0;
        }
    }
}

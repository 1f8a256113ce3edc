/*
 * Runs one-time background data fetches on a separate thread at startup. StartWorker launches the
 * thread. The thread calls the activation, application library, website library and leak-track
 * suffix loaders in that order, each guarded on its own, then stays alive in a sleep loop whose
 * interval depends on the activation state.
 */
using NSEC.Core.Models.DesktopManagement;
using NSEC.Core.Models.Monitor;
using NSEC.Core.Models.NetManagement;
using NSEC.Core.Services;
using System;
using System.Diagnostics;
using System.Threading;

namespace NSEC.Core.Models.Service
{
    /// <summary>
    /// 后台服务：自动资源获取线程
    /// </summary>
    public static class BackWorker
    {
        public static void StartWorker()
        {
            Thread t = new Thread(InitWorkerThread);
            // A background thread does not keep the process alive once the foreground threads end.
            t.IsBackground = true;
            t.Start();
        }

        private static void InitWorkerThread()
        {
            //线程中需要务必捕获异常，否则将有程序崩溃的可能 
            // Each step has its own try, so one that throws does not skip the later ones.
            try
            {
                Activation.GetInstance().GetApplicationCode();
            }
            catch (Exception e)
            {
                Debugger.Log(0, null, e.Message);
            }
            try
            {
                AppBanData.GetAppLib();
            }
            catch (Exception e)
            {
                Debugger.Log(0, null, e.Message);
            }
            try
            {
                WebsiteLibData.GetWebLib();
            }
            catch (Exception e)
            {
                Debugger.Log(0, null, e.Message);
            }
            try
            {
                //获取泄密追踪过滤后缀
                LeakTrackData.GetInstance().DownloadSuffixDB();
            }
            catch (Exception e)
            {
                Debugger.Log(0, null, e.Message);
            }
            // The loop only sleeps: 30 minutes while activation is NotYet, 1 minute otherwise. The
            // four fetches above are not repeated.
            while (true)
            {
                if (AppProfile.ActivationState.State == ActivationState.NotYet)
                {
                    Thread.Sleep(30 * 60 * 1000);
                }
                else
                {
                    Thread.Sleep(1 * 60 * 1000);
                }
            }
        }
    }
}

/*
 * Polls one user's current download and upload rates in the background and caches them. The
 * instance created by GetInstance starts a background thread that queries NSTP about every 5
 * seconds while a uid is set. InitUserTraffic selects the user and wakes the thread, the ref
 * overload of GetUserNetTraffic reads the cached numbers, and DestroyUserTraffic stops further
 * polling.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml;
using NSEC.Core.Util;

namespace NSEC.Core.Models.NetManagement
{
    public class UserNetTraffic
    {
        private static UserNetTraffic instance = null;

        public static UserNetTraffic GetInstance()
        {
            if (instance == null)
            {
                instance = new UserNetTraffic();
            }
            return instance;
        }

        private string uid = string.Empty;

        private double downSpeed = 0d;
        private double upSpeed = 0d;

        /// <summary>
        /// Serves as the lock guarding uid and the speeds, and as the wake-up signal for the
        /// polling loop.
        /// </summary>
        private readonly AutoResetEvent autoEvent = new AutoResetEvent(false);

        private UserNetTraffic()
        {
            Thread thrd = new Thread(new ThreadStart(this.GetUserTrafficThread));
            thrd.IsBackground = true;
            thrd.Start();
        }

        /// <summary>
        /// 用户上网流量监控
        /// </summary>
        private void GetUserNetTraffic()
        {
            string user = uid;
            try
            {
                NSTPResponse response = NSTP.TSSendRequest(new NSTPRequest() { cmd = NSTPCommand.TS_CMD_GET_USER_TRAFFIC_MONITOR, uid = user });
                string xml = Encoding.UTF8.GetString(response.buffer);

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                XmlElement root = (XmlElement)doc.SelectSingleNode("netTrafficDto");

                // The values are parsed as int, so a rate above int.MaxValue fails and reads as 0;
                // the result is in KB, with 2048 giving 2. A poll for a user switched away from
                // meanwhile is dropped.
                lock (autoEvent)
                {
                    if (!user.Equals(uid))
                    {
                        return;
                    }
                    downSpeed = Convert.ToDouble(int.Parse(root.GetAttribute("down"))) / 1024;
                    upSpeed = Convert.ToDouble(int.Parse(root.GetAttribute("up"))) / 1024;
                }
            }
            catch (Exception)
            {
                // A failed request, a null buffer or a reply without the expected root or numbers
                // resets both speeds to 0.
                downSpeed = 0d;
                upSpeed = 0d;
            }
        }

        private void GetUserTrafficThread()
        {
            while (true)
            {
                if (!string.IsNullOrEmpty(uid))
                {
                    GetUserNetTraffic();
                }

                // Sleeps up to 5000 ms, returning early when InitUserTraffic signals a new user.
                autoEvent.WaitOne(5000);
            }
        }

        /// <summary>
        /// Returns cached values only; no request is made here, so results can be up to one polling
        /// interval old.
        /// </summary>
        public void GetUserNetTraffic(ref double down, ref double up)
        {
            down = downSpeed;
            up = upSpeed;
        }

        #region//bdm用户上网流量图形
        public void InitUserTraffic(string user)
        {
            lock (autoEvent)
            {
                // Switching to another user zeroes the speeds so the previous user's numbers are
                // not returned before the first poll.
                if (!user.Equals(this.uid))
                {
                    downSpeed = 0d;
                    upSpeed = 0d;
                }

                uid = user;
            }
            autoEvent.Set();
        }

        public void DestroyUserTraffic()
        {
            // Polling stops, but the last speeds stay cached.
            uid = string.Empty;
        }
    }
    #endregion

}

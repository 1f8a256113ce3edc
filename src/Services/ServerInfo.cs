using System;
using System.Text;

using NSEC.Core.Util;

namespace NSEC.Core.Services
{
    /// <summary>
    /// Singleton that estimates current server time from a single query plus elapsed local ticks.
    /// </summary>
    public class ServerInfo
    {
        private static ServerInfo instance;

        private DateTime date;
        private long tickCount;

        public static ServerInfo GetInstance()
        {
            return instance ?? (instance = new ServerInfo());
        }

        private ServerInfo()
        {
            this.GetServerTimePrivate();
        }

        public DateTime GetServerTime()
        {
            // Ticks are 100 ns, so 10000 ticks equal one millisecond of TickCount. Taken as
            // unsigned, the elapsed time stays right across the TickCount wrap (up to 49.7 days).
            return new DateTime(date.Ticks + (10000L * (uint)(Environment.TickCount - tickCount)));
        }

        private void GetServerTimePrivate()
        {
            string strServTime = null;
            NSTPRequest req = new NSTPRequest();
            req.cmd = NSTPCommand.TS_CLIENT_SERVERTIME;
            NSTPResponse ret = NSTP.TSSendRequest(req);
            if (ret.error == NSTPError.TS_ERROR_SUCCESS)
            {
                strServTime = Encoding.Default.GetString(ret.buffer);
            }

            // If the request fails, local time is used instead. A response that does not parse as
            // a date throws out of the constructor.
            date = strServTime != null ? DateTime.Parse(strServTime) : DateTime.Now;
            tickCount = Environment.TickCount;
        }
    }
}

/*
 * Keeps the server's overall state: traffic up and down, the unread alert count, the server
 * version, and a popup built from the newest alert. One instance reads the state once in its
 * constructor, then a background thread reads it again every 5 s. When the unread count goes up, a
 * second request fetches the alert to show, and the single shared PopupsInfo is filled in from it.
 * Getters return the last values read without locking.
 */
using System;
using System.Text;
using System.Xml;
using System.Threading;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Core.Services
{
    public class GlobalState
    {
        private static GlobalState instance;
        private double packetDown;
        private double packetUp;
        private int unreadAlert;
        private const int digit = 1024;
        private int lastUnreadAlert;
        private string servversion = "";
        private PopupsInfo latestPopup = new PopupsInfo();
        private GlobalState()
        {
            // The first read blocks the caller; UpdateThread then reads again right away before
            // its 5 s loop starts.
            GetGlobalStateFromServer();
            Thread thread = new Thread(UpdateThread);
            thread.IsBackground = true;
            thread.Start();
        }

        public static GlobalState GetInstance()
        {
            return instance ?? (instance = new GlobalState());
        }
        private void UpdateThread()
        {
            GetGlobalStateFromServer();
            while (true)
            {
                Thread.Sleep(5000);
                GetGlobalStateFromServer();
            }
        }

        /// <summary>
        /// All failures are swallowed. Fields are assigned one at a time, so an exception partway
        /// leaves the earlier fields updated and the later ones at their old values.
        /// </summary>
        private void GetGlobalStateFromServer()
        {
            try
            {
                NSTPRequest pkg = new NSTPRequest();
                pkg.cmd = NSTPCommand.TS_CLIENT_CENTERSTATE;
                NSTPResponse ret = NSTP.TSSendRequest(pkg);
                XmlDocument xmldoc = new XmlDocument();
                // A failed request with a null buffer throws here, and nothing is updated for this
                // round.
                xmldoc.LoadXml(Encoding.UTF8.GetString(ret.buffer));

                XmlNode ServerState = xmldoc.SelectSingleNode("servstate");
                // Raw values are divided by 1024, so down="2048" is stored as 2.0; a missing
                // attribute gives 0.
                packetDown = this.IsExistNode(ServerState.Attributes["down"]);
                packetUp = this.IsExistNode(ServerState.Attributes["up"]);
                unreadAlert = CommonUtil.AttributesZero(ServerState.Attributes["unreadalert"]);
                servversion =
                    ((XmlElement) ServerState).GetAttribute("servversion");

                // A popup is fetched only when the count goes up: 3 then 5 triggers, 5 then 4 does
                // not, and a later rise from 4 to 5 triggers again.
                if (unreadAlert > lastUnreadAlert)
                {
                    NSTPRequest hp = new NSTPRequest();
                    hp.cmd = NSTPCommand.TS_CLIENT_HOMEPOPUP;
                    NSTPResponse hr = NSTP.TSSendRequest(hp);
                    if (hr.error == NSTPError.TS_ERROR_SUCCESS &&
                        hr.buffer != null)
                    {
                        XmlDocument xmldoc2 = new XmlDocument();
                        xmldoc2.LoadXml(Encoding.UTF8.GetString(hr.buffer));
                        XmlElement pop = (XmlElement) xmldoc2.SelectSingleNode("PopAlert");
                        AlertInfo info = new AlertInfo();
                        info.type = (AlertType)int.Parse(pop.GetAttribute("type"));
                        info.level = (AlertLevel)int.Parse(pop.GetAttribute("level"));
                        info.message = pop.GetAttribute("message");
                        // Alert types other than these three keep the title from the previous
                        // popup.
                        switch (info.type)
                        {
                            case AlertType.IMKeyword:
                                latestPopup.title = "聊天敏感关键词报警";
                                break;
                            case AlertType.ProcAlert:
                                latestPopup.title = "违规进程";
                                break;
                            case AlertType.DecryptApplication:
                                latestPopup.title = "解密申请";
                                break;
                        }
                        // The same applies to the image: any other level keeps the last image.
                        switch (info.level)
                        {
                            case AlertLevel.Info:
                                latestPopup.image = PopupsImage.Info;
                                break;
                            case AlertLevel.Warning:
                                latestPopup.image = PopupsImage.Warning;
                                break;
                            case AlertLevel.Critical:
                                latestPopup.image = PopupsImage.Critical;
                                break;
                        }
                        // latestPopup is changed in place, so a reader holding LatestPopup can see
                        // a popup that is only partly updated; Clone gives a snapshot.
                        latestPopup.content = info.message;
                        latestPopup.type = PopusType.NewMessage;
                    }
                }
                // This runs only when nothing above threw. After a failed popup request the
                // baseline stays at the old count, so the next poll tries again.
                lastUnreadAlert = unreadAlert;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 0 for a missing attribute. Text that is not numeric throws, and the caller
        /// catches it.
        /// </summary>
        private double IsExistNode(XmlNode node)
        {
            double res = 0;
            if (node != null)
            {
                res = Convert.ToDouble(node.Value) / digit;
            }

            return res;
        }

        public double PacketDown
        {
            get { return packetDown; }
        }

        public double PacketUp
        {
            get { return packetUp; }
        }

        public int UnreadAlert
        {
            get { return unreadAlert; }
            // A value set here lasts only until the next poll, within about 5 s, replaces it with
            // the server's count.
            set { unreadAlert = value; }
        }

        public PopupsInfo LatestPopup
        {
            get { return latestPopup; }
        }

        public string ServerVersion
        {
            get { return servversion; }
        }
    }
}

/*
 * Picks at most one popup per call from three sources in fixed priority: decrypt-approval
 * requests, then NSFTP directory distribution notices, then new alerts. The singleton keeps the
 * last unread-alert count between calls, so alert popups fire only when that count grows.
 */
using NSEC.Core.PO;
using NSEC.Core.Models.DLP;
using NSEC.Core.Services;

namespace NSEC.Core.Models.Others
{
    public class Popups
    {
        /// <summary>
        /// 实例化
        /// </summary>
        private static readonly Popups instance = new Popups();

        public static Popups GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// 构造
        /// </summary>
        private Popups()
        {
        }

        /// <summary>
        /// 更新Alert未阅读数量
        /// </summary>
        private int lastAlertUnreadCount;

        /// <summary>
        /// 获取一次弹窗信息
        /// （每次只弹单个弹窗）
        /// </summary>
        /// <returns>弹窗内容</returns>
        public PopupsInfo GetPopups()
        {
            PopupsInfo popupsInfo = null;

            #region 解密申请审批弹窗
            popupsInfo = DLPMessage.GetDecryptInfo();
            #endregion

            if (popupsInfo == null)
            {
                #region NSFTP目录分发通知
                popupsInfo = NsftpDone.GetInstance().GetLastedInfo();
                #endregion

                if (popupsInfo == null)
                {
                    #region 告警查询状况
                    popupsInfo = GetAlertPopups();
                    #endregion
                }
            }

            // A popup missing its title or content is discarded and null is returned;
            // lower-priority sources are not tried again in that call.
            if (popupsInfo != null)
            {
                if (string.IsNullOrEmpty(popupsInfo.title) || string.IsNullOrEmpty(popupsInfo.content))
                {
                    popupsInfo = null;
                }
            }
            return popupsInfo;
        }

        /// <summary>
        /// 获取告警弹窗
        /// </summary>
        /// <returns>弹窗内容</returns>
        private PopupsInfo GetAlertPopups()
        {
            // Fires only when the unread count exceeds the last one seen. With last 3 and now 5,
            // it returns LatestPopup and stores 5, and a repeat at 5 returns null. If the count
            // drops to 2, the stored 5 stays, so nothing fires until the count passes 5.
            if (GlobalState.GetInstance().UnreadAlert <= lastAlertUnreadCount)
            {
                return null;
            }
            lastAlertUnreadCount = GlobalState.GetInstance().UnreadAlert;
            return GlobalState.GetInstance().LatestPopup;
        }
    }
}

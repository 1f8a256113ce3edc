using System.Linq;
using NSEC.Core.PO;

namespace NSEC.Core.Models.DLP
{
    /// <summary>
    /// Decrypt requests that wait for the logged-on admin.
    /// </summary>
    public static class DLPMessage
    {
        private static int lastCount;

        /// <summary>
        /// A pop-up when more requests wait for this admin than at the previous call; else null.
        /// </summary>
        public static PopupsInfo GetDecryptInfo()
        {
            int count = DlpApproval.DlpApprovalResult((int)ProcessState.Pending).Count(d => d.isApprval);
            bool more = count > lastCount;
            lastCount = count;
            if (!more)
            {
                return null;
            }
            return new PopupsInfo
            {
                image = PopupsImage.Info,
                title = "解密申请",
                content = string.Format("有{0}个解密申请等待审批", count),
                type = PopusType.NewMessage
            };
        }
    }
}

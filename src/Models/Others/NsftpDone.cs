using System;
using MySql.Data.MySqlClient;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Others
{
    /// <summary>
    /// Distribution tasks that finished on a computer.
    /// </summary>
    public class NsftpDone
    {
        private static NsftpDone instance;
        /// <summary>
        /// MinValue makes the first call match any finished task; afterwards it only moves forward.
        /// </summary>
        private DateTime lastEnd = DateTime.MinValue;

        public static NsftpDone GetInstance()
        {
            return instance ?? (instance = new NsftpDone());
        }

        private NsftpDone()
        {
        }

        /// <summary>
        /// A pop-up for the newest task that finished since the previous call; else null.
        /// </summary>
        public PopupsInfo GetLastedInfo()
        {
            // Only the newest row is read, so several tasks finishing between calls give one
            // pop-up and the others are never reported.
            const string sql = "SELECT T02.name,T01.end_time FROM tbl_om_distribution_process T01 " +
                               "INNER JOIN tbl_om_distribution T02 ON T01.guid=T02.guid " +
                               "WHERE T01.state=2 AND T01.end_time>@last ORDER BY T01.end_time DESC LIMIT 1";
            try
            {
                using (MySqlConnection con = DataCon.GetConnection())
                {
                    con.Open();
                    MySqlCommand cmd = new MySqlCommand(sql, con);
                    // A parameter, not text, so the date's format never depends on the culture.
                    cmd.Parameters.AddWithValue("@last", lastEnd);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Advanced before returning so the same task is not reported twice.
                            lastEnd = Convert.ToDateTime(reader["end_time"]);
                            return new PopupsInfo
                            {
                                image = PopupsImage.Info,
                                title = "分发完成",
                                content = string.Format("{0}分发完成", reader["name"]),
                                type = PopusType.NewMessage
                            };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; null is returned and lastEnd stays, so the next call
                // asks again.
                Logger.Log(LOG_LEVEL.ERROR, "NsftpDone", e.Message);
            }
            return null;
        }
    }
}

/*
 * Stores and reads per-user website ban settings in the MySQL table tbl_webbanlist, using
 * connections from DataCon and parameterized commands.
 */
using MySql.Data.MySqlClient;
using System.Data;
using NSEC.Core.Util;

namespace NSEC.Core.Models.NetManagement
{
    /// <summary>
    /// 网址兼容管理用到的类
    /// </summary>
    public class WebBanData
    {
        #region//网址兼容管理管理修改

        /// <summary>
        /// Upserts one row per UID in userTable, all with the same classname, keywords, livetime
        /// and blackorwhite; a key clash updates those four columns instead. Returns 0 on success
        /// and 1 on any failure. There is no transaction, so rows written before a failure stay. An
        /// empty table still returns 0.
        /// </summary>
        public static int webbanlistModify(System.Data.DataTable userTable, string classname, string keywords, string livetime, int blackorwhite)
        {
            MySqlConnection conn = DataCon.GetConnection();
            int retCode = 1;
            try
            {
                conn.Open();
                foreach (DataRow row in userTable.Rows)
                {
                    using (MySqlCommand cmd = new MySqlCommand("INSERT INTO tbl_webbanlist (uid, classname, keywords, livetime, blackorwhite) VALUES ( @uid, @classname, @keywords, @livetime, @blackorwhite) ON DUPLICATE KEY UPDATE classname = @classname, keywords = @keywords, livetime = @livetime, blackorwhite = @blackorwhite;", conn))
                    {
                        cmd.Parameters.AddWithValue("@uid", row["UID"]);
                        cmd.Parameters.AddWithValue("@classname", classname);
                        cmd.Parameters.AddWithValue("@keywords", keywords);
                        cmd.Parameters.AddWithValue("@livetime", livetime);
                        cmd.Parameters.AddWithValue("@blackorwhite", blackorwhite);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
                retCode = 0;
            }
            catch
            {
                retCode = 1;
            }
            conn.Close();

            return retCode;
        }

        #endregion


        #region//网址兼容管理获取列表
        /// <summary>
        /// Returns the rows whose uid matches in a filled DataSet, or null when opening the
        /// connection or filling fails.
        /// </summary>
        public static DataSet GetWebbanIDData(string uid)
        {
            MySqlConnection conn = DataCon.GetConnection();
            DataSet ds = new DataSet();
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM tbl_webbanlist WHERE uid= @uid", conn);
            cmd.Parameters.AddWithValue("@uid", uid);

            try
            {
                conn.Open();
                using (MySqlDataAdapter adp = new MySqlDataAdapter(cmd))
                {
                    adp.Fill(ds);
                }
            }
            catch
            {
                ds = null;
            }

            // The command is disposed and the connection closed on both paths.
            if (cmd != null) { cmd.Dispose(); }

            conn.Close();

            return ds;
        }
        #endregion
    }
}

/*
 * Reads and writes department rows in the tbl_dept table through MySQL. Each static method takes
 * its own connection from DataCon.GetConnection, opens it inside a try block, and closes it after
 * the command is disposed. Failures are swallowed and turned into return values: an empty table, a
 * null DataSet, -1, or an error code of 1. Callers must therefore check results instead of
 * catching exceptions.
 */
using System;
using MySql.Data.MySqlClient;
using System.Data;
using NSEC.Core.Util;
using NSEC.Core.Services;

namespace NSEC.Core.Models.Organization
{
    public class DivInfoSettingData
    {
        /// <summary>
        /// Returns id and dept_name for every department. If the query fails, it returns the empty
        /// DataTable it started with, so an empty result can mean either no rows or an error.
        /// </summary>
        public static DataTable GetDepts()
        {
            MySqlConnection conn = DataCon.GetConnection();
            DataTable dt = new DataTable();
            using (MySqlCommand mc = new MySqlCommand("SELECT id,dept_name FROM tbl_dept", conn))
            {
                try
                {
                    conn.Open();
                    using (MySqlDataAdapter ma = new MySqlDataAdapter(mc))
                    {
                        DataSet set = new DataSet();
                        ma.Fill(set);
                        // Only the first result table is kept. If Fill produced none, dt stays the
                        // empty table created above.
                        if (set.Tables.Count > 0)
                        {
                            dt = set.Tables[0];
                        }
                    }
                }
                catch
                {
                }
            }
            // Close sits outside the try, so it runs on both the success path and the
            // swallowed-failure path.
            conn.Close();
            return dt;
        }

        /// <summary>
        /// Fetches all columns of the department whose id matches divId. The DataSet holds an empty
        /// table when no row matches, and the method returns null when anything in the query
        /// throws.
        /// </summary>
        public static DataSet GetDeptInfo(string divId)
        {
            MySqlConnection conn = DataCon.GetConnection();
            DataSet infoSet = new DataSet();
            using (MySqlCommand mc = new MySqlCommand("SELECT * FROM tbl_dept WHERE id = @id", conn))
            {
                mc.Parameters.AddWithValue("@id", divId);
                try
                {
                    conn.Open();
                    using (MySqlDataAdapter ma = new MySqlDataAdapter(mc))
                    {
                        ma.Fill(infoSet);
                    }
                }
                catch
                {
                    // A null result, rather than an empty set, is the error signal that callers
                    // must test for.
                    infoSet = null;
                }
                mc.Parameters.Clear();
            }
            conn.Close();
            return infoSet;
        }
        /// <summary>
        /// 机构数据更新
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static int Dept_Update(string parent, string name, string id)
        {
            // k becomes the count reported by ExecuteNonQuery, which is 0 when no department has
            // this id; it stays -1 when the command throws, and that failure is logged.
            int k = -1;
            MySqlConnection conn = DataCon.GetConnection();
            // update_date comes from the database clock through NOW(), while tblDeptInsert stamps
            // its dates from the server time service.
            using (MySqlCommand mc = new MySqlCommand("UPDATE tbl_dept SET parent=@parent, dept_name=@deptName, update_date=NOW() WHERE id=@id", conn))
            {
                mc.Parameters.AddWithValue("@parent", parent);
                mc.Parameters.AddWithValue("@deptName", name);
                mc.Parameters.AddWithValue("@id", id);
                try
                {
                    conn.Open();
                    k = mc.ExecuteNonQuery();
                    mc.Parameters.Clear();
                }
                catch
                {
                    Logger.Log(LOG_LEVEL.ERROR, "ORG_CHANGE_ERROR!!");
                }
            }
            conn.Close();
            return k;
        }
        /// <summary>
        /// 机构新增
        /// </summary>
        /// <param name="deptManager"></param>
        /// <param name="deptName"></param>
        /// <param name="note"></param>
        /// <param name="phone"></param>
        /// <returns></returns>
        public static int tblDeptInsert(string deptManager, string deptName, string note, string phone)
        {
            //ERROR_TYPE 1 操作数据库失败
            int returnErrorCode = 1;

            // The new department key is an upper-case hyphenated GUID, such as
            // "3F2504E0-4F89-11D3-9A0C-0305E82C3301".
            string did = Guid.NewGuid().ToString("D").ToUpper();
            // @date is bound once and used twice, so insert_date and update_date get the same
            // value. The parent column is not set by this insert.
            string sql = "INSERT INTO tbl_dept(id, dept_manager, dept_name, insert_date, note, phone, update_date)" +
                " VALUES(@id, @deptManager, @deptName, @date, @note, @phone, @date)";
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand mc = new MySqlCommand(sql, conn))
            {
                mc.Parameters.AddWithValue("@id", did);
                mc.Parameters.AddWithValue("@deptManager", deptManager);
                mc.Parameters.AddWithValue("@deptName", deptName);
                mc.Parameters.AddWithValue("@date", ServerInfo.GetInstance().GetServerTime());
                mc.Parameters.AddWithValue("@note", note);
                mc.Parameters.AddWithValue("@phone", phone);
                try
                {
                    conn.Open();
                    mc.ExecuteNonQuery();
                    mc.Parameters.Clear();

                    // 0 means success and is reached whenever ExecuteNonQuery does not throw,
                    // whatever the row count. Any exception leaves the code at 1.
                    returnErrorCode = 0;
                }
                catch (Exception ex)
                {
                    returnErrorCode = 1;
                }
            }
            conn.Close();
            return returnErrorCode;
        }

    }
}

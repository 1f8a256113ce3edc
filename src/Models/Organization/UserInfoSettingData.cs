/*
 * Writes computer records in tbl_computer and, for batch edits, new departments in tbl_dept. Each
 * method opens its own connection from DataCon, runs one command, and reports through an int
 * instead of throwing. BatchModifyUsers builds its SQL text dynamically. It first inserts
 * departments that the edit list names but that have no id yet, then updates the department and
 * user name of each changed computer in the same command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Organization
{
    public class UserInfoSettingData
    {
        /// <summary>
        /// 修改用户信息
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="uname"></param>
        /// <param name="divid"></param>
        /// <returns></returns>
        public static int SetUserInfo(string uid, string uname, string divid)
        {
            // p becomes the affected-row count, or stays -1 if the update throws, and that failure
            // is logged.
            int p = -1;
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand mc = new MySqlCommand("UPDATE tbl_computer SET user_name = @name, dept = @dept WHERE uid = @uid", conn))
            {
                mc.Parameters.AddWithValue("@name", uname);
                mc.Parameters.AddWithValue("@dept", divid);
                mc.Parameters.AddWithValue("@uid", uid);
                try
                {
                    conn.Open();
                    p = mc.ExecuteNonQuery();
                }
                catch
                {
                    Logger.Log(LOG_LEVEL.ERROR, "USER_UPDATE_ERROR!!");
                }
                mc.Dispose();
            }
            conn.Close();
            return p;
        }


        /// <summary>
        /// 删除终端
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static int TerminalDel(string uid)
        {
            // Returns the number of rows deleted, which is 0 if no computer has that uid. Any
            // exception is dropped silently and leaves -1.
            int k = -1;
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand mc = new MySqlCommand("DELETE FROM tbl_computer WHERE uid=@uid ", conn))
            {
                mc.Parameters.AddWithValue("@uid", uid);
                try
                {
                    conn.Open();
                    k = mc.ExecuteNonQuery();
                }
                catch
                { }
            }
            conn.Close();
            conn.Dispose();
            return k;
        }

        /// <summary>
        /// 将remove 或 destroy 终端设为正常。
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static int TerminalSet(string uid, int flg)
        {
            // ORs flg into the row's current mark value through a derived table that reads the
            // same row, so bits already set stay set; for example, mark 4 with flg 1 becomes 5.
            // Returns 0 when the command ran, even if no row matched, and 1 when it threw.
            int p = -1;
            MySqlConnection conn = DataCon.GetConnection();
            using (MySqlCommand mc = new MySqlCommand("UPDATE tbl_computer AS T01, (SELECT (mark | @flg) as mark, uid FROM tbl_computer WHERE uid = @uid) AS T02"
                + " SET T01.mark = T02.mark WHERE T01.uid = T02.uid;", conn))
            {
                mc.Parameters.AddWithValue("@uid", uid);
                mc.Parameters.AddWithValue("@flg", flg);
                try
                {
                    conn.Open();
                    mc.ExecuteNonQuery();
                    p = 0;
                }
                catch
                {
                    p = 1;
                }
            }
            conn.Close();
            return p;
        }
        /// <summary>
        /// 批量修改用户信息
        /// </summary>
        /// <param name="pcInfos"></param>
        /// <param name="htDivs"></param>
        /// <returns></returns>
        public static int BatchModifyUsers(List<PCsInfoData> pcInfos, Hashtable htDivs)
        {
            // p is the count ExecuteNonQuery reports for the whole script. It stays -1 when
            // nothing needed saving or when execution throws.
            int p = -1;
            Hashtable hstemp = new Hashtable();
            MySqlCommand mcd = new MySqlCommand();

            string sqlDeptIns = string.Empty;
            string sqlDoUpD = string.Empty;
            string sqlDoUpU = string.Empty;
            string sqlDoUpUid = string.Empty;

            int index = 0;
            foreach (DictionaryEntry de in htDivs)
            {
                // A department entry with an empty value is a name that has no id yet. Each such
                // name gets a fresh GUID and an insert tuple with an empty parent, while entries
                // with null values are skipped.
                if (de.Value != null && string.IsNullOrEmpty(de.Value.ToString()))
                {
                    sqlDeptIns += string.Format("('', @id{0}, @dept{0}, NOW(), NOW()),", index);
                    string id = Guid.NewGuid().ToString("D").ToUpper();//新机构ID
                    mcd.Parameters.AddWithValue("@id" + index, id);
                    mcd.Parameters.AddWithValue("@dept" + index, de.Key);
                    //得到新机构 key：新机构名称，value：新机构ID
                    hstemp[de.Key] = id;
                    index++;
                }
            }
            //键值更换
            foreach (DictionaryEntry de in hstemp)
            {
                htDivs[de.Key] = de.Value;
            }
            // index keeps counting from the department loop so that parameter names never collide.
            // For example, two new departments use @id0/@dept0 and @id1/@dept1, and the first
            // changed computer then uses @uid2, @dept2 and @name2.
            foreach (PCsInfoData item in pcInfos)
            {
                // A computer is included when either its department name or its user name differs
                // from the original. Dept and Uname must not be null here.
                if (!item.Dept.Equals(item.DeptN) || (!item.Uname.Equals(item.UnameN)))
                {
                    sqlDoUpD += string.Format(" WHEN @uid{0} THEN @dept{0} ", index);
                    sqlDoUpU += string.Format(" WHEN @uid{0} THEN @name{0} ", index);
                    sqlDoUpUid += string.Format("@uid{0},", index);

                    mcd.Parameters.AddWithValue("@uid" + index, item.Uid);
                    // The department id is looked up by the new department name, so htDivs must
                    // map every DeptN in the list to an id, including the ones created above.
                    mcd.Parameters.AddWithValue("@dept" + index, htDivs[item.DeptN]);
                    mcd.Parameters.AddWithValue("@name" + index, item.UnameN);
                    index++;
                }
            }

            if (!string.IsNullOrEmpty(sqlDeptIns))
            {
                // Removes the trailing comma left by the tuple loop before wrapping the list in
                // the INSERT statement.
                sqlDeptIns = sqlDeptIns.Substring(0, sqlDeptIns.Length - 1);
                sqlDeptIns = " INSERT INTO tbl_dept(parent, id, dept_name, insert_date, update_date) VALUES " + sqlDeptIns + ";";
            }

            if (!string.IsNullOrEmpty(sqlDoUpUid))
            {
                sqlDoUpUid = sqlDoUpUid.Substring(0, sqlDoUpUid.Length - 1);
                // Appends one UPDATE that uses CASE uid WHEN @uidN THEN ... to set every changed
                // computer's department and user name at once, limited by the IN list of the same
                // uids.
                sqlDeptIns += string.Format(" UPDATE tbl_computer SET dept = CASE uid {0} END, user_name = CASE uid {1} END WHERE uid IN ({2});",
                sqlDoUpD, sqlDoUpU, sqlDoUpUid);
            }

            // The INSERT and the UPDATE, when both exist, run as one multi-statement command text
            // on a single connection.
            if (!string.IsNullOrEmpty(sqlDeptIns))
            {
                MySqlConnection mcn = DataCon.GetConnection();

                mcd.Connection = mcn;
                mcd.CommandText = sqlDeptIns;

                try
                {
                    mcn.Open();
                    p = mcd.ExecuteNonQuery();
                }
                catch { }
                mcn.Close();
                mcn.Dispose();
            }
            mcd.Dispose();
            return p;
        }

    }
}

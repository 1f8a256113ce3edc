/*
 * Reads and writes monitoring policy rows in MySQL through static methods. Each method gets its
 * own connection from DataCon, runs parameterized SQL and closes the connection when done. Two
 * tables carry the data. tbl_policy links a policy_id to individual computer uids. tbl_policy2
 * holds policy-level rows with a state switch, a uids value (either '*' or a semicolon-terminated
 * list such as 'A;B;') and an additional text column. Removing a computer from some policy ids
 * also clears that uid from a per-policy detail table such as tbl_webbanlist or tbl_gpolicy. Most
 * methods catch database errors and turn them into a status code or fallback value; the two
 * methods that accept caller SQL run it inside a transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using NSEC.Core.PO;
using NSEC.Core.Util;
using NSEC.Core.Services;
using NSEC.Core.Models.Monitor;

namespace NSEC.Core.Models.Common
{
    /// <summary>
    /// The class holds no fields, so its methods share no state and can be called in any order;
    /// each call opens and closes its own connection.
    /// </summary>
    public class CommonMonitorPolicyData
    {
        /// <summary>
        /// 获取监控策略方针
        /// </summary>
        /// <param name="policyid">策略对应的Id</param>
        /// <returns></returns>
        public static DataSet GetMonitorPolicyData(int policyid)
        {
            MySqlConnection conObj = DataCon.GetConnection();
            // Lists the computers assigned to one policy, with user name, department name and the
            // blackorwhite value from tbl_webbanlist, newest first and then by department id.
            // RIGHT(BIN(mark),1) keeps only computers whose mark has a 0 lowest bit: mark 4 gives
            // '100' and is kept, mark 5 gives '101' and is dropped. Because this test on T02 sits
            // in WHERE, a tbl_policy row with no matching tbl_computer compares NULL and is
            // dropped too. A computer with several tbl_webbanlist rows appears once per row.
            MySqlCommand cmObj = new MySqlCommand(
                 "SELECT T01.update_date, T01.uid, T02.user_name, T03.dept_name, T04.blackorwhite " +
                 "FROM tbl_policy T01 " +
                 " LEFT JOIN tbl_computer T02 ON T01.uid = T02.uid LEFT JOIN tbl_dept T03 ON T02.dept = T03.id" +
                 " LEFT JOIN tbl_webbanlist T04 ON T01.uid = T04.uid " +
                 "WHERE T01.policy_id = @policyId " +
                 " AND RIGHT(BIN(T02.mark), 1) != 1 ORDER BY T01.update_date DESC, T03.id", conObj);
            cmObj.Parameters.AddWithValue("@policyId", policyid);
            DataSet ds = new DataSet();
            try
            {
                conObj.Open();
                using (MySqlDataAdapter da = new MySqlDataAdapter(cmObj))
                {
                    da.Fill(ds);
                }
            }
            catch
            {
                // A failed open or fill gives null rather than an empty or partial DataSet, so
                // callers must check for null before reading Tables.
                ds = null;
            }
            cmObj.Dispose();
            conObj.Close();
            return ds;
        }

        /// <summary>
        /// Assigns one policy to many computers with a single multi-row INSERT into tbl_policy. A
        /// row that collides with an existing unique key only has update_date and additional
        /// refreshed. Returns 0 on success or when uids is empty, and 1 on a database error.
        /// </summary>
        public static int WebMonPolicy(int policy, List<string> uids, string additional)
        {
            MySqlConnection conObj1 = DataCon.GetConnection();
            MySqlCommand cmObj1 = new MySqlCommand();
            int retinfo;

            string sqlText = string.Empty;
            // Each uid gets its own numbered parameter while @policyId and @additional are shared.
            // With two uids the text becomes ' (@policyId,  @uid0, NOW(), @additional),
            // (@policyId,  @uid1, NOW(), @additional),'.
            for (int p = 0; p < uids.Count; p++)
            {
                sqlText += string.Format(" (@policyId,  @uid{0}, NOW(), @additional),", p);
                cmObj1.Parameters.AddWithValue("@uid" + p, uids[p]);
            }
            if (!string.IsNullOrEmpty(sqlText))
            {
                // Drops the trailing comma the loop leaves, so the VALUES list parses.
                sqlText = sqlText.Substring(0, sqlText.Length - 1);
                sqlText = " INSERT INTO tbl_policy (policy_id, uid, update_date, additional) VALUES "
                          + sqlText + " ON DUPLICATE KEY UPDATE update_date = NOW(), additional = @additional";
                cmObj1.Parameters.AddWithValue("@policyId", policy);
                cmObj1.Parameters.AddWithValue("@additional", additional);
            }
            try
            {
                // An empty uids list leaves sqlText empty, so no connection is opened and the
                // method still reports 0.
                if (!string.IsNullOrEmpty(sqlText))
                {
                    conObj1.Open();
                    cmObj1.Connection = conObj1;
                    cmObj1.CommandText = sqlText;
                    cmObj1.ExecuteNonQuery();
                    cmObj1.Parameters.Clear();
                }
                retinfo = 0;
            }
            catch
            {
                retinfo = 1;
            }
            cmObj1.Dispose();
            conObj1.Close();
            return retinfo;
        }

        /// <summary>
        /// DELETE POLICY BY PARAMETER UID
        /// </summary>
        /// <param name="policy_id">POLICY ID</param>
        /// <param name="uid"></param>
        /// <returns>0:SUCCESS 1:ERROR</returns>
        public static int tblPolicyDelete(int policy_id, string uid)
        {
            MySqlConnection conObj = DataCon.GetConnection();
            MySqlCommand cmObj = new MySqlCommand();
            int retinfo = 1;
            try
            {
                conObj.Open();
                // The tbl_policy row is removed by its own command before the detail delete. If
                // the detail delete below fails, this row stays removed and the method still
                // returns 1.
                cmObj = new MySqlCommand("DELETE FROM tbl_policy WHERE policy_id = @policyId AND uid = @uid"
                                            , conObj);
                cmObj.Parameters.AddWithValue("@policyId", policy_id);
                cmObj.Parameters.AddWithValue("@uid", uid);
                cmObj.ExecuteNonQuery();
                cmObj.Parameters.Clear();

                //策略方针
                string policy = string.Empty;
                //具体策略
                switch (policy_id)
                {
                    // Policy ids 4 to 9 each map to one detail table. That table's rows are
                    // cleared for this uid alone, without any policy filter. Any other id removes
                    // only the tbl_policy row.
                    case 5:
                        policy = "DELETE FROM tbl_gpolicy WHERE uid = @uid";
                        break;
                    case 4:
                        policy = "DELETE FROM tbl_webbanlist WHERE uid = @uid";
                        break;
                    case 6:
                        policy = "DELETE FROM tbl_appban WHERE uid = @uid";
                        break;
                    case 7:
                        policy = "DELETE FROM tbl_devcon WHERE uid = @uid";
                        break;
                    case 8:
                        policy = "DELETE FROM tbl_screcord WHERE uid = @uid";
                        break;
                    case 9:
                        policy = "DELETE FROM tbl_roudisk WHERE uid = @uid";
                        break;
                }
                // Stays empty when policy_id has no detail table, so no second statement runs.
                if (!string.IsNullOrEmpty(policy))
                {
                    cmObj = new MySqlCommand(policy, conObj);
                    cmObj.Parameters.AddWithValue("@uid", uid);
                    cmObj.ExecuteNonQuery();
                    cmObj.Parameters.Clear();
                }
                retinfo = 0;
            }
            catch
            {
                retinfo = 1;
            }
            cmObj.Dispose();
            conObj.Close();
            return retinfo;
        }

        /// <summary>
        /// GET THE RECORD COUNT BY POLICY ID AND UID
        /// </summary>
        /// <param name="bbiFlg">POLICY ID</param>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static int IsExistPolicy(int bbiFlg, string uid)
        {
            // Counts the tbl_policy rows for this policy and uid. 0 means not assigned and -1
            // means the query failed, so a nonzero test alone does not confirm a row.
            MySqlConnection conObj = DataCon.GetConnection();
            int retinfo = -1;
            using (MySqlCommand cmObj = new MySqlCommand(
                                                         "SELECT COUNT(*) AS COUNT FROM tbl_policy WHERE policy_id = @policyId AND uid = @uid", conObj))
            {
                cmObj.Parameters.AddWithValue("@policyId", bbiFlg);
                cmObj.Parameters.AddWithValue("@uid", uid);
                try
                {
                    conObj.Open();
                    // CloseConnection makes dr.Close also close conObj. The Close after the using
                    // block covers the path where an exception stopped the reader from being
                    // closed.
                    MySqlDataReader dr = cmObj.ExecuteReader(CommandBehavior.CloseConnection);
                    if (dr.Read())
                    {
                        retinfo = Convert.ToInt32(dr.GetValue(0));
                    }
                    dr.Close();
                }
                catch
                {
                    retinfo = -1;
                }
            }
            conObj.Close();
            return retinfo;
        }

        /// <summary>
        /// 删除指定PC的方针
        /// </summary>
        /// <returns></returns>
        public static int RemovePolicyOnUser(List<int> policyIds, string uid)
        {
            // Builds one multi-statement batch that removes a computer from several policies: its
            // detail rows, its tbl_policy rows and its entry in each matching tbl_policy2 uids
            // value. Returns 0 on success and 1 on any exception. An empty policyIds list also
            // returns 1, because the trailing-comma Substring then gets length -1 and throws
            // before any SQL runs.
            int retinfo;
            try
            {
                string policyIdStr = string.Empty;
                string policy = string.Empty;
                foreach (int id in policyIds)
                {
                    // Ids are quoted into an IN list, so [4, 9] becomes "('4','9')" after the
                    // trailing comma is trimmed; only formatted integers reach this string.
                    policyIdStr += string.Format("'{0}',", id);
                    //具体策略
                    switch (id)
                    {
                        // Id 8 is not listed here, so its detail table is left alone. Ids outside
                        // 4, 5, 6, 7 and 9 affect only tbl_policy and tbl_policy2.
                        case 5:
                            policy += "DELETE FROM tbl_gpolicy WHERE uid = @uid;";
                            break;
                        case 4:
                            policy += "DELETE FROM tbl_webbanlist WHERE uid = @uid;";
                            break;
                        case 6:
                            policy += "DELETE FROM tbl_appban WHERE uid = @uid;";
                            break;
                        case 7:
                            policy += "DELETE FROM tbl_devcon WHERE uid = @uid;";
                            break;
                        case 9:
                            policy += "DELETE FROM tbl_roudisk WHERE uid = @uid;";
                            break;
                    }
                }
                //查询当前PC外的其他PC
                string uidOthers = string.Empty;
                // Collects every other computer the pool reports as normal into a
                // semicolon-terminated list such as 'B;C;'. This list replaces '*' for policies
                // currently assigned to all computers.
                foreach (var computer in ComputerPool.GetInstance().GetNormalComputers())
                {
                    if (!computer.uid.Equals(uid))
                    {
                        uidOthers += string.Format("{0};", computer.uid);
                    }
                }
                // 1 when at least one other computer remains, else 0. It is used only for
                // tbl_policy2 rows whose uids is '*'.
                int state = string.IsNullOrEmpty(uidOthers) ? 0 : 1;
                policyIdStr = string.Format("({0})", policyIdStr.Substring(0, policyIdStr.Length - 1));
                policy += string.Format("DELETE FROM tbl_policy WHERE policy_id IN {0} AND uid = @uid;", policyIdStr);

                //修改策略方针PC设定
                policy += "UPDATE tbl_policy2 SET state = (CASE WHEN TRIM(uids) = '*' THEN @state ";
                // For a '*' row the state becomes @state. For a list, removing 'uid;' decides it:
                // uids 'A;B;' minus 'A;' leaves 'B;', so state 1. uids 'A;' leaves '', so state 0
                // and the policy is switched off. A NULL uids also gives 0.
                policy += " WHEN (ISNULL(REPLACE(uids,@oneUid,'')) || LENGTH(REPLACE(uids,@oneUid,'')) < 1) THEN  0 ELSE 1 END) ";
                // state is assigned before uids in the same SET, and MySQL applies single-table
                // assignments left to right, so the state CASE still sees the old uids. Reversing
                // the order would make a former '*' row test the rewritten list. A '*' row becomes
                // the explicit list of the other computers.
                policy += " ,uids = (CASE WHEN TRIM(uids) = '*' THEN @uidOthers ELSE REPLACE(uids,@oneUid,'') END)";
                // Only the policy ids passed in are changed; other tbl_policy2 rows keep this
                // computer.
                policy += string.Format(" ,update_date = NOW() WHERE policy_id IN {0};", policyIdStr);

                // The whole batch goes out as one command without a transaction, so a failure
                // partway leaves earlier statements applied.
                using (MySqlConnection conObj = DataCon.GetConnection())
                {
                    try
                    {
                        conObj.Open();
                        using (MySqlCommand cmObj = new MySqlCommand(policy, conObj))
                        {
                            cmObj.Parameters.AddWithValue("@uid", uid);
                            // The trailing semicolon matches the list format, so REPLACE removes
                            // the uid and its separator together.
                            cmObj.Parameters.AddWithValue("@oneUid", string.Format("{0};", uid));
                            cmObj.Parameters.AddWithValue("@state", state);
                            cmObj.Parameters.AddWithValue("@uidOthers", uidOthers);
                            cmObj.ExecuteNonQuery();
                            cmObj.Parameters.Clear();
                        }
                    }
                    finally
                    {
                        // The finally block closes the connection even when execution throws. The
                        // exception then reaches the outer catch, which returns 1.
                        conObj.Close();
                        conObj.Dispose();
                    }
                }
                retinfo = 0;
            }
            catch
            {
                retinfo = 1;
            }
            return retinfo;
        }

        /// <summary>
        /// 插入管理策略初始化值
        /// </summary>
        /// <returns></returns>
        public static int InsertPolicys()
        {
            // Seeds tbl_policy2 with eight policy rows in one INSERT, each enabled and assigned to
            // '*'. Only ids 17 and 18 get a non-empty additional value.
            StringBuilder sqlstr = new StringBuilder();
            sqlstr.Append(" INSERT INTO tbl_policy2 (policy_id,state,update_date,uids,additional) VALUES ");
            sqlstr.Append(" (2, 1, NOW(), '*', ''), ");
            sqlstr.Append(" (1, 1, NOW(), '*', ''), ");
            sqlstr.Append(" (11, 1, NOW(), '*', ''), ");
            sqlstr.Append(" (3, 1, NOW(), '*', ''), ");
            //外发检查策略DEFAULT存储
            sqlstr.Append(" (17, 1, NOW(), '*', @leak), ");
            sqlstr.Append(" (27, 1, NOW(), '*', ''), ");
            sqlstr.Append(" (12, 1, NOW(), '*', ''), ");
            //截屏策略DEFAULT存储
            sqlstr.Append(" (18, 1, NOW(), '*', @shot) ");

            MySqlConnection conObj = DataCon.GetConnection();
            MySqlCommand cmObj = new MySqlCommand();
            int retinfo;
            try
            {
                conObj.Open();
                cmObj = new MySqlCommand(sqlstr.ToString(), conObj);
                // The additional texts come from the LeakTrackData and SmartSnapData XML builders.
                // An exception there is raised inside the try and returns 1, like a database
                // error.
                cmObj.Parameters.AddWithValue("@leak", LeakTrackData.GetInstance().CreateXml("1"));
                cmObj.Parameters.AddWithValue("@shot", SmartSnapData.CreateXml("SmartSnap", "15", "2", "7"));
                cmObj.ExecuteNonQuery();
                cmObj.Parameters.Clear();
                retinfo = 0;
            }
            catch
            {
                retinfo = 1;
            }
            cmObj.Dispose();
            conObj.Close();
            return retinfo;
        }

        /// <summary>
        /// 根据方针ID获取方针信息
        /// </summary>
        /// <param name="policyId"></param>
        /// <returns></returns>
        public static DataTable GetPolicy2Datas(int policyId)
        {
            // Starts as an empty table, so a failed query returns a table with no columns or rows
            // rather than null.
            DataTable tbl = new DataTable();
            MySqlConnection conObj = DataCon.GetConnection();
            string sqlstr = "SELECT policy_id,uids,additional,state FROM tbl_policy2 WHERE ";
            // -1 selects a fixed set of nine ids: the eight InsertPolicys seeds plus 8. Any other
            // value selects that single policy_id.
            if (policyId == -1)
            {
                sqlstr += " policy_id IN ( @id1, @id2, @id3, @id4, @id5, @id6, @id7, @id8, @id9 ) ";
            }
            else
            {
                sqlstr += " policy_id=@id ";
            }
            using (MySqlCommand cmObj = new MySqlCommand(sqlstr, conObj))
            {
                if (policyId == -1)
                {   //全部方针
                    cmObj.Parameters.AddWithValue("@id1", 2);
                    cmObj.Parameters.AddWithValue("@id2", 1);
                    cmObj.Parameters.AddWithValue("@id3", 11);
                    cmObj.Parameters.AddWithValue("@id4", 3);
                    cmObj.Parameters.AddWithValue("@id5", 17);
                    cmObj.Parameters.AddWithValue("@id6", 27);
                    cmObj.Parameters.AddWithValue("@id7", 12);
                    cmObj.Parameters.AddWithValue("@id8", 18);
                    cmObj.Parameters.AddWithValue("@id9", 8);
                }
                else
                {
                    cmObj.Parameters.AddWithValue("@id", policyId);
                }
                try
                {
                    DataSet ds = new DataSet();
                    conObj.Open();
                    using (MySqlDataAdapter da = new MySqlDataAdapter(cmObj))
                    {
                        da.Fill(ds);
                    }
                    // Only reached when the fill succeeded; otherwise the empty table from the
                    // start is returned.
                    tbl = ds.Tables[0];
                }
                catch { }
                cmObj.Parameters.Clear();
            }
            conObj.Close();
            return tbl;
        }

        /// <summary>
        /// 根据方针获得监控策略详细信息
        /// </summary>
        /// <param name="policyId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static List<Policy2Datas> GetPolicy2Infos(int policyId, UserType type)
        {
            // Each row becomes a Policy2Datas built by its constructor with the caller's UserType.
            // On an exception the failure is logged and the rows read so far are still returned.
            List<Policy2Datas> list = new List<Policy2Datas>();
            MySqlConnection conObj = DataCon.GetConnection();
            // stateDes is '停用' for state 0 and '启用' for state 1; any other state yields NULL.
            using (MySqlCommand cmObj = new MySqlCommand("SELECT id,policy_id,state,name,update_date,uids,additional," +
                                                 "(CASE state WHEN 0 THEN '停用' WHEN 1 THEN '启用' END)stateDes " +
                                                 "FROM tbl_policy2 WHERE policy_id=@id", conObj))
            {
                cmObj.Parameters.AddWithValue("@id", policyId);
                try
                {
                    conObj.Open();
                    MySqlDataReader dr = cmObj.ExecuteReader(CommandBehavior.CloseConnection);
                    while (dr.Read())
                    {
                        list.Add(new Policy2Datas(dr, type));
                    }
                    dr.Close();
                }
                catch
                {
                    Logger.Log(LOG_LEVEL.ERROR, string.Format("POLICY{0}_DENY!!", policyId));
                }
                cmObj.Parameters.Clear();
                cmObj.Dispose();
            }
            conObj.Close();
            return list;
        }

        /// <summary>
        /// 修改多个审计
        /// </summary>
        /// <param name="htPolicy">策略对应的开关状态</param>
        /// <param name="htAdditional">策略对应的附加内容</param>
        /// <param name="uids">审计对应的客户端</param>
        /// <param name="inserts">插入的方针</param>
        /// <param name="updates">更新的方针</param>
        /// <returns></returns>
        public static int UpdateAudit(Hashtable htPolicy, Hashtable htAdditional,
                                      string uids, List<int> inserts, List<int> updates)
        {
            // One command collects the parameters for up to three statements, then runs them
            // together as one batch: an INSERT for new policy ids and two UPDATEs for ids switched
            // on and off.
            var cmObj = new MySqlCommand();
            int retinfo;
            string sqlInsert = string.Empty;
            string sqlUpdateOpen = string.Empty;
            string sqlUpdateClose = string.Empty;
            // policyIndex runs across both loops, so each @idN is unique. Inserts [17] with
            // updates [1, 2] give @id0 for the insert and @id1, @id2 for the updates.
            int policyIndex = 0;
            if (inserts.Count > 0)
            {
                sqlInsert += " INSERT INTO tbl_policy2 (policy_id,state,update_date,uids,additional) VALUES ";
            }
            foreach (var policyId in inserts)
            {
                sqlInsert += string.Format(" (@id{0}, @state{0}, NOW(), @uids, @additional{0}),", policyIndex);
                cmObj.Parameters.AddWithValue("@id" + policyIndex, policyId);
                // htPolicy is keyed by boxed int policy ids, so a missing key passes null as that
                // row's state.
                cmObj.Parameters.AddWithValue("@state" + policyIndex, htPolicy[policyId]);
                // Inserted rows carry their own additional text, or '' when htAdditional has no
                // entry for the id.
                cmObj.Parameters.AddWithValue("@additional" + policyIndex, htAdditional.Contains(policyId) ? htAdditional[policyId].ToString() : "");
                policyIndex++;
            }
            if (!string.IsNullOrEmpty(sqlInsert))
            {
                sqlInsert = sqlInsert.Substring(0, sqlInsert.Length - 1) + ";";
            }
            foreach (var policyId in updates)
            {
                // Convert.ToInt32 of a missing entry is 0, so an id absent from htPolicy goes to
                // the switched-off list. Only the value 1 counts as on.
                if (Convert.ToInt32(htPolicy[policyId]) == 1)
                {
                    sqlUpdateOpen += string.Format("@id{0},", policyIndex);
                }
                else
                {
                    sqlUpdateClose += string.Format("@id{0},", policyIndex);
                }
                cmObj.Parameters.AddWithValue("@id" + policyIndex, policyId);
                policyIndex++;
            }
            // Updated rows cannot carry per-row text; the UPDATEs pick additional by policy_id.
            // Only ids 17, 18, 8 and 11 keep a value, and every other updated id gets ''.
            string leak = htAdditional.Contains(17) ? htAdditional[17].ToString() : "";
            string shot = htAdditional.Contains(18) ? htAdditional[18].ToString() : "";
            string screen = htAdditional.Contains(8) ? htAdditional[8].ToString() : "";
            string file = htAdditional.Contains(11) ? htAdditional[11].ToString() : "";
            cmObj.Parameters.AddWithValue("@leak", leak);
            cmObj.Parameters.AddWithValue("@shot", shot);
            cmObj.Parameters.AddWithValue("@screen", screen);
            cmObj.Parameters.AddWithValue("@file", file);
            // @uids is shared, so every inserted and updated row receives the same uids value.
            cmObj.Parameters.AddWithValue("@uids", uids);
            if (!string.IsNullOrEmpty(sqlUpdateOpen))
            {
                // Trims the trailing comma so '@id1,@id2,' becomes '@id1,@id2' inside the IN list.
                sqlUpdateOpen = sqlUpdateOpen.Substring(0, sqlUpdateOpen.Length - 1);
                sqlUpdateOpen = " UPDATE tbl_policy2 SET state = 1,update_date = NOW(),uids = @uids,additional = CASE policy_id " +
                                "WHEN 17 THEN @leak WHEN 18 THEN @shot WHEN 8 THEN @screen WHEN 11 THEN @file ELSE '' END " +
                                "WHERE policy_id IN ( " + sqlUpdateOpen + "); ";
            }
            if (!string.IsNullOrEmpty(sqlUpdateClose))
            {
                sqlUpdateClose = sqlUpdateClose.Substring(0, sqlUpdateClose.Length - 1);
                sqlUpdateClose = " UPDATE tbl_policy2 SET state = 0,update_date = NOW(),uids = @uids,additional = CASE policy_id " +
                                "WHEN 17 THEN @leak WHEN 18 THEN @shot WHEN 8 THEN @screen WHEN 11 THEN @file ELSE '' END " +
                                "WHERE policy_id IN ( " + sqlUpdateClose + "); ";
            }
            // Returns -2 when both lists are empty, -1 after logging a database error and 0 on
            // success. The statements are not wrapped in a transaction.
            string sqlText = sqlInsert + sqlUpdateOpen + sqlUpdateClose;
            if (string.IsNullOrEmpty(sqlText))
            {
                retinfo = -2;
            }
            else
            {
                MySqlConnection conObj = DataCon.GetConnection();
                try
                {
                    conObj.Open();
                    cmObj.CommandText = sqlText;
                    cmObj.Connection = conObj;
                    cmObj.ExecuteNonQuery();
                    cmObj.Parameters.Clear();
                    retinfo = 0;
                }
                catch (Exception e)
                {
                    Logger.Log(LOG_LEVEL.ERROR, "MUTIAUDIT_UPDATE_ERROR!", e.StackTrace);
                    retinfo = -1;
                }
                cmObj.Dispose();
                conObj.Close();
            }
            return retinfo;
        }

        /// <summary>
        /// 根据方针ID修改方针检查
        /// </summary>
        /// <param name="policyId"></param>
        /// <param name="uids"></param>
        /// <param name="additional"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static int UpdatePolicy(int policyId, string uids, string additional, int state)
        {
            MySqlConnection conObj = DataCon.GetConnection();
            MySqlCommand cmObj = new MySqlCommand();
            int retinfo;
            try
            {
                conObj.Open();
                DataSet ds = new DataSet();
                // Writes one policy's state, uids and additional. If no tbl_policy2 row has this
                // policy_id it inserts one; otherwise it updates every row with that id. Returns
                // 0, or 1 after logging an error.
                cmObj = new MySqlCommand("SELECT * FROM tbl_policy2 WHERE policy_id = @policyId", conObj);
                cmObj.Parameters.AddWithValue("@policyId", policyId);
                using (MySqlDataAdapter da = new MySqlDataAdapter(cmObj))
                {
                    da.Fill(ds);
                }
                string sqlIN;
                // The existence check and the write are separate statements on the same
                // connection, with no transaction between them.
                if (ds.Tables[0].Rows.Count == 0)
                {   //INSERT
                    sqlIN = "INSERT INTO tbl_policy2(policy_id,state,update_date,uids,additional)" +
                                    "VALUES(@policyId, @state, NOW(), @uids, @additional) ";
                }
                else
                {   //UPDATE
                    sqlIN = "UPDATE tbl_policy2 SET state = @state,update_date = NOW()," +
                                    "uids = @uids,additional = @additional WHERE policy_id = @policyId";
                }
                cmObj = new MySqlCommand(sqlIN, conObj);
                cmObj.Parameters.AddWithValue("@policyId", policyId);
                cmObj.Parameters.AddWithValue("@state", state);
                cmObj.Parameters.AddWithValue("@uids", uids);
                cmObj.Parameters.AddWithValue("@additional", additional);
                cmObj.ExecuteNonQuery();
                cmObj.Parameters.Clear();
                retinfo = 0;
            }
            catch (Exception e)
            {
                Logger.Log(LOG_LEVEL.ERROR, "MUTIPOLICY_UPDATE_ERROR!", e.StackTrace);
                retinfo = 1;
            }
            cmObj.Dispose();
            conObj.Close();
            return retinfo;
        }

        /// <summary>
        /// 批量修改方针
        /// </summary>
        /// <param name="item"></param>
        /// <param name="sqls"></param>
        /// <param name="sqlparas"></param>
        /// <returns></returns>
        public static int UpdatePolicy(Hashtable item, List<string> sqls, Hashtable sqlparas)
        {
            // Applies a batch of Policy2Datas changes plus optional caller SQL in one transaction.
            // Returns the affected-row count, 0 when there is nothing to run, or -1 after a
            // rollback.
            MySqlConnection conObj = DataCon.GetConnection();
            MySqlCommand cmObj = new MySqlCommand();
            int count = -1;
            string insertSql = string.Empty;
            string updateSqlIn = string.Empty;
            string updateSqlCase = string.Empty;
            string updateSql = string.Empty;
            // index advances for each Policy2Datas value, including one whose Flg matches no case,
            // so parameter suffixes never repeat. Values that are not Policy2Datas are skipped
            // without advancing it.
            int index = 0;
            foreach (DictionaryEntry de in item)
            {
                Policy2Datas data = de.Value as Policy2Datas;
                if (data != null)
                {
                    switch (data.Flg)
                    {
                        // Default rows only get new uids and are gathered into one CASE UPDATE
                        // keyed by row id. Two such rows give 'uids = CASE id WHEN @id0 THEN
                        // @uids0 WHEN @id1 THEN @uids1 END WHERE id IN ( @id0, @id1 )'.
                        case Policy2Flg.Default:
                            updateSqlCase += string.Format(" WHEN @id{0} THEN @uids{0}", index);
                            updateSqlIn += string.Format(" @id{0},", index);
                            cmObj.Parameters.AddWithValue("@uids" + index, data.Uid);
                            cmObj.Parameters.AddWithValue("@id" + index, data.Id);
                            break;
                        case Policy2Flg.Insert:
                            // Inserted rows also set name, which InsertPolicys and Policy2_Insert
                            // leave out.
                            insertSql += string.Format(" INSERT INTO tbl_policy2(policy_id,state,name,update_date,uids,additional)" +
                                        "VALUES(@policyId{0}, @state{0},@name{0}, NOW(), @uids{0}, @additional{0}); ", index);
                            cmObj.Parameters.AddWithValue("@policyId" + index, data.PolicyId);
                            cmObj.Parameters.AddWithValue("@state" + index, data.State);
                            cmObj.Parameters.AddWithValue("@name" + index, data.Name);
                            cmObj.Parameters.AddWithValue("@uids" + index, data.Uid);
                            cmObj.Parameters.AddWithValue("@additional" + index, data.Additional);
                            break;
                        case Policy2Flg.Update:
                            // Update rows rewrite state, name, uids and additional of one row,
                            // matched by id rather than policy_id.
                            updateSql += string.Format(" UPDATE tbl_policy2 SET state = @state{0},name=@name{0},update_date = NOW(),"
                                        + "uids = @uids{0},additional = @additional{0} WHERE id = @id{0};", index);
                            cmObj.Parameters.AddWithValue("@state" + index, data.State);
                            cmObj.Parameters.AddWithValue("@name" + index, data.Name);
                            cmObj.Parameters.AddWithValue("@uids" + index, data.Uid);
                            cmObj.Parameters.AddWithValue("@additional" + index, data.Additional);
                            cmObj.Parameters.AddWithValue("@id" + index, data.Id);
                            break;
                    }
                    index++;
                }
            }
            string sqlText = string.Empty;
            // The batch runs the uids-only UPDATE first, then the INSERTs, then the per-row
            // UPDATEs, then any caller SQL.
            if (!string.IsNullOrEmpty(updateSqlIn))
            {
                updateSqlIn = updateSqlIn.Substring(0, updateSqlIn.Length - 1);
                sqlText += string.Format(" UPDATE tbl_policy2 SET update_date = NOW(),uids = CASE id {0} END WHERE id IN ( {1} ) ;",
                                        updateSqlCase, updateSqlIn);
            }
            sqlText += insertSql;
            sqlText += updateSql;

            // Caller SQL is appended unchanged, and its parameters come from sqlparas, which must
            // be non-null when sqls is. Its keys share one parameter collection with the generated
            // @idN, @uidsN and similar names.
            if (sqls != null)
            {
                sqlText = sqls.Aggregate(sqlText, (current, s) => current + s);
                foreach (DictionaryEntry de in sqlparas)
                {
                    cmObj.Parameters.AddWithValue(de.Key.ToString(), de.Value);
                }
            }           
            // Opening the connection and starting the transaction happen outside the try, so a
            // connection failure throws to the caller instead of returning -1.
            conObj.Open();
            MySqlTransaction tx = conObj.BeginTransaction();
            cmObj.CommandText = sqlText;
            cmObj.Connection = conObj;
            cmObj.Transaction = tx;
            try
            {
                // An empty batch skips execution and commits with a count of 0.
                count = !string.IsNullOrEmpty(sqlText) ? cmObj.ExecuteNonQuery() : 0;
                tx.Commit();
            }
            catch (Exception exception)
            {
                // Rollback undoes every statement of the batch, and count keeps its starting value
                // -1.
                tx.Rollback();
                Logger.Log(LOG_LEVEL.ERROR, "muti_common_policy_excute!" + exception.StackTrace);
            }
            tx.Dispose();
            cmObj.Parameters.Clear();
            cmObj.Dispose();
            conObj.Close();
            return count;
        }

        /// <summary>
        /// 停用方针
        /// </summary>
        /// <param name="policyId"></param>
        /// <returns></returns>
        public static int Policy2Del(int policyId)
        {
            // Only switches the policy off and keeps its rows. Returns 1 if the update failed.
            int retinfo;
            // Matches every row with this policy_id. The inner finally closes the connection
            // whether or not the update throws, and the outer catch turns that exception into 1.
            try
            {
                using (MySqlConnection conObj = DataCon.GetConnection())
                {
                    try
                    {
                        conObj.Open();
                        //UPDATE policy2
                        using (MySqlCommand cmObj = new MySqlCommand("UPDATE tbl_policy2 "
                            + "SET state=0, update_date=NOW() WHERE policy_id=@policyId", conObj))
                        {
                            cmObj.Parameters.AddWithValue("@policyId", policyId);
                            cmObj.ExecuteNonQuery();
                            cmObj.Parameters.Clear();
                        }
                    }
                    finally
                    {
                        conObj.Close();
                        conObj.Dispose();
                    }
                }
                retinfo = 0;
            }
            catch
            {
                retinfo = 1;
            }
            return retinfo;
        }

        /// <summary>
        /// 新增一个监控方针
        /// </summary>
        /// <returns></returns>
        public static int Policy2_Insert(Policy2Datas data)
        {
            // Writes one row from data without a name and returns the affected-row count, so 1
            // means inserted and -1 means an exception occurred.
            string sqlstr = "INSERT INTO tbl_policy2(policy_id,state,update_date,uids,additional)" +
                                    "VALUES(@policyId, @state, NOW(), @uids, @additional) ";
            int retinfo = -1;
            MySqlConnection conObj = DataCon.GetConnection();
            try
            {
                conObj.Open();
                using (MySqlCommand cmObj = new MySqlCommand(sqlstr, conObj))
                {
                    cmObj.Parameters.AddWithValue("@policyId", data.PolicyId);
                    cmObj.Parameters.AddWithValue("@state", data.State);
                    cmObj.Parameters.AddWithValue("@uids", data.Uid);
                    cmObj.Parameters.AddWithValue("@additional", data.Additional);
                    retinfo = cmObj.ExecuteNonQuery();
                    cmObj.Parameters.Clear();
                }
            }
            catch 
            {
            }
            conObj.Close();
            return retinfo;
        }

        /// <summary>
        /// 根据方针Id更新监控方针
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static int Policy2_Update(Policy2Datas data)
        {
            // Matches by policy_id, so every row sharing it is overwritten. Returns the
            // affected-row count, which is 0 when none match, or -1 on an exception.
            string updateSql = "UPDATE tbl_policy2 SET state = @state,update_date = NOW()," +
                                    "uids = @uids,additional = @additional WHERE policy_id = @policyId";
            int retinfo = -1;
            MySqlConnection conObj = DataCon.GetConnection();
            try
            {
                conObj.Open();
                using (MySqlCommand cmObj = new MySqlCommand(updateSql, conObj))
                {
                    cmObj.Parameters.AddWithValue("@policyId", data.PolicyId);
                    cmObj.Parameters.AddWithValue("@state", data.State);
                    cmObj.Parameters.AddWithValue("@uids", data.Uid);
                    cmObj.Parameters.AddWithValue("@additional", data.Additional);
                    retinfo = cmObj.ExecuteNonQuery();
                    cmObj.Parameters.Clear();
                }
            }
            catch
            {
            }
            conObj.Close();
            return retinfo;
        }

        /// <summary>
        /// 根据方针Id删除监控方针
        /// </summary>
        /// <param name="policyId"></param>
        /// <returns></returns>
        public static int Policy2_Del(int policyId)
        {
            // Removes every tbl_policy2 row for the policy id, whereas Policy2Del only sets state
            // to 0. Returns the deleted count, or -1 on an exception.
            int retinfo = -1;
            try
            {
                using (MySqlConnection conObj = DataCon.GetConnection())
                {
                    try
                    {
                        // The empty inner catch keeps retinfo at -1, while finally still closes
                        // and disposes the connection.
                        conObj.Open();
                        using (MySqlCommand cmObj = new MySqlCommand("DELETE FROM tbl_policy2 WHERE policy_id=@policyId", conObj))
                        {
                            cmObj.Parameters.AddWithValue("@policyId", policyId);
                            retinfo = cmObj.ExecuteNonQuery();
                            cmObj.Parameters.Clear();
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        conObj.Close();
                        conObj.Dispose();
                    }
                }
            }
            catch
            {
                            
            }
            return retinfo;
        }

        /// <summary>
        /// 根据ID修改方针
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static int Policy2_UpdateById(Policy2Datas data)
        {
            int retinfo = -1;
            MySqlConnection conObj = DataCon.GetConnection();
            try
            {
                conObj.Open();
                // Matches a single row by id and leaves uids and name unchanged.
                using (MySqlCommand cmObj = new MySqlCommand("UPDATE tbl_policy2 SET state = @state,update_date = NOW()," +
                                    "additional = @additional WHERE id = @id", conObj))
                {
                    cmObj.Parameters.AddWithValue("@id", data.Id);
                    cmObj.Parameters.AddWithValue("@state", data.State);
                    cmObj.Parameters.AddWithValue("@additional", data.Additional);
                    retinfo = cmObj.ExecuteNonQuery();
                    cmObj.Parameters.Clear();
                }
            }
            catch
            {
            }
            conObj.Close();
            return retinfo;
        }

        /// <summary>
        /// 删除方针 以及 更新审计方针
        /// </summary>
        /// <param name="id"></param>
        /// <param name="sqls"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static int Policy2_DelById(int id, List<string> sqls, Hashtable paras)
        {
            int count = -1;
            string sqlText = "";
            // sqls must be non-null because Count is read directly. Caller statements run before
            // the closing DELETE, in the order given.
            if (sqls.Count > 0)
            {
                sqlText = sqls.Aggregate(sqlText, (current, s) => current + s);
            }
            sqlText += "DELETE FROM tbl_policy2 WHERE id=@id;";
            MySqlConnection conObj = DataCon.GetConnection();
            // Open and BeginTransaction sit outside the try, so a connection failure propagates
            // instead of returning -1.
            conObj.Open();
            MySqlTransaction tx = conObj.BeginTransaction();
            try
            {
                // The caller SQL and the DELETE share one command and transaction, so they commit
                // together or are rolled back together after a logged failure. count keeps -1 when
                // execution fails.
                using (MySqlCommand cmObj = new MySqlCommand(sqlText, conObj, tx))
                {
                    // paras supplies the caller SQL's parameters, and @id is added afterwards for
                    // the DELETE.
                    foreach (DictionaryEntry de in paras)
                    {
                        cmObj.Parameters.AddWithValue(de.Key.ToString(), de.Value);
                    }
                    cmObj.Parameters.AddWithValue("@id", id);
                    count = cmObj.ExecuteNonQuery();
                    tx.Commit();
                    cmObj.Parameters.Clear();
                }
            }
            catch (Exception e)
            {
                Logger.Log(LOG_LEVEL.ERROR, "POLICY_DELETE_ERROR!", e.StackTrace);
                tx.Rollback();
            }
            tx.Dispose();
            conObj.Close();
            return count;
        }
   
    }
}

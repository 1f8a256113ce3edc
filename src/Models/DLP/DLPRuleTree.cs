/*
 * Builds a three-level tree of authorised software for display: one fixed root, one node per
 * distinct software type, and one leaf per row read from tbl_des_softs. GetTreeInfos runs the
 * query and passes the result table to GetTreeInfo. GetTreeInfo assigns ids, parent links and
 * image indexes, and decodes each row's Base64 icon into the static Icons map. Icons is shared by
 * all callers and cleared at the start of every GetTreeInfos call, so it matches only the list
 * from the most recent call. DlpRuleTreeData carries both the tree fields and per-application
 * flags, and the policy code also uses it as an application rule.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using NSEC.Core.Models.Operations;
using NSEC.Core.Util;
using System.Drawing;

namespace NSEC.Core.Models.DLP
{
    public class DLPRuleTree
    {
        /// <summary>
        /// Keyed by the image index each leaf gets in GetTreeInfo; indexes 0 and 1 belong to the
        /// root and type nodes and have no entry here.
        /// </summary>
        public static Dictionary<int, Bitmap> Icons = new Dictionary<int, Bitmap>();

        public static List<DlpRuleTreeData> GetTreeInfos(string type)
        {
            // Cleared first so icons from an earlier call are not mixed with the indexes this call
            // assigns.
            Icons.Clear();
            var list = new List<DlpRuleTreeData>();
            string sql = " SELECT guid AS ItemId,name AS Name,type,icon16 FROM tbl_des_softs ";
            // A null or empty type reads every type; otherwise only rows of that type are read.
            if (!string.IsNullOrEmpty(type))
            {
                sql += " WHERE type = @type ";
            }
            // Sorting by type, then name, lists each type's leaves together and in name order in
            // the returned list.
            sql += " ORDER BY type,name ";
            MySqlConnection conn = DataCon.GetConnection();
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            // Any failure in the query or the tree build is swallowed, and the empty list is
            // returned, though Icons may keep entries added before the failure.
            try
            {
                conn.Open();
                if (!string.IsNullOrEmpty(type))
                {
                    cmd.Parameters.AddWithValue("@type", type);
                }
                using (MySqlDataAdapter sda = new MySqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        list = GetTreeInfo(ds.Tables[0]);
                    }
                }
            }
            catch { }
            cmd.Dispose();
            conn.Close();

            // Rebuilds Icons from its entries taken in ascending key order.
            Icons = Icons.OrderBy(s => s.Key).ToDictionary(s => s.Key, s => s.Value);
            return list;
        }

        /// <summary>
        /// For rows (A,x), (A,y), (B,z) and a counter starting at 2: type A gets node id 2, and x
        /// gets image 2 under parent 2. Then y gets image 3 under parent 2. Type B gets node id 4,
        /// and z gets image 4 under parent 4. A type node's id therefore equals the image index of
        /// its first leaf.
        /// </summary>
        private static List<DlpRuleTreeData> GetTreeInfo(DataTable dt)
        {
            Hashtable ht = new Hashtable();
            var list = new List<DlpRuleTreeData>();
            var treedata = new DlpRuleTreeData
            {
                ImageIndex = 0,
                ItemId = "0",
                Name = "全部授权软件",
                ParentId = "-1",
                Type = 1
            };
            list.Add(treedata);
            // Starts at 2 because 0 is the root's id and image, and 1 is the image shared by all
            // type nodes.
            int temp = 2;
            foreach (DataRow dr in dt.Rows)
            {
                string pid;
                if (ht.Contains(dr["type"].ToString()))
                {
                    pid = ht[dr["type"].ToString()].ToString();
                }
                else
                {
                    ht[dr["type"].ToString()] = temp;
                    pid = temp.ToString();
                    treedata = new DlpRuleTreeData
                    {
                        ImageIndex = 1,
                        ItemId = pid,
                        Name = dr["type"].ToString(),
                        ParentId = "0",
                        Type = 2
                    };

                    list.Add(treedata);
                }
                treedata = new DlpRuleTreeData();
                // icon16 must be valid Base64; a bad value throws and ends the build through the
                // catch in GetTreeInfos.
                Icons[temp] = RemoteFile.FromByteToBitmap(System.Convert.FromBase64String(dr["icon16"].ToString()));
                treedata.ImageIndex = temp;
                treedata.ItemId = dr["ItemId"].ToString();
                treedata.ParentId = pid;
                treedata.Type = 3;
                treedata.Name = dr["Name"].ToString();
                list.Add(treedata);
                temp++;
            }
            return list;
        }

        /// <summary>
        /// 获取格式信息
        /// </summary>
        public static List<string> GetExtension()
        {
            //代码里写死
            var exList = new List<string>
                             {
                                 ".BAK",
                                 ".TMP",
                                 ".DAT"
                             };
            return exList;
        }
    }

    /// <summary>
    /// When built by GetTreeInfo, Type is 1, 2 or 3 for root, type node or leaf; Mode, Print, Shot,
    /// ClipBoard and Net are the per-application flags written to and read from policy XML.
    /// </summary>
    public class DlpRuleTreeData : System.EventArgs
    {
        public enum OperationType
        {
            insert,
            delete
        }
        /// <summary>
        /// Every flag defaults to "0", so a new rule is serialised with all flags at "0".
        /// </summary>
        public DlpRuleTreeData()
        {
            Mode = "0";
            Print = "0";
            Shot = "0";
            ClipBoard = "0";
            Net = "0";
        }
        /// <summary>
        /// Sets only the id and the flags; the tree fields keep their defaults.
        /// </summary>
        public DlpRuleTreeData(string guid, string mode, string print, string shot, string clipboard, string net)
        {
            ItemId = guid;
            Mode = mode;
            Print = print;
            Shot = shot;
            ClipBoard = clipboard;
            Net = net;
        }
        public int ImageIndex { get; set; }
        public string ItemId { get; set; }
        public string ParentId { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Mode { get; set; }
        public string Print { get; set; }
        public string Shot { get; set; }
        public string ClipBoard { get; set; }
        public string Net { get; set; }
        public OperationType Flg { get; set; }
    }
}

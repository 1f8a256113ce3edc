/*
 * Flattens the local application tree into a self-referencing DataTable in which each row holds
 * its own key and its parent's key. The tree comes from a fresh AppBanTree, so the data is read
 * from the local apps.xml on each call.
 */
using System;
using System.Data;

namespace NSEC.Core.Models.DesktopManagement
{
    /// <summary>
    /// 软件列表管理数据封装
    /// </summary>
    public class SoftBanListData
    {
        const string WebName = "软件";
        /// <summary>
        /// 应用程序列表数据
        /// </summary>
        /// <returns></returns>
        public DataTable GetDataSource()
        {
            // Rows get type 1 for the single root, 2 for categories and 3 for items. Categories
            // are keyed by name under the root label, and items by ID under their category name,
            // so names and IDs share one key column. Returns null when apps.xml is absent.
            var dt = new DataTable();
            dt.Columns.Add("ParentFieldName");
            dt.Columns.Add("KeyFieldName");
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("sig", typeof(string));
            dt.Columns.Add("itemid", typeof(string));
            dt.Columns.Add("type", typeof(int));
            dt.Columns.Add("softtype", typeof(string));
            dt.Columns.Add("cat", typeof(string));
            var tree = new AppBanTree();
            var cats = tree.Cats;
            if (cats == null)
            {
                dt = null;
                return dt;
            }
            //ROOT
            DataRow drNew = dt.NewRow();
            drNew["name"] = WebName;
            drNew["KeyFieldName"] = WebName;
            drNew["ParentFieldName"] = DBNull.Value;
            drNew["type"] = 1;
            dt.Rows.Add(drNew);

            foreach (var cat in cats)
            {
                DataRow drNew1 = dt.NewRow();
                drNew1["name"] = cat.Name;
                drNew1["KeyFieldName"] = cat.Name;
                drNew1["ParentFieldName"] = WebName;
                drNew1["type"] = 2;
                dt.Rows.Add(drNew1);

                foreach (var item in cat.Items)
                {
                    DataRow drNew2 = dt.NewRow();
                    drNew2["name"] = item.Name;
                    drNew2["itemid"] = item.ID;
                    drNew2["KeyFieldName"] = item.ID;
                    drNew2["ParentFieldName"] = cat.Name;
                    drNew2["sig"] = item.Sig;
                    drNew2["softtype"] = item.Softtype;
                    drNew2["cat"] = cat.Name;
                    drNew2["type"] = 3;
                    dt.Rows.Add(drNew2);
                }
            }
            return dt;
        }
    }
}

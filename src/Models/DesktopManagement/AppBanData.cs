/*
 * Manages the application access black/white list by building a category tree of applications from
 * a local apps.xml and storing per-user selections as Base64 XML in MySQL. GetAppLib downloads the
 * server's apps.xml into the config directory, and each new AppBanTree parses that file into
 * SoftInfoCat categories holding SoftInfoItem entries, which GetSoftTypeData and DrawAppList read.
 * CreateXml packs chosen items and a live time into a Base64 string, GetApps unpacks it, and
 * AppbanModify upserts it for each user id. CreateXmlFile rewrites the local apps.xml and uploads
 * it back, so that file is the state every tree load shares.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.DesktopManagement
{
    /// <summary>
    /// APP访问黑白名单封装
    /// </summary>
    public class AppBanData
    {
        /// <summary>
        /// APP方式管理设置,xml形式存储在数据库中
        /// </summary>
        /// <param name="uids"></param>
        /// <param name="livetime"></param>
        /// <param name="appban"></param>
        /// <returns></returns>
        public int AppbanModify(List<string> uids, string livetime, string appban)
        {
            // Returns 0 when every uid was written and 1 on any exception; there is no
            // transaction, so uids handled before a failure keep their new values.
            int ret;
            MySqlConnection con = DataCon.GetConnection();
            try
            {
                con.Open();
                foreach (var s in uids)
                {
                    // Upsert: a new key inserts a row, and an existing key has livetime and appban
                    // overwritten, so repeating the call with the same uids leaves the same rows.
                    const string instr = "INSERT INTO tbl_appban (uid, livetime, appban) VALUES (@uid,  @livetime, @appban)" +
                                      " ON DUPLICATE KEY UPDATE livetime = @livetime, appban = @appban;";
                    using (var cmd = new MySqlCommand(instr, con))
                    {
                        cmd.Parameters.AddWithValue("@uid", s);
                        cmd.Parameters.AddWithValue("@livetime", livetime);
                        cmd.Parameters.AddWithValue("@appban", appban);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
                ret = 0;
            }
            catch
            {
                ret = 1;
            }
            // The close runs after the catch, so the connection is closed on both paths and no
            // exception leaves this method.
            con.Close();
            return ret;
        }

        /// <summary>
        /// 获取软件分类数据集
        /// </summary>
        /// <returns></returns>
        public DataTable GetSoftTypeData()
        {
            // Returns one typename row per category in file order, null when apps.xml is absent
            // (Cats is null) or reading it throws, and an empty table when the file has no
            // categories.
            var dt = new DataTable();
            dt.Columns.Add("typename");
            try
            {
                // The constructor reads apps.xml from disk, so each call rereads the file, and a
                // malformed file throws into the catch below.
                var tree = new AppBanTree();
                List<SoftInfoCat> cats = tree.Cats;
                if (cats == null)
                {
                    dt = null;
                    return dt;
                }

                foreach (var data in cats)
                {
                    DataRow drNew = dt.NewRow();
                    drNew["typename"] = data.Name;
                    dt.Rows.Add(drNew);
                }
            }
            catch
            {
                dt = null;
            }
            return dt;
        }

        /// <summary>
        /// 从服务器获取应用库文件
        /// </summary>
        /// <returns></returns>
        public static bool GetAppLib()
        {
            // This is the same path AppBanTree reads, so a successful download changes what later
            // tree loads see; the directory is created first so the file can be written.
            string localPath = string.Format("{0}\\apps.xml", AppProfile.ConfigDir);
            string dir = Path.GetDirectoryName(localPath);
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return NSTP.TSDownloadFileToFile("\\static\\config\\apps.xml", localPath, CompressionType.UnCompression);
        }

        /// <summary>
        /// 绘制应用程序列表
        /// </summary>
        /// <returns></returns>
        public static List<SoftInfoItem> DrawAppList()
        {
            // Flattens the tree category by category in file order and fills Keyword for display;
            // returns an empty list when apps.xml is absent. There is no catch, so a malformed
            // file or type value throws to the caller.
            var apps = new List<SoftInfoItem>();
            var tree = new AppBanTree();
            List<SoftInfoCat> cats = tree.Cats;
            if (cats != null)
            {
                foreach (var cat in cats)
                {
                    foreach (var item in cat.Items)
                    {
                        // A new object is built instead of reusing the tree's instance, so setting
                        // Keyword leaves the tree unchanged; Flg stays at its default, exist.
                        var softInfoItem =
                            new SoftInfoItem
                            {
                                Cat = item.Cat,
                                Name = item.Name,
                                ID = item.ID,
                                Sig = item.Sig,
                                Softtype = item.Softtype
                            };
                        // Softtype is a numeric string: 0 labels Sig as a process name, 1 as a
                        // window name, 2 as an MD5; any other number leaves Keyword null, and
                        // non-numeric text makes Convert.ToInt16 throw. Example: type "2", Sig
                        // "ab12" gives "MD5：ab12".
                        switch (Convert.ToInt16(item.Softtype))
                        {
                            case 0:
                                softInfoItem.Keyword = "进程名：" + item.Sig;
                                break;
                            case 1:
                                softInfoItem.Keyword = "窗口名：" + item.Sig;
                                break;
                            case 2:
                                softInfoItem.Keyword = "MD5：" + item.Sig;
                                break;
                        }
                        apps.Add(softInfoItem);
                    }
                }
            }
            return apps;
        }

        /// <summary>
        /// 创建XML序列化字符串
        /// </summary>
        /// <param name="apps"></param>
        /// <returns></returns>
        public static string CreateXml(List<SoftInfoItem> apps, string livetime)
        {
            //xml 存储格式：BASE64(<Apps><Category><item id="1" name="xx" sig="" type=""></item></Category></Apps>)
            string appEle = string.Empty;
            // An empty list returns an empty string, not an empty Apps document.
            if (apps.Count > 0)
            {
                var appDoc = new XmlDocument();
                var appsEle = appDoc.CreateElement("Apps");
                // The live time travels as the root's liveTime attribute, which GetApps returns
                // through its ref parameter.
                appsEle.SetAttribute("liveTime", livetime);
                appDoc.AppendChild(appsEle);
                // GroupBy keeps groups in first-appearance order: items with Cat A, B, A give
                // Category A with the first and third items, then Category B.
                var cats = apps.GroupBy(s => s.Cat).ToList();
                foreach (var cat in cats)
                {
                    XmlElement catEle = appDoc.CreateElement("Category");
                    catEle.SetAttribute("name", cat.Key);
                    appsEle.AppendChild(catEle);
                    foreach (SoftInfoItem item in cat.ToList())
                    {
                        XmlElement itemEle = appDoc.CreateElement("item");
                        itemEle.SetAttribute("id", item.ID);
                        itemEle.SetAttribute("name", item.Name);
                        itemEle.SetAttribute("sig", item.Sig);
                        itemEle.SetAttribute("type", item.Softtype);
                        catEle.AppendChild(itemEle);
                    }
                }
                // InnerXml carries no XML declaration; Base64 over the UTF-8 bytes makes the
                // result plain ASCII text.
                appEle = Convert.ToBase64String(Encoding.UTF8.GetBytes(appDoc.InnerXml));
            }
            return appEle;
        }

        /// <summary>
        ///从XML字符串中解析出应用程序
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static List<SoftInfoItem> GetApps(string xml, ref string livetime)
        {
            // Reverses CreateXml by decoding Base64, then UTF-8, then reading Apps/Category/item,
            // filling Keyword as DrawAppList does. A null or empty string returns an empty list
            // and leaves livetime unchanged.
            var apps = new List<SoftInfoItem>();
            if (!string.IsNullOrEmpty(xml))
            {
                // Decoding sits outside the try, so text that is not valid Base64 throws
                // FormatException to the caller.
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                var doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external entities or DTDs named in the
                // stored text.
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(xml);
                    var appNode = doc.SelectSingleNode("Apps");
                    // A root with no children counts as no data, so livetime is not read and the
                    // list stays empty.
                    if (appNode != null && appNode.ChildNodes.Count > 0)
                    {
                        if (appNode.Attributes != null)
                        {
                            // A root without liveTime gives a null att, and reading Value throws
                            // into the catch, so the list comes back empty.
                            var att = appNode.Attributes["liveTime"];
                            livetime = att.Value;
                        }
                        foreach (XmlNode cat in appNode.ChildNodes)
                        {
                            if (cat.Attributes != null)
                            {
                                foreach (XmlNode catItem in cat.ChildNodes)
                                {
                                    if (catItem.Attributes != null)
                                    {
                                        var item = new SoftInfoItem
                                        {
                                            Cat = cat.Attributes["name"].Value,
                                            ID = catItem.Attributes["id"].Value,
                                            Name = catItem.Attributes["name"].Value,
                                            Sig = catItem.Attributes["sig"].Value,
                                            Softtype = catItem.Attributes["type"].Value
                                        };
                                        // A missing attribute or non-numeric type throws into the
                                        // catch, which stops parsing; items added before that stay
                                        // in the result.
                                        switch (Convert.ToInt16(item.Softtype))
                                        {
                                            case 0:
                                                item.Keyword = "进程名：" + item.Sig;
                                                break;
                                            case 1:
                                                item.Keyword = "窗口名：" + item.Sig;
                                                break;
                                            case 2:
                                                item.Keyword = "MD5：" + item.Sig;
                                                break;
                                        }
                                        apps.Add(item);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    ;
                }
            }
            return apps;
        }

        /// <summary>
        /// 根据应用程序列表生成XML文档
        /// </summary>
        /// <param name="apps"></param>
        public static bool CreateXmlFile(List<SoftInfoItem> apps)
        {
            //生成XML
            bool flag = false;
            // Returns true only when the directory step, the save and the upload all succeed; the
            // upload target is the path GetAppLib downloads from.
            string xmlFilePath = string.Format("{0}\\apps.xml", AppProfile.ConfigDir);
            try
            {
                // An existing file is deleted before rewriting; a missing directory is created
                // instead, since no file can exist there.
                if (Directory.Exists(AppProfile.ConfigDir))
                {
                    if (File.Exists(xmlFilePath))
                    {
                        File.Delete(xmlFilePath);
                    }
                }
                else
                {
                    Directory.CreateDirectory(AppProfile.ConfigDir);
                }
                flag = true;
            }
            catch
            {
                Logger.Log(LOG_LEVEL.ERROR, "APP_DIR_NON-EXISTENT!");
            }
            if (flag) //目录验证成功
            {
                // Same Apps/Category/item layout as CreateXml but without liveTime and saved as a
                // file, the shape AppBanTree reads; an empty list gives an Apps root with no
                // categories.
                var app = new XmlDocument();
                XmlElement apps1 = app.CreateElement("Apps");
                app.AppendChild(apps1);
                var cats = apps.GroupBy(s => s.Cat).ToList();
                foreach (var cat in cats)
                {
                    XmlElement cate = app.CreateElement("Category");
                    cate.SetAttribute("name", cat.Key);
                    apps1.AppendChild(cate);
                    foreach (SoftInfoItem item in cat.ToList())
                    {
                        XmlElement cateitem = app.CreateElement("item");
                        cateitem.SetAttribute("id", item.ID);
                        cateitem.SetAttribute("name", item.Name);
                        cateitem.SetAttribute("sig", item.Sig);
                        cateitem.SetAttribute("type", item.Softtype);
                        cate.AppendChild(cateitem);
                    }
                }
                try
                {
                    // The local save comes before the upload, so the server copy is only replaced
                    // from a file that was written; a failed upload returns false with the local
                    // file already updated.
                    app.Save(xmlFilePath);
                    flag = NSTP.TSUploadFile(xmlFilePath, "\\static\\config\\apps.xml");
                }
                catch
                {
                    flag = false;
                    Logger.Log(LOG_LEVEL.ERROR, "APP_DIR_UPDATE_ERROR!");
                }
            }
            return flag;
        }
    }

    /// <summary>
    /// 软件具体数据
    /// </summary>
    public class SoftInfoItem
    {
        /// <summary>
        /// 软件标记
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 类别
        /// </summary>
        public string Cat { get; set; }
        /// <summary>
        /// 软件名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 软件类型 0进程1窗口2MD5
        /// </summary>
        public string Softtype { get; set; }
        /// <summary>
        /// 软件特征
        /// </summary>
        public string Sig { get; set; }

        /// <summary>
        /// 软件状态
        /// </summary>
        public AppFlg Flg { get; set; }
        /// <summary>
        /// 关键字
        /// </summary>
        public string Keyword { get; set; }

        public enum AppFlg
        {
            exist = 0,
            insert = 1
        }

    }


    #region 树型数据结构
    /// <summary>
    /// 软件分类信息
    /// </summary>
    public class SoftInfoCat
    {
        /// <summary>
        /// Items exposes this same list, so callers read and change it directly.
        /// </summary>
        private readonly List<SoftInfoItem> items = new List<SoftInfoItem>();
        private readonly string name;

        public SoftInfoCat(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// 添加软件
        /// </summary>
        /// <param name="item"></param>
        public void Add(SoftInfoItem item)
        {
            items.Add(item);
        }

        /// <summary>
        /// 移除软件
        /// </summary>
        /// <param name="item"></param>
        public void Remove(SoftInfoItem item)
        {
            // List.Remove compares by reference, since SoftInfoItem does not override Equals, and
            // removes only the first occurrence; an absent item is ignored.
            items.Remove(item);
        }

        /// <summary>
        /// 合并类型
        /// </summary>
        /// <param name="cat"></param>
        public void Merge(SoftInfoCat cat)
        {
            // Items are appended as the same instances with no ID check, so both categories then
            // share them.
            foreach (var item in cat.Items)
            {
                items.Add(item);
            }
        }

        /// <summary>
        /// 分类名称
        /// </summary>
        public string Name
        {
            get { return name; }
        }
        /// <summary>
        /// 软件列表
        /// </summary>
        public List<SoftInfoItem> Items
        {
            get { return items; }
        }
    }
    /// <summary>
    /// 软件树
    /// </summary>
    public class AppBanTree
    {
        /// <summary>
        /// 软件树
        /// </summary>
        private List<SoftInfoCat> cats = new List<SoftInfoCat>();

        /// <summary>
        /// Builds categories in document order; when the file is absent cats becomes null rather
        /// than empty, which the reading methods check.
        /// </summary>
        public AppBanTree()
        {
            string localPath = string.Format("{0}\\apps.xml", AppProfile.ConfigDir);
            var apps = new XmlDocument();
            apps.XmlResolver = null;
            if (!File.Exists(localPath))
            {
                cats = null;
                return;
            }
            // Nothing is caught here: an unreadable file, a missing Apps root or a missing name,
            // id, sig or type attribute throws out of the constructor.
            apps.Load(localPath);
            XmlNode appNode = apps.SelectSingleNode("Apps");
            foreach (XmlNode item in appNode.ChildNodes)
            {
                var cat = new SoftInfoCat(item.Attributes["name"].Value);
                foreach (XmlNode catItem in item)
                {
                    var softItem = new SoftInfoItem();
                    softItem.Cat = item.Attributes["name"].Value;
                    softItem.ID = catItem.Attributes["id"].Value;
                    softItem.Name = catItem.Attributes["name"].Value;
                    softItem.Sig = catItem.Attributes["sig"].Value;
                    softItem.Softtype = catItem.Attributes["type"].Value;
                    cat.Add(softItem);
                }
                cats.Add(cat);
            }
        }

        /// <summary>
        /// 添加软件
        /// </summary>
        /// <param name="item"></param>
        public void Add(SoftInfoItem item)
        {
            // Appends to the first category whose name equals item.Cat (ordinal, case-sensitive);
            // when none matches, or cats is null, a new one-item category is appended at the end.
            // Only memory changes; nothing is written to disk.
            if (cats != null)
            {
                foreach (var catItem in cats)
                {
                    if (!item.Cat.Equals(catItem.Name)) continue;
                    catItem.Add(item);
                    return;
                }
            }
            else
            {
                cats = new List<SoftInfoCat>();
            }
            var softInfoCat = new SoftInfoCat(item.Cat);
            softInfoCat.Add(item);
            cats.Add(softInfoCat);
        }

        /// <summary>
        /// 添加类别
        /// </summary>
        /// <param name="catNew"></param>
        public void Add(SoftInfoCat catNew)
        {
            // A same-named category has the new one's items merged into it; otherwise the object
            // itself joins the list.
            foreach (var cat in cats)
            {
                if (!catNew.Name.Equals(cat.Name)) continue;
                cat.Merge(catNew);
                return;
            }
            cats.Add(catNew);
        }

        /// <summary>
        /// 移除软件
        /// </summary>
        /// <param name="item"></param>
        public void Remove(SoftInfoItem item)
        {
            // The ID only picks the first category holding that ID; the removal then matches by
            // reference, so a separate copy with the same ID removes nothing.
            foreach (var cat in cats)
            {
                if (!cat.Items.Any(softitem => item.ID.Equals(softitem.ID))) continue;
                cat.Remove(item);
                return;
            }
        }
        /// <summary>
        /// 保存软件树，始终返回false
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {

            return false;
        }

        public List<SoftInfoCat> Cats
        {
            get
            {
                return cats;
            }
        }
    }
    #endregion
}

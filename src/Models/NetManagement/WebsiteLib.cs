/*
 * Manages the website library: a catalogue of websites grouped by category, kept as webs.xml under
 * AppProfile.ConfigDir in the form Webs, then Category with a name, then item with id, name and
 * keyword. WebInfo loads such a file into WebInfoCat lists of WebInfoItem entries and merges
 * categories by name. WebsiteLibData downloads the file from the server, flattens it into
 * WebSelectedInfo lists for selection, rewrites and uploads it, and encodes or decodes a single
 * entry as Base64 XML for requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using NSEC.Core.Util;
using System.IO;

namespace NSEC.Core.Models.NetManagement
{
    /// <summary>
    /// One website entry; Cat repeats the name of the category that holds it.
    /// </summary>
    public class WebInfoItem
    {
        private string id = null;
        private string cat = null;
        private string name = null;
        private string keywords = null;

        public WebInfoItem()
        {
        }

        public string ID
        {
            set
            {
                this.id = value;
            }
            get
            {
                return this.id;
            }
        }

        public string Cat
        {
            set
            {
                this.cat = value;
            }
            get
            {
                return this.cat;
            }
        }

        public string Name
        {
            set
            {
                this.name = value;
            }
            get
            {
                return this.name;
            }
        }

        public string KeyWords
        {
            set
            {
                this.keywords = value;
            }
            get
            {
                return this.keywords;
            }
        }
    }

    /// <summary>
    /// Named group of entries; the name is fixed once constructed.
    /// </summary>
    public class WebInfoCat
    {
        private string name;
        private List<WebInfoItem> items = new List<WebInfoItem>();

        public WebInfoCat(string name)
        {
            this.name = name;
        }

        public void Add(WebInfoItem item)
        {
            items.Add(item);
        }

        //合并两个分类
        public void Merge(WebInfoCat cat)
        {
            // Appends the other category's items after this one's without checking for duplicates;
            // the two names are not compared here.
            foreach (WebInfoItem item in cat.Items)
            {
                items.Add(item);
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }

        public List<WebInfoItem> Items
        {
            get
            {
                return items;
            }
        }
    }

    /// <summary>
    /// Holds the categories of one file; Cats is empty after the parameterless constructor and null
    /// after loading a file that does not exist.
    /// </summary>
    public class WebInfo
    {
        private string xmlPath;
        private List<WebInfoCat> cats = new List<WebInfoCat>();

        public List<WebInfoCat> Cats
        {
            get { return cats; }
        }

        public WebInfo()
        {

        }

        /// <summary>
        /// Loads immediately, so a malformed file throws from the constructor.
        /// </summary>
        public WebInfo(string xmlPath)
        {
            this.xmlPath = xmlPath;
            Load();
        }

        /// <summary>
        /// Only INTERNAL and SELF set a path; any other value leaves it null, File.Exists on null
        /// is false, and so Cats becomes null.
        /// </summary>
        public WebInfo(XML_TYPE type)
        {
            if (type == XML_TYPE.INTERNAL)
            {
                this.xmlPath = string.Format("{0}\\webs.xml", AppProfile.ConfigDir);
            }
            else if (type == XML_TYPE.SELF)
            {
                this.xmlPath = string.Format("{0}\\selfwebs.xml", AppProfile.ConfigDir);
            }
            Load();
        }

        public void Add(WebInfoItem item)
        {
            foreach (WebInfoCat cat in cats)
            {
                // Category names match case-sensitively; an item whose category is new creates it
                // at the end of the list.
                if (item.Cat.Equals(cat.Name))
                {
                    cat.Add(item);
                    return;
                }
            }

            WebInfoCat catNew = new WebInfoCat(item.Cat);
            catNew.Add(item);
            cats.Add(catNew);
        }

        //添加或着合并分类
        public void Add(WebInfoCat catNew)
        {
            // A same-named category absorbs the new one's items; otherwise the given object itself
            // is appended, so later changes to it show up here.
            foreach (WebInfoCat cat in cats)
            {
                if (catNew.Name.Equals(cat.Name))
                {
                    cat.Merge(catNew);
                    return;
                }
            }
            cats.Add(catNew);
        }


        private bool Load()
        {
            //防止文件不存在出错
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // Returns true with Cats null when the file is absent, and false after loading.
            if (!System.IO.File.Exists(this.xmlPath))
            {
                this.cats = null;
                return true;
            }
            doc.Load(xmlPath);
            // Every child of Webs is read as a category whatever its element name, and every child
            // of that as an item; a missing Webs root or a missing name, id or keyword attribute
            // throws.
            foreach (XmlNode node in doc.SelectSingleNode("Webs").ChildNodes)
            {
                string catName = node.Attributes["name"].Value;
                WebInfoCat cat = new WebInfoCat(catName);
                foreach (XmlNode child in node)
                {
                    WebInfoItem item = new WebInfoItem();
                    item.Cat = node.Attributes["name"].Value;

                    item.ID = child.Attributes["id"].Value;
                    item.Name = child.Attributes["name"].Value;
                    item.KeyWords = child.Attributes["keyword"].Value;

                    cat.Add(item);
                }

                cats.Add(cat);
            }

            return false;
        }

        public enum XML_TYPE
        {
            INTERNAL,
            SELF
        }

        public bool Save()
        {
            return false;
        }
    }

    /// <summary>
    /// 网址库管理操作
    /// </summary>
    public class WebsiteLibData
    {
        /// <summary>
        /// Copies the internal file's categories into a fresh WebInfo through Add, so repeated
        /// Category elements with the same name end up as one; a missing file gives an empty,
        /// non-null list.
        /// </summary>
        private WebInfo GetWebInfo()
        {
            WebInfo internalWebs = new WebInfo(WebInfo.XML_TYPE.INTERNAL);

            List<WebInfoCat> list = internalWebs.Cats;

            WebInfo allWeb = new WebInfo();
            if (list != null)
            {
                foreach (WebInfoCat cat in list)
                {
                    allWeb.Add(cat);
                }
            }
            return allWeb;
        }

        /// <summary>
        /// 获取网址类型数据
        /// </summary>
        public List<string> GetWebTypeData()
        {
            // Category names in order of first appearance; any failure, such as a malformed file,
            // gives an empty list.
            List<string> retWebTypeList = new List<string>();
            try
            {
                List<WebInfoCat> list = GetWebInfo().Cats;
                if (list != null && list.Count > 0)
                {
                    retWebTypeList.AddRange(list.Select(cat => cat.Name));
                }
            }
            catch { }

            return retWebTypeList;
        }

        /// <summary>
        /// 获取网址库列表
        /// </summary>
        public static bool GetWebLib()
        {
            // Creates the config directory if needed, then downloads the server copy over NSTP and
            // returns that call's result.
            string webXml = string.Format("{0}\\webs.xml", AppProfile.ConfigDir);
            string dir = Path.GetDirectoryName(webXml);

            // GetDirectoryName yields the config directory itself, since the file name is fixed.
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            //下载文件
            return NSTP.TSDownloadFileToFile("\\static\\config\\webs.xml", webXml, CompressionType.UnCompression);
                      
        }

        /// <summary>
        /// 获取自定义网址库列表
        /// </summary>
        public static List<WebSelectedInfo> DrawselfwebsList()
        {
            // Flattens every category into one row per item, in file order; a missing file gives
            // an empty list, and load errors are not caught here.
            List<WebSelectedInfo> webs = new List<WebSelectedInfo>();
            WebInfo internalWebs = new WebInfo(WebInfo.XML_TYPE.INTERNAL);
            List<WebInfoCat> list = internalWebs.Cats;
            if (list != null)
            {
                WebInfo allWeb = new WebInfo();
                foreach (WebInfoCat cat in list)
                {
                    allWeb.Add(cat);
                }

                foreach (WebInfoCat cat in allWeb.Cats)
                {
                    webs.AddRange(cat.Items.Select(item => new WebSelectedInfo
                    {
                        type = cat.Name,
                        name = item.Name,
                        keyword=item.KeyWords,
                        id=item.ID
                    }));
                }
            }
            return webs;
        }

        /// <summary>
        /// 获取网址库和已经勾选的列表
        /// </summary>
        /// <param name="webId"></param>
        public List<WebSelectedInfo> GetWebInfo(string webId)
        {
            // webId is a semicolon-separated list of ids, e.g. "3;;7;" looks up 3 and 7 only. Rows
            // come out in id order, an id listed twice is returned twice, and unknown ids add
            // nothing.
            List<WebSelectedInfo> webs = new List<WebSelectedInfo>();
            List<WebInfoCat> list = GetWebInfo().Cats;
            // GetWebInfo never returns null Cats, so only the count matters; a null webId throws
            // once there is at least one category.
            if (list != null && list.Count > 0)
            {
                String[] webIds = webId.Split(';');
                for (int i = 0; i < webIds.Length; i++)
                {
                    string itemtmp = webIds[i];
                    // Empty segments come from leading, doubled or trailing separators.
                    if (itemtmp.Length == 0)//判断是否为空
                    {
                        continue;
                    }
                    foreach (WebInfoCat cat in list)
                    {
                        // Every category is searched, so an id shared by entries in several
                        // categories returns each of them.
                        webs.AddRange(cat.Items.Where(item => item.ID.Equals(itemtmp)).Select(item => new WebSelectedInfo { 
                            type = cat.Name,
                            name = item.Name,
                            keyword=item.KeyWords,
                            id=item.ID}));
                    }
                }
            }
            return webs;
        }

        /// <summary>
        /// 创建XML文件
        /// </summary>
        /// <param name="webs"></param>
        public int CreateXmlFile(List<WebSelectedInfo> webs)
        {
            // Distinct categories in order of first appearance; each becomes one Category element
            // holding its entries in input order.
            ArrayList types = new ArrayList();
            foreach (WebSelectedInfo web in webs)
            {
                if (!types.Contains(web.type))
                {
                    types.Add(web.type);
                }
            }

            // Returns ERR_SUCCESS only when the local write and the upload both succeed; a failed
            // upload or any exception gives 1.
            try
            {
                string path = string.Format("{0}\\webs.xml", AppProfile.ConfigDir);
                if (!Directory.Exists(AppProfile.ConfigDir))
                {
                    Directory.CreateDirectory(AppProfile.ConfigDir);
                }
                XmlDocument doc = new XmlDocument();

                XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(dec);
                XmlElement elementRoot = doc.CreateElement("Webs");
                doc.AppendChild(elementRoot);

                // Each category scans the whole input once, so the work grows with categories
                // times entries.
                foreach (Object type in types)
                {
                    XmlElement elementType = doc.CreateElement("Category");
                    elementType.SetAttribute("name", type.ToString());
                    elementRoot.AppendChild(elementType);

                    foreach (WebSelectedInfo web in webs)
                    {
                        if (web.type.Equals(type.ToString()))
                        {
                            XmlElement elementItem = doc.CreateElement("item");
                            elementItem.SetAttribute("id", web.id);
                            elementItem.SetAttribute("name", web.name);
                            elementItem.SetAttribute("keyword", web.keyword);
                            elementType.AppendChild(elementItem);
                        }
                    }
                }
                // The new file is written beside the existing one, which is replaced only once the
                // new one is complete, so a failure on the way keeps the old webs.xml.
                doc.Save(path + ".tmp");
                // File.Move fails if the target exists, so the old file is deleted first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(path + ".tmp", path);

                //上传
                return NSTP.TSUploadFile(path, "\\static\\config\\webs.xml") ? (int)ErrorInfo.ErrorCodes.ERR_SUCCESS : 1;
            }
            catch
            {
                return 1;
            }
        }
        /// <summary>
        /// 添加网址XML拼接
        /// </summary>
        /// <param name="item"></param>
        public static string CreateWebAdditional(WebSelectedInfo item)
        {
            // Writes name as classNames, plus keywords, liveTime and type, each as child text; id
            // and flg are not included. InnerText escapes markup characters, and GetWebInfos reads
            // the same element names.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("webBanListDto");
            doc.AppendChild(root);
            //classNames
            XmlElement child = doc.CreateElement("classNames");
            child.InnerText = item.name;
            root.AppendChild(child);

             child = doc.CreateElement("keywords");
            child.InnerText = item.keyword;
            root.AppendChild(child);

            child = doc.CreateElement("liveTime");
            child.InnerText = item.livetime;
            root.AppendChild(child);

            child = doc.CreateElement("type");
            child.InnerText = item.type;
            root.AppendChild(child);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.InnerXml));       
        }

        /// <summary>
        /// 获取网址
        /// </summary>
        /// <param name="xml"></param>
        public static WebSelectedInfo GetWebInfos(string xml)
        {
            // Null or empty input returns an empty object; invalid Base64 throws because decoding
            // comes before the try; a parse failure or missing children leaves the matching fields
            // null.
            WebSelectedInfo data = new WebSelectedInfo();

            if (!string.IsNullOrEmpty(xml))
            {
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(xml);

                    XmlNode root = doc.SelectSingleNode("webBanListDto");

                    // A root with no children is treated like a missing root.
                    if (root != null && root.ChildNodes.Count > 0)
                    {
                        XmlNode node = root.SelectSingleNode("classNames");

                        if (node != null)
                        {
                            data.name = node.InnerText;
                        }

                        node = root.SelectSingleNode("keywords");
                        if (node != null)
                        {
                            data.keyword = node.InnerText;
                        }

                        node = root.SelectSingleNode("liveTime");
                        if (node != null)
                        {
                            data.livetime = node.InnerText;
                        }
                        node = root.SelectSingleNode("type");
                        if (node != null)
                        {
                            data.type = node.InnerText;
                        }
                    }
                }
                catch { }
            }

            return data;
        }
    }

    /// <summary>
    /// 已经选中了的网址，主要对于两次弹出框获取状态
    /// </summary>
    public class WebSelectedInfo
    {
        /// <summary>
        /// 网址分类
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// 网址名称
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 网址关键字
        /// </summary>
        public string keyword { get; set; }

        /// <summary>
        /// 网址ID
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 上传到服务器属性
        /// </summary>
        public webFlg flg { get; set; }
        public enum webFlg
        {
            exist, //存在
            insert //不存在，需要新添加            
        }
        /// <summary>
        /// 网址生存周期
        /// </summary>
        public string livetime;
    }

    /// <summary>
    /// Pair of time strings with no behavior of its own.
    /// </summary>
    public class TimeSelected
    {
        public string time { get; set; }
        public string timetmp { get; set; }
    }
}

/*
 * Keeps an in-memory pool of client computers and the list of organisations, both rebuilt from XML
 * that the server returns. A single instance loads the data once in its constructor and then
 * starts a background thread that reloads it again and again. Two loaders exist: the org and
 * terminal query filters by the logged-in admin's orgs, and the terminal search also fills a table
 * from department to uids. Both clear and refill the same pool under pcPool.SyncRoot and cache the
 * last XML they parsed without error. Readers take that same lock and receive new lists, while the
 * count properties are read without it.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using NSEC.Common;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Core.Services
{
    /// <summary>
    /// 所有电脑之池
    /// </summary>
    public class ComputerPool
    {
        private static ComputerPool instance;
        public static ComputerPool GetInstance()
        {
            // The instance is made on first use, and making it loads data from the server and
            // starts the refresh thread.
            return instance ?? (instance = new ComputerPool());
        }
        /// <summary>
        /// Guards only the assignment of _doc; the pool, the org list and the counters are guarded
        /// by pcPool.SyncRoot.
        /// </summary>
        private readonly object mylock = new object();
        /// <summary>
        /// Maps each computer uid to its Computer. Its SyncRoot is the lock that every reader and
        /// rebuilder in this class takes.
        /// </summary>
        private readonly Hashtable pcPool = new Hashtable();
        private XmlDocument _doc;
        /// <summary>
        /// These counters are reset and recounted by each rebuild, and the properties at the end of
        /// the class expose them.
        /// </summary>
        private int onlineCount;
        private int offlineCount;
        private int totalCount;

        /// <summary>
        /// Rebuilt in place by OrgData while holding pcPool.SyncRoot. GetDepts hands out a copy
        /// taken under the same lock.
        /// </summary>
        private List<OrgInfo> OrgInfos = new List<OrgInfo>();

        /// <summary>
        /// 存放部门信息 Key=部门，Value=计算机uid组的集合
        /// </summary>
        private readonly Hashtable deptInfo = new Hashtable();

        /// <summary>
        /// The first load runs on the calling thread, so the constructor blocks until the server
        /// answers or the request fails.
        /// </summary>
        private ComputerPool()
        {
            this.GetOrgAndTerminals();
            Thread thread = new Thread(UpdateThread);
            thread.IsBackground = true;
            thread.Start();
        }

        private void UpdateThread()
        {
            while (true)
            {
                // Polls every 2 s while no computer has been loaded yet, otherwise every 20 s.
                Thread.Sleep((totalCount == 0) ? 2000 : 20000);
                // The lock is held for the whole refresh, network request included, so readers
                // wait until the new data is in place. The inner lock taken in GetOrgAndTerminals
                // succeeds because Monitor locks are reentrant on the same thread.
                lock (pcPool.SyncRoot)
                {
                    GetOrgAndTerminals();
                }
            }
        }


        /// <summary>
        /// 根据uid查找对应的计算机
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public Computer GetComputer(string uid)
        {
            lock (pcPool.SyncRoot)
            {
                // Returns null when the uid is not in the pool; a null uid makes Hashtable throw.
                return this.pcPool[uid] as Computer;
            }
        }

        /// <summary>
        /// 移除指定的计算机
        /// </summary>
        /// <param name="uid"></param>
        public void RemoveComputer(string uid)
        {
            lock (pcPool.SyncRoot)
            {
                this.pcPool.Remove(uid);
            }
        }

        /// <summary>
        /// 获取正常非离线管理状态的计算机
        /// </summary>
        /// <returns></returns>
        public List<Computer> GetNormalComputers()
        {
            lock (pcPool.SyncRoot)
            {
                // Leaves out every computer that has neither the NIS bit (128) nor the DES bit
                // (256) set in its mark.
                return pcPool.Cast<DictionaryEntry>().Select(de => de.Value).OfType<Computer>().Where(pc => !pc.IsPCUnAuth()).ToList();
            }
        }

        public List<Computer> GetAllComputers()
        {
            lock (pcPool.SyncRoot)
            {
                // Unlike the filtered getters, this uses an as-cast, so any value that is not a
                // Computer becomes a null item in the list instead of being skipped.
                return pcPool.Cast<DictionaryEntry>().Select(de => de.Value as Computer).ToList();
            }
        }

        /// <summary>
        /// 获取网管客户端
        /// </summary>
        /// <returns></returns>
        public List<Computer> GetNisComputers()
        {
            lock (pcPool.SyncRoot)
            {
                return pcPool.Cast<DictionaryEntry>().Select(de => de.Value).OfType<Computer>().Where(pc => pc.IsNISAuth()).ToList();
            }
        }

        /// <summary>
        /// 获取行为管控客户端
        /// </summary>
        /// <returns></returns>
        public List<Computer> GetDesComputers()
        {
            lock (pcPool.SyncRoot)
            {
                return pcPool.Cast<DictionaryEntry>().Select(de => de.Value).OfType<Computer>().Where(pc => pc.IsDESAuth()).ToList();
            }
        }

        public List<OrgInfo> GetDepts()
        {
            lock (pcPool.SyncRoot)
            {
                // The list is a new copy, so callers can enumerate it during a rebuild. The
                // OrgInfo objects in it are shared with the pool.
                return this.OrgInfos.ToList();
            }
        }

        /// <summary>
        /// 设置主机的掩码
        /// </summary>
        /// <param name="mask"></param>
        /// <returns></returns>
        public bool SetPCMask(string uid, int mask)
        {
            // Sends the server an element of the form <PCMask uid=... mask=.../>. It returns true
            // only when the server replies with success and false on any exception, and the local
            // Computer's pcMark is left as it was.
            bool res = false;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                XmlElement root = xmldoc.CreateElement("PCMask");
                root.SetAttribute("uid", uid);
                root.SetAttribute("mask", mask.ToString());
                xmldoc.AppendChild(root);

                byte[] xmlContent = Encoding.UTF8.GetBytes(xmldoc.InnerXml);
                NSTPRequest req = new NSTPRequest();
                req.cmd = NSTPCommand.TS_CLIENT_UPDATE_PCMARK;
                req.stream = new MemoryStream(xmlContent);
                NSTPResponse ret = NSTP.TSSendRequest(req);
                if (ret.error == NSTPError.TS_ERROR_SUCCESS)
                {
                    res = true;
                }
            }
            catch
            {
            }
            return res;
        }

        public XmlDocument AllComputerInfo
        {
            get { return this._doc; }
        }

        /// <summary>
        /// Asks the server for organisations and terminals, rebuilds the pool through OrgData, and
        /// caches the parsed document. On an empty reply or any exception it returns the document
        /// cached earlier, which is null if no load has succeeded yet.
        /// </summary>
        public XmlDocument GetOrgAndTerminals()
        {
            string info = string.Empty;
            XmlDocument doc = new XmlDocument();
            NSTPResponse ret = NSTP.TSSendRequest(new NSTPRequest { cmd = NSTPCommand.TS_CLIENT_QUERY_ORG_TERM });
            if (ret.error == NSTPError.TS_ERROR_SUCCESS && ret.buffer != null)
            {
                info = Encoding.UTF8.GetString(ret.buffer);
            }

            try
            {
                if (!string.IsNullOrEmpty(info))
                {
                    // The text is turned back into UTF-8 bytes so that XmlDocument.Load reads it
                    // from a stream.
                    doc.Load(new MemoryStream(Encoding.GetEncoding("UTF-8").GetBytes(info)));
                    lock (pcPool.SyncRoot)
                    {
                        // OrgData clears the pool before it fills it, so an exception partway
                        // through leaves only the entries added before the failure; the catch
                        // below hides that.
                        OrgData(doc);
                    }
                }
                else
                {
                    // A null doc here makes the code below keep the cached document rather than
                    // replace it.
                    doc = null;
                }
            }
            catch { doc = null; }

            if (doc != null)
            {
                Monitor.Enter(this.mylock);
                this._doc = doc;
                Monitor.Exit(this.mylock);
            }
            else
            {
                // On failure the caller gets the last good document, which either loader may have
                // cached.
                doc = this._doc;
            }
            return doc;
        }

        /// <summary>
        /// Rebuilds OrgInfos and the pool from an OrganizationInfo document in two passes. The
        /// first pass picks the organisations the admin may see, and the second keeps only the
        /// terminals whose parent is one of them. deptInfo is not touched here.
        /// </summary>
        private void OrgData(XmlDocument docu)
        {
            this.pcPool.Clear();
            OrgInfos.Clear();
            this.onlineCount = 0;
            this.offlineCount = 0;
            this.totalCount = 0;

            System.Collections.Hashtable htorg = new System.Collections.Hashtable();

            XmlNode OrganizationInfo = docu.SelectSingleNode("OrganizationInfo");
            if (OrganizationInfo != null)
            {
                //加载组织架构
                XmlNode orgnode = OrganizationInfo.SelectSingleNode("Organizations");
                if (orgnode != null && orgnode.HasChildNodes)
                {
                    foreach (XmlNode dept in orgnode.ChildNodes)
                    {
                        if (dept.Attributes != null)
                        {
                            string oid = dept.Attributes["ID"].Value;
                            // An empty Orgs list means no restriction. Otherwise an org is kept if
                            // it is listed directly or appears among the listed orgs' parents.
                            if (AppProfile.Token.Orgs.Count
                                <= 0
                                ||
                                AppProfile.Token.Orgs.Contains(oid)
                                ||
                                AppProfile.Token.OrgParents.Contains(oid))
                            {
                                // Maps org ID to name. The terminal pass uses it both to filter
                                // terminals and to fill in department names.
                                htorg[oid] = dept.Attributes["Name"].Value;


                                // An org with no Parent attribute, or a blank one, gets the
                                // company name as its parent, which makes it a child of the
                                // company root.
                                OrgInfos.Add(new OrgInfo()
                                {
                                    ID = oid,
                                    Name = dept.Attributes["Name"].Value,
                                    Parent =
                                        dept.Attributes["Parent"] == null
                                        || dept.Attributes["Parent"].Value.Trim().Length == 0
                                                ? AppProfile.ActivationState.CompanyName
                                                : dept.Attributes["Parent"].Value
                                });

                            }
                        }
                    }
                }

                //加载设备
                XmlNode termnode = OrganizationInfo.SelectSingleNode("Terminals");
                if (termnode != null && termnode.HasChildNodes)
                {
                    foreach (XmlNode term in termnode.ChildNodes)
                    {
                        if (term.Attributes != null)
                        {
                            // A terminal whose parent org was filtered out, or does not exist, is
                            // skipped.
                            string parentID = term.Attributes["parent_id"].Value;
                            if (htorg.ContainsKey(parentID))
                            {
                                Computer pc = new Computer();
                                pc.uid = term.Attributes["uid"].Value;
                                pc.userName = term.Attributes["name"].Value;
                                pc.deptID = parentID;
                                // These required attributes are read with .Value directly. If one
                                // is missing or not numeric, an exception ends the rebuild, and
                                // GetOrgAndTerminals catches it.
                                pc.servPort = Convert.ToInt32(term.Attributes["system_port"].Value);
                                pc.userPort = Convert.ToInt32(term.Attributes["user_port"].Value);
                                pc.status = Convert.ToInt16(term.Attributes["status"].Value);
                                pc.pcMark = Convert.ToInt32(term.Attributes["mark"].Value);
                                // Terminals without a connection_type attribute get 0.
                                pc.connection_type = term.Attributes["connection_type"] == null ? 0 : (C_Type)Convert.ToInt32(term.Attributes["connection_type"].Value);
                                // When the ip is missing or empty the uid is shown in its place.
                                if (term.Attributes["ip"] == null || string.IsNullOrEmpty(term.Attributes["ip"].Value))
                                {
                                    pc.ip = pc.uid;
                                }
                                else
                                {
                                    pc.ip = term.Attributes["ip"].Value;
                                }
                                if (term.Attributes["version"] != null)
                                {
                                    string txt = term.Attributes["version"].Value;
                                    pc.version =
                                        Convert.ToInt32(txt.Substring(txt.LastIndexOf(".", StringComparison.Ordinal) + 1));
                                }
                                pc.detailInfo.ntServer = term.Attributes["NTServer"] == null
                                                             ? 0
                                                             : Convert.ToInt32(term.Attributes["NTServer"].Value);
                                if (htorg.Contains(pc.deptID))
                                {
                                    pc.deptName = htorg[pc.deptID].ToString();
                                }

                                // Hashtable.Add throws on a duplicate uid, which ends the rebuild
                                // at that point.
                                pcPool.Add(pc.uid, pc);
                                CalcUser(pc);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only NIS-authorised computers go into the online (status 1) and offline (status 0)
        /// counts, but every computer adds to the total. For example, one NIS computer online, one
        /// NIS computer with status 2 and one non-NIS computer give online 1, offline 0, total 3.
        /// </summary>
        private void CalcUser(Computer pc)
        {
            if (pc.IsNISAuth())
            {
                if (pc.status == 1)
                {
                    this.onlineCount++;
                }
                else if (pc.status == 0)
                {
                    this.offlineCount++;
                }
            }

            this.totalCount++;
        }

        /// <summary>
        /// Works like GetOrgAndTerminals but with the terminal search command and InitData. Both
        /// methods share _doc and the pool, so the next 20 s refresh replaces this data with the
        /// org-filtered version.
        /// </summary>
        public XmlDocument GetAllComputerInfo()
        {
            string info = string.Empty;
            XmlDocument doc = new XmlDocument();
            NSTPResponse ret = NSTP.TSSendRequest(new NSTPRequest { cmd = NSTPCommand.TS_CLIENT_SEARCH_TERMINAL });
            if (ret.error == NSTPError.TS_ERROR_SUCCESS && ret.buffer != null)
            {
                info = Encoding.UTF8.GetString(ret.buffer);
            }

            try
            {
                if (!string.IsNullOrEmpty(info))
                {
                    doc.Load(new MemoryStream(Encoding.GetEncoding("UTF-8").GetBytes(info)));
                    lock (pcPool.SyncRoot)
                    {
                        InitData(doc);
                    }
                }
                else
                {
                    doc = null;
                }
            }
            catch { doc = null; }

            if (doc != null)
            {
                Monitor.Enter(this.mylock);
                this._doc = doc;
                Monitor.Exit(this.mylock);
            }
            else
            {
                doc = this._doc;
            }
            return doc;
        }

        /// <summary>
        /// Unlike OrgData, this does not filter by the admin's orgs. A missing deptDtoes or uId
        /// node throws.
        /// </summary>
        private void InitData(XmlDocument docu)
        {
            // Unlike OrgData, this clears and refills deptInfo and leaves OrgInfos as it is.
            this.pcPool.Clear();
            this.deptInfo.Clear();
            this.onlineCount = 0;
            this.offlineCount = 0;
            this.totalCount = 0;
            // A document with no deptDtoes node throws a NullReferenceException here, which
            // GetAllComputerInfo catches.
            foreach (XmlNode dept in docu.SelectSingleNode("deptDtoes").ChildNodes)
            {
                // A department with no child nodes is skipped, so it gets no entry in deptInfo.
                if (dept.ChildNodes.Count != 0)
                {
                    ArrayList uidAL = new ArrayList();

                    foreach (XmlNode termInfo in dept.ChildNodes)
                    {
                        Computer pc = new Computer();
                        // Only computerDtos children become computers. The department's own fields
                        // (deptName, id) are also children, and for them the new Computer is
                        // simply dropped.
                        if (termInfo.Name.Equals("computerDtos"))
                        {
                            pc.uid = termInfo.SelectSingleNode("uId").InnerText;
                            uidAL.Add(termInfo.SelectSingleNode("uId").InnerText);
                            pc.userName = isNullXmlNode(termInfo.SelectSingleNode("userName"));
                            pc.deptName = isNullXmlNode(dept.SelectSingleNode("deptName"));
                            pc.deptID = isNullXmlNode(dept.SelectSingleNode("id"));
                            pc.ip = isNullXmlNode(termInfo.SelectSingleNode("ip"));
                            pc.servPort = StrToInt(termInfo.SelectSingleNode("servPort"));
                            pc.userPort = StrToInt(termInfo.SelectSingleNode("userPort"));
                            // Here online and offline are counted for every computer, not only
                            // NIS-authorised ones as in CalcUser, so OnlineCount means something
                            // different depending on which loader ran last.
                            pc.status = StrToInt(termInfo.SelectSingleNode("pcActiveStatus"));
                            pc.pcMark = StrToInt(termInfo.SelectSingleNode("mark"));
                            XmlNode detailNode = termInfo.SelectSingleNode("DetailInfo");
                            if (detailNode != null)
                            {
                                // If a DetailInfo node lacks the NTServer attribute, .Value throws
                                // and the rebuild ends.
                                pc.detailInfo.ntServer = CommonUtil.StringToInt(detailNode.Attributes["NTServer"].Value, 0);
                            }

                            pcPool.Add(pc.uid, pc);

                            if (pc.status == 1)
                            {
                                this.onlineCount++;
                            }
                            else if (pc.status == 0)
                            {
                                this.offlineCount++;
                            }
                            totalCount++;
                        }
                    }

                    // Each department is stored with the list of its uids. Add throws on a
                    // duplicate department id.
                    string ui = dept.SelectSingleNode("id").InnerText;
                    deptInfo.Add(ui, uidAL);
                }
            }
        }

        /// <summary>
        /// A missing node gives 0, but a node that is present with empty or non-numeric text makes
        /// Convert.ToInt32 throw a FormatException.
        /// </summary>
        private int StrToInt(XmlNode node)
        {
            if (node == null)
            {
                return 0;
            }
            return System.Convert.ToInt32(node.InnerText);
        }

        /// <summary>
        /// Turns a missing node into an empty string, so optional fields never end up null.
        /// </summary>
        private string isNullXmlNode(XmlNode node)
        {
            if (node == null)
            {
                return "";
            }
            else
            {
                return node.InnerText;
            }
        }

        /// <summary>
        /// 用户信息
        /// </summary>
        public Hashtable UserInfo
        {
            // Returns the live table, not a copy. Anyone iterating it while the refresh thread
            // rebuilds it needs to hold UserInfo.SyncRoot, as the methods above do.
            get { return pcPool; }
        }

        /// <summary>
        /// 部门信息
        /// </summary>
        public Hashtable DeptInfo
        {
            get { return deptInfo; }
        }

        /// <summary>
        /// 在线计算机数目
        /// </summary>
        public int OnlineCount
        {
            // The counters are read without the lock, so during a rebuild they can show a partial
            // count.
            get { return this.onlineCount; }
        }

        /// <summary>
        /// 未连接的计算机数目
        /// </summary>
        public int OfflineCount
        {
            get { return this.offlineCount; }
        }

        /// <summary>
        /// 所有计算机数目
        /// </summary>
        public int TotalCount
        {
            get { return this.totalCount; }
        }

    }
    //组织架构
    public class OrgInfo : ICloneable
    {
        /// <summary>
        /// New orgs default to Image 1 and Type 2; OrgData leaves both at these values.
        /// </summary>
        public OrgInfo()
        {
            Image = 1;
            Type = 2;
        }
        public string ID { get; set; }
        public string Parent { get; set; }
        public int Image { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }

        public object Clone()
        {
            // Every property is a string or an int, so the shallow copy can be changed without
            // affecting the original.
            return this.MemberwiseClone();
        }
    }
}

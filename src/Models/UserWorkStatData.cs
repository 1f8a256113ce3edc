/*
 * Builds a WorkStat summary of one or more users' system, IM, web and per-program usage time from
 * server XML. InitSoftData downloads one stored XML file for a uid and time, while InitWsData
 * requests a report through BasicReport. Both then run GetWsData, which parses the WorkStat root
 * element and fills a fresh WorkStat. That result lives in a static field that each parse replaces
 * and that is set to null on any failure, so callers must check the returned reference for null.
 * Repeated OS, Soft and Web entries are merged by adding their times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;
using NSEC.Core.Models.Reportform;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models
{
    public class UserWorkStatData
    {
        /// <summary>
        /// Shared by all callers; GetWsData assigns a new object, so a WorkStat returned earlier is
        /// not changed by later calls.
        /// </summary>
        private static WorkStat workStat = new WorkStat();

        public static WorkStat InitSoftData(string uid, string time)
        {
            XmlDocument doc = GetWsDoc(uid, time);
            // An empty or missing download leaves a document with no root, and a parse error
            // leaves doc null; both give a null result.
            if(doc==null || doc.DocumentElement == null) { workStat = null; return workStat; }
            GetWsData(doc);
            return workStat;
        }
        /// <summary>
        /// 从服务器获取软件xml信息拼装树
        /// <param name="uid"></param>
        /// <returns></returns>
        /// </summary>
        private static XmlDocument GetWsDoc(string uid,string time)
        {
            XmlDocument doc = new XmlDocument();
            string xml = null;
            //接受到数据
            byte[] rec = NSTP.TSDownloadFileToBuffer(string.Format(@"\static\data\workstat\{0}\{1}.xml", uid, time), CompressionType.UnCompression);
            if (rec != null)
            {
                xml = Encoding.UTF8.GetString(rec);
            }
            //加载XML
            try
            {
                if (!string.IsNullOrEmpty(xml))
                {
                    doc.LoadXml(xml);
                }
            }
            catch (Exception ex)
            {
                Debugger.Log(0, null, ex.ToString());
                doc = null;
            }
            //返回XML数据
            return doc;
        }

        /// <summary>
        /// 从服务器获取员工软件使用时长信息，拼装树
        /// </summary>
        /// <param name="uids"></param>
        /// <param name="dates"></param>
        /// <returns></returns>
        public static WorkStat InitWsData(List<string> uids, List<string> dates)
        {
            string xml;
            bool res = false;
            // With no uids, the report covers every computer through GetSoftReport's "*" uid;
            // otherwise it covers only the listed uids.
            if (uids == null || uids.Count <= 0)//计算机终端调用
            { 
                res = BasicReport.GetSoftReport(dates, out xml); 
            }
            else
            {
                res = BasicReport.GetBasicReport(uids, dates, out xml);
            }
            if(!res || string.IsNullOrEmpty(xml)) { workStat = null; return workStat; }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                if(doc.DocumentElement == null) { workStat = null; return workStat; }
                GetWsData(doc);
            }
            catch (Exception ex)
            {
                Debugger.Log(0, null, ex.ToString());
                workStat = null;
            }
            return workStat;
        }

        /// <summary>
        /// 通过xmldocument 转换成工作统计数据
        /// </summary>
        /// <param name="doc"></param>
        private static void GetWsData(XmlDocument doc)
        {
            //新建对象
            workStat = new WorkStat();
            try
            {
                XmlNode wsnode = doc.SelectSingleNode("WorkStat");//WorkStat节点
                // A missing WorkStat root, or one with no children, gives a null result rather
                // than an empty WorkStat.
                if(wsnode != null && wsnode.ChildNodes.Count != 0)
                {
                    //ws节点数据
                    foreach (XmlNode node in wsnode)
                    {
                        //操作系统节点信息
                        if (node.Name.Equals("OS") && node.Attributes != null)
			            {
				            // OS times add up over every OS node, and a missing attribute counts
				            // as 0.
				            workStat.Run = workStat.Run + XmlNodeValue(node.Attributes[("Run")]);
				            workStat.Idle = workStat.Idle + XmlNodeValue(node.Attributes[("Idle")]);
				            workStat.IM = workStat.IM + XmlNodeValue(node.Attributes["IM"]);
				            workStat.Web = workStat.Web + XmlNodeValue(node.Attributes["Web"]);
			            }
                        //软件信息节点
                        if (node.Name.Equals("Soft") && node.Attributes != null)
			            {
				            // Log is overwritten, so the last Soft node's value wins.
				            workStat.Log = XmlStringNull(node.Attributes["Log"]);
				            foreach (XmlNode sNode in node)
				            {
					            // Child nodes without attributes, such as text or comments, are
					            // skipped. An element missing image or run throws, and the outer
					            // catch then discards the whole result.
					            if(sNode.Attributes == null)
					            {
						            continue;
					            }
					            Soft softNode= new Soft();
					            string img = sNode.Attributes["image"].Value;
					            softNode.Des = XmlStringNull(sNode.Attributes["des"]);
					            softNode.Run = Convert.ToInt32( sNode.Attributes["run"].Value);
					            // A program seen again is merged: runs of 30 and then 20 for the
					            // same image leave one Soft entry with Run 50 and the later
					            // entry's description.
					            if (workStat.GetSoft(img) != null)
					            {
						            int temp =  workStat.GetSoft(img).Run;
						            softNode.Run = softNode.Run + temp;
					            }
					            workStat.AddSoft(img, softNode);//软件信息添加
					            // SoftTimes adds each entry's own run once, so it equals the sum of
					            // all Run values in SoftTable.
					            workStat.SoftTimes += Convert.ToInt32(sNode.Attributes["run"].Value);//总统计时长添加
				            }
			            }
                        //网页节点数据
                        if (node.Name.Equals("Web"))
			            {
				            foreach (XmlNode wNode in node)
				            {
					            if (wNode.Attributes != null)
					            {
						            string name = wNode.Attributes["name"].Value;
						            int times = Convert.ToInt32( wNode.Attributes["times"].Value);
						            // GetWeb returns -1 for an unknown name, so a site listed
						            // twice with 5 and 7 times ends at 12.
						            if(workStat.GetWeb(name) != -1)
						            {
							            times = times + workStat.GetWeb(name);
						            }
						            workStat.AddWeb(name, times);
					            }
				            }
			            }
                    }
                }
                else
                {workStat = null; }
            }
            catch (Exception ex)
            {
                Debugger.Log(0, null, ex.ToString());
                workStat = null;
            }
        }
        /// <summary>
        /// An absent attribute counts as 0; a non-numeric value throws and ends the parse through
        /// GetWsData's catch.
        /// </summary>
        private static int XmlNodeValue(XmlNode xmlnode)
        {
            if(xmlnode == null)
            {
                return 0; 
            }
            return Convert.ToInt32(xmlnode.Value);
        }
        /// <summary>
        /// 判断xmlnode是否为null
        /// </summary>
        /// <param name="xmlnode"></param>
        /// <returns></returns>
        private static string XmlStringNull(XmlNode xmlnode)
        {
            if(xmlnode == null)
            {
                return "";
            }
            return xmlnode.Value;
        }
    }

    public class WorkStat
    {
        /// <summary>
        /// Maps a program image path to its Soft entry; values are stored as object, so GetSoft
        /// casts them back.
        /// </summary>
        private Hashtable softTable = new Hashtable();//软件信息集合
        /// <summary>
        /// Maps a site name to its boxed integer count of times.
        /// </summary>
        private Hashtable webTable = new Hashtable();//网页信息集合
        /// <summary>
        /// 操作系统运行时长
        /// </summary>
        public int Run { get; set; }
        /// <summary>
        /// 操作系统空闲时长
        /// </summary>
        public int Idle { get; set; }
        /// <summary>
        /// 即时通讯使用时长
        /// </summary>
        public int IM { get; set; }
        /// <summary>
        /// 上网时长
        /// </summary>
        public int Web { get; set; }

        public string Startup { get; set; }

        public string Shutdown { get; set; }

        public string Log { get; set; }

        /// <summary>
        /// Sum of the raw run attributes across all programs, stored as a double although only
        /// integers are added.
        /// </summary>
        public double SoftTimes { get; set; }

        /// <summary>
        /// 添加软件项数据
        /// 软件路径+软件信息
        /// </summary>
        /// <param name="image"></param>
        /// <param name="soft"></param>
        public void AddSoft(string image, Soft soft)
        {
            // Replaces any existing entry for the image rather than adding to it, so callers merge
            // run times themselves before calling.
            softTable[image] = soft;
        }
        /// <summary>
        /// 通过软件路径获取软件项数据
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public Soft GetSoft(string image)
        {
            if(softTable.ContainsKey(image))
            {
                return softTable[image] as Soft;
            }
            return null;
        }
        /// <summary>
        /// 拼装网页数据字典
        /// </summary>
        /// <param name="name"></param>
        /// <param name="time"></param>
        public void AddWeb(string name, int time)
        {
            webTable[name] = time;
        }
        /// <summary>
        /// 获取网页数据字典中数据
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public int GetWeb(string name)
        {
            if (webTable.ContainsKey(name))
            {
                return Convert.ToInt32(webTable[name]);
            }
            // -1 marks an absent name, and GetWsData uses it to decide whether to add to an
            // earlier count.
            return -1;
        }
        /// <summary>
        /// 获取个人软件信息
        /// </summary>
        public Hashtable SoftTable
        {
            get { return softTable; }
            set { softTable = value; }
        }
        /// <summary>
        /// 获取个人网站信息
        /// </summary>
        public Hashtable WebTable
        {
            get { return webTable; }
            set { webTable = value; }
        }
    }

    public class Soft
    {
        /// <summary>
        /// 软件简介
        /// </summary>
        public string Des { get; set; }
        /// <summary>
        /// 软件使用时长
        /// </summary>
        public int Run { get; set; }

    }
}

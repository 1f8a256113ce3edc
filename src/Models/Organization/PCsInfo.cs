/*
 * Merges two sources of computer information into display rows. DownPCsinfo replaces a local
 * pcinfo.db file under the user's application data folder with a fresh download. GetPCsInfo parses
 * that file as XML keyed by uid and joins it against the computers in ComputerPool, so it shows
 * current file data only after a download. Only computers for which IsPCUnAuth returns false
 * appear, any value missing from the file shows as "-", and the rows are sorted by department
 * name. In PCsInfoData, DeptN and UnameN start as copies of Dept and Uname, and BatchModifyUsers
 * compares the two pairs to find edits.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using NSEC.Core.PO;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Organization
{
    public class PCsInfo
    {
        //pcInfo下载路径
        static readonly string DbFile = string.Format("{0}\\Evlebex\\Nsec\\Console\\data\\pcinfo.db",
                                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        
        /// <summary>
        /// 下载pcinfo数据
        /// </summary>
        /// <returns></returns>
        public static bool DownPCsinfo()
        {
            // Returns true only when the download call reports success. Any exception from
            // creating the folder, deleting the old file or downloading is logged and yields
            // false.
            bool returnResult = false;
            try
            {
                string dbFilePath = Path.GetDirectoryName(DbFile);
                if (dbFilePath != null && !Directory.Exists(dbFilePath))
                {
                    Directory.CreateDirectory(dbFilePath);
                }
                // File.Delete raises no error when the file is absent, so the first run needs no
                // existence check before the old copy is removed.
                File.Delete(DbFile); //下载新数据前删除旧数据
                returnResult = NSTP.TSDownloadFileToFile(@"\static\data\pcinfo.db", DbFile, CompressionType.GZip);
            }
            catch (Exception ex)
            {
                Logger.Log(LOG_LEVEL.ERROR, "PCINFO_DOWN_ERROR!!" + ex.Message);
            }
            return returnResult;
        }


        /// <summary>
        /// 存在的XML结点
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private static string IsExistNode(XmlNode node) 
        {
            // Maps a missing attribute or an empty value to "-", the placeholder used for every
            // unknown field in the display rows.
            if (node == null || string.IsNullOrEmpty(node.Value))
            {
                return "-";
            }
            return node.Value;
        }

        /// <summary>
        /// Sets every file-sourced field to "-" for a computer that has no entry in pcinfo.db.
        /// </summary>
        private static void GetNullPcs(PCsInfoData pCsInfo)
        {
            pCsInfo.Pc = "-";
            pCsInfo.Mac = "-";
            pCsInfo.Pf = "-";
            pCsInfo.Rts = "-";
            pCsInfo.Age = "-";
            pCsInfo.Dtc = "-";
            pCsInfo.Fs = "-";
        }

        public static List<PCsInfoData> GetPCsInfo()
        {
            List<PCsInfoData> listPcinfos = new List<PCsInfoData>();
            Hashtable htPCsInfo = new Hashtable();
            PCsInfoData infoData = new PCsInfoData();
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // A null resolver stops the loader from fetching external DTDs or entities
                // referenced by the file.
                xDoc.XmlResolver = null;
                xDoc.Load(DbFile);
                // The root element must be named PCsInfo. With any other root the lookup table
                // stays empty, and every listed computer gets "-" fields.
                XmlElement pcsXnode = (XmlElement)xDoc.SelectSingleNode("PCsInfo");
                if (pcsXnode != null)
                {
                    foreach (XmlNode xnode in pcsXnode.ChildNodes)
                    {
                        infoData = new PCsInfoData();
                        if (xnode.Attributes != null)
                        {
                            // uid is read without a null check. A child that has attributes but no
                            // uid throws, and the catch below then returns an empty list, because
                            // the join has not yet started.
                            infoData.Uid = xnode.Attributes["uid"].Value;
                            infoData.Pc = IsExistNode(xnode.Attributes["pc"]);
                            infoData.Mac = IsExistNode(xnode.Attributes["mac"]);
                            infoData.Dtc = IsExistNode(xnode.Attributes["DTC"]);
                            infoData.Rts = IsExistNode(xnode.Attributes["RTS"]);
                            infoData.Age = IsExistNode(xnode.Attributes["AGE"]);
                            // PF gets one label when its value is exactly "1", the other label for
                            // any other value, and "-" when absent; FS below follows the same
                            // rule.
                            if (xnode.Attributes["PF"] == null)
                            {
                                infoData.Pf = "-";
                            }
                            else if (xnode.Attributes["PF"].Value.Equals("1"))
                            {
                                infoData.Pf = "开启";
                            }
                            else
                            {
                                infoData.Pf = "关闭";
                            }
                            if (xnode.Attributes["FS"] == null)
                            {
                                infoData.Fs = "-";
                            }
                            else if (xnode.Attributes["FS"].Value.Equals("1"))
                            {
                                infoData.Fs = "开启";
                            }
                            else
                            {
                                infoData.Fs = "关闭";
                            }
                        }
                        // A later child with the same uid replaces an earlier one in the lookup
                        // table.
                        htPCsInfo[infoData.Uid] = infoData;
                    }
                }

                // The computer pool, not the file, decides which rows exist, so file entries whose
                // uid is not in the pool are dropped.
                List<Computer> coms = ComputerPool.GetInstance().GetAllComputers();
                foreach (Computer item in coms)
                {
                    infoData = new PCsInfoData();
                    if (!item.IsPCUnAuth())
                    {
                        infoData.Uid = item.uid;
                        // Dept/DeptN and Uname/UnameN start equal, and BatchModifyUsers treats any
                        // later difference between them as an edit to save.
                        infoData.Dept = infoData.DeptN = item.deptName;
                        infoData.Uname = infoData.UnameN= item.userName;
                        infoData.Ip = item.ip;
                        if (htPCsInfo.ContainsKey(item.uid))
                        {
                            PCsInfoData tInfo = htPCsInfo[item.uid] as PCsInfoData;
                            if (tInfo != null)
                            {
                                infoData.Pc = tInfo.Pc;
                                infoData.Mac = tInfo.Mac;
                                infoData.Pf = tInfo.Pf;
                                infoData.Rts = tInfo.Rts;
                                infoData.Age = tInfo.Age;
                                infoData.Dtc = tInfo.Dtc;
                                infoData.Fs = tInfo.Fs;
                            }
                            else
                            {
                                GetNullPcs(infoData);
                            }
                        }
                        else
                        {
                            GetNullPcs(infoData);
                        }
                        listPcinfos.Add(infoData);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LOG_LEVEL.ERROR, "PCINFO_GET_ERROR!!" + ex.Message);
            }
            // Sorting runs after the try, so rows gathered before an exception are still ordered
            // by Dept. OrderBy is stable, so pool order is kept within a department.
            listPcinfos = listPcinfos.OrderBy(a => a.Dept).ToList();
            return listPcinfos;      
        }
    }

    public class PCsInfoData
    {
        public string Uid { get; set; }
        public string Dept { get; set; }
        public string Ip { get; set; }
        public string Uname { get; set; }
        public string Pc { get; set; }
        public string Mac { get; set; }
        public string Rts { get; set; }
        public string Pf { get; set; }
        public string Age { get; set; }
        public string Dtc { get; set; }
        public string Fs { get; set; }
        public string DeptN { get; set; }
        public string UnameN { get; set; }
    }
}

/*
 * Turns per-computer XML documents from NSecMgr.Models.XmlInfo into display data. GetUserBasicInfo
 * reads a computerDto document into a BasicInfo object whose fields are strings. The instance
 * methods for policies, software, hardware and disks each build a DataTable with fixed column
 * names. When the source returns no document, or the expected container element exists but has no
 * children, these methods return null instead of an empty table, so callers must test for null.
 * Attribute values pass through CommonUtil helpers, or through DoubleZero for the disk sizes.
 */
using System;
using System.Data;
using System.Xml;
using NSEC.Core.Util;
using NSEC.Core.Models.Common;

namespace NSEC.Core.Models.Organization
{
    /// <summary>
    /// 更新计算机基本信息类
    /// </summary>
    public class BasicInfo
    {
        /// <summary>
        /// 用户名
        /// </summary>
        public string user = string.Empty;

        /// <summary>
        /// 计算机IP
        /// </summary>
        public string ip = string.Empty;

        /// <summary>
        /// 计算机名
        /// </summary>
        public string pcName = string.Empty;

        /// <summary>
        /// CPU类型
        /// </summary>
        public string cpu = string.Empty;

        /// <summary>
        /// 内存容量
        /// </summary>
        public string ram = string.Empty;

        /// <summary>
        /// 操作系统类型
        /// </summary>
        public string os = string.Empty;

        /// <summary>
        /// 服务端当前和计算机通信状态
        /// </summary>
        public string state = string.Empty;

        /// <summary>
        /// 版本号
        /// </summary>
        public string version = string.Empty;

        /// <summary>
        /// 网页审计数
        /// </summary>
        public string Web = string.Empty;

        /// <summary>
        /// 邮件审计数
        /// </summary>
        public string Mail = string.Empty;

        /// <summary>
        /// 泄密审计数
        /// </summary>
        public string Leak = string.Empty; 
    }

    /// <summary>
    /// 用户名信息控制类
    /// </summary>
    public class UserConBasic
    {
        /// <summary>
        /// flg starts as an empty string, so it is never null on a new instance.
        /// </summary>
        public UserConBasic()
        {
            this.flg = "";
        }

        public UserConBasic(string uid, string uname, string divName)
        {
            this.Uid = uid;
            this.UserName = uname;
            this.DivName = divName;
            this.flg = "";
        }

        public string Uid { get; set; }
        public string UserName { get; set; }
        public string DivName { get; set; }
        public string flg { get; set; }
    }

    public class UserInfo
    {
        /// <summary>
        /// 获取基本信息
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static BasicInfo GetUserBasicInfo(string uid)
        {
            //基本信息表
            BasicInfo item = new BasicInfo();
            // Returns null with an info log when no document exists for the uid. Otherwise the
            // fields keep their empty-string defaults and are filled only from the sections
            // present.
            XmlDocument xDoc = NSecMgr.Models.XmlInfo.GetComputerMonitor(uid);
            if (xDoc == null)
            {
                item = null;
                Logger.Log(LOG_LEVEL.INFO, "InitApp! computer info Non-existent");
            }
            else
            {
                XmlNode ncomputer = xDoc.SelectSingleNode("computerDto");
                if (ncomputer != null)
                {
                    // This check guards only the user line; the SysInfo, OtherInfo and StatInfo
                    // lookups below run regardless.
                    if(ncomputer.Attributes!=null)
                    item.user = CommonUtil.IsNullAttributes(ncomputer.Attributes["user_name"]);
                    XmlNode tNode = ncomputer.SelectSingleNode("SysInfo");
                    if (tNode != null && tNode.Attributes != null)
                    {
                        item.cpu = CommonUtil.IsNullAttributes(tNode.Attributes["cpu"]);
                        item.ram = CommonUtil.IsNullAttributes(tNode.Attributes["ram"]);
                        item.os = CommonUtil.IsNullAttributes(tNode.Attributes["os"]);
                        item.pcName = CommonUtil.IsNullAttributes(tNode.Attributes["pc_name"]);
                        item.ip = CommonUtil.IsNullAttributes(tNode.Attributes["ip"]);
                    }
                    tNode = ncomputer.SelectSingleNode("OtherInfo");
                    if (tNode != null && tNode.Attributes != null)
                    {
                        item.version = CommonUtil.IsNullAttributes(tNode.Attributes["version"]);
                        // An active_status of 1 reads as online. Any other value reads as offline,
                        // with the offline_time appended in parentheses when it is not empty.
                        if (CommonUtil.AttributesZero(tNode.Attributes["active_status"]) == 1)
                        {
                            item.state = "在线";
                        }
                        else
                        {
                            string stime = CommonUtil.IsNullAttributes(tNode.Attributes["offline_time"]);
                            item.state = string.IsNullOrEmpty(stime) ?
                                        "离线" : string.Format("离线 (离线时间: {0})", stime);
                        }
                    }
                    tNode = ncomputer.SelectSingleNode("StatInfo");
                    if (tNode != null && tNode.Attributes != null)
                    {
                        // The three counts are stored as the text of the integers that
                        // AttributesZero returns.
                        item.Web = CommonUtil.AttributesZero(tNode.Attributes["web_risk_count"]).ToString();
                        item.Leak = CommonUtil.AttributesZero(tNode.Attributes["leak_count"]).ToString();
                        item.Mail = CommonUtil.AttributesZero(tNode.Attributes["mail_count"]).ToString();
                    }

                }
            }

            return item;
        }

        /// <summary>
        /// 获取已被授权的策略信息
        /// </summary>
        /// <param name="uid">计算机ID</param>
        /// <returns>返回DataTable：colunms：策略名称，策略描述，uid</returns>
        public DataTable GetPolicyInfo(string uid)
        {
            DataTable dt = new DataTable();
            // Returns null when there is no document or the policyDtoes element is empty. If
            // policyDtoes is absent, it returns an empty four-column table. Otherwise it adds one
            // row per policy whose id PolicyInfo.GetPolicyDetail resolves, and ids that resolve to
            // null are skipped.
            XmlDocument xDoc =NSecMgr.Models.XmlInfo.GetComputerPolicy(uid);
            if (xDoc == null)
            {
                dt = null;
            }
            else
            {
                dt.Columns.Add("policyName");
                dt.Columns.Add("policyDes");
                dt.Columns.Add("uid");
                dt.Columns.Add("policyId");
                XmlNode policies = xDoc.SelectSingleNode("policyDtoes");
                if (policies!=null && policies.ChildNodes.Count == 0)
                {
                    dt = null;
                }
                else if(policies!=null)
                {
                    foreach (XmlNode policy in policies)
                    {
                        if (policy.Attributes != null)
                        {
                            // policyId and uid are read without null checks, and policyId must
                            // parse as a 16-bit integer; a missing or non-numeric value throws out
                            // of the method.
                            string policyId = policy.Attributes["policyId"].Value;
                            PolicyDetail item = PolicyInfo.GetPolicyDetail(Convert.ToInt16(policyId));

                            if (item != null)
                            {
                                DataRow drw = dt.NewRow();
                                drw["policyName"] = item.PolicyName;
                                drw["policyDes"] = item.PolicyDes;
                                drw["uid"] = policy.Attributes["uid"].Value;
                                drw["policyId"] = policyId;
                                dt.Rows.Add(drw);
                            }
                        }
                    }
                }
            }
            return dt;

        }

        /// <summary>
        /// 获取软件安装信息
        /// </summary>
        /// <param name="uid">计算机ID</param>
        /// <returns>返回DataTable：列：软件名称，软件开发商 ， 软件版本，安装时间</returns>
        public DataTable GetSoftInfo(string uid)
        {
            DataTable dt = new DataTable();
            XmlDocument xDoc = NSecMgr.Models.XmlInfo.GetComputerSoft(uid);
            if (xDoc == null)
            {
               dt = null;
            }
            else
            {
                dt.Columns.Add("name");
                dt.Columns.Add("version");
                dt.Columns.Add("publisher");
                dt.Columns.Add("install");
                // The software element is used without a null check, so a document without it
                // throws. Otherwise each child becomes one row with name, version, publisher and
                // install.
                XmlNode sofewares = xDoc.SelectSingleNode("software");
                if (sofewares.ChildNodes.Count == 0)
                {
                    dt = null;
                }
                else
                {
                    foreach (XmlNode software in sofewares)
                    {
                        DataRow drw = dt.NewRow();
                        drw["name"] = CommonUtil.IsNullAttributes(software.Attributes["name"]);
                        drw["version"] = CommonUtil.IsNullAttributes(software.Attributes["version"]);
                        drw["publisher"] = CommonUtil.IsNullAttributes(software.Attributes["publisher"]);
                        drw["install"] = CommonUtil.IsNullAttributes(software.Attributes["install"]);
                        dt.Rows.Add(drw);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// 获取计算机硬件信息
        /// </summary>
        /// <param name="uid">计算机ID</param>
        /// <returns>返回DataTable：colunms：name , ImageName, KeyName, ParentName</returns>
        public DataTable GetHardware(string uid)
        {
            // Flattens a two-level tree into rows: each child of root becomes a top row, and each
            // grandchild becomes a row whose ParentName is that top row's KeyName. KeyName is one
            // running counter shared by both levels. For example, root children A (with B and C)
            // and D give A=1, B=2 and C=3 under parent 1, then D=4. ImageName is 0 for every row.
            DataTable dt = new DataTable();
            XmlDocument xDoc = NSecMgr.Models.XmlInfo.HardwareDoc(uid);
            if (xDoc == null)
            {
                dt = null;
            }
            else
            {
                int index = 0;
                dt.Columns.Add("name", typeof(string));
                dt.Columns.Add("ImageName", typeof(Decimal));
                dt.Columns.Add("KeyName");
                dt.Columns.Add("ParentName");
                XmlNode xnd = xDoc.SelectSingleNode("root");
                if (xnd.ChildNodes.Count == 0)
                {
                    dt = null;
                }
                else
                {
                    foreach (XmlNode node in xnd)
                    {
                        index++;
                        DataRow drw = dt.NewRow();
                        drw["name"] = CommonUtil.IsNullAttributes(node.Attributes["name"]);
                        drw["KeyName"] = index;
                        drw["ParentName"] = null;
                        drw["ImageName"] = 0;//添加图片
                        dt.Rows.Add(drw);
                        foreach (XmlNode child in node)
                        {
                            index++;
                            DataRow drwS = dt.NewRow();
                            drwS["name"] = CommonUtil.IsNullAttributes(child.Attributes["name"]);
                            drwS["KeyName"] = index;
                            // Copying the parent's KeyName is what links a child row to its parent
                            // in the flat table.
                            drwS["ParentName"] = drw["KeyName"];
                            drwS["ImageName"] = 0;
                            dt.Rows.Add(drwS);
                        }//end foreach
                     }//end foreach 
                }
            }
            return dt;
        }


        /// <summary>
        /// 获取所有磁盘信息
        /// </summary>
        /// <param name="uid">终端编号</param>
        /// <returns>返回磁盘信息DataTable, colunms:name, type, sys, free, total, rate</returns>
        public DataTable GetDiskInfo(string uid)
        {
            // Builds one row per DiskInfo child, with text columns name, type and sys and numeric
            // columns free, total and rate.
            DataTable dt = new DataTable();
            XmlDocument xDoc =  NSecMgr.Models.XmlInfo.GetDiskInfo(uid);
            if (xDoc == null)
            {
                dt = null;
            }
            else
            {
                dt.Columns.Add("name");
                dt.Columns.Add("type");
                dt.Columns.Add("sys");
                dt.Columns.Add("free", typeof(double));
                dt.Columns.Add("total", typeof(double));
                dt.Columns.Add("rate", typeof(double));
                XmlNode xnd = xDoc.SelectSingleNode("DiskInfo");
                if (xnd.ChildNodes.Count == 0)
                {
                    dt = null;
                }
                else
                {
                    foreach (XmlNode node in xnd)
                    {
                        DataRow drw = dt.NewRow();
                        //磁盘单位是Byte
                        double free = DoubleZero(node.Attributes["free"]);
                        double total = DoubleZero(node.Attributes["total"]);
                        // percent is the used share of the disk: total 100 GB with 25 GB free
                        // gives (100-25)/100 = 0.75. A zero or missing total leaves it at 0 and
                        // avoids dividing by zero.
                        double percent = 0;
                        if (total != 0)
                        {
                            percent = (total - free) / total;
                        }
                        drw["name"] = CommonUtil.IsNullAttributes(node.Attributes["name"]);
                        drw["type"] = CommonUtil.IsNullAttributes(node.Attributes["type"]);
                        drw["sys"] = CommonUtil.IsNullAttributes(node.Attributes["sys"]);
                        //画图之前先求GB
                        drw["free"] = Math.Round((double)free / (1024 * 1024 * 1024), 1);
                        // Sizes arrive in bytes and are shown in GB rounded to one decimal; for
                        // example, 53687091200 bytes divided by 1073741824 gives 50.0.
                        drw["total"] = Math.Round((double)total / (1024 * 1024 * 1024), 1);
                        // rate is the share rounded to two places, then scaled to a percentage;
                        // for example, 0.7512 becomes 0.75 and then 75.
                        drw["rate"] = Math.Round(percent, 2) * 100;
                        dt.Rows.Add(drw);
                    }
                }
            }
            return dt;
        }

        private double DoubleZero(XmlNode node)
        {
            if (node == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToDouble(node.Value);
            }
        }


    }
}

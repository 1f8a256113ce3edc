/*
 * Builds a table of per-user network traffic for display. Constructing RealTimeNetTraffic sends a
 * traffic-monitor request over NSTP, parses the reply as XML, and for each child of
 * netTrafficDtoes adds a RealTimeNetTrafficData row whose fields are all display strings: the IP,
 * the user name resolved from ComputerPool, current rates as KB/S or MB/S and totals as KB or MB.
 * NetList then exposes those rows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NSEC.Core.Util;
using System.Xml;
using NSEC.Core.PO;
using NSEC.Core.Services;

namespace NSEC.Core.Models.NetManagement
{
    #region 上网流量监控相关
    /// <summary>
    /// 上网流量监控图数据
    /// </summary>
    public class RealTimeNetTrafficData
    {
        /**
	     * @类型：String
	     * @描述：唯一标识 
	     */
        private string uid = null;
        /**
	     * @类型：String
	     * @描述：ip 
	     */
        private string ipData = null;
        /**
	     * @类型：String
	     * @描述：下载速度 
	     */
        private string downData = null;
        /**
	     * @类型：String
	     * @描述：上传速度 
	     */
        private string upData = null;
        /**
	     * @类型：String
	     * @描述：下载流量汇总 
	     */
        private string totaldown = null;
        /**
	     * @类型：String
	     * @描述：上传流量汇总 
	     */
        private string totalup = null;

        /**
	     * @类型：String
	     * @描述：用户姓名 
	     */
        private string username = null;

        /// <summary>
        /// Every field starts null; the RealTimeNetTraffic constructor fills them, with "-"
        /// standing for a missing uid, user name or ip.
        /// </summary>
        public RealTimeNetTrafficData()
        {

        }



        /**
	     * @方法名称：getUID
	     * @参数：无
	     * @返回值：String
	     * @描述：获取唯一标识
	     */
        public String UID
        {
            set
            {
                this.uid = value;
            }
            get
            {
                return this.uid;
            }
        }

        /**
         * @方法名称：getip
         * @参数：无
         * @返回值：String
         * @描述：获取ip
         */
        public String ip
        {
            set
            {
                this.ipData = value;
            }
            get
            {
                return this.ipData;
            }
        }

        /**
         * @方法名称：down
         * @参数：无
         * @返回值：String
         * @描述：获取下载速度
         */
        public String down
        {
            set
            {
                this.downData = value;
            }
            get
            {
                return this.downData;
            }
        }

        /**
         * @方法名称：up
         * @参数：无
         * @返回值：String
         * @描述：获取上传速度
         */
        public String up
        {
            set
            {
                this.upData = value;
            }
            get
            {
                return this.upData;
            }
        }
        /**
         * @方法名称：totalDown
         * @参数：无
         * @返回值：String
         * @描述：获取下载流量汇总
         */
        public String totalDown
        {
            set
            {
                this.totaldown = value;
            }
            get
            {
                return this.totaldown;
            }
        }

        /**
         * @方法名称：totalUp
         * @参数：无
         * @返回值：String
         * @描述：获取上传流量汇总
         */
        public String totalUp
        {
            set
            {
                this.totalup = value;
            }
            get
            {
                return this.totalup;
            }
        }

        /**
         * @方法名称：userName
         * @参数：无
         * @返回值：String
         * @描述：获取用户姓名
         */
        public string userName
        {
            set
            {
                this.username = value;
            }
            get
            {
                return this.username;
            }
        }
    }
    /// <summary>
    /// Reads the traffic snapshot once, during construction; a new instance is needed for fresh
    /// data.
    /// </summary>
    public class RealTimeNetTraffic
    {
        /// <summary>
        /// Divisor taking the raw values to KB, and KB to MB.
        /// </summary>
        private const int digit = 1024;

        /// <summary>
        /// 上网流量监控获取配置详情
        /// </summary>
        private XmlDocument GetnetTraffic()
        {
            // Returns null when the request reports an error or the reply buffer is null or empty;
            // malformed XML is not caught, so LoadXml throws out of the constructor.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            string result = null;

            NSTPResponse response = NSTP.TSSendRequest(new NSTPRequest() { cmd = NSTPCommand.TS_CMD_GET_TRAFFIC_MONITOR });
            if (response.error == NSTPError.TS_ERROR_SUCCESS && response.buffer != null)
            {
                result = Encoding.UTF8.GetString(response.buffer);
            }

            if (string.IsNullOrEmpty(result)) { return null; }

            doc.LoadXml(result);

            return doc;
        }

        //上网流量监控集合
        private List<RealTimeNetTrafficData> netList = new List<RealTimeNetTrafficData>();
        /// <summary>
        /// Returns the live list itself, not a copy.
        /// </summary>
        public List<RealTimeNetTrafficData> NetList { get { return netList; } }

        public RealTimeNetTraffic()
        {
            XmlDocument doc = GetnetTraffic();
            if (doc != null)
            {
                // A missing reply or a missing netTrafficDtoes root leaves NetList empty.
                XmlNode root = doc.SelectSingleNode("netTrafficDtoes");
                if (root != null)
                {
                    foreach (XmlNode node in root)
                    {
                        RealTimeNetTrafficData item = new RealTimeNetTrafficData();
                        item.UID = isExistNode(node.Attributes["uid"]);
                        // A real uid must resolve to a Computer in the pool, otherwise the row is
                        // skipped entirely; a missing uid keeps the row with "-" as the user name.
                        if (!item.UID.Equals("-"))
                        {

                            Computer pc = ComputerPool.GetInstance().UserInfo[item.UID] as Computer;
                            if (pc == null)
                            {
                                continue;
                            }

                            item.userName = pc.userName;
                        }
                        else
                        {
                            item.userName = "-";
                        }

                        item.ip = isExistNode(node.Attributes["ip"]);
                        item.down = getRateData(node.Attributes["down"]);
                        item.up = getRateData(node.Attributes["up"]);
                        item.totalDown = getFlowData(node.Attributes["totalDown"]);
                        item.totalUp = getFlowData(node.Attributes["totalUp"]);

                        netList.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// 计算全部采集未格式化现在速率
        /// </summary>
        public double Rate(XmlNode node)
        {
            // Returns the attribute's raw numeric value without scaling, or 0 when the attribute
            // is absent.
            if (node == null)
            {
                return 0d;
            }
            return Convert.ToDouble(node.Value);
        }

        /// <summary>
        /// 判断节点是否存在
        /// </summary>
        /// <param name="node">节点</param>
        private string isExistNode(XmlNode node)
        {
            // Absent attributes and empty values both map to "-", which the constructor then tests
            // uid against.
            if (node == null || string.IsNullOrEmpty(node.Value))
            {
                return "-";
            }
            return node.Value;
        }

        /// <summary>
        /// 获取格式化现在速率
        /// </summary>
        private string getRateData(XmlNode node)
        {
            // Example: down="1572864" gives 1536 KB, which is at least 1024, so "1.5MB/S";
            // down="524288" gives "512KB/S"; a missing attribute gives "0KB/S". Numbers are
            // formatted with the current culture.
            double data = 0;
            string rate = string.Empty;

            if (node != null)
            {
                data = Convert.ToDouble(node.Value) / digit;
            }

            if (data >= 1024)
            {
                rate = String.Format("{0}MB/S", Math.Round(data / 1024, 1));
            }
            else
            {
                rate = String.Format("{0}KB/S", Math.Round(data, 1));
            }

            return rate;
        }

        /// <summary>
        /// Same scaling as getRateData but without the per-second suffix, e.g. totalDown="5242880"
        /// gives 5120 KB and so "5MB".
        /// </summary>
        private string getFlowData(XmlNode node)
        {
            double data = 0;
            string rate = string.Empty;

            if (node != null)
            {
                data = Convert.ToDouble(node.Value) / digit;
            }

            if (data >= 1024)
            {
                rate = String.Format("{0}MB", Math.Round(data / digit, 1));
            }
            else
            {
                rate = String.Format("{0}KB", Math.Round(data, 1));
            }

            return rate;
        }


        /// <summary>
        /// Takes a raw number, divides it by 5 and then by 1024, e.g. 5242880 gives 1024 and so
        /// "1MB/S".
        /// </summary>
        private string getRateData(double rate)
        {
            double data = 0;
            string d = string.Empty;
     
            data = rate / 5 / digit;
            if (data >= 1024)
            {
                d = String.Format("{0}MB/S", Math.Round(data / digit, 1));
            }
            else
            {
                d = String.Format("{0}KB/S", Math.Round(data, 1));
            }

            return d;
        }
    }
    #endregion
}

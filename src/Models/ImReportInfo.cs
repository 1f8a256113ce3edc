/*
 * One row of the online-time report: process name, description, duration as display text and as a
 * number, and its percentage of the total.
 */
namespace NSEC.Core.Models
{
    public class ImReportInfo
    {
        public string Uid { get; set; }
        //进程名
        public string ProcessNm { get; set; }
        //产品描述
        public string Des { get; set; }
        //上网时长(时、分)

        public string Run { get; set; }
        //上网时长（分钟数）
        public double WebTimes { get; set; }
        //百分比
        public double Rate { get; set; }
    }
}

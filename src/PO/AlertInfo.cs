/*
 * An alert record as reported to the console: who it concerns, when, its type, level and state,
 * and the text shown for it.
 */
using System;

namespace NSEC.Core.PO
{
    /// <summary>
    /// 报表最核心的单位
    /// </summary>
    public class AlertInfo
    {
        public AlertInfo()
        {
            // Only title gets a default; the other string properties stay null until they are
            // assigned.
            title = "";
        }

        public string id { get; set; }
        public string uid { get; set; }
        public DateTime time { get; set; }
        public AlertType type { get; set; }
        public AlertLevel level { get; set; }
        public AlertState state { get; set; }
        public string title { get; set; }
        public string message { get; set; }
        public string typemsg { get; set; }
        public string levelmsg { get; set; }
        public int isread { get; set; }
        public string uname { get; set; }
    }
}

/*
 * Groups delegate types so publishers and subscribers share one signature per event: payloads are
 * a CommonArgs, DataTable, string, string list, or a sender with DlpRuleTreeData or OutFileData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NSEC.Core.Models.DLP;

namespace NSEC.Core.Util
{
    public class CommonEventHandler
    {
        public delegate void TransmitEventHandler(object sender, CommonArgs e); // [数据文件事件处理程序] 
        public delegate void AfterEventHandler(DataTable e);
        public delegate void AdditionalEventHandler(String arg);
        public delegate void AfterCheckNodeEventHandler(object sender, DlpRuleTreeData e);
        public delegate void ListEventHandler(List<string> values);    
        // 输出文件事件处理程序
        public delegate void OutFileEventHandler(object sender,OutFileData e);
    }
}

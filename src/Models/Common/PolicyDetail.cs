/*
 * Holds a static lookup from numeric policy ids to a display name and description. InitPolicyInfo
 * fills the table and GetPolicyDetail reads it, so the init must run first. Before that, and for
 * any id never added, lookups return null.
 */
using System.Collections;

namespace NSEC.Core.Models.Common
{
   /// <summary>
   /// Plain pair of strings; the constructor stores both unchanged.
   /// </summary>
   public class PolicyDetail
   {
      public PolicyDetail(string policyName, string policyDes)
      {
         PolicyName = policyName;
         PolicyDes = policyDes;
      }

      public string PolicyName { get; set; }
      public string PolicyDes { get; set; }
   }

   public class PolicyInfo
   {
      /// <summary>
      /// Keys are boxed ints, so a lookup with an int id matches them. Hashtable returns null for
      /// an absent key, and the as-cast passes that null through.
      /// </summary>
      private static Hashtable policyTable = new Hashtable();

      public static PolicyDetail GetPolicyDetail(int id)
      {
         return policyTable[id] as PolicyDetail;
      }

      /// <summary>
      /// Hashtable.Add throws ArgumentException on a duplicate key, so a second call fails at its
      /// first entry. Ids run 1 to 22, 24 to 27 and 501. There is no 23, so GetPolicyDetail(23)
      /// returns null.
      /// </summary>
      public static void InitPolicyInfo()
      {
         policyTable.Add(1, new PolicyDetail("浏览网站审计", "查看用户过去浏览了哪些网站"));
         policyTable.Add(2, new PolicyDetail("即时通讯审计", "查看用户的聊天记录"));
         policyTable.Add(3, new PolicyDetail("电子邮件审计", "查看用户收发的电子邮件"));
         policyTable.Add(4, new PolicyDetail("网站黑名单", "禁止用户访问指定的网站"));
         policyTable.Add(5, new PolicyDetail("系统限制", "禁用计算机的系统组件"));
         policyTable.Add(6, new PolicyDetail("软件黑名单", "禁止用户使用指定的软件"));
         policyTable.Add(7, new PolicyDetail("禁用设备", "禁止用户使用打印机、光驱、手机等设备"));
         policyTable.Add(8, new PolicyDetail("屏幕录像", "将用户使用电脑的操作录制成视频，供管理员查看"));
         policyTable.Add(9, new PolicyDetail("U盘权限", "将U盘设置权限为只读或者禁止使用"));
         policyTable.Add(10, new PolicyDetail("软件日志", "查看用户使用了哪些软件"));
         policyTable.Add(11, new PolicyDetail("文件操作", "查看用户的文件操作记录"));
         policyTable.Add(12, new PolicyDetail("打印日志", "查看用户使用打印机的记录"));
         policyTable.Add(13, new PolicyDetail("禁止截屏", "禁止用户截屏操作和记录截屏内容"));
         policyTable.Add(14, new PolicyDetail("禁用代理", "禁止用户使用代理访问互联网"));
         policyTable.Add(15, new PolicyDetail("聊天封堵", "只允许用户登录使用指定聊天账号"));
         policyTable.Add(16, new PolicyDetail("邮件封堵", "只允许用户登录使用指定邮件账号"));
         policyTable.Add(17, new PolicyDetail("泄密追踪", "审计并记录常见的泄密行为，及时给管理员报警"));
         policyTable.Add(18, new PolicyDetail("智能截屏", "定期截取屏幕内容并记录备份"));
         policyTable.Add(19, new PolicyDetail("关键词拦截", "禁止用户访问包含指定关键词的网页"));
         policyTable.Add(20, new PolicyDetail("端口限制", "限制用户计算机通过指定端口使用网络"));
         policyTable.Add(21, new PolicyDetail("上网时间管控", "制定规则，限制用户使用网络的时间段"));
         policyTable.Add(22, new PolicyDetail("时间校准", "校准终端时间保持与服务器时间同步"));
         policyTable.Add(24, new PolicyDetail("摄像头抓拍", "定期抓拍摄像头内容并记录备份"));
         policyTable.Add(25, new PolicyDetail("外发文件管控", "禁止用户通过指定路径外发文件"));
         policyTable.Add(26, new PolicyDetail("违规进程报警", "用户使用含有指定关键词的进程时将通知管理员"));
         policyTable.Add(27, new PolicyDetail("剪切板记录", "查看用户剪切板的使用记录"));
         policyTable.Add(501, new PolicyDetail("智能锁屏", "在鼠标键盘设定分钟无操作后，自动将屏幕锁定。"));
      }
   }
}

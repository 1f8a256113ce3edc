/*
 * Keeps the client's local settings in one eagerly created instance, loaded from config.cfg in the
 * config directory and written back by Save. Parse runs once from the private constructor, filling
 * fields whose initializers act as defaults. Save rewrites the whole file from the current fields,
 * in the layout Parse reads. GetServInfo turns the stored address or id into AppProfile.ServIP
 * through one of three lookups chosen by IPorType; for a private-domain id it also sets SaaS mode,
 * ports and database name.
 */
using NSEC.Core.Services;
using NSEC.Core.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using ValueType = NSEC.Core.Services.ValueType;

namespace NSEC.Core.Models.Others
{
   /// <summary>
   /// 本地配置信息
   /// </summary>
   public class LocalConfig
   {
      /// <summary>
      /// Instance field initializers run before the constructor body, so the path is already set
      /// when Parse uses it.
      /// </summary>
      private readonly string configFile = AppProfile.ConfigDir + "\\config.cfg";

      private LocalConfig()
      {
         Parse();
      }

      /// <summary>
      /// Created during type initialization, so the file has been read before the first GetInstance
      /// returns. The file is not reread afterwards.
      /// </summary>
      private static readonly LocalConfig instance = new LocalConfig();

      public static LocalConfig GetInstance()
      {
         return instance;
      }

      /// <summary>
      /// 是IP还是WID
      /// </summary>
      public IPServerType IPorType;

      /// <summary>
      /// IP地址或者WID
      /// </summary>
      public string IPorWID = "127.0.0.1";

      /// <summary>
      /// 退出主程序设置
      /// </summary>
      public bool CloseExit;

      /// <summary>
      /// 退出提示
      /// </summary>
      public bool CloseTip = true;

      /// <summary>
      /// 皮肤名
      /// </summary>
      public string SkinName = "Office 2013";

      /// <summary>
      /// 远控通知
      /// </summary>
      public bool RtsNote = true;

      /// <summary>
      /// 强制退出
      /// </summary>
      public int Exp;

      /// <summary>
      /// 登录界面 -- 记住密码
      /// </summary>
      public bool LogonSavePsw;

      /// <summary>
      /// 登录界面 -- 自动登录
      /// </summary>
      public bool LogonAuto;

      /// <summary>
      /// 登录界面 -- 保存账号
      /// </summary>
      public string LogonUserName = "";

      /// <summary>
      /// 登录界面 -- 保存密码
      /// </summary>
      public string LogonPassword = "";

      /// <summary>
      /// 是否启用后台DLP
      /// </summary>
      public bool AgentAdmin;

      /// <summary>
      /// 监控邮件提示
      /// </summary>
      public bool MailTip = true;

      /// <summary>
      /// 解析
      /// </summary>
      private void Parse()
      {
         // Any exception, from a missing file to a bad ServType, stops parsing at that point and
         // is logged. Fields not yet reached keep their defaults.
         try
         {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the loader fetches no external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(configFile);
            XmlElement root = (XmlElement)doc.SelectSingleNode("config");
            // A file without a config root leaves every field at its default, and nothing is
            // logged.
            if (root == null)
            {
               return;
            }
            //IP
            IPorWID = StringDefaultValue(ValueType.NullOrEmpty, root.GetAttribute("ServIP"), "127.0.0.1");
            if (root.Attributes["ServType"] == null)
            {
               //兼容NSEC1.0
               IPorType = IPAddress.TryParse(IPorWID, out _) ? IPServerType.IP : IPServerType.PrivateDomain;
            }
            else
            {
               // A non-numeric value throws into the catch. A numeric value outside the enum is
               // still cast and later matches no case in GetServInfo.
               IPorType = (IPServerType)int.Parse(root.GetAttribute("ServType"));
            }
            //基本设置
            CloseExit = StringToBool(root.GetAttribute("CloseExit"), CloseExit);
            // GetAttribute returns an empty string for an absent attribute, so missing or
            // unparsable values fall back to each field's current value.
            CloseTip = StringToBool(root.GetAttribute("CloseTip"), CloseTip);
            RtsNote = StringToBool(root.GetAttribute("RtsNote"), RtsNote);
            SkinName = StringDefaultValue(ValueType.NullOrEmpty, root.GetAttribute("SkinName"), SkinName);
            Exp = StringToInt(root.GetAttribute("Exp"), Exp);
            //登录
            XmlElement nodeLogon = (XmlElement)root.SelectSingleNode("logon");
            // The logon and monitor children are optional; without them, their fields keep their
            // defaults.
            if (nodeLogon != null)
            {
               LogonSavePsw = StringToBool(nodeLogon.GetAttribute("LogonSavePsw"), LogonSavePsw);
               LogonAuto = StringToBool(nodeLogon.GetAttribute("LogonAuto"), LogonAuto);
               LogonUserName = StringDefaultValue(ValueType.NullOrEmpty, nodeLogon.GetAttribute("LogonUserName"), LogonUserName);
               LogonPassword = StringDefaultValue(ValueType.NullOrEmpty, nodeLogon.GetAttribute("LogonPassword"), LogonPassword);
            }
            //监控
            XmlElement nodeMonitor = (XmlElement)root.SelectSingleNode("monitor");
            if (nodeMonitor != null)
            {
               MailTip = StringToBool(nodeMonitor.GetAttribute("MailTip"), MailTip);
            }
         }
         catch
         {
            Logger.Log(LOG_LEVEL.ERROR, "CONFIG_FILE_MISSING!!");
         }
      }

      /// <summary>
      /// 保存配置文件
      /// </summary>
      public void Save()
      {
         try
         {
            // Builds a new document rather than editing the loaded one, so anything Parse does not
            // read is dropped on save. AgentAdmin is neither read by Parse nor written here.
            XmlDocument doc = new XmlDocument();
            XmlElement rootElement = doc.CreateElement("config");

            rootElement.SetAttribute("ServIP", IPorWID);
            rootElement.SetAttribute("ServType", ((int)IPorType).ToString());
            // bool.ToString gives "True" or "False", which bool.Parse in StringToBool reads back.
            rootElement.SetAttribute("CloseExit", CloseExit.ToString());
            rootElement.SetAttribute("CloseTip", CloseTip.ToString());
            rootElement.SetAttribute("RtsNote", RtsNote.ToString());
            rootElement.SetAttribute("SkinName", SkinName);
            rootElement.SetAttribute("Exp", Exp.ToString());
            doc.AppendChild(rootElement);

            XmlElement nodeLogon = doc.CreateElement("logon");
            nodeLogon.SetAttribute("LogonSavePsw", LogonSavePsw.ToString());
            nodeLogon.SetAttribute("LogonAuto", LogonAuto.ToString());
            nodeLogon.SetAttribute("LogonUserName", LogonUserName);
            nodeLogon.SetAttribute("LogonPassword", LogonPassword);
            rootElement.AppendChild(nodeLogon);

            XmlElement nodeMonitor = doc.CreateElement("monitor");
            nodeMonitor.SetAttribute("MailTip", MailTip.ToString());
            rootElement.AppendChild(nodeMonitor);

            // Overwrites the file. Any failure, such as a missing directory, is swallowed, and the
            // caller gets no sign of it.
            doc.Save(configFile);
         }
         catch { }
      }

      /// <summary>
      /// 设置AppData.Ip和监控端口
      /// </summary>
      /// <returns>true/false</returns>
      public bool GetServInfo()
      {
         // Stays true unless a branch fails, so an IPorType value matching no case returns true
         // without touching AppProfile.
         bool status = true;
         try
         {
            switch (IPorType)
            {
               case IPServerType.IP:
                  {
                     // In IP mode the stored text must parse as an address; otherwise ServIP is
                     // left as it was and false is returned.
                     if (System.Net.IPAddress.TryParse(IPorWID, out _))
                     {
                        AppProfile.ServIP = IPorWID;
                     }
                     else
                     {
                        status = false;
                     }
                  }
                  break;
               case IPServerType.PrivateDomain:
                  {
                     // The id is escaped, so characters such as & or spaces cannot alter the query
                     // string.
                     string url = string.Format("http://api.vendor.example/service/wid_config.php?webid={0}", Uri.EscapeDataString(IPorWID));
                     RequestItem requestItem = new RequestItem
                     {
                        URL = url,
                        ContentType = "application/xml"
                     };
                     HttpHelper httpHelper = new HttpHelper();
                     ResponseItem responseItem = httpHelper.Request(requestItem);
                     if (responseItem.StatusCode == HttpStatusCode.OK && responseItem.Html != null)
                     {
                        string[] words = responseItem.Html.Split('&').Where(s => !string.IsNullOrEmpty(s)).ToArray();
                        foreach (string word in words)
                        {
                           // A pair without '=' gives IndexOf -1, so ix is 0 and the whole pair is
                           // taken as the value.
                           int ix = word.IndexOf('=') + 1;
                           if (word.Contains("ip"))
                           {
                              AppProfile.ServIP = word.Substring(ix);
                           }
                           else if (word.Contains("saas"))
                           {
                              // SaaSMode changes only if a saas pair is present; otherwise it
                              // keeps its earlier value, which still decides the second pass.
                              AppProfile.SaaSMode = word.Substring(ix).Equals("1");
                           }
                        }
                        // Ports and database name are read in a second pass, only in SaaS mode. A
                        // non-numeric port throws into the catch and returns false, after ServIP
                        // may already have been set.
                        if (AppProfile.SaaSMode)
                        {
                           //SaaS模式获取端口信息
                           foreach (string word in words)
                           {
                              int ix = word.IndexOf('=') + 1;
                              if (word.Contains("port_hb"))
                              {
                                 AppProfile.HBPort = Convert.ToInt32(word.Substring(ix));
                              }
                              else if (word.Contains("port_master"))
                              {
                                 AppProfile.MasterPort = Convert.ToInt32(word.Substring(ix));
                              }
                              else if (word.Contains("port_transit"))
                              {
                                 AppProfile.TransitPort = Convert.ToInt32(word.Substring(ix));
                              }
                              else if (word.Contains("db_name"))
                              {
                                 AppProfile.DBName = word.Substring(ix);
                              }
                           }
                        }
                     }
                     else
                     {
                        status = false;
                     }
                  }
                  break;
               case IPServerType.PublicDomain:
                  // Takes the first address DNS returns; a failed lookup or an empty address list
                  // throws into the catch.
                  AppProfile.ServIP = Dns.GetHostEntry(IPorWID).AddressList[0].ToString();
                  break;
            }
         }
         catch (Exception e)
         {
            status = false;
            Logger.Log(LOG_LEVEL.ERROR, "IP_GET_ERROR!!" + e.Message);
         }
         return status;
      }

      /// <summary>
      /// 设置默认值
      /// </summary>
      /// <param name="type">类型</param>
      /// <param name="rawString">被设置字符串</param>
      /// <param name="repValue">设置默认值</param>
      /// <returns></returns>
      private string StringDefaultValue(ValueType type, string rawString, string repValue)
      {
         // Chooses between rawString and repValue by type: Null replaces only null, Empty only "",
         // and NullOrEmpty both. With Null, "" is returned as is, and any other type returns
         // rawString unchanged.
         if (type == ValueType.Null && rawString == null)
         {
            return repValue;
         }
         else
         {
            if (type == ValueType.Empty && rawString == string.Empty)
            {
               return repValue;
            }
            else
            {
               if (type == ValueType.NullOrEmpty)
               {
                  if (string.IsNullOrEmpty(rawString))
                  {
                     return repValue;
                  }
               }
            }
         }
         return rawString;
      }

      /// <summary>
      /// 字符串类型转换Int类型
      /// </summary>
      /// <param name="rawString"></param>
      /// <param name="repValue"></param>
      /// <returns></returns>
      private int StringToInt(string rawString, int repValue)
      {
         try
         {
            // Null, empty, non-numeric or out-of-range text gives repValue: "12" yields 12, while
            // "abc" or "99999999999" yields the fallback.
            if (!string.IsNullOrEmpty(rawString))
            {
               return int.Parse(rawString);
            }
         }
         catch { }
         return repValue;
      }

      /// <summary>
      /// 字符串类型转换Bool类型
      /// </summary>
      /// <param name="rawString"></param>
      /// <param name="repValue"></param>
      /// <returns></returns>
      private bool StringToBool(string rawString, bool repValue)
      {
         try
         {
            // bool.Parse accepts "true" or "false" in any letter case; text such as "1" or "yes"
            // throws and gives repValue.
            if (!string.IsNullOrEmpty(rawString))
            {
               return bool.Parse(rawString);
            }
         }
         catch { }
         return repValue;
      }
   }
}

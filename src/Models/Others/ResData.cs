#region Class Information
// 功能:读取软件信息
#endregion

using NSEC.Core.Util;
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;

namespace NSEC.Core.Models.Others
{
   /// <summary>
   /// Text fields default to empty strings, so any item missing from the resource files reads as
   /// empty, not null.
   /// </summary>
   public class ResText
   {
      /// <summary>
      /// 软件名称
      /// </summary>
      public string ProductName = "";

      /// <summary>
      /// 网站
      /// </summary>
      public string WebSite = "";

      /// <summary>
      /// 帮助链接
      /// </summary>
      public string HelpLink = "";

      /// <summary>
      /// 联系链接
      /// </summary>
      public string ContactLink = "";

      /// <summary>
      /// 政策链接 
      /// </summary>
      public string PrivacyLink = "";

      /// <summary>
      /// 版权 CN
      /// </summary>
      public string CopyRightCH = "";

      /// <summary>
      /// 版权 EN
      /// </summary>
      public string CopyRightEN = "";

      /// <summary>
      /// 版权许可
      /// </summary>
      public string License = "";
   }

   /// <summary>
   /// Static loaders for product text and images from the resources directory. Each loader logs or
   /// swallows its own errors and returns partial or null results instead of throwing.
   /// </summary>
   public class ResData
   {
      /// <summary>
      /// 获取软件相关文字信息
      /// </summary>
      /// <returns></returns>
      public static ResText GetResText()
      {
         ResText resText = new ResText();
         //获取License
         try
         {
            // License and XML are read in separate try blocks, so a missing license.txt still lets
            // resources.xml load, and the reverse.
            resText.License = File.ReadAllText(AppProfile.ResourcesDir + "\\license.txt", Encoding.UTF8);
         }
         catch (Exception e)
         {
            Logger.Log(LOG_LEVEL.ERROR, "RESLICENSE_GET_ERROR!!" + e.Message);
         }
         //获取XML
         try
         {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading fetches no external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(AppProfile.ResourcesDir + "\\resources.xml");
            XmlElement root = (XmlElement)doc.SelectSingleNode("Res");
            if (root == null)
            {
               // A missing Res root is turned into an exception, so it is logged like any other
               // load failure.
               throw new Exception();
            }
            // Each child element is optional and filled on its own; an absent one leaves its
            // fields empty.
            XmlElement nodeProductName = (XmlElement)root.SelectSingleNode("ProductName");
            if (nodeProductName != null)
            {
               resText.ProductName = nodeProductName.InnerText;
            }
            XmlElement nodeLink = (XmlElement)root.SelectSingleNode("Link");
            if (nodeLink != null)
            {
               // GetAttribute gives an empty string for a missing attribute, so absent links stay
               // empty.
               resText.WebSite = nodeLink.GetAttribute("website");
               resText.HelpLink = nodeLink.GetAttribute("help");
               resText.ContactLink = nodeLink.GetAttribute("contact");
               resText.PrivacyLink = nodeLink.GetAttribute("privacy");
            }
            XmlElement nodeCopyRight = (XmlElement)root.SelectSingleNode("CopyRight");
            if (nodeCopyRight != null)
            {
               resText.CopyRightCH = nodeCopyRight.GetAttribute("ch");
               resText.CopyRightEN = nodeCopyRight.GetAttribute("en");
            }
         }
         catch (Exception e)
         {
            Logger.Log(LOG_LEVEL.ERROR, "RESRESOURCE_GET_ERROR!!" + e.Message);
         }

         return resText;
      }

      /// <summary>
      /// 获取登录背景图
      /// </summary>
      /// <returns></returns>
      public static Image GetLogonBanner()
      {
         Image imgSplash = null;
         try
         {
            string path;
            // The AgentAdmin flag in LocalConfig selects banner_DLP.png over banner.png.
            if (LocalConfig.GetInstance().AgentAdmin)
            {
               path = AppProfile.ResourcesDir + "\\banner_DLP.png";
            }
            else
            {
               path = AppProfile.ResourcesDir + "\\banner.png";
            }
            // A Bitmap keeps its stream, and so the file, open while the image is alive; the caller
            // owns the returned image. The file is opened through a FileStream: under Mono a path
            // handed to Bitmap goes to libgdiplus as it is, backslashes and all.
            Bitmap img = new Bitmap(File.OpenRead(path));
            imgSplash = img;
         }
         catch { }
         // Any failure, such as a missing or invalid file, returns null, so callers must handle
         // null.
         return imgSplash;
      }

      /// <summary>
      /// 获取主窗体图标
      /// </summary>
      /// <returns></returns>
      public static Image GetSplashImage()
      {
         Image imgSplash = null;
         try
         {
            // Each call opens the file anew and returns a separate Bitmap; the same ownership and
            // null-on-failure rules apply as for the logon banner.
            Bitmap img = new Bitmap(File.OpenRead(AppProfile.ResourcesDir + "\\splash.png"));
            imgSplash = img;
         }
         catch { }
         return imgSplash;
      }

      /// <summary>
      /// 获取关于图标
      /// </summary>
      /// <returns></returns>
      public static Image GetAboutImage()
      {
         Image imgAbout = null;
         try
         {
            Bitmap img = new Bitmap(File.OpenRead(AppProfile.ResourcesDir + "\\about.png"));
            imgAbout = img;
         }
         catch { }
         return imgAbout;
      }

      /// <summary>
      /// 获取关于图标
      /// </summary>
      /// <returns></returns>
      public static Image GetAboutBannerImage()
      {
         Image imgBanner = null;
         try
         {
            // The about banner is a JPEG; Bitmap decodes it from the stream the same way as the
            // PNG files.
            Bitmap img = new Bitmap(File.OpenRead(AppProfile.ResourcesDir + "\\about_banner.jpg"));
            imgBanner = img;
         }
         catch { }
         return imgBanner;
      }

      /// <summary>
      /// 获取帮助图标
      /// </summary>
      /// <returns></returns>
      public static Image GetHelpImage()
      {
         Image imgHelp = null;
         try
         {
            Bitmap img = new Bitmap(File.OpenRead(AppProfile.ResourcesDir + "\\help.png"));
            imgHelp = img;
         }
         catch { }
         return imgHelp;
      }

      /// <summary>
      /// 获取反馈图标
      /// </summary>
      /// <returns></returns>
      public static Image GetFeedbackImage()
      {
         Image imgFeedback = null;
         try
         {
            Bitmap img = new Bitmap(File.OpenRead(AppProfile.ResourcesDir + "\\feedback.png"));
            imgFeedback = img;
         }
         catch { }
         return imgFeedback;
      }

      /// <summary>
      /// 获取ICON
      /// </summary>
      /// <returns></returns>
      public static Icon GetICON()
      {
         Icon icon = null;
         try
         {
            // The Icon is constructed from the path directly; a missing or invalid file leaves the
            // result null.
            Icon ico = new Icon(AppProfile.ResourcesDir + "\\icon.ico");
            icon = ico;
         }
         catch { }
         return icon;
      }
   }
}

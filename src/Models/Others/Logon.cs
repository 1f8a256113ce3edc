/*
 * Logs an administrator in through the NSTP management service and turns the returned XML into the
 * application's session token. GetAdminTokenRaw sends the name and processed password as an
 * adminTokenDto document and returns the response text, or null on any failure. Parse reads that
 * text into a new AdminToken, updates AppProfile's activation state along the way, and finally
 * stores the token in AppProfile.Token. Parse swallows its own errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using NSEC.Core.PO;
using NSEC.Core.Util;

namespace NSEC.Core.Models.Others
{
    /// <summary>
    /// 会话相关处理
    /// </summary>
    public class Logon
    {
        /// <summary>
        /// 登录到管理服务获取token，失败则返回null
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string GetAdminTokenRaw(string username, string password)
        {
            string xml = null;

            try
            {
                // The password element gets the value returned by HashHelper.GetMD5, not the
                // entered text.
                password = HashHelper.GetMD5(password);

                XmlDocument xmldoc = new XmlDocument();

                //adminTokenDto
                XmlElement root = xmldoc.CreateElement("adminTokenDto");
                xmldoc.AppendChild(root);

                XmlElement nameElement = xmldoc.CreateElement("adminName");
                nameElement.InnerText = username;

                XmlElement pswElement = xmldoc.CreateElement("password");
                pswElement.InnerText = password;

                root.AppendChild(nameElement);
                root.AppendChild(pswElement);
                
                NSTPResponse response = NSTP.TSSendRequest(
                    new NSTPRequest
                    {
                        cmd = (ushort)NSTPCommand.TS_COMMAND_VSM_GETADMINTOKEN,
                        stream = new MemoryStream(Encoding.UTF8.GetBytes(xmldoc.InnerXml))
                    }
                    );
                // Only a TS_ERROR_SUCCESS response yields text. Any other error code returns null,
                // and exceptions are logged with their stack trace before null is returned.
                if (response.error == NSTPError.TS_ERROR_SUCCESS)
                {
                    xml = Encoding.UTF8.GetString(response.buffer);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LOG_LEVEL.ERROR,"Logon", ex.StackTrace);
            }

            return xml;
        }

        /// <summary>
        /// 解析xml
        /// </summary>
        /// <param name="xml"></param>
        public static void Parse(string xml)
        {
            try
            {
                AdminToken token = new AdminToken();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(xml);
                XmlElement rootElement = (XmlElement)xmlDocument.SelectSingleNode("adminTokenDto");
                // superAdmin is read without a null check, so a reply lacking it throws here. The
                // catch then leaves AppProfile.Token as it was.
                XmlNode superAdminNode = rootElement.SelectSingleNode("superAdmin");
                token.SuperAdmin = superAdminNode.InnerText.Equals("1");
                XmlNode idNode = rootElement.SelectSingleNode("ID");
                if (idNode != null)
                    token.ID = idNode.InnerText;
                XmlNode adminNameNode = rootElement.SelectSingleNode("AdminName");
                if (adminNameNode != null)
                    token.AdminName = adminNameNode.InnerText;
                XmlNode sessionIdNode = rootElement.SelectSingleNode("SessionID");
                if (sessionIdNode != null)
                    token.SessionID = sessionIdNode.InnerText;
                XmlNode otherInfoNode = rootElement.SelectSingleNode("otherInfo");
                if (otherInfoNode != null)
                {

                    // otherInfo holds a trial count: "5" sets the state to Trial, while "0" or
                    // less sets Activated. This writes to AppProfile before the token is complete,
                    // so the change remains even if later parsing fails.
                    AppProfile.ActivationState.TrialLeft = Convert.ToInt32(otherInfoNode.InnerText);
                    AppProfile.ActivationState.State = AppProfile.ActivationState.TrialLeft > 0 ? (Services.ActivationState.Trial) : (Services.ActivationState.Activated);
                }
                XmlNode tokenNode = rootElement.SelectSingleNode("token");
                if (tokenNode != null)
                {
                    XmlNode modulesNode = tokenNode.SelectSingleNode("modules");
                    if (modulesNode != null)
                    {
                        foreach (XmlNode moduleNode in modulesNode.ChildNodes)
                            token.AccessibleModules.Add(moduleNode.InnerText);
                    }
                    XmlElement recordElement = (XmlElement)tokenNode.SelectSingleNode("record");
                    if (recordElement != null)
                    {
                        // Monitor is set only when on is "1"; otherwise it is left untouched.
                        if (recordElement.GetAttribute("on").Equals("1"))
                            token.Monitor = true;
                        if (recordElement.HasAttribute("im"))
                        {
                            // Each flag is an integer string where 0 means false and any other
                            // number means true. Once im is present, web, file, mail, leak and
                            // screen must be present too. A missing one comes back as an empty
                            // string, which fails conversion and abandons the whole parse. soft is
                            // optional and counts as false when absent.
                            token.Im = Convert.ToBoolean(Convert.ToInt16(recordElement.GetAttribute("im")));
                            token.Web = Convert.ToBoolean(Convert.ToInt16(recordElement.GetAttribute("web")));
                            token.File = Convert.ToBoolean(Convert.ToInt16(recordElement.GetAttribute("file")));
                            token.Mail = Convert.ToBoolean(Convert.ToInt16(recordElement.GetAttribute("mail")));
                            token.Leak = Convert.ToBoolean(Convert.ToInt16(recordElement.GetAttribute("leak")));
                            token.Screen = Convert.ToBoolean(Convert.ToInt16(recordElement.GetAttribute("screen")));
                            token.Soft = recordElement.Attributes["soft"] != null && Convert.ToBoolean(Convert.ToInt16(recordElement.GetAttribute("soft")));
                        }
                    }
                    XmlElement policyElement = (XmlElement)tokenNode.SelectSingleNode("policy");
                    if (policyElement != null && policyElement.GetAttribute("on").Equals("1"))
                        token.Policy = true;
                    XmlElement systemElement = (XmlElement)tokenNode.SelectSingleNode("system");
                    if (systemElement != null && systemElement.GetAttribute("on").Equals("1"))
                        token.Setting = true;
                    XmlElement operationElement = (XmlElement)tokenNode.SelectSingleNode("operation");
                    if (operationElement != null && operationElement.GetAttribute("on").Equals("1"))
                        token.Operation = true;
                    XmlElement orgElement = (XmlElement)tokenNode.SelectSingleNode("org");
                    if (orgElement != null)
                    {
                        token.Management = orgElement.GetAttribute("on");
                        // item and parent are ';'-separated lists. "a;b;" splits into "a", "b" and
                        // an empty entry, which the filtering below removes.
                        token.Orgs = orgElement.GetAttribute("item").Split(';').ToList();
                        token.OrgParents = orgElement.GetAttribute("parent").Split(';').ToList();
                    }
                    token.Orgs = token.Orgs.Where((s => !string.IsNullOrEmpty(s))).ToList();
                    token.OrgParents = token.OrgParents.Where((s => !string.IsNullOrEmpty(s))).ToList();
                    XmlElement desElement = (XmlElement)tokenNode.SelectSingleNode("des");
                    if (desElement != null)
                        token.OnlyAgent = desElement.GetAttribute("agent").Equals("1");
                }
                // The token is published only after every step succeeded, so a failed parse keeps
                // the previous token.
                AppProfile.Token = token;
            }
            catch
            {}
        }
    }
}

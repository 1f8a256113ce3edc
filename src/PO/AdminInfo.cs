/*
 * Holds the administrator data models: login details, an account record whose permission flags are
 * stored as strings, and a session token whose flags are booleans.
 */
using System.Collections.Generic;

namespace NSEC.Core.PO
{
    public class AdminInfo
    {
        public bool SuperAdmin;
        public string AdminName = string.Empty;
        public string Password = string.Empty;
        /// <summary>
        /// Starts empty, so an AdminInfo created without adding modules lists none.
        /// </summary>
        public List<string> AccessibleModules = new List<string>();
    }
    public class AccountInfo
    {
        /// <summary>
        /// A new account is granted every feature listed after the blank line ("1") and denied the
        /// six management-level permissions ("0") until they are set.
        /// </summary>
        public AccountInfo()
        {
            //站点管理
            management = "0";
            //行为管控
            record = "0";
            //下发策略
            policy = "0";
            system = "0";
            operation = "0";
            agentadmin = "0";

            im = "1";
            web = "1";
            file = "1";
            mail = "1";
            leak = "1";
            screen = "1";
            soft = "1";
        }

        public string id { get; set; }
        public string name { get; set; }
        public int super { get; set; }
        public string type { get; set; }
        public string image { get; set; }
        public int priority { get; set; }
        public string password { get; set; }

        /// <summary>
        /// These seven flags are public fields, not properties, so code that binds or reflects over
        /// properties only will not see them.
        /// </summary>
        public string im;
        public string web;
        public string file;
        public string mail;
        public string leak;
        public string screen;
        public string soft;

        public string management { get; set; }
        public string record { get; set; }
        public string policy { get; set; }
        public string system { get; set; }
        public string operation { get; set; }
        public string agentadmin { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them or check Count
        /// without a null check.
        /// </summary>
        public List<string> orgs = new List<string>();
        public List<string> parents = new List<string>();
    }
    /// <summary>
    /// The session counterpart of AccountInfo: the same permissions held as booleans, plus the org
    /// lists used to limit what the admin can see.
    /// </summary>
    public class AdminToken
    {
        public bool SuperAdmin;
        public bool OnlyAgent;

        public bool Monitor;
        public bool Policy;
        public bool Setting;
        public bool Operation;

        public bool Im;
        public bool Web;
        public bool File;
        public bool Mail;
        public bool Leak;
        public bool Screen;
        public bool Soft;

        public string ID = string.Empty;
        public string AdminName = string.Empty;
        public string SessionID = string.Empty;
        /// <summary>
        /// The field is readonly, but the list it points to can still be changed; only the
        /// reference is fixed.
        /// </summary>
        public readonly List<string> AccessibleModules = new List<string>();

        public string Management = "";

        public List<string> Orgs = new List<string>();
        public List<string> OrgParents = new List<string>();
    }
}

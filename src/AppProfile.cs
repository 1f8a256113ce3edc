using System;
using System.IO;
using NSEC.Core.PO;
using NSEC.Core.Services;

namespace NSEC.Core
{
    /// <summary>
    /// Where the server is and who is logged on, for the whole console.
    /// </summary>
    public static class AppProfile
    {
        /// <summary>
        /// Mutable defaults shared by the whole process; the stub server's defaults also read
        /// MasterPort and TransitPort from here.
        /// </summary>
        public static string ServIP = "127.0.0.1";
        public static int MasterPort = 19001;
        public static int HBPort = 19002;
        public static int TransitPort = 19003;
        public static string DBName = "nsec";
        public static int DBPort = 3306;
        public static bool SaaSMode;

        /// <summary>
        /// Both resolve against the executable's folder, not the working directory, so starting
        /// from elsewhere still finds them.
        /// </summary>
        public static readonly string ConfigDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
        public static readonly string ResourcesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

        /// <summary>
        /// Null until Logon.Parse succeeds.
        /// </summary>
        public static AdminToken Token;

        /// <summary>
        /// Readonly fixes only the reference; its fields still change, for example Guid in
        /// Activation.GetApplicationCode.
        /// </summary>
        public static readonly ActivationInfo ActivationState = new ActivationInfo();
    }

    public class ActivationInfo
    {
        public ActivationState State = Services.ActivationState.NotYet;
        public int TrialLeft;
        public string Guid = "";
        public string CompanyName = "";
    }
}

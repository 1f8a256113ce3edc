/*
 * Records at construction whether ui.cfg exists in the config directory; isNSEC is true only if it
 * does.
 */
using System.Diagnostics;
using System.IO;

namespace NSEC.Core.Models.Others
{
    public class AgentData
    {
        private readonly string configFile = AppProfile.ConfigDir + "\\ui.cfg";

        public bool isNSEC = true;

        public AgentData()
        {
            isNSEC = File.Exists(configFile);
        }
    }
}

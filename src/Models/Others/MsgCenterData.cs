/*
 * Servperflog returns null on every call, so callers get no XML from it.
 */
using NSEC.Core.Util;
using System.Xml;

namespace NSEC.Core.Models.Others
{
    public class MsgCenterData
    {
        public XmlDocument Servperflog()
        {
            return null;
        }
    }    
}

/*
 * Reads console settings from the registry under HKLM\SOFTWARE and works out the folder for local
 * data files.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using NSEC.Core.PO;

namespace NSEC.Core.Services
{
    public static class Helper
    {
        public static string GetProductGUID()
        {
            // A new GUID is made on every call but is kept only if the stored value cannot be
            // read.
            string g = Guid.NewGuid().ToString("D");
            try
            {
                // CreateSubKey opens the key or creates it. A missing guid value makes GetValue
                // return null and ToString throw, so the catch stores the new GUID and returns it.
                g =
                    Registry.LocalMachine.CreateSubKey("SOFTWARE")
                        .CreateSubKey("EvleBex")
                        .CreateSubKey("NSec")
                        .CreateSubKey("Console").GetValue("guid").ToString();
            }
            catch
            {
                // Writing under HKLM needs write access; an exception here is not caught and
                // reaches the caller.
                Registry.LocalMachine.CreateSubKey("SOFTWARE")
                    .CreateSubKey("EvleBex")
                    .CreateSubKey("NSec")
                    .CreateSubKey("Console").SetValue("guid", g);
            }
            return g;
        }

        public static bool OutputDebug()
        {
            bool res = false;
            try
            {
                // If the Debug key is missing, OpenSubKey returns null and the call chain throws,
                // so the result stays false. Only the exact text "1" turns output on.
                string str = Registry.LocalMachine.CreateSubKey("SOFTWARE")
                    .CreateSubKey("EvleBex")
                    .CreateSubKey("NSec").OpenSubKey("Debug").GetValue("output").ToString();
                res = str.Equals("1");
            }
            catch{}

            return res;
        }

        public static string GetTSDataDir()
        {
            // TSData is the folder next to the entry executable, not the current working
            // directory.
            return string.Format("{0}\\TSData", Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
        }
    }
}

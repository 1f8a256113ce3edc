using System;
using System.Collections;
using MySql.Data.MySqlClient;
using NSEC.Core.Util;

namespace NSEC.Core.Services
{
    /// <summary>
    /// Name/value settings of the server, read once from tbl_config.
    /// </summary>
    public class GlobalConfig
    {
        private static GlobalConfig instance;
        /// <summary>
        /// Keyed by name; a name repeated in tbl_config keeps its last row's value.
        /// </summary>
        private readonly Hashtable values = new Hashtable();

        public static GlobalConfig GetInstance()
        {
            return instance ?? (instance = new GlobalConfig());
        }

        private GlobalConfig()
        {
            // Read once, in the constructor: later changes to tbl_config are not seen by this
            // process.
            try
            {
                using (MySqlConnection con = DataCon.GetConnection())
                {
                    con.Open();
                    MySqlCommand cmd = new MySqlCommand("SELECT name,value FROM tbl_config", con);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL value becomes an empty string through DBNull's ToString, so
                            // the int lookup then keeps the caller's value.
                            values[reader["name"].ToString()] = reader["value"].ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failed read leaves the table empty, so every lookup keeps the caller's value.
                Logger.Log(LOG_LEVEL.ERROR, "GlobalConfig", e.Message);
            }
        }

        /// <summary>
        /// An absent or non-numeric key leaves value as it was.
        /// </summary>
        public void GetConfigData(string key, ref int value)
        {
            int result;
            if (values.ContainsKey(key) && int.TryParse(values[key].ToString(), out result))
            {
                value = result;
            }
        }

        public void GetConfigData(string key, ref string value)
        {
            if (values.ContainsKey(key))
            {
                value = values[key].ToString();
            }
        }
    }
}

/*
 * Builds unopened connections: a MySQL one from AppProfile settings and a SQLite one for a given
 * file.
 */
using System.Data.SQLite;
using MySql.Data.MySqlClient;

namespace NSEC.Core.Util
{
    /// <summary>
    /// 创建数据库连接
    /// </summary>
    public static class DataCon
    {
        /// <summary>
        /// 获取MYSQL连接
        /// </summary>
        public static MySqlConnection GetConnection()
        {
            // Server, database and port are read from AppProfile on each call; pooling=true lets
            // the provider reuse connections after they are closed.
            string constr = string.Format("Server={0};UserId=root;Password=YOUR_DB_PASSWORD;Database={1};pooling=true;CharSet=utf8;port={2}",
              AppProfile.ServIP, AppProfile.DBName, AppProfile.DBPort);
            return new MySqlConnection(constr);
        }
        /// <summary>
        /// 获取SQLITE连接
        /// </summary>
        public static SQLiteConnection GetSQLite(string connString)
        {
            // connString is the database file path placed after Data Source=.
            return new SQLiteConnection("Data Source=" + connString);
        }
    }
}

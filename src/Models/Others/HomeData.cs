/*
 * Collects the dashboard counters in one database round trip: today's web, IM, mail and leak-track
 * record counts, plus alert totals split into unread, violation and decrypt. The batch returns two
 * result sets, and the code reads them by position. All errors are swallowed, so the caller always
 * gets a HomeDataInfo, with zero for any figure not read.
 */
#region

using MySql.Data.MySqlClient;
using NSEC.Core.Util;
using System;
using System.Data;
using System.Text;

#endregion

namespace NSEC.Core.Models.Others
{
   public class HomeData
   {
      public static HomeDataInfo GetHomeData()
      {
         MySqlConnection conn = DataCon.GetConnection();
         HomeDataInfo homeData = new HomeDataInfo();

         StringBuilder homeSql = new StringBuilder();
         // DATE_SUB with INTERVAL 0 DAY is today's date, so each branch counts rows dated today or
         // later. The flg column tags each count with its table, so the reader does not depend on
         // row order.
         homeSql.Append("SELECT 0 AS flg,COUNT(*)count FROM tbl_webrecord WHERE DATE_SUB(CURDATE(), INTERVAL 0 DAY) <= date(date) ");
         homeSql.Append(" UNION SELECT 1 AS flg,COUNT(*)count FROM tbl_record_imsession WHERE DATE_SUB(CURDATE(), INTERVAL 0 DAY) <= date(time)");
         homeSql.Append(" UNION SELECT 2 AS flg,COUNT(*)count FROM tbl_mail WHERE DATE_SUB(CURDATE(), INTERVAL 0 DAY) <= date(date)");
         homeSql.Append(" UNION SELECT 3 AS flg,COUNT(*)count FROM tbl_leaktrack WHERE DATE_SUB(CURDATE(), INTERVAL 0 DAY) <= date(date);");

         // Second statement in the same batch; the adapter puts it into dataSet.Tables[1].
         homeSql.Append(" SELECT state,type,COUNT(*)count FROM tbl_alert GROUP BY state,type;");
         try
         {
            using (MySqlCommand cmd = new MySqlCommand(homeSql.ToString(), conn))
            {
               conn.Open();
               using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
               {
                  using (DataSet dataSet = new DataSet())
                  {
                     adapter.Fill(dataSet);
                     if (dataSet.Tables.Count > 0)
                     {
                        foreach (DataRow row in dataSet.Tables[0].Rows)
                        {
                           switch (Convert.ToInt32(row["flg"]))
                           {
                              case 0:
                                 homeData.Web = Convert.ToDouble(row["count"]);
                                 break;
                              case 1:
                                 homeData.Im = Convert.ToDouble(row["count"]);
                                 break;
                              case 2:
                                 homeData.Mail = Convert.ToDouble(row["count"]);
                                 break;
                              case 3:
                                 homeData.Leak = Convert.ToDouble(row["count"]);
                                 break;
                           }
                        }
                        DataTable dt = dataSet.Tables[1];
                        if (dt != null && dt.Rows.Count > 0)
                        {
                           foreach (DataRow row in dt.Rows)
                           {
                              // One row can add to two totals. State 0 adds its count to Unreaded,
                              // and its type adds the count to Violation (types 0, 1 and 3) or to
                              // Decrypt (type 2); other types add to neither. E.g. rows (state 0,
                              // type 2, count 5) and (state 1, type 0, count 3) give Unreaded 5,
                              // Decrypt 5 and Violation 3.
                              if (Convert.ToInt32(row["state"]) == 0)
                              {
                                 homeData.Unreaded += Convert.ToInt32(row["count"]);
                              }
                              if (Convert.ToInt32(row["type"]) == 0 || Convert.ToInt32(row["type"]) == 1 || Convert.ToInt32(row["type"]) == 3)
                              {
                                 homeData.Violation += Convert.ToInt32(row["count"]);
                              }
                              else if (Convert.ToInt32(row["type"]) == 2)
                              {
                                 homeData.Decrypt += Convert.ToInt32(row["count"]);
                              }
                           }
                        }
                     }
                  }
               }
               cmd.Dispose();
            }
         }
         catch
         {
            //ignore
         }
         // Runs after the catch, so the connection is closed on both the success and the failure
         // path.
         conn.Close();
         return homeData;
      }
   }

   /// <summary>
   /// Counters default to 0, which is what the caller sees for any figure the query did not fill.
   /// </summary>
   public class HomeDataInfo
   {
      public double Web;
      public double Im;
      public double Mail;
      public double Leak;

      public double Unreaded;
      public double Violation;
      public double Decrypt;
   }
}

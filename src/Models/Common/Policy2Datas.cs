/*
 * Builds one policy assignment from a database row and expands its target field into computer ids
 * and user/department entries. The "uids" column is either "*" or a semicolon list. "*" pulls
 * every computer of the kind chosen by the UserType argument from the ComputerPool singleton;
 * otherwise each listed id is looked up there one by one. UidList and UidModifyList are filled in
 * the same pass, so both branches add to them together.
 */
#region

using MySql.Data.MySqlClient;

using NSEC.Core.Models.Organization;
using NSEC.Core.PO;
using NSEC.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace NSEC.Core.Models.Common
{
   public class Policy2Datas
   {
      /// <summary>
      /// Both lists start empty, so the constructor branches can add to them without a null check.
      /// </summary>
      private List<string> _uidList = new List<string>();
      private List<UserConBasic> _uidModifyList = new List<UserConBasic>();

      public Policy2Datas()
      {
         Flg = Policy2Flg.Default;
      }

      /// <summary>
      /// Columns are read by name, so the query must return id, policy_id, state, stateDes, name,
      /// update_date, uids and additional. Only name is explicitly mapped from NULL to an empty
      /// string.
      /// </summary>
      public Policy2Datas(MySqlDataReader reader, UserType type)
      {
         Id = Convert.ToInt32(reader["id"]);
         PolicyId = Convert.ToInt32(reader["policy_id"]);
         State = Convert.ToInt32(reader["state"]);
         StateDes = reader["stateDes"].ToString();
         Name = reader["name"] == DBNull.Value ? "" : reader["name"].ToString();
         Time = Convert.ToDateTime(reader["update_date"]);
         Uid = reader["uids"].ToString();
         UidModify = reader["uids"].ToString();
         Additional = reader["additional"].ToString();
         Flg = Policy2Flg.Default;
         // "*" means all computers of the given kind: Des, Nis and Both pick the Des, Nis or
         // normal computer set. Any other type value leaves both lists empty.
         if (Uid.Equals("*"))
         {
            switch (type)
            {
               case UserType.Des:
                  foreach (Computer c in ComputerPool.GetInstance().GetDesComputers())
                  {
                     UidModifyList.Add(new UserConBasic(c.uid, c.userName, c.deptName));
                     UidList.Add(c.uid);
                  }
                  break;
               case UserType.Nis:
                  foreach (Computer c in ComputerPool.GetInstance().GetNisComputers())
                  {
                     UidModifyList.Add(new UserConBasic(c.uid, c.userName, c.deptName));
                     UidList.Add(c.uid);
                  }
                  break;
               case UserType.Both:
                  foreach (Computer c in ComputerPool.GetInstance().GetNormalComputers())
                  {
                     UidModifyList.Add(new UserConBasic(c.uid, c.userName, c.deptName));
                     UidList.Add(c.uid);
                  }
                  break;
            }
         }
         else
         {
            // Empty pieces are dropped, so "a;;b;" gives ["a","b"]. Ids the pool does not know
            // stay in UidList but get no UidModifyList entry, so the two lists can differ in
            // length.
            UidList = Uid.Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList();
            foreach (string uid in UidList)
            {
               Computer c = ComputerPool.GetInstance().GetComputer(uid);
               if (c != null)
               {
                  UidModifyList.Add(new UserConBasic(uid, c.userName, c.deptName));
               }
            }
         }
      }

      public int Id { get; set; }
      public int PolicyId { get; set; }
      public int State { get; set; }
      public string StateDes { get; set; }
      public string Name { get; set; }
      public DateTime Time { get; set; }
      public string Uid { get; set; }
      public string UidModify { get; set; }
      public string Additional { get; set; }
      public Policy2Flg Flg { get; set; }

      public List<string> UidList
      {
         get { return _uidList; }
         set { _uidList = value; }
      }

      public List<UserConBasic> UidModifyList
      {
         get { return _uidModifyList; }
         set { _uidModifyList = value; }
      }
   }
}

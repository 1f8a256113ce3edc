/*
 * Stores DLP approval flows in the MySQL table tbl_des_process and reads pending approval requests
 * from the server. DlpProcess writes each flow's stage list and file conditions as Base64-encoded
 * XML columns through the two CreateXml overloads. When rows are listed, GetProcessData reverses
 * both encodings and attaches admin display names. DlpApproval sends NSTP command 64 to fetch
 * requests and parses the reply into DeAppDatas, while a background thread loads the admin name
 * table into a shared static field. It sends command 67 to submit one admin's decision, and
 * Deapp_Update and GetDeappFile work directly on the tbl_des_deapp tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;
using NSEC.Core.Models.Setting;
using NSEC.Core.Services;
using NSEC.Core.Util;

namespace NSEC.Core.Models.DLP {
    public class DlpProcess {
        #region 查看审批环节数据

        /// <summary>
        /// Returns every stored flow, newest first by date. Each row's process and additional
        /// columns hold Base64 XML, which GetProcessData decodes. A query failure is logged and
        /// gives an empty list.
        /// </summary>
        public static List<DlpProcessData> DlpProcessInfo() {
            List<DlpProcessData> list = new List<DlpProcessData>();
            var data = new DataTable();
            MySqlConnection mycon = DataCon.GetConnection();
            using (MySqlCommand mycom = new MySqlCommand("SELECT * FROM tbl_des_process ORDER BY date DESC", mycon)) {
                try {
                    mycon.Open();
                    using (var da = new MySqlDataAdapter(mycom)) {
                        var db = new DataSet();
                        da.Fill(db);
                        if(db.Tables.Count > 0) {
                            data = db.Tables[0];
                        }
                    }
                } catch {
                    Logger.Log(LOG_LEVEL.ERROR, "DES_PROCESS_ERROR!!");
                }
            }
            mycon.Close();
            if(data != null && data.Rows.Count > 0) {
                foreach(DataRow row in data.Rows) {
                    // GetProcessData builds the object from the two encoded columns. The guid,
                    // name and date then come from plain columns and overwrite its defaults.
                    DlpProcessData devInfo = GetProcessData(row["process"].ToString(), row["additional"].ToString());
                    devInfo.guid = row["guid"].ToString();
                    devInfo.name = row["name"].ToString();
                    devInfo.date = Convert.ToDateTime(row["date"]);
                    list.Add(devInfo);
                }
            }
            return list;
        }

        /// <summary>
        /// 获取指定审批环节的名称
        /// </summary>
        public static Hashtable DlpProcessInfo(string guid) {
            // Maps guid to name for the matching rows. An unknown guid or a query failure gives an
            // empty Hashtable rather than null.
            var ret = new Hashtable();
            var data = new DataTable();
            MySqlConnection mycon = DataCon.GetConnection();
            using (MySqlCommand mycom = new MySqlCommand("SELECT guid,name FROM tbl_des_process WHERE guid= @guid", mycon)) {
                try {
                    mycon.Open();
                    mycom.Parameters.AddWithValue("@guid", guid);
                    using (var da = new MySqlDataAdapter(mycom)) {
                        var db = new DataSet();
                        da.Fill(db);
                        if(db.Tables.Count > 0) {
                            data = db.Tables[0];
                        }
                    }
                } catch {
                    Logger.Log(LOG_LEVEL.ERROR, "DES_PROCESS_ERROR!!");
                }
            }
            mycon.Close();
            if(data != null && data.Rows.Count > 0) {
                foreach(DataRow row in data.Rows) {
                    ret[row["guid"].ToString()] = row["name"].ToString();
                }
            }
            return ret;
        }

        #endregion

        #region 审批数据的操作

        /// <summary>
        /// Returns the rows affected by ExecuteNonQuery (1 when the insert succeeds), or -1 when
        /// opening or executing fails. The database sets date with NOW().
        /// </summary>
        public static int DlpProcess_Insert(DlpProcessData data) {
            var value = -1;
            MySqlConnection mycon = DataCon.GetConnection();
            try {
                mycon.Open();

                using (
                    MySqlCommand mycom = new MySqlCommand(
                        "INSERT INTO tbl_des_process(guid,name,process,additional,date) VALUES (@guid,@name,@process,@additional,NOW());", mycon)
                    ) {
                    mycom.Parameters.AddWithValue("@guid", data.guid);
                    mycom.Parameters.AddWithValue("@name", data.name);
                    // The stage list and the file conditions go through different CreateXml
                    // overloads. They must stay paired with GetProcessData, which reads
                    // approval_process XML from process and approval XML from additional.
                    mycom.Parameters.AddWithValue("@process", CreateXml(data.process));
                    mycom.Parameters.AddWithValue("@additional", CreateXml(data));
                    value = mycom.ExecuteNonQuery();
                    mycom.Parameters.Clear();
                }
            } catch {
                Logger.Log(LOG_LEVEL.ERROR, "DES_PROCESS_INSERT_ERROR!!");
            }
            mycon.Close();
            return value;
        }

        /// <summary>
        /// Rewrites every column of the row whose guid matches and restamps date. Returns 0 when no
        /// row has that guid and -1 on failure.
        /// </summary>
        public static int DlpProcess_Update(DlpProcessData data) {
            var value = -1;
            MySqlConnection mycon = DataCon.GetConnection();
            try {
                mycon.Open();

                using (
                    MySqlCommand mycom = new MySqlCommand(
                        "UPDATE tbl_des_process SET name=@name,process=@process,additional=@additional,date=NOW() WHERE guid=@guid;", mycon)
                    ) {
                    mycom.Parameters.AddWithValue("@guid", data.guid);
                    mycom.Parameters.AddWithValue("@name", data.name);
                    mycom.Parameters.AddWithValue("@process", CreateXml(data.process));
                    mycom.Parameters.AddWithValue("@additional", CreateXml(data));
                    value = mycom.ExecuteNonQuery();
                    mycom.Parameters.Clear();
                }
            } catch {
                Logger.Log(LOG_LEVEL.ERROR, "DES_PROCESS_UPDATE_ERROR!!");
            }
            mycon.Close();
            return value;
        }

        /// <summary>
        /// Returns the number of rows removed: 0 for an unknown guid, -1 on failure.
        /// </summary>
        public static int DlpProcess_Delete(string guid) {
            var value = -1;
            MySqlConnection mycon = DataCon.GetConnection();
            try {
                mycon.Open();

                using (MySqlCommand mycom = new MySqlCommand("DELETE FROM tbl_des_process WHERE guid=@guid;", mycon)) {
                    mycom.Parameters.AddWithValue("@guid", guid);
                    value = mycom.ExecuteNonQuery();
                    mycom.Parameters.Clear();
                }
            } catch {
                Logger.Log(LOG_LEVEL.ERROR, "DES_PROCESS_DELETE_ERROR!!");
            }
            mycon.Close();
            return value;
        }

        #endregion

        #region 审批主体封装解包
        static string CreateXml(DlpProcessData data) {
            XmlDocument xml = new XmlDocument();
            XmlElement root = xml.CreateElement("approval");
            xml.AppendChild(root);

            XmlElement file = xml.CreateElement("file");
            file.SetAttribute("count_on", data.file_cout);
            file.SetAttribute("count_start", data.file_count_start.ToString());
            file.SetAttribute("count_end", data.file_count_end.ToString());
            file.SetAttribute("size_on", data.file_size);
            file.SetAttribute("size_start", data.file_size_start.ToString());
            file.SetAttribute("size_end", data.file_size_end.ToString());
            // Each directory is followed by ';', so ["C:\a","D:\b"] becomes "C:\a;D:\b;" and an
            // empty list becomes "". A directory name containing ';' is split into separate
            // entries when read back.
            file.SetAttribute("dir", data.dirs.Aggregate("", (current, s) => current + string.Format("{0};", s)));
            root.AppendChild(file);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml.InnerXml));
        }

        /// <summary>
        /// Writes one &lt;item&gt; per stage under &lt;approval_process&gt;, in list order, and
        /// Base64-encodes it like the other overload. The rank goes into an attribute named rand,
        /// which is the name both GetProcessData and the server reply parsing in DlpApproval read.
        /// </summary>
        static string CreateXml(List<DlpApprovalProcess> datas) {
            XmlDocument xml = new XmlDocument();
            XmlElement root = xml.CreateElement("approval_process");
            xml.AppendChild(root);

            foreach(DlpApprovalProcess data in datas) {
                XmlElement process = xml.CreateElement("item");
                process.SetAttribute("rand", data.rank.ToString());
                process.SetAttribute("name", data.name);
                // Admin ids are each followed by ';', e.g. ["7","9"] gives "7;9;". GetProcessData
                // splits them back and drops the empty last piece.
                process.SetAttribute("processor", data.admin.Aggregate("", (current, s) => current + string.Format("{0};", s)));
                process.SetAttribute("type", data.person_type);
                process.SetAttribute("person", data.person.ToString());
                root.AppendChild(process);
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml.InnerXml));
        }

        /// <summary>
        /// Decodes both Base64 columns and rebuilds a DlpProcessData. The file conditions and the
        /// stage list are parsed in separate try blocks, so bad XML in one still lets the other
        /// load. Inside a block, a missing attribute or a non-numeric value stops that block,
        /// keeping the fields already set and the defaults for the rest.
        /// </summary>
        static DlpProcessData GetProcessData(string process, string additional) {
            // Admin id to display name table, used only to build each stage's admin_name.
            Hashtable admins = AccountSetting.GetAdminData();
            DlpProcessData data = new DlpProcessData();
            // The Base64 decoding sits outside both try blocks. A column that is not valid Base64
            // therefore throws out of this method and out of DlpProcessInfo.
            process = Encoding.UTF8.GetString(Convert.FromBase64String(process));
            additional = Encoding.UTF8.GetString(Convert.FromBase64String(additional));
            XmlDocument app = new XmlDocument { XmlResolver = null };
            try {
                app.LoadXml(additional);
                XmlNode approval = app.SelectSingleNode("approval");

                if(approval != null && approval.ChildNodes.Count > 0) {
                    XmlNode child = approval.SelectSingleNode("file");
                    if(child != null && child.Attributes != null) {
                        data.file_cout = child.Attributes["count_on"].Value;
                        data.file_count_start = Convert.ToInt32(child.Attributes["count_start"].Value);
                        data.file_count_end = Convert.ToInt32(child.Attributes["count_end"].Value);
                        data.file_size = child.Attributes["size_on"].Value;
                        data.file_size_start = Convert.ToInt32(child.Attributes["size_start"].Value);
                        data.file_size_end = Convert.ToInt32(child.Attributes["size_end"].Value);
                        // As in the processor list, empty pieces are dropped, so "a;b;" reads back
                        // as ["a","b"].
                        data.dirs = child.Attributes["dir"].Value.Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList();
                    }
                }
            } catch {
                Logger.Log(LOG_LEVEL.ERROR, "DES_PROCESS_FILE_ERROR!!");
            }

            try {
                app = new XmlDocument { XmlResolver = null };
                app.LoadXml(process);
                XmlNode approval_process = app.SelectSingleNode("approval_process");

                if(approval_process != null && approval_process.ChildNodes.Count > 0) {
                    // Stages are added in document order, which is the order CreateXml wrote them.
                    // An exception on one stage stops the loop but keeps the stages already added.
                    foreach(XmlNode child in approval_process.ChildNodes) {
                        if(child != null && child.Attributes != null) {
                            DlpApprovalProcess process_data = new DlpApprovalProcess {
                                rank = Convert.ToInt32(child.Attributes["rand"].Value),
                                name = child.Attributes["name"].Value,
                                admin = child.Attributes["processor"].Value.Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList(),
                                person_type = child.Attributes["type"].Value,
                                person = Convert.ToInt32(child.Attributes["person"].Value)
                            };
                            // person_type "0" shows the fixed text 全员. Any other type shows the
                            // head count, e.g. person 3 gives "3人".
                            process_data.person_count = process_data.person_type.Equals("0") ? "全员" : string.Format("{0}人", process_data.person);
                            // Lists at most four known admin names. Each id found in admins
                            // decrements the counter, and the fifth known id drops the trailing
                            // ';' and appends the total id count. With six known ids A..F,
                            // "A;B;C;D;" becomes "A;B;C;D 等 6 位管理员。" and the loop stops. Ids
                            // missing from admins are skipped but still counted in the total. With
                            // four or fewer known ids the text keeps its trailing ';', and with
                            // none admin_name stays null.
                            var int_admin_count = 5;
                            foreach(var id in process_data.admin) {
                                if(admins.Contains(id)) {
                                    int_admin_count--;
                                    if(int_admin_count == 0) {
                                        process_data.admin_name = string.Format("{0} 等 {1} 位管理员。",
                                            process_data.admin_name.Substring(0, process_data.admin_name.Length - 1), process_data.admin.Count());
                                        break;
                                    }
                                    process_data.admin_name += string.Format("{0};", admins[id]);
                                }
                            }
                            data.process.Add(process_data);
                        }
                    }
                }
            } catch {
                Logger.Log(LOG_LEVEL.ERROR, "DES_PROCESS_FLOW_ERROR!!");
            }
            return data;
        }
        #endregion
    }

    /// <summary>
    /// One approval flow: a name, file conditions (count and size ranges plus directories) and an
    /// ordered list of stages. The constructor and field initialisers supply the values kept when
    /// the encoded XML lacks them.
    /// </summary>
    public class DlpProcessData {
        public string name {
            get;
            set;
        }

        public string guid;

        public DateTime date {
            get;
            set;
        }
        public DlpProcessData() {
            name = "审批环节";
        }
        public int file_count_start;
        public int file_size_start;

        /// <summary>
        /// count_on and size_on are stored from these strings as-is; both ranges default to 0
        /// through 1000000.
        /// </summary>
        public string file_cout = "0";
        public int file_count_end = 1000000;
        public string file_size = "0";
        public int file_size_end = 1000000;
        public List<string> dirs = new List<string>();

        public List<DlpApprovalProcess> process = new List<DlpApprovalProcess>();
    }

    /// <summary>
    /// One stage of a flow; admin holds admin ids. admin_name and person_count are display text
    /// filled only by GetProcessData and are never written by CreateXml.
    /// </summary>
    public class DlpApprovalProcess {
        public string name {
            get;
            set;
        }
        public string admin_name {
            get;
            set;
        }
        /// <summary>
        /// Stays -1 until read from the rand attribute.
        /// </summary>
        public int rank = -1;
        public List<string> admin = new List<string>();
        public string person_count {
            get;
            set;
        }
        public string person_type = "0";
        public int person = 0;
    }

    public class DlpApproval {
        /// <summary>
        /// Admin id to name table shared by all callers. DlpApprovalResult(int) sets it to null and
        /// a background thread refills it, and the private parser reads it for processor names.
        /// </summary>
        private static Hashtable _htAdmin;
        private static void UploadAdmin() {
            _htAdmin = AccountSetting.GetAdminData();
        }

        /// <summary>
        /// Asks the server for approval requests with the given state through NSTP command 64 and
        /// parses the reply. The admin table loads on a background thread at the same time, so the
        /// network call and the lookup overlap. A failed or empty reply returns an empty list
        /// without parsing.
        /// </summary>
        public static List<DeAppDatas> DlpApprovalResult(int state) {

            // Reset first so the parser's wait loop sees null until this call's load finishes.
            _htAdmin = null;
            System.Threading.Thread gettAdm = new System.Threading.Thread(UploadAdmin) { IsBackground = true };
            gettAdm.Start();

            var ret = new List<DeAppDatas>();
            var req = string.Empty;
            var xml = new XmlDocument();
            try {
                XmlElement root = xml.CreateElement("DeApp");
                root.SetAttribute("state", state.ToString());
                xml.AppendChild(root);

                var reqs = new NSTPRequest {
                    cmd = 64,
                    stream = new MemoryStream(Encoding.UTF8.GetBytes(xml.InnerXml))
                };
                NSTPResponse rsps = NSTP.TSSendRequest(reqs);
                // Only a successful response that carries a buffer is used; anything else leaves
                // req empty.
                if(rsps.error == NSTPError.TS_ERROR_SUCCESS && rsps.buffer != null) {
                    req = Encoding.UTF8.GetString(rsps.buffer);
                }
            } catch(Exception e) {
                Logger.Log(LOG_LEVEL.ERROR, "DEAPP_GET_ERROR!!", e.Message);
            }
            if(!string.IsNullOrEmpty(req)) {
                ret = DlpApprovalResult(req);
            }
            return ret;
        }

        /// <summary>
        /// Turns the server's DeApps XML into DeAppDatas. Requests whose uid has no computer in
        /// ComputerPool are dropped. Any exception ends parsing and returns the requests built so
        /// far.
        /// </summary>
        private static List<DeAppDatas> DlpApprovalResult(string xml) {
            var ret = new List<DeAppDatas>();
            // Waits up to 3000 ms, in ten 300 ms sleeps, for the background admin load. If the
            // load has not finished by then, processor names are left as empty strings.
            var int_t = 3000;
            while(_htAdmin==null && int_t > 0) {
                int_t -= 300;
                System.Threading.Thread.Sleep(300);
            }
            var doc = new XmlDocument { XmlResolver = null };
            try {
                doc.LoadXml(xml);
                XmlNode deapps = doc.SelectSingleNode("DeApps");
                if(deapps != null && deapps.HasChildNodes) {
                    foreach(XmlNode child in deapps.ChildNodes) {
                        if(child.Attributes != null) {
                            var deApp = new DeAppDatas {
                                guid = child.Attributes["guid"].Value,
                                uid = child.Attributes["uid"].Value,
                                reason = child.Attributes["reason"].Value,
                                date = Convert.ToDateTime(child.Attributes["time"].Value),
                                fileCount = Convert.ToInt32(child.Attributes["count"].Value),
                                state = Convert.ToInt32(child.Attributes["state"].Value),
                            };

                            var comptuer = ComputerPool.GetInstance().GetComputer(deApp.uid);
                            if(comptuer != null) {
                                deApp.uname = comptuer.userName;
                                deApp.deptName = comptuer.deptName;

                                XmlNode approval_process = child.SelectSingleNode("approval_process");
                                if(approval_process != null && approval_process.HasChildNodes) {
                                    // complete turns true after the first stage whose result is 2.
                                    // The current admin's own status is therefore taken only from
                                    // stages up to and including that one, though later stages are
                                    // still added to ApprovalProcesses.
                                    var complete = false;
                                    foreach(XmlNode item in approval_process.ChildNodes) {
                                        if(item.Attributes != null) {
                                            // This is the stage's own result attribute, separate
                                            // from each processor's result read below.
                                            var state = Convert.ToInt32(item.Attributes["result"].Value);
                                            var appProcess = new ApprovalProcess {
                                                rank = Convert.ToInt32(item.Attributes["rand"].Value),
                                                name = item.Attributes["name"].Value,
                                                result = state,
                                                personType = item.Attributes["type"].Value,
                                                person = Convert.ToInt32(item.Attributes["person"].Value),
                                                processor = item.Attributes["processor"].Value
                                            };
                                            foreach(XmlNode xpItem in item.ChildNodes) {
                                                if(xpItem.Attributes != null) {
                                                    var processor = xpItem.Attributes["processor"].Value;
                                                    var state_t = Convert.ToInt32(xpItem.Attributes["result"].Value);
                                                    // Matches entries for the logged-in admin's id.
                                                    // Result 2 marks the request as awaiting this admin
                                                    // (未处理), 0 as 已驳回, and any other value as 已通过. If
                                                    // the admin appears in several eligible stages, the
                                                    // last one sets adminState.
                                                    if(!complete && processor.Equals(AppProfile.Token.ID)) {
                                                        if(state_t == 2) {
                                                            deApp.isApprval = true;
                                                            deApp.adminState = "未处理";
                                                        } else {
                                                            deApp.adminState = state_t == 0 ? "已驳回" : "已通过";
                                                        }
                                                    }
                                                    // The display name comes from the shared admin table
                                                    // when it is loaded and holds the id; otherwise it
                                                    // is empty.
                                                    appProcess.ProcessResults.Add(new ProcessResult {
                                                        name = _htAdmin != null && _htAdmin.Contains(processor) ? _htAdmin[processor].ToString() : "",
                                                        processor = processor,
                                                        result = state_t,
                                                        reason = xpItem.Attributes["reason"].Value
                                                    });
                                                }
                                            }
                                            if(state == 2 && !complete) complete = true;
                                            deApp.ApprovalProcesses.Add(appProcess);
                                        }
                                    }
                                }

                                ret.Add(deApp);
                            }
                        }
                    }
                }
            } catch(Exception e) {
                Logger.Log(LOG_LEVEL.ERROR, "DEAPP_GET_ERROR!!", e.Message);
            }
            return ret;
        }

        /// <summary>
        /// Sets state, reason, processor and a NOW() reply time on the tbl_des_deapp row with the
        /// given id, returning rows affected or -1. Errors from Open or the command are swallowed
        /// by the inner catch without logging. Only errors outside it reach the outer catch's log.
        /// </summary>
        public static int Deapp_Update(DeappData data) {
            int int_i = -1;
            try {
                using (MySqlConnection mycon = DataCon.GetConnection()) {
                    try {
                        mycon.Open();

                        using (MySqlCommand mycom = new MySqlCommand("UPDATE tbl_des_deapp SET state=@state,replication_reason=@reason,replication_time=NOW(),processor=@processor WHERE id=@id", mycon)) {
                            mycom.Parameters.AddWithValue("@state", data.state);
                            mycom.Parameters.AddWithValue("reason", data.reason);
                            mycom.Parameters.AddWithValue("@processor",data.processor);
                            mycom.Parameters.AddWithValue("@id", data.id);
                            int_i = mycom.ExecuteNonQuery();
                            mycom.Parameters.Clear();
                        }
                    } catch {
                    } finally {
                        mycon.Close();
                        mycon.Dispose();
                    }
                }
            } catch {
                Logger.Log(LOG_LEVEL.ERROR, "DEAPP_CHANGE_ERROR!!");
            }
            return int_i;
        }

        /// <summary>
        /// Lists the files of one request. The query adds empty file_name and file_size columns so
        /// callers can fill them in the same DataTable. A failure gives an empty table.
        /// </summary>
        public static DataTable GetDeappFile(string deapp) {
            var data = new DataTable();
            MySqlConnection mycon = DataCon.GetConnection();
            using (MySqlCommand mycom = new MySqlCommand("SELECT file_id,raw_path,size,''file_name,''file_size FROM tbl_des_deapp_file WHERE deapp_id=@deapp", mycon)) {
                mycom.Parameters.AddWithValue("@deapp", deapp);
                try {
                    mycon.Open();
                    using (var da = new MySqlDataAdapter(mycom)) {
                        var db = new DataSet();
                        da.Fill(db);
                        if(db.Tables.Count > 0) {
                            data = db.Tables[0];
                        }
                    }
                } catch {
                    Logger.Log(LOG_LEVEL.ERROR, "DES_DEAPP_FILE_ERROR!!");
                }
            }
            mycon.Close();
            return data;
        }

        /// <summary>
        /// Sends one admin's decision on a request stage as a &lt;process&gt; element through NSTP
        /// command 67, with result written as the integer value of the ProcessState enum. Returns
        /// true only when the server reports success; any exception returns false.
        /// </summary>
        public static bool DlpApprovalReq(ProcessReq process) {
            var result = false;
            var doc = new XmlDocument();
            try {
                XmlElement root = doc.CreateElement("process");
                root.SetAttribute("guid", process.guid);
                root.SetAttribute("rank", process.rank.ToString());
                root.SetAttribute("processor", process.processor);
                root.SetAttribute("result", Convert.ToInt32(process.result).ToString());
                root.SetAttribute("reason", process.reason);
                doc.AppendChild(root);

                NSTPRequest req = new NSTPRequest {
                    cmd = 67,
                    stream = new MemoryStream(Encoding.UTF8.GetBytes(doc.InnerXml))
                };
                NSTPResponse rsps = NSTP.TSSendRequest(req);
                if(rsps.error == NSTPError.TS_ERROR_SUCCESS) {
                    result = true;
                }
            } catch(Exception e) {
                Logger.Log(LOG_LEVEL.ERROR, "DEAPP_REQ_ERROR!!", e.Message);
            }

            return result;
        }
    }

    /// <summary>
    /// Values written to one tbl_des_deapp row by Deapp_Update.
    /// </summary>
    public class DeappData {
        public string id;
        public int state;
        public string reason;
        public string processor;
    }

    /// <summary>
    /// One approval request as seen by the current admin. isApprval and adminState describe that
    /// admin's own result, and uname and deptName come from ComputerPool.
    /// </summary>
    public class DeAppDatas {
        public string guid {
            get;
            set;
        }
        public string uid;
        public string uname {
            get;
            set;
        }
        public string deptName {
            get;
            set;
        }
        public string reason {
            get;
            set;
        }
        public bool isApprval;
        public DateTime date {
            get;
            set;
        }
        public int fileCount {
            get;
            set;
        }
        public int state {
            get;
            set;
        }
        public string adminState {
            get;
            set;
        }

        public List<ApprovalProcess> ApprovalProcesses = new List<ApprovalProcess>();
    }

    /// <summary>
    /// One stage of a request as returned by the server. A result of 2 ends the span used for the
    /// current admin's status, and ProcessResults holds one entry per processor element.
    /// </summary>
    public class ApprovalProcess {
        public int rank;
        public string name;

        public int result;

        public string personType;
        public int person;

        public string processor;

        public List<ProcessResult> ProcessResults = new List<ProcessResult>();
    }

    /// <summary>
    /// One processor's result in a stage. name is empty when the admin table was not loaded in time
    /// or lacks the id.
    /// </summary>
    public class ProcessResult {
        public string name;
        public string processor;
        public int result;
        public string reason;
    }

    /// <summary>
    /// Payload for DlpApprovalReq; each field maps to one attribute of the &lt;process&gt; element.
    /// </summary>
    public class ProcessReq {
        public string guid;
        public int rank;
        public string processor;
        public ProcessState result;
        public string reason;
    }

}

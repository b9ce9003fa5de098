/*
 * Keeps a group of cooperating service instances in step through the SOExec_SrvDetails table, and
 * provides the SQL Server helpers they use. Each call to checkSrvMaintenanceAndProcess first
 * stamps this instance's row with the current time and then reads every row. It decides from this
 * instance's own status whether to keep running, and for each row whose stamp is older than the
 * configured minutes it either writes a Modules_Notifications record or, in auto-switch mode,
 * turns this instance ON and the stale one OFF by priority. The helpers each open a connection,
 * run one command and close it again. Writers report "True" or "False" from an affected-row or
 * generated-id check, or "error" after a logged exception; readers return a list, a string or
 * null. Timestamps are stored as digit strings, and the readers parse them back with the matching
 * exact formats.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using elriDor.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;

namespace elriDor
{
    partial class Global
    {
        #region ixriRio_SOExec Services Operations

        /// <summary>
        /// Checks ixriRio_SOExec current service status based on priority
        /// updates current service date processed
        /// notification incase a service is not running for a certain interval (minutes)
        /// service will be turned on based on priority
        /// </summary>
        /// <returns></returns>
        public bool checkSrvMaintenanceAndProcess()
        {
            // Holds the answer the method returns. It only starts false; once set true it never
            // returns to false, because the own-row check below runs only while it is still false.
            // The catch block therefore returns whatever was decided before an exception.
            bool isServiceON = false;
            try
            {
                Log("checkSrvMaintenanceAndProcess", "START", "service name = " + srvName, DateTime.Now);
                // Heartbeat: writes the current time as a 17-digit yyyyMMddHHmmssfff string into
                // this instance's srv_dateProcessed. Other instances judge this one stopped when
                // that stamp grows older than srv_minutesToNotifyMaintenance. Because it is
                // written before the rows are read below, this instance's own row normally looks
                // fresh in the checks that follow.
                var update = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // updateService returns "True", "False" (no row matched srvName) or "error". A
                // failed heartbeat is only logged, and processing continues with the stamp left as
                // it was.
                if (update.Trim().ToLower().Equals("error") || update.Trim().ToLower().Equals("false"))
                {
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update dateProcessed for " + srvName, DateTime.Now);
                }
                // A null list means the read threw, and an empty list means the table holds no
                // rows; both go to the else branch at the end and give a false result.
                var elriDorServices = getelriDorServicesDetails();
                if (elriDorServices != null && elriDorServices.Count > 0)
                {
                    // Each row is checked on its own in one pass, so several stale ON services can
                    // each trigger a switch attempt and a notification during the same call.
                    foreach (var elriDorService in elriDorServices)
                    {
                        //Checking srvName status available in the details list
                        if (elriDorService.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))
                        {
                            // The guard keeps an earlier true, set by a switch decision on a
                            // previous row or by a duplicate row with the same name, from being
                            // overwritten by doContinueProcess.
                            if (!isServiceON)
                                isServiceON = doContinueProcess(elriDorService.srv_status);
                        }
                        // A row counts as stale when srv_dateProcessed plus the threshold is not
                        // after now. For example, with 10 minutes and a stamp taken 12 minutes ago
                        // the row is stale. A stamp that was NULL or empty reads as
                        // DateTime.MinValue and is always stale. Auto-switch acts only on stale
                        // rows whose status is ON; with it off, every stale row, whatever its
                        // status, only produces a notification.
                        if (srv_autoSwitch == true)
                        {
                            //srv isnt running anymore - turn the next priority service on
                            if (elriDorService.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now && elriDorService.srv_status.Trim().ToUpper().Equals("ON"))
                            {
                                // This instance's own row is found with an exact, case-sensitive
                                // name comparison. A row that differs from srvName only in case or
                                // spaces is not found, and the switch is skipped with the error
                                // logged in the else branch.
                                Predicate<WindowsServiceDescription> isCurrentService = (s) => s.srv_name == srvName;
                                var currentService = elriDorServices.Find(isCurrentService);
                                // Stays empty unless an update is attempted. Only the value "True"
                                // from updateService leads to the after-switch log and the
                                // notification.
                                string switchResult = "";
                                if (currentService != null)
                                {
                                    // Priority 1 is the first choice: it takes over from any stale
                                    // ON service without looking at other rows.
                                    if (currentService.priority == 1)
                                    {
                                        // The full list is logged as JSON before the change, so
                                        // the before and after states can be compared in the log.
                                        Log("checkSrvMaintenanceAndProcess", "ixriRio_SOExec SERVICES STATUS BEFORE SWITCH", serializeToJSON(elriDorServices), DateTime.Now);
                                        // Passing the stale service's name makes updateService run
                                        // both updates in one batch: this instance's srv_status
                                        // becomes ON and the stale row's srv_status becomes OFF.
                                        switchResult = updateService("srv_status", "ON", elriDorService.srv_name);
                                        if (switchResult.Trim().ToLower().Equals("error") || switchResult.Trim().ToLower().Equals("false"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + elriDorService.srv_name, DateTime.Now);
                                        }
                                        // The instance reports itself as running even when the
                                        // status update returned "False" or "error".
                                        isServiceON = true;
                                    }
                                    else if (currentService.priority == 0)
                                    {
                                        // A NULL priority column is also read as 0, so a row with
                                        // no priority never takes over here.
                                        Log("checkSrvMaintenanceAndProcess", "ERROR", "Invalid Priority 0 for current service srvname = " + srvName, DateTime.Now);
                                    }
                                    else
                                    {
                                        // Only priorities other than 0 and 1 reach this branch, so
                                        // limit is the priority minus 1. A negative priority gives
                                        // a negative limit: the loop never runs, startCurrent
                                        // stays false and nothing switches.
                                        var limit = currentService.priority == 0 ? 0 : currentService.priority - 1;
                                        // Ends true only when at least one lower priority was
                                        // found and every lower priority found was stale; a fresh
                                        // one stops the scan. Example: current priority 3,
                                        // priority 1 stale, priority 2 stamped a minute ago with a
                                        // 10-minute threshold gives true, then false with a break,
                                        // so there is no takeover. Priority 1 stale and priority 2
                                        // missing leaves it true.
                                        bool startCurrent = false;
                                        Predicate<WindowsServiceDescription> isOfPriority = null;
                                        WindowsServiceDescription prevPriorityService = null;
                                        for (int i = 1; i <= limit; i++)
                                        {
                                            // Find runs at once inside the same iteration, so the
                                            // lambda sees the current i. When several rows share a
                                            // priority, only the first in list order is checked.
                                            isOfPriority = (s) => s.priority == i;
                                            prevPriorityService = elriDorServices.Find(isOfPriority);
                                            if (prevPriorityService != null)
                                            {
                                                //has been down since notification time interval or more - can start current service
                                                if (prevPriorityService.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                                {
                                                    // The lower-priority service's stamp is tested
                                                    // regardless of its status, so a service that is OFF
                                                    // and not stamping counts as down.
                                                    startCurrent = true;
                                                }
                                                else
                                                {
                                                    startCurrent = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // A missing priority neither sets nor clears
                                                // startCurrent; the scan simply moves on to the next
                                                // number.
                                                Log("checkSrvMaintenanceAndProcess", "WARNING", "Invalid Priority Sequence - No services with priority between 1 and " + (currentService.priority - 1) + " were found and current service priority is not 1 - Current service will be turned ON", DateTime.Now);
                                            }

                                        }
                                        if (startCurrent)
                                        {
                                            // The same two-row batch as in the priority 1 branch:
                                            // this instance goes ON and the stale row goes OFF.
                                            switchResult = updateService("srv_status", "ON", elriDorService.srv_name);
                                            if (switchResult.Trim().ToLower().Equals("error") || switchResult.Trim().ToLower().Equals("false"))
                                            {
                                                Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + elriDorService.srv_name, DateTime.Now);
                                            }
                                            // As in the priority 1 branch, the instance counts as
                                            // running whatever the update returned.
                                            isServiceON = true;
                                        }
                                    }
                                    // Reached only after an update that reported at least one
                                    // affected row. A priority-0 row, a blocked takeover or a
                                    // failed update skips the re-read and the notification.
                                    if (switchResult.Trim().ToLower().Equals("true"))
                                    {
                                        // Reads the table again so the log shows the statuses
                                        // after the switch; a null result is logged as fixed text
                                        // instead of JSON.
                                        var getUpdatedServicesStatus = getelriDorServicesDetails();
                                        Log("checkSrvMaintenanceAndProcess", "ixriRio_SOExec SERVICES STATUS AFTER SWITCH", getUpdatedServicesStatus == null ? "GetsKash_SOExecServicesDetailsReturned NULL" : serializeToJSON(getUpdatedServicesStatus), DateTime.Now);
                                        //Notify

                                        ModuleNotification moduleNotification = new ModuleNotification();
                                        // The subject names this instance, the one taking over,
                                        // while the body names the stale service.
                                        moduleNotification.subject = "Service " + srvName + " Maintenance";
                                        // The elapsed time uses the Days, Hours and Minutes
                                        // components of the TimeSpan, not totals. For example, 26
                                        // hours 5 minutes since the last stamp reads as 1 Days 2
                                        // Hours 5 Minutes.
                                        moduleNotification.body = "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + elriDorService.srv_name + " not running since " + (DateTime.Now - elriDorService.srv_dateProcessed).Days + " Days " + (DateTime.Now - elriDorService.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - elriDorService.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + currentService.priority;
                                        moduleNotification.date = DateTime.Now;
                                        // Module name and priority 1 are fixed for every
                                        // notification this method raises, both here and in the
                                        // branch without auto-switch.
                                        moduleNotification.module_name = "ixriRio_SOExec";
                                        moduleNotification.priority = 1;
                                        // Returns "True", "False" or "error". The outcome only
                                        // chooses which log line is written; the status switch
                                        // already stands either way.
                                        var notificationResult = pushBOModuleNotification(moduleNotification);
                                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + elriDorService.srv_name + " not running since " + (DateTime.Now - elriDorService.srv_dateProcessed).Days + " Days " + (DateTime.Now - elriDorService.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - elriDorService.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + currentService.priority, DateTime.Now);
                                        }
                                        else
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + elriDorService.srv_name + " not running since " + (DateTime.Now - elriDorService.srv_dateProcessed).Days + " Days " + (DateTime.Now - elriDorService.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - elriDorService.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + currentService.priority, DateTime.Now);
                                        }
                                    }
                                }
                                else
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt find current service with srvname = " + srvName, DateTime.Now);
                                }
                            }
                        }
                        else
                        {
                            //srv isnt running anymore
                            if (elriDorService.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)
                            {
                                //notify
                                ModuleNotification moduleNotification = new ModuleNotification();
                                // Without auto-switch a record is written for every stale row on
                                // every call, so a service that stays down is reported again each
                                // time this method runs.
                                moduleNotification.subject = "Service Maintenance";
                                // The body reports the stale row's current status as read at the
                                // start of the pass, since no status is changed in this mode.
                                moduleNotification.body = "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + elriDorService.srv_name + " not running since " + (DateTime.Now - elriDorService.srv_dateProcessed).Days + " Days " + (DateTime.Now - elriDorService.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - elriDorService.srv_dateProcessed).Minutes + " Minutes. Service " + elriDorService.srv_name + " status is currently " + elriDorService.srv_status;
                                moduleNotification.date = DateTime.Now;
                                moduleNotification.module_name = "ixriRio_SOExec";
                                moduleNotification.priority = 1;
                                // Same insert as in the auto-switch branch; a failure here is
                                // logged and the loop continues with the next row.
                                var notificationResult = pushBOModuleNotification(moduleNotification);
                                if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + elriDorService.srv_name + " not running since " + (DateTime.Now - elriDorService.srv_dateProcessed).Days + " Days " + (DateTime.Now - elriDorService.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - elriDorService.srv_dateProcessed).Minutes + " Minutes. Service " + elriDorService.srv_name + " status is currently " + elriDorService.srv_status, DateTime.Now);
                                }
                                else
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + elriDorService.srv_name + " not running since " + (DateTime.Now - elriDorService.srv_dateProcessed).Days + " Days " + (DateTime.Now - elriDorService.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - elriDorService.srv_dateProcessed).Minutes + " Minutes. Service " + elriDorService.srv_name + " status is currently " + elriDorService.srv_status, DateTime.Now);
                                }
                            }
                        }

                    }
                }
                else
                {
                    // Nothing was checked or switched, so isServiceON is still false when returned
                    // below.
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Process will not run : services list nullOrEmpty", DateTime.Now);
                }
                Log("checkSrvMaintenanceAndProcess", "END", "Is Service On = " + isServiceON.ToString(), DateTime.Now);
                return isServiceON;
            }
            catch (Exception ex)
            {
                // Any exception, including one from doContinueProcess or a notification, ends the
                // pass early; rows not yet visited are not checked until the next call.
                Log("checkSrvMaintenanceAndProcess", "ERROR", "Is Service On = " + isServiceON.ToString() + " - Exception message : " + ex.Message, DateTime.Now);
                return isServiceON;
            }
            finally
            {

            }
        }


        /// <summary>
        /// Pushes a module notification to the Modules_Notifications table
        /// </summary>
        /// <returns></returns>
        public string pushBOModuleNotification(ModuleNotification notification)
        {
            // Each call creates and owns its own command and connection; nothing is shared between
            // calls or methods.
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("pushBOModuleNotification", "START", "notification : " + serializeToJSON(notification), DateTime.Now);
                // Uses LogConString rather than conString, so notifications go to the database
                // named by that setting, while the service table is read through conString.
                con = new SqlConnection(LogConString);
                cmd = new SqlCommand();
                // OUTPUT inserted.id hands back the new row's id as the single value that
                // ExecuteScalar reads.
                string sqlQuery = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead,dateGenerated)" +
                    "  output inserted.id" + " values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead,@dateGenerated) ";
                cmd.Connection = con;
                //close db connection if its open
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                // isTrace only adds a log line; the connection is opened on both branches.
                if (isTrace)
                {
                    Log("pushBOModuleNotification", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                cmd.CommandText = sqlQuery;
                cmd.Parameters.Clear();

                cmd.Parameters.AddWithValue("@module_name", notification.module_name);
                cmd.Parameters.AddWithValue("@subject", notification.subject);
                cmd.Parameters.AddWithValue("@body", notification.body);
                cmd.Parameters.AddWithValue("@priority", notification.priority);
                cmd.Parameters.AddWithValue("@date", notification.date);
                // Every record is created as an unread pop-up.
                cmd.Parameters.AddWithValue("@isNotificationPopUp", true);
                cmd.Parameters.AddWithValue("@isRead", false);
                // dateGenerated is the insert time as a 17-digit yyyyMMddHHmmssfff string, while
                // date keeps the DateTime value the caller set.
                cmd.Parameters.AddWithValue("@dateGenerated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));


                // The cast needs the id column to come back as an int; any other type throws and
                // the method returns "error".
                var dbID = (int)cmd.ExecuteScalar();
                con.Close();
                // "True" for a generated id of 1 or more, otherwise "False"; the string form is
                // what callers compare case-insensitively.
                var result = (dbID >= 1).ToString();
                if (isTrace)
                {
                    Log("pushBOModuleNotification", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushBOModuleNotification", "END", "Notification Added :  " + result + ", GeneratedID : " + dbID, DateTime.Now);
                return result;

            }
            catch (Exception ex)
            {
                Log("pushBOModuleNotification", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Closes a connection left open when an exception was thrown between Open and the
                // Close in the try block.
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }


        #endregion

        #region Member Functions

        /// <summary>
        /// Updates elriDor srv_details given field to update and value
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private string updateService(string field, string value, string downSrvName = "")
        {
            // Returns "True" when ExecuteNonQuery reports at least one affected row, "False" when
            // nothing matched, or "error" after a logged exception. A null downSrvName throws at
            // its first Equals call and also ends in "error".
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("updateService", "START", "Parameters : field = " + field + ", value = " + value + ", srvName = " + srvName + (downSrvName.Equals("") ? "" : ", downSrvName  = " + downSrvName), DateTime.Now);
                // Uses conString, the same database that getelriDorServicesDetails reads, so a
                // heartbeat written here is visible to the next read.
                con = new SqlConnection(conString);
                cmd = new SqlCommand();

                cmd.Connection = con;
                //close db connection if its open
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateService", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                // An empty downSrvName updates only this instance's row.
                if (downSrvName.Equals(""))
                {
                    // field is placed into the SQL text as a column name, and only value travels
                    // as a parameter, so field must name an existing column of SOExec_SrvDetails.
                    // The calls here pass srv_dateProcessed and srv_status.
                    string sqlQuery = "update SOExec_SrvDetails set " + field + " =@value where srv_name=@srvName";

                    cmd.CommandText = sqlQuery;
                    cmd.Parameters.Clear();

                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                }
                else
                {
                    // Both statements run as one batch on one command. The second always sets the
                    // named row's srv_status to OFF, whatever field the first one changes.
                    string sqlQuery = "update SOExec_SrvDetails set " + field + " =@value where srv_name=@srvName" +
                                    @" update SOExec_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";

                    cmd.CommandText = sqlQuery;
                    cmd.Parameters.Clear();

                    cmd.Parameters.AddWithValue("@value", value);
                    // OFF is passed as a parameter like the other values rather than written into
                    // the SQL text.
                    cmd.Parameters.AddWithValue("@OFF", "OFF");
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                    cmd.Parameters.AddWithValue("@downSrvName", downSrvName);
                }
                var rowEffected = cmd.ExecuteNonQuery();

                con.Close();
                // Rows are matched by srv_name, so "False" means no row carried this instance's
                // name or the down service's name.
                var result = (rowEffected >= 1).ToString();
                if (isTrace)
                {
                    Log("updateService", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateService", "END", "Update Status : " + result, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("updateService", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Returns registered ixriRio_SOExec Services Details
        /// </summary>
        /// <returns></returns>
        private List<WindowsServiceDescription> getelriDorServicesDetails()
        {
            // Starts null so the catch can return null; it is replaced by an empty list before the
            // query runs.
            List<WindowsServiceDescription> servicesDescription = null;
            WindowsServiceDescription windowsServiceDescription = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getsKash_SOServicesDetails", "START", "No Parameters are available", DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                servicesDescription = new List<WindowsServiceDescription>();
                // Reads every registered service in the order the database returns it; the Find
                // calls in checkSrvMaintenanceAndProcess depend on that order when names or
                // priorities repeat.
                string sqlQuery = "select * from SOExec_SrvDetails ";
                cmd.Connection = con;
                //close db connection if its open
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getsKash_SOServicesDetails", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                cmd.CommandText = sqlQuery;
                rdr = cmd.ExecuteReader();
                // With no rows the empty list is returned, which checkSrvMaintenanceAndProcess
                // treats the same as a failed read.
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        windowsServiceDescription = new WindowsServiceDescription();
                        // A NULL id, srv_TreatedBy or priority becomes 0. A value that is not an
                        // integer throws, and the whole read returns null instead of a partial
                        // list.
                        windowsServiceDescription.id = (rdr["id"] == DBNull.Value ? 0 : Int32.Parse(rdr["id"].ToString()));
                        
                        windowsServiceDescription.srv_dateCreated = (rdr["srv_dateCreated"] == DBNull.Value ? DateTime.MinValue :
                            (rdr["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["srv_dateCreated"].ToString(),
                            "yyyyMMddHHmmssfff", null)));
                        
                        // The exact format matches the heartbeat written by updateService. An
                        // empty or NULL stamp becomes DateTime.MinValue, which the staleness test
                        // always treats as stopped, and a stamp in any other format throws and
                        // loses the whole list.
                        windowsServiceDescription.srv_dateProcessed = (rdr["srv_dateProcessed"] == DBNull.Value ? DateTime.MinValue :
                            (rdr["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["srv_dateProcessed"].ToString(),
                             "yyyyMMddHHmmssfff", null)));

                        windowsServiceDescription.srv_name = (rdr["srv_name"] == DBNull.Value ? "" : rdr["srv_name"].ToString());
                        
                        // The status is kept exactly as stored; callers trim it and compare it
                        // case-insensitively with "ON".
                        windowsServiceDescription.srv_status = (rdr["srv_status"] == DBNull.Value ? "" : rdr["srv_status"].ToString());
                        
                        windowsServiceDescription.srv_TreatedBy = (rdr["srv_TreatedBy"] == DBNull.Value ? 0 : Int32.Parse(rdr["srv_TreatedBy"].ToString()));

                        windowsServiceDescription.priority = (rdr["priority"] == DBNull.Value ? 0 : Int32.Parse(rdr["priority"].ToString()));

                        servicesDescription.Add(windowsServiceDescription);
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getsKash_SOServicesDetails", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getsKash_SOServicesDetails", "END", "Returned services : " + serializeToJSON(servicesDescription), DateTime.Now);
                // The list is logged as JSON before it is returned, so every read shows up in the
                // log along with the full table contents.
                return servicesDescription;

            }
            catch (Exception ex)
            {
                Log("getsKash_SOServicesDetails", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // Returning null separates a failure from an empty table only for callers that
                // check for it.
                return null;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Inserts one standing-order header into SO_History. Returns "True" when the OUTPUT clause
        /// hands back an id of 1 or more, "False" otherwise, or "error" after a logged exception.
        /// </summary>
        public string pushStandingOrder(StandingOrder so)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("pushStandingOrder", "START", "StandingOrder : " + serializeToJSON(so), DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();

                // OUTPUT inserted.id makes ExecuteScalar return the generated key, the same
                // pattern as the notification insert.
                string sqlQuery = "insert into SO_History (MerchantID, MerchantSOID,IBAN,SOType,TotalAmount,TotalNbrOfRecords,DateCreated,XLSFilePath,MapToTrans,IsExecuted,SOUniqueNumber,TotalCommission,TotalFee)" +
                    "  output inserted.id" + " values (@MerchantID, @MerchantSOID,@IBAN,@SOType,@TotalAmount,@TotalNbrOfRecords,@DateCreated,@XLSFilePath,@MapToTrans,@IsExecuted,@SOUniqueNumber,@TotalCommission,@TotalFee) ";
                cmd.Connection = con;
                //close db connection if its open
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("pushStandingOrder", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                cmd.CommandText = sqlQuery;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@MerchantID", so.MerchantID);
                cmd.Parameters.AddWithValue("@MerchantSOID", so.MerchantSOID);
                cmd.Parameters.AddWithValue("@IBAN", so.IBAN);
                cmd.Parameters.AddWithValue("@SOType", so.SOType);
                cmd.Parameters.AddWithValue("@TotalAmount", so.TotalAmount);

                // A null or empty path is stored as database NULL rather than as an empty string.
                if (string.IsNullOrEmpty(so.XLSFilePath))
                {
                    cmd.Parameters.AddWithValue("@XLSFilePath", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@XLSFilePath", so.XLSFilePath);
                }
                cmd.Parameters.AddWithValue("@MapToTrans", so.MapToTrans);
                cmd.Parameters.AddWithValue("@TotalNbrOfRecords", so.TotalNbrOfRecords);
                // DateCreated comes from the clock at insert time as a 17-digit yyyyMMddHHmmssfff
                // string, not from the StandingOrder passed in.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                // New rows always start unexecuted.
                cmd.Parameters.AddWithValue("@IsExecuted", false);
                cmd.Parameters.AddWithValue("@SOUniqueNumber", so.SOUniqueNumber);
                cmd.Parameters.AddWithValue("@TotalCommission", so.TotalCommission);
                cmd.Parameters.AddWithValue("@TotalFee", so.TotalFee);


                // The cast needs the id column to come back as an int; any other type throws and
                // the method returns "error".
                var dbID = (int)cmd.ExecuteScalar();

                con.Close();
                var result = (dbID >= 1).ToString();
                if (isTrace)
                {
                    Log("pushStandingOrder", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushStandingOrder", "END", "so Added  :  " + result + ", GeneratedID : " + dbID, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("pushStandingOrder", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }



        /// <summary>
        /// Returns every SysAccounts row whose status equals "active", an empty list when none
        /// match, or null after a logged exception.
        /// </summary>
        public List<SysAccount> getSysAccounts()
        {
            List<SysAccount> accounts = null;
            SysAccount account = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getSysAccounts", "START", "No Parameters are available", DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                accounts = new List<SysAccount>();
                string sqlQuery = "select * from SysAccounts where status = @status";
                cmd.Connection = con;
                //close db connection if its open
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getSysAccounts", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = sqlQuery;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@status", "active");
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        account = new SysAccount();
                        // NULL columns fall back to 0, "" or DateTime.MinValue. Text that does not
                        // parse as a number throws and loses the whole list.
                        account.id = (rdr["ID"] == DBNull.Value ? 0 : Int32.Parse(rdr["ID"].ToString()));
                        account.Description = (rdr["Description"] == DBNull.Value ? "" : rdr["Description"].ToString());
                        account.AccountNo = (rdr["AccountNo"] == DBNull.Value ? "" : rdr["AccountNo"].ToString());
                        // decimal.Parse reads the text with the current culture, so the stored
                        // value's string form must match that culture's number format.
                        account.Balance = (rdr["Balance"] == DBNull.Value ? 0 : decimal.Parse(rdr["Balance"].ToString()));
                        account.Status = (rdr["Status"] == DBNull.Value ? "" : rdr["Status"].ToString());
                        // DateChanged uses a two-digit-year format, yyMMddHHmmssfff (15 digits),
                        // unlike the four-digit stamps in SOExec_SrvDetails; a 17-digit value
                        // fails to parse and ends the read.
                        account.DateChanged = (rdr["DateChanged"] == DBNull.Value ? DateTime.MinValue :
                            (rdr["DateChanged"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["DateChanged"].ToString(),
                            "yyMMddHHmmssfff", null)));
                        accounts.Add(account);
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getSysAccounts", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSysAccounts", "END", "Returned list : " + serializeToJSON(accounts), DateTime.Now);
                return accounts;

            }
            catch (Exception ex)
            {
                Log("getSysAccounts", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }





        /// <summary>
        /// Updates Transaction - recon status final table transactions
        /// </summary>
        /// <param name="tranSimID">comma separated string</param>
        /// <param name="reconciliationStatus"></param>
        /// <returns></returns>
        public string updateTransactionReconciliationStatus(string tranSimID, int reconciliationStatus)
        {
            // Sets isReconciled on one or several transactions. Returns "True" when at least one
            // row changed, "False" when none matched, or "error" after a logged exception,
            // including for a null tranSimID, which throws at Contains.
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("updateTransactionReconciliationStatus", "START", "Parameters : tranSimID = " + tranSimID + ", reconciliationStatus = " + reconciliationStatus, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string sqlQuery = "";
                cmd.Connection = con;
                //close db connection if its open
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateTransactionReconciliationStatus", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                // A comma selects the list form. Example: "'A1', 'B2'" splits into "'A1'" and "
                // 'B2'". After spaces and then single quotes are trimmed, these become @tranSimID0
                // = A1 and @tranSimID1 = B2, and the filter reads IN (@tranSimID0,@tranSimID1).
                if (tranSimID.Contains(","))
                {
                    var ids = tranSimID.Split(',');
                    var paramNames = new List<string>();
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // One parameter per id keeps every value out of the SQL text, whatever the
                        // list length; only the generated names are joined into it.
                        paramNames.Add("@tranSimID" + i);
                    }
                    sqlQuery = "Update transactions set " +
                                    "isReconciled=@isReconciled where transimID in (" + string.Join(",", paramNames) + ") ";
                    cmd.CommandText = sqlQuery;
                    cmd.Parameters.Clear();

                    cmd.Parameters.AddWithValue("@isReconciled", reconciliationStatus);
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // A trailing comma yields an empty entry, which is passed as an
                        // empty-string parameter.
                        cmd.Parameters.AddWithValue("@tranSimID" + i, ids[i].Trim().Trim('\''));
                    }
                }
                else
                {
                    sqlQuery = "Update transactions set " +
                                    "isReconciled=@isReconciled where transimID=@tranSimID ";
                    cmd.CommandText = sqlQuery;
                    cmd.Parameters.Clear();

                    cmd.Parameters.AddWithValue("@isReconciled", reconciliationStatus);
                    // The single-id form passes the string unchanged, so quotes and spaces are not
                    // stripped here as they are in the list form.
                    cmd.Parameters.AddWithValue("@tranSimID", tranSimID);
                }


                var rowsEffected = cmd.ExecuteNonQuery();
                con.Close();
                // The result only says whether any row matched; the exact count appears only in
                // the log line below.
                var result = (rowsEffected >= 1).ToString();
                if (isTrace)
                {
                    Log("updateTransactionReconciliationStatus", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateTransactionReconciliationStatus", "END", "Rows Affected : " + rowsEffected.ToString(), DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("updateTransactionReconciliationStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Stamps LASTSODATE with the current time on the merchant's ACTIVE merchant_so rows.
        /// Returns "True" if at least one row changed, "False" if none did, or "error" after a
        /// logged exception.
        /// </summary>
        public string updateMerchantLastSODate(int merchantID)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            AESEncDecryption objCrypto = new AESEncDecryption();
            try
            {
                Log("updateMerchantLastSODate", "START", "merchantID : " + merchantID, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();

                string sqlQuery = @" UPDATE merchant_so
                                    SET LASTSODATE = @LASTSODATE                                  
                                      where  merchantID = @merchantID AND STATUS='ACTIVE'";
                cmd.Connection = con;
                //close db connection if its open
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateMerchantLastSODate", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                cmd.CommandText = sqlQuery;
                cmd.Parameters.Clear();

                cmd.Parameters.AddWithValue("@merchantID", merchantID);
                // Written in the two-digit-year format yyMMddHHmmssfff (15 digits), the same shape
                // getSysAccounts parses for DateChanged.
                cmd.Parameters.AddWithValue("@LASTSODATE", DateTime.Now.ToString("yyMMddHHmmssfff"));
                var rowEffected = cmd.ExecuteNonQuery();

                con.Close();
                var result = (rowEffected >= 1).ToString();
                if (isTrace)
                {
                    Log("updateMerchantLastSODate", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateMerchantLastSODate", "END", "Rows Affected : " + rowEffected.ToString(), DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("updateMerchantLastSODate", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the active standing order that matches a name, an IBAN and a bank BIC, and
        /// returns "merchantId,soId", for example "12,7". Returns "" when nothing matches, or
        /// "error" after a logged exception.
        /// </summary>
        public string getMerchantAndSO(string MerchantName, string MerchantIBAN, string MerchantBICCode)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            AESEncDecryption objCrypto = new AESEncDecryption();
            try
            {
                string retValMerchantIDAndSO = "";
                Log("getMerchantAndSO", "START", "MerchantName : " + MerchantName + ", MerchantIBAN : " + MerchantIBAN + ", MerchantBICCode : " + MerchantBICCode, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = con;
                //close db connection if its open
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getMerchantAndSO", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                // The joins tie each standing order to its merchant and to the bank whose BIC is
                // given; only ACTIVE standing orders qualify.
                cmd.CommandText = "SELECT M.MERCHANTID, SO.ID FROM MERCHANT_MASTER M INNER JOIN MERCHANT_SO SO ON SO.MERCHANTID=M.MERCHANTID INNER JOIN EXTERNAL_TRANSFER_BANKS B ON B.ID=SO.BANKID " +
                    "WHERE B.BIC=@BICCODE AND SO.NAME=@NAME AND SO.IBAN=@IBAN AND SO.STATUS='ACTIVE'";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@NAME", MerchantName);
                // The IBAN is compared in encrypted form, so a row matches only when its stored
                // IBAN equals what AesEncryptString returns for this input.
                cmd.Parameters.AddWithValue("@IBAN", objCrypto.AesEncryptString(MerchantIBAN, "YOUR_AES_KEY_16B"));
                cmd.Parameters.AddWithValue("@BICCODE", MerchantBICCode);
                rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // Each row overwrites the previous one, so with several matches the last
                        // row read wins. A NULL column leaves its side empty, as in "12,".
                        retValMerchantIDAndSO = (rdr["MERCHANTID"] == DBNull.Value ? "" : rdr["MERCHANTID"].ToString()) + "," + (rdr["ID"] == DBNull.Value ? "" : rdr["ID"].ToString());
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getMerchantAndSO", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getMerchantAndSO", "END", "Returned Value MerchantID, SO ID: " + retValMerchantIDAndSO, DateTime.Now);                
                // Callers have to tell "" (no match) apart from "error" (failed lookup), since
                // both are plain strings.
                return retValMerchantIDAndSO;
            }
            catch (Exception ex)
            {
                Log("getMerchantAndSO", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }
        #endregion

    }
}

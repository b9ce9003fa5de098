/*
 * Runs one prepaid SO reconciliation through the ReconcilePrepaidSO stored procedure inside a
 * single named SQL transaction, and returns "success" or "error". The procedure's first result row
 * decides the outcome: if it returns a row, the first column is logged as the balance and the
 * transaction is committed. If it returns no rows, or the call throws, the transaction is rolled
 * back and a priority-1 RECONCILIATION notification goes out through pushBOModuleNotification. The
 * Log calls record START, END and every error path. A finally block closes the connection if it is
 * still open.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using elriDor.Model;
using System.Net.Mail;
namespace elriDor
{
    partial class Global
    {
        /// <summary>
        /// Returns "success" only when the procedure returned at least one row and the commit
        /// completed. Every other path returns "error", and so does any exception thrown outside
        /// the inner handlers. The two Philoshopic totals default to 0 and are passed to the
        /// procedure unchanged.
        /// </summary>
        public string reconcilePrepaidSO(Model.SOPaymentRecord soRecord, string SOType, int TotalNbrOfRecords,string XLSFilePath, decimal TotalPhiloshopicCommission = 0, decimal TotalPhiloshopicSOAmount = 0)
        {

            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlTransaction trans = null;

            // Set when the procedure returns no rows. It chooses between commit and rollback
            // below.
            bool isEmpty = false;
            try
            {
                string status = "";
                
                // Serializes the whole SO record into the start log entry, so the full input of
                // each call can be traced.
                Log("reconcilePrepaidSO", "START", "Parameters :  So Record : " + serializeToJSON(soRecord) + ", SOType : " + SOType + ", TotalNbrOfRecords : " + TotalNbrOfRecords , DateTime.Now);

                con = new SqlConnection(conString);
                if (con != null)
                {
                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                // With tracing on, "Opened" is logged just before Open is called, so it is written
                // even if Open then fails.
                if (isTrace)
                {
                    Log("reconcilePrepaidSO", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd = con.CreateCommand();

                trans = con.BeginTransaction("reconcilePrepaidSO");
                cmd.Connection = con;
                cmd.Transaction = trans;
                string balance = "";
                try
                {
                    cmd.CommandText = "ReconcilePrepaidSO";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Clear();
                    // MapToTrans is trimmed before it is passed, and the trimmed value is also the
                    // one used in every rollback log and notification below.
                    cmd.Parameters.AddWithValue("@TranSimIDS", soRecord.MapToTrans.Trim());
                    cmd.Parameters.AddWithValue("@MerchantSOID", soRecord.SOID);
                    cmd.Parameters.AddWithValue("@MerchantID", soRecord.MerchantID);
                    cmd.Parameters.AddWithValue("@SOType", SOType);
                    cmd.Parameters.AddWithValue("@SOUniqueNumber", soRecord.TransactionUniqueNumber);
                    cmd.Parameters.AddWithValue("@TotalNbrOfRecords", TotalNbrOfRecords);
                    cmd.Parameters.AddWithValue("@TotalPhiloshopicCommission", TotalPhiloshopicCommission);
                    cmd.Parameters.AddWithValue("@TotalPhiloshopicSOAmount", TotalPhiloshopicSOAmount);
                    // An empty or null path is sent as SQL NULL rather than as an empty string.
                    if (string.IsNullOrEmpty(XLSFilePath))
                    {
                        cmd.Parameters.AddWithValue("@XLSFilePath", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@XLSFilePath", XLSFilePath);
                    }
                    SqlDataReader rd = cmd.ExecuteReader();
                    // The reader is closed in both branches, because Rollback and Commit cannot
                    // run while a reader is open on the same connection.
                    if (!rd.HasRows)
                    {
                        isEmpty = true;
                        rd.Close();
                    }
                    else
                    {
                        // Only the first row's first column is read, as the balance. A NULL there
                        // becomes "", which is still logged and still commits.
                        rd.Read();
                        balance = (rd[0] == DBNull.Value) ? "" : rd[0].ToString();
                        rd.Close();
                    }

                    if (isEmpty == false)
                    {
                        // The commit happens before the connection is closed and before the
                        // balance is logged.
                        trans.Commit();
                        con.Close();
                        if (isTrace == true)
                        {
                            Log("reconcilePrepaidSO", "DBConnection", "Closed", DateTime.Now);
                        }

                        Log("reconcilePrepaidSO", "LOG BALANCE", balance, DateTime.Now);
                        status = "success";
                    }
                    else
                    {
                        // An empty result counts as a failure. Nothing the procedure did in this
                        // transaction is kept.
                        trans.Rollback();
                        Log("reconcilePrepaidSO", "ERROR-Transaction RollBack. TransimIDS : " + soRecord.MapToTrans.Trim(), "No rows returned", DateTime.Now);
                        Model.ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-MerchantToAccount Reconciliation";
                        notification.body = "No rows returned during MerchantToAccount Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim();
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        // The notification is sent after the rollback, so the logged outcome
                        // records only whether the alert was delivered. The reconciliation status
                        // is "error" either way.
                        string notificationResult = pushBOModuleNotification(notification);


                        // A result of "false" (compared after lowercasing and trimming) or "error"
                        // (compared after lowercasing only) is logged as not notified. Any other
                        // string, including an empty one, is logged as notified.
                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOT NOTIFIED => No rows returned during MerchantToAccount Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim(), DateTime.Now);

                        }
                        else
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOTIFIED => No rows returned during MerchantToAccount Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }



                        status = "error";
                    }
                }
                catch (Exception ex)
                {
                    // Handles any failure from the procedure call, the reader or the commit. It
                    // first tries to roll back, then notifies.
                    try
                    {
                        // If the transaction was already committed, this Rollback throws, and
                        // control passes to the ex1 handler instead.
                        trans.Rollback();
                        con.Close();
                        Log("reconcilePrepaidSO", "ERROR-Transaction RollBack. TranSimIDs Number : " + soRecord.MapToTrans.Trim(), "Exception Message : " + ex.Message, DateTime.Now);


                        Model.ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-MerchantToAccount Reconciliation";
                        notification.body = "Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim();
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationResult = pushBOModuleNotification(notification);


                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);

                        }
                        else
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOTIFIED => Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }

                        status = "error";
                    }
                    catch (Exception ex1)
                    {
                        // Reached when the rollback or anything after it in the handler above
                        // throws. The connection is closed and a notification is still sent. Its
                        // body carries the original exception message ex.Message, not ex1's
                        // message, so the alert describes the reconciliation failure rather than
                        // the rollback failure.
                        con.Close();
                        Log("reconcilePrepaidSO", "ERROR-Could Not Roll Back Transaction, TranSimIDs Number : " + soRecord.MapToTrans.Trim(), "Exception Message : " + ex1.Message, DateTime.Now);


                        Model.ModuleNotification notification = new ModuleNotification();
                        notification.subject = "Transaction Roll Back-MerchantToAccount Reconciliation";
                        notification.body = "Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim();
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationResult = pushBOModuleNotification(notification);


                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);

                        }
                        else
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOTIFIED => Exception occurred during Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        
                        status = "error";
                    }
                }
                // Reached from the commit, empty-result and exception paths alike. The END entry
                // records whichever status those set.
                Log("reconcilePrepaidSO", "END", "Update Status : " + status, DateTime.Now);
                return status;
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try, such as opening the connection or
                // beginning the transaction, and any exception thrown out of the inner handlers.
                // No notification is sent and no rollback is attempted on this path.
                Log("reconcilePrepaidSO", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Closes the connection on every exit path. On paths that already closed it, the
                // state check skips the call.
                if (con != null)
                {
                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

       
    }
}

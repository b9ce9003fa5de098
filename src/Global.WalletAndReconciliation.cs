/*
 * Reads wallet and standing-order payment data from SQL Server and runs two reconciliation stored
 * procedures, each inside its own transaction. Every database method opens a fresh connection from
 * conString and closes it in a finally block, so no connection or command is shared between calls.
 * The reconciliation methods commit only when their procedure returns a row; an empty result or an
 * exception rolls back and raises a priority-1 RECONCILIATION notification through
 * pushBOModuleNotification. getSOPaymentDetails calls ExportFromContainer, which asks
 * GetActiveSASToken for the storage address, and passes the downloaded logo through ClipToCircle
 * before caching it as a JPEG. The public methods catch their own exceptions and report failure as
 * null or the string "error" instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using elriDor.Model;
using System.Data;
using System.IO;
using System.Security.Cryptography;

using System.Drawing;
using System.Drawing.Drawing2D;

using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Net.Mail;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage;
using System.Linq.Expressions;

namespace elriDor
{
    partial class Global
    {
        /// <summary>
        /// Looks up one wallet joined to its owner's first name, last name and mobile number. With
        /// iban left empty it matches by user ID; otherwise it matches WALLETS.number against iban
        /// and ignores userID. It returns null both when no row matches and when anything throws,
        /// so a caller cannot tell the two apart. A null iban makes the Equals call throw, which
        /// also ends in the null return.
        /// </summary>
        public Wallet getUserWalletByUserIDOrIBAN(int userID, string iban = "")
        {
            Wallet wallet = null;

            SqlCommand cmd = null;
            SqlConnection dbConn = null;


            SqlDataReader dr = null;
            AESEncDecryption aesSecMan = new AESEncDecryption();


            try
            {

                Log("getUserWalletByUserID", "START", "Parameters : userID : " + userID + ", iban : " + iban, System.DateTime.Now);


                dbConn = new SqlConnection(conString);


                cmd = new SqlCommand();
                string sql = "";

                //command object
                cmd.Connection = dbConn; // dbConnection
                if ((dbConn != null))
                {
                    if (dbConn.State == ConnectionState.Open)
                    {
                        dbConn.Close();

                    }
                }
                // The isTrace branch only adds a log line; both branches open the connection the
                // same way.
                if (isTrace)
                {
                    Log("getUserWalletByUserID", "DBConnection", "Opened", System.DateTime.Now);

                    dbConn.Open();
                }
                else
                {
                    dbConn.Open();
                }

                // Only the exact empty string selects the user-ID query; a value of only spaces is
                // treated as an IBAN and searched for as given.
                if (iban.Equals(""))
                {

                    sql = "select w.*, u.fname, u.lname,u.mobileNo from  WALLETS w  inner join user_master u on u.UserID = w.UserID  where w.userid=@userid ";
                    cmd.CommandText = sql;

                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@userid", userID);

                }
                else
                {

                    sql = "select w.*, u.fname, u.lname,u.mobileNo from  WALLETS w  inner join user_master u on u.UserID = w.UserID where w.number=@number ";
                    cmd.CommandText = sql;

                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@number", iban);

                }


                // A user with several wallets yields several rows, and the loop below overwrites
                // the same Wallet object each time, so the last row read wins; with no ORDER BY,
                // which row that is depends on the order SQL Server returns them.
                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    wallet = new Wallet();
                    while (dr.Read())
                    {
                        // FullName is always first name, a space, then last name, so a user with
                        // neither name gets a single space " " and one with only a first name "A"
                        // gets "A ".
                        string firstName = (dr["fname"] == DBNull.Value) ? "" : dr["fname"].ToString();
                        string lastName = (dr["lname"] == DBNull.Value) ? "" : dr["lname"].ToString();

                        wallet.FullName = firstName + " " + lastName;
                        wallet.MobileNo = (dr["MobileNo"] == DBNull.Value) ? "" : dr["MobileNo"].ToString();
                        // Numeric columns go through ToString and Parse, and a NULL becomes 0, so
                        // a missing limit reads the same as a limit of zero.
                        wallet.UserID = (dr["UserID"] == DBNull.Value) ? 0 : int.Parse(dr["UserID"].ToString());
                        wallet.MaxBalanceAmount = (dr["MaxBalanceAmount"] == DBNull.Value) ? 0 : decimal.Parse(dr["MaxBalanceAmount"].ToString());
                        wallet.Number = (dr["Number"] == DBNull.Value) ? "" : dr["Number"].ToString();
                        wallet.Type = (dr["Type"] == DBNull.Value) ? "" : dr["Type"].ToString();
                        wallet.MaxMonthlyAmountReceived = (dr["MaxMonthlyAmountReceived"] == DBNull.Value) ? 0 : decimal.Parse(dr["MaxMonthlyAmountReceived"].ToString());
                        wallet.MaxDailyAmountReceived = (dr["MaxDailyAmountReceived"] == DBNull.Value) ? 0 : decimal.Parse(dr["MaxDailyAmountReceived"].ToString());
                        wallet.MaxWeeklyAmountReceived = (dr["MaxWeeklyAmountReceived"] == DBNull.Value) ? 0 : decimal.Parse(dr["MaxWeeklyAmountReceived"].ToString());
                    }
                }
                dbConn.Close();
                if (isTrace)
                {
                    Log("getUserWalletByUserID", "DBConnection", "Closed", System.DateTime.Now);
                }

                // When no row matched, wallet is still null here, and the END log records that
                // null.
                Log("getUserWalletByUserID", "END", "Returned details : " + serializeToJSON(wallet), System.DateTime.Now);
                return wallet;


            }
            catch (System.Exception ex)
            {
                // Any exception, from opening the connection to parsing a column, ends here with a
                // null result; the finally still closes the connection.
                Log("getUserWalletByUserID", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);

                return null;

            }
            finally
            {
                if ((dbConn != null))
                {
                    if (dbConn.State == ConnectionState.Open)
                    {
                        dbConn.Close();

                    }
                }

            }
        }

        /// <summary>
        /// Runs the reconcileWalletSO stored procedure in a named transaction to reconcile one
        /// standing-order record against a wallet. It returns "success" only when the procedure
        /// returned at least one row and the commit ran. An empty result or an exception inside the
        /// inner try rolls back, sends a notification and returns "error". The outer catch also
        /// returns "error", but sends no notification.
        /// </summary>
        public string reconcileWalletSO(SOPaymentRecord soRecord, int walletUserID, string SOType, string WalletUserName, string WalletMobileNo, int TotalNbrOfRecords, string XLSFilePath)
        {
            SqlCommand cmd = null;
            SqlConnection dbConn = null;


            SqlTransaction sqlTran = null;
            // Set only when the procedure's first result set has no rows; it is the single signal
            // that sends the method down the rollback path instead of committing.
            bool no_rows_returned_flag = false;


            try
            {
                string status = "";
                Log("reconcileWalletSO", "START", "Parameters :  So Record : " + serializeToJSON(soRecord), System.DateTime.Now);




                dbConn = new SqlConnection(conString);


                if (dbConn != null)
                {
                    if (dbConn.State == ConnectionState.Open)
                    {
                        dbConn.Close();

                    }
                }
                if (isTrace)
                {
                    Log("reconcileWalletSO", "DBConnection", "Opened", System.DateTime.Now);

                    dbConn.Open();
                }
                else
                {
                    dbConn.Open();
                }

                cmd = dbConn.CreateCommand();
                // The name is only a label for the transaction. The command must also be given
                // this transaction, because SqlClient rejects a command on a connection with a
                // pending local transaction unless cmd.Transaction is set.
                sqlTran = dbConn.BeginTransaction("reconcileWalletSO");

                //command object
                cmd.Connection = dbConn; // dbConnection
                cmd.Transaction = sqlTran;

                string functionReturnValue = "";

                try
                {
                    cmd.CommandText = "reconcileWalletSO";
                    cmd.CommandType = CommandType.StoredProcedure;
                    AESEncDecryption aesSecMan = new AESEncDecryption();

                    cmd.Parameters.Clear();
                    // MapToTrans is trimmed and passed as one string; the same trimmed value is
                    // repeated in every rollback log line and notification body below.
                    cmd.Parameters.AddWithValue("@TranSimIDS", soRecord.MapToTrans.Trim());
                    cmd.Parameters.AddWithValue("@WalletUserID", walletUserID);
                    cmd.Parameters.AddWithValue("@MerchantSOID", soRecord.SOID);
                    cmd.Parameters.AddWithValue("@MerchantID", soRecord.MerchantID);
                    cmd.Parameters.AddWithValue("@SOType", SOType);
                    cmd.Parameters.AddWithValue("@SOUniqueNumber", soRecord.TransactionUniqueNumber);
                    cmd.Parameters.AddWithValue("@WalletUserName", WalletUserName);
                    // The beneficiary account passes through AesEncryptString with a fixed key
                    // before it reaches the procedure as @WalletIBAN.
                    cmd.Parameters.AddWithValue("@WalletIBAN", aesSecMan.AesEncryptString(soRecord.BeneficiaryAccount, "<IBAN_ENCRYPTION_KEY>"));
                    cmd.Parameters.AddWithValue("@WalletMobileNo", WalletMobileNo);
                    cmd.Parameters.AddWithValue("@TotalNbrOfRecords", TotalNbrOfRecords);
                    // A null or empty path is sent as SQL NULL rather than as an empty string.
                    if (string.IsNullOrEmpty(XLSFilePath))
                    {
                        cmd.Parameters.AddWithValue("@XLSFilePath", System.DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@XLSFilePath", XLSFilePath);
                    }

                    // Only the first column of the first row is read; any further rows or result
                    // sets are dropped when the reader closes.
                    SqlDataReader dr = cmd.ExecuteReader();
                    if ((!dr.HasRows))
                    {
                        no_rows_returned_flag = true;
                        dr.Close();
                    }
                    else
                    {
                        dr.Read();
                        // A NULL in that column becomes "" and still counts as success; the value
                        // is used only in the LOG BALANCE entry.
                        functionReturnValue = ((dr[0] == DBNull.Value) ? "" : dr[0].ToString());
                        dr.Close();

                    }

                    // When the procedure returns no rows the reader is closed above as well, so
                    // that Rollback can run.
                    if ((!no_rows_returned_flag))
                    {
                        // commit transaction - all is good
                        sqlTran.Commit();

                        // Closing right after Commit means the isTrace "Closed" log appears only
                        // on success; the finally later finds the connection already closed.
                        dbConn.Close();
                        if (isTrace)
                        {
                            Log("reconcileWalletSO", "DBConnection", "Closed", System.DateTime.Now);
                        }
                        Log("reconcileWalletSO", "LOG BALANCE", functionReturnValue, System.DateTime.Now);
                        status = "success";

                    }
                    else
                    {
                        // An empty result is treated as a failed reconciliation: the transaction
                        // is undone and an operator is notified, but the method returns "error"
                        // instead of throwing.
                        sqlTran.Rollback();
                        Log("reconcileWalletSO", "ERROR-Transaction RollBack. TransimIDS : " + soRecord.MapToTrans.Trim(), "No rows returned", System.DateTime.Now);

                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back-MerchantToWallet Reconciliation";
                        mn.body = "No rows returned during MerchantToWallet Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim();
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;

                        string respNoti = pushBOModuleNotification(mn);
                        // Delivery counts as failed when the response, lower-cased and trimmed, is
                        // "false", or when the lower-cased but untrimmed response is "error". For
                        // example " FALSE " is logged as NOT NOTIFIED, while " error" with a
                        // leading space is logged as NOTIFIED. In both cases status still becomes
                        // "error".
                        if (respNoti.ToLower().Trim().Equals("false") || respNoti.ToLower().Equals("error"))
                        {
                            Log("reconcileWalletSO", "ERROR", "NOT NOTIFIED => No rows returned during MerchantToWallet Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim(), System.DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileWalletSO", "ERROR", "NOTIFIED => No rows returned during MerchantToWallet Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim(), System.DateTime.Now);
                        }

                        status = "error";


                    }

                }
                catch (Exception ex)
                {
                    // The rollback and its notification get their own try because Rollback can
                    // itself throw, for example when the connection has already dropped; that
                    // second failure is handled by the ex2 branch instead of escaping.
                    try
                    {



                        sqlTran.Rollback();
                        dbConn.Close();
                        Log("reconcileWalletSO", "ERROR-Transaction RollBack. TranSimIDs Number : " + soRecord.MapToTrans.Trim(), "Exception Message : " + ex.Message, System.DateTime.Now);


                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back-MerchantToWallet Reconciliation";
                        mn.body = "Exception occurred during MerchantToWallet Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim();
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;

                        string respNoti = pushBOModuleNotification(mn);
                        if (respNoti.ToLower().Trim().Equals("false") || respNoti.ToLower().Equals("error"))
                        {
                            Log("reconcileWalletSO", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToWallet Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), System.DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileWalletSO", "ERROR", "NOTIFIED => Exception occurred during MerchantToWallet Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), System.DateTime.Now);
                        }

                        status = "error";

                    }
                    catch (Exception ex2)
                    {
                        // Reached when the block above throws, whether from Rollback or from the
                        // first notification; the connection is closed without another rollback
                        // attempt.
                        dbConn.Close();

                        Log("reconcileWalletSO", "ERROR-Could Not Roll Back Transaction, TranSimIDs Number : " + soRecord.MapToTrans.Trim(), "Exception Message : " + ex2.Message, System.DateTime.Now);


                        // The notification body carries the original exception ex, while the log
                        // line above carries the rollback failure ex2, so the two records describe
                        // different errors.
                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back-MerchantToWallet Reconciliation";
                        mn.body = "Exception occurred during MerchantToWallet Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim();
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;

                        string respNoti = pushBOModuleNotification(mn);
                        if (respNoti.ToLower().Trim().Equals("false") || respNoti.ToLower().Equals("error"))
                        {
                            Log("reconcileWalletSO", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToWallet Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), System.DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileWalletSO", "ERROR", "NOTIFIED => Exception occurred during Exception occurred during MerchantToWallet Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), System.DateTime.Now);
                        }

                        status = "error";

                    }

                }

                // By this point status is either "success" or "error", because every path through
                // the inner try and its catch assigns one of them.
                Log("reconcileWalletSO", "END", "Update Status : " + status, System.DateTime.Now);

                return status;


            }
            catch (System.Exception ex)
            {
                // Reached by failures that the inner handlers do not absorb, such as a failed Open
                // or BeginTransaction or an exception thrown inside the ex2 branch; no
                // notification is sent from here.
                Log("reconcileWalletSO", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);

                return "error";

            }
            finally
            {

                // The finally closes the connection on any path that left it open, including the
                // outer-catch path, where no Close ran.
                if ((dbConn != null))
                {
                    if (dbConn.State == ConnectionState.Open)
                    {
                        dbConn.Close();

                    }
                }

            }
        }
        /// <summary>
        /// Follows the same transaction, commit, rollback and notification flow as
        /// reconcileWalletSO, but calls the reconcileSO procedure with only the trimmed tranSimIDs
        /// and labels its notifications MerchantToIxririo. It returns "success" after a commit and
        /// "error" otherwise. A null tranSimIDs passes the START log, then throws at Trim inside
        /// the inner try, which sends the call down the rollback path.
        /// </summary>
        public string reconcileStandingOrder(string tranSimIDs)
        {
            SqlCommand cmd = null;
            SqlConnection dbConn = null;


            SqlTransaction sqlTran = null;
            bool no_rows_returned_flag = false;


            try
            {
                string status = "";
                Log("reconcileStandingOrder", "START", "Parameters : tranSimIDs:" + tranSimIDs, System.DateTime.Now);




                dbConn = new SqlConnection(conString);


                if (dbConn != null)
                {
                    if (dbConn.State == ConnectionState.Open)
                    {
                        dbConn.Close();

                    }
                }
                if (isTrace)
                {
                    Log("reconcileStandingOrder", "DBConnection", "Opened", System.DateTime.Now);

                    dbConn.Open();
                }
                else
                {
                    dbConn.Open();
                }

                cmd = dbConn.CreateCommand();
                sqlTran = dbConn.BeginTransaction("reconcileStandingOrder");

                //command object
                cmd.Connection = dbConn; // dbConnection
                cmd.Transaction = sqlTran;

                string functionReturnValue = "";
                try
                {
                    cmd.CommandText = "reconcileSO";
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Clear();
                    // Only this parameter value is trimmed; the log lines and notification texts
                    // below use tranSimIDs exactly as passed in.
                    cmd.Parameters.AddWithValue("@TranSimIDS", tranSimIDs.Trim());

                    // As in reconcileWalletSO, an empty first result set leads to rollback, and
                    // the first column of the first row is used only for the LOG BALANCE entry.
                    SqlDataReader dr = cmd.ExecuteReader();
                    if ((!dr.HasRows))
                    {
                        no_rows_returned_flag = true;
                        dr.Close();
                    }
                    else
                    {
                        dr.Read();
                        functionReturnValue = ((dr[0] == DBNull.Value) ? "" : dr[0].ToString());
                        dr.Close();

                    }

                    if ((!no_rows_returned_flag))
                    {
                        // commit transaction - all is good
                        sqlTran.Commit();

                        dbConn.Close();
                        if (isTrace)
                        {
                            Log("reconcileStandingOrder", "DBConnection", "Closed", System.DateTime.Now);
                        }
                        Log("reconcileStandingOrder", "LOG BALANCE", functionReturnValue, System.DateTime.Now);
                        status = "success";

                    }
                    else
                    {
                        // An empty result counts as a failed reconciliation: the method rolls
                        // back, logs, notifies and returns "error".
                        sqlTran.Rollback();
                        Log("reconcileStandingOrder", "ERROR-Transaction RollBack. TransimIDS : " + tranSimIDs, "No rows returned", System.DateTime.Now);

                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        mn.body = "No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + tranSimIDs;
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;

                        string respNoti = pushBOModuleNotification(mn);
                        // Same delivery check as in reconcileWalletSO: a trimmed "false" or an
                        // untrimmed "error" is logged as NOT NOTIFIED, and either way the method
                        // still returns "error".
                        if (respNoti.ToLower().Trim().Equals("false") || respNoti.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + tranSimIDs, System.DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + tranSimIDs, System.DateTime.Now);
                        }

                        status = "error";


                    }

                }
                catch (Exception ex)
                {
                    // Rollback can throw, for instance after a broken connection; that case falls
                    // to the ex2 handler, which closes the connection without retrying the
                    // rollback.
                    try
                    {



                        sqlTran.Rollback();
                        dbConn.Close();
                        Log("reconcileStandingOrder", "ERROR-Transaction RollBack. TranSimIDs Number : " + tranSimIDs, "Exception Message : " + ex.Message, System.DateTime.Now);


                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        mn.body = "Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs;
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;

                        string respNoti = pushBOModuleNotification(mn);
                        if (respNoti.ToLower().Trim().Equals("false") || respNoti.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs, System.DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs, System.DateTime.Now);
                        }

                        status = "error";

                    }
                    catch (Exception ex2)
                    {
                        dbConn.Close();

                        Log("reconcileStandingOrder", "ERROR-Could Not Roll Back Transaction, TranSimIDs Number : " + tranSimIDs, "Exception Message : " + ex2.Message, System.DateTime.Now);


                        // The body reports ex, the procedure failure, while the log line above
                        // reports ex2, the rollback failure.
                        ModuleNotification mn = new ModuleNotification();
                        mn.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        mn.body = "Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs;
                        mn.date = DateTime.Now;
                        mn.module_name = "RECONCILIATION";
                        mn.priority = 1;

                        string respNoti = pushBOModuleNotification(mn);
                        if (respNoti.ToLower().Trim().Equals("false") || respNoti.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs, System.DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => Exception occurred during Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + tranSimIDs, System.DateTime.Now);
                        }

                        status = "error";


                    }

                }

                Log("reconcileStandingOrder", "END", "Update Status : " + status, System.DateTime.Now);

                return status;


            }
            catch (System.Exception ex)
            {
                // Covers failures outside the inner handlers, such as Open or BeginTransaction
                // failing; it returns "error" without notifying anyone.
                Log("reconcileStandingOrder", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);

                return "error";

            }
            finally
            {

                if ((dbConn != null))
                {
                    if (dbConn.State == ConnectionState.Open)
                    {
                        dbConn.Close();

                    }
                }

            }
        }
        /// <summary>
        /// Calls the GetSOPaymentDetails procedure for one standing order, given an identifier
        /// value and its type, and maps every returned row to an SOPaymentDetail. It returns an
        /// empty list when there are no rows and null when anything throws, including a failure
        /// while preparing the merchant logo.
        /// </summary>
        public List<SOPaymentDetail> getSOPaymentDetails(string SOIdentifierValue, string SOIdentifierType, string date)
        {
            SOPaymentDetail sOPaymentDetail = null;
            List<SOPaymentDetail> sOPaymentDetails = null;

            SqlCommand cmd = null;
            SqlConnection dbConn = null;


            SqlDataReader dr = null;
            AESEncDecryption aesSecMan = new AESEncDecryption();

            try
            {
                Log("getSOPaymentDetails", "START", "No Parameters", System.DateTime.Now);

                dbConn = new SqlConnection(conString);


                cmd = new SqlCommand();
                sOPaymentDetails = new List<SOPaymentDetail>();



                //command object
                cmd.Connection = dbConn; // dbConnection
                if ((dbConn != null))
                {
                    if (dbConn.State == ConnectionState.Open)
                    {
                        dbConn.Close();

                    }
                }
                if (isTrace)
                {
                    Log("getSOPaymentDetails", "DBConnection", "Opened", System.DateTime.Now);

                    dbConn.Open();
                }
                else
                {
                    dbConn.Open();
                }

                cmd.CommandText = "GetSOPaymentDetails";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@SOIdentifierValue", SOIdentifierValue);
                cmd.Parameters.AddWithValue("@SOIdentifierType", SOIdentifierType);



                // Both branches bind a string, so the procedure always receives @CurrentDate; a
                // null or empty date arrives as an empty string, not as NULL.
                if (!string.IsNullOrEmpty(date))
                {
                    cmd.Parameters.AddWithValue("@CurrentDate", date);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@CurrentDate", "");
                }


                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    string imgUrl = "";
                    // i counts rows read, so the logo work runs only for the first row. imgUrl
                    // from that row is reused for every later row, so all rows carry the first
                    // row's merchant logo path even if their MerchantID differs.
                    int i = 0;

                    while (dr.Read())
                    {
                        if (i == 0)
                        {
                            string merchantID = (dr["MerchantID"] == DBNull.Value) ? "" : dr["MerchantID"].ToString();
                            string logoBlob = (dr["ImageUrl"] == DBNull.Value) ? "" : dr["ImageUrl"].ToString();

                            // If the download fails, pic is null, nothing is saved, and the rows
                            // point at a logo file that does not exist.
                            byte[] pic = this.ExportFromContainer(logoBlob);

                            // Logos are cached in a MerchantsImage folder beside the running
                            // executable; CreateDirectory does nothing when the folder already
                            // exists.
                            string exepath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                            string folderPath = exepath + "\\MerchantsImage";
                            Directory.CreateDirectory(folderPath);

                            // The blob is downloaded on every call, but a file is written only
                            // when none exists yet for this merchant, so an existing cached file
                            // is kept as it is.
                            if (pic != null && !System.IO.File.Exists(folderPath + "\\" + "MerchantID" + merchantID + ".jpeg"))
                            {
                                MemoryStream m = new MemoryStream(pic);
                                // Image.FromStream throws on bytes that are not a readable image,
                                // and that exception sends the whole method to its null return.
                                Image im = Image.FromStream(m);

                                //convert to circle
                                var im2 = ClipToCircle(im, new PointF(im.Width / 2, im.Height / 2), im.Width / 2, Color.White);
                                // Save a JPEG
                                im2.Save(folderPath + "\\" + "MerchantID" + merchantID + ".jpeg", System.Drawing.Imaging.ImageFormat.Jpeg);

                            }

                            // The path is built from the literal "MerchantID" plus the ID.
                            // MerchantID 42 gives MerchantsImage\MerchantID42.jpeg, and an empty
                            // MerchantID gives MerchantsImage\MerchantID.jpeg.
                            imgUrl = folderPath + "\\" + "MerchantID" + merchantID + ".jpeg";
                        }
                        i++;

                        sOPaymentDetail = new SOPaymentDetail();

                        sOPaymentDetail.Amount = (dr["Amount"] == DBNull.Value) ? "" : dr["Amount"].ToString();
                        sOPaymentDetail.BankName = (dr["BankName"] == DBNull.Value) ? "" : dr["BankName"].ToString();
                        sOPaymentDetail.BeneficiaryIBAN = (dr["BeneficiaryIBAN"] == DBNull.Value) ? "" : dr["BeneficiaryIBAN"].ToString();
                        sOPaymentDetail.BeneficiaryName = (dr["BeneficiaryName"] == DBNull.Value) ? "" : dr["BeneficiaryName"].ToString();
                        // Most columns stay as text, with NULL becoming ""; only CommissionValue,
                        // GrossAmount and NetAmount are parsed to decimal, with NULL becoming 0.
                        sOPaymentDetail.CommissionValue = (dr["CommissionValue"] == DBNull.Value) ? 0 : decimal.Parse(dr["CommissionValue"].ToString());
                        sOPaymentDetail.DateTime = (dr["DateTime"] == DBNull.Value) ? "" : dr["DateTime"].ToString();
                        sOPaymentDetail.GrossAmount = (dr["GrossAmount"] == DBNull.Value) ? 0 : decimal.Parse(dr["GrossAmount"].ToString());
                        sOPaymentDetail.ImageURL = imgUrl;
                        sOPaymentDetail.MerchantID = (dr["MerchantID"] == DBNull.Value) ? "" : dr["MerchantID"].ToString();
                        sOPaymentDetail.MerchantName = (dr["MerchantName"] == DBNull.Value) ? "" : dr["MerchantName"].ToString();
                        sOPaymentDetail.NetAmount = (dr["NetAmount"] == DBNull.Value) ? 0 : decimal.Parse(dr["NetAmount"].ToString());
                        sOPaymentDetail.PaymentMode = (dr["PaymentMode"] == DBNull.Value) ? "" : dr["PaymentMode"].ToString();
                        sOPaymentDetail.SOReference = (dr["SOReference"] == DBNull.Value) ? "" : dr["SOReference"].ToString();
                        sOPaymentDetail.Tips = (dr["Tips"] == DBNull.Value) ? "" : dr["Tips"].ToString();
                        sOPaymentDetail.TranDateTime = (dr["TranDateTime"] == DBNull.Value) ? "" : dr["TranDateTime"].ToString();
                        sOPaymentDetail.TranID = (dr["TranID"] == DBNull.Value) ? "" : dr["TranID"].ToString();
                        sOPaymentDetail.TranSimID = (dr["TranSimID"] == DBNull.Value) ? "" : dr["TranSimID"].ToString();

                        sOPaymentDetail.AdditionalInfo = (dr["AdditionalInfo"] == DBNull.Value) ? "" : dr["AdditionalInfo"].ToString();
                        sOPaymentDetail.MerchantEmail = (dr["MerchantEmail"] == DBNull.Value) ? "" : dr["MerchantEmail"].ToString();
                        sOPaymentDetail.NbrOfTransactions = (dr["NbrOfTransactions"] == DBNull.Value) ? "" : dr["NbrOfTransactions"].ToString();
                        sOPaymentDetail.Currency = (dr["Currency"] == DBNull.Value) ? "" : dr["Currency"].ToString();
                        sOPaymentDetail.Branch = (dr["Branch"] == DBNull.Value) ? "" : dr["Branch"].ToString();
                        sOPaymentDetail.MerchantUser = (dr["MerchantUser"] == DBNull.Value) ? "" : dr["MerchantUser"].ToString();
                        sOPaymentDetail.MerchantUserType = (dr["MerchantUserType"] == DBNull.Value) ? "" : dr["MerchantUserType"].ToString();

                        sOPaymentDetail.commission = (dr["commission"] == DBNull.Value) ? "" : dr["commission"].ToString();
                        sOPaymentDetail.type = (dr["type"] == DBNull.Value) ? "" : dr["type"].ToString();
                        sOPaymentDetail.SenderName = (dr["senderName"] == DBNull.Value) ? "" : dr["senderName"].ToString();
                        // The sender phone passes through AesDecryptString with a fixed key; a
                        // NULL skips the call and becomes "".
                        sOPaymentDetail.SenderPhone = (dr["senderPhone"] == DBNull.Value) ? "" : aesSecMan.AesDecryptString(dr["senderPhone"].ToString(), "<PHONE_ENCRYPTION_KEY>");
                        sOPaymentDetail.ReasonForTransfer = (dr["ReasonForTransfer"] == DBNull.Value) ? "" : dr["ReasonForTransfer"].ToString();
                        sOPaymentDetail.ReceiverName = (dr["ReceiverName"] == DBNull.Value) ? "" : dr["ReceiverName"].ToString();
                        sOPaymentDetail.ReferenceNo = (dr["ReferenceNo"] == DBNull.Value) ? "" : dr["ReferenceNo"].ToString();

                        sOPaymentDetail.ReportType = (dr["ReportType"] == DBNull.Value) ? "" : dr["ReportType"].ToString();

                        sOPaymentDetail.Fee = (dr["Fee"] == DBNull.Value) ? "" : dr["Fee"].ToString();
                        // Rate is the one text field whose NULL default is "0" rather than "".
                        sOPaymentDetail.Rate = (dr["Rate"] == DBNull.Value) ? "0" : dr["Rate"].ToString();

                        sOPaymentDetail.CustomerName = (dr["CustomerName"] == DBNull.Value) ? "" : dr["CustomerName"].ToString();
                        sOPaymentDetail.CustomerSurname = (dr["CustomerSurname"] == DBNull.Value) ? "" : dr["CustomerSurname"].ToString();

                        sOPaymentDetail.AuthenticationCode = (dr["AuthenticationCode"] == DBNull.Value) ? "" : dr["AuthenticationCode"].ToString();
                        sOPaymentDetail.AuthCodeColumnVisibility = (dr["AuthCodeColumnVisibility"] == DBNull.Value) ? "" : dr["AuthCodeColumnVisibility"].ToString();



                        // These fields are not read from the result set; every row gets "" for
                        // them.
                        sOPaymentDetail.CustomerID = "";
                        sOPaymentDetail.PAAmount = "";
                        sOPaymentDetail.PAClass = "";
                        sOPaymentDetail.PAEvent = "";
                        sOPaymentDetail.PAQuantity = "";
                        sOPaymentDetail.PAStudentFLName = "";


                        sOPaymentDetail.GTCStudentName = "";
                        sOPaymentDetail.GTCACCAPaper = "";


                        sOPaymentDetail.GCSStudentName = "";
                        sOPaymentDetail.GCSSchool = "";
                        sOPaymentDetail.GCSAccountCode = "";
                        sOPaymentDetails.Add(sOPaymentDetail);
                    }
                }

                // With no rows, the method still reaches this point and returns the empty list
                // created above, not null.
                dbConn.Close();
                if (isTrace)
                {
                    Log("getSOPaymentDetails", "DBConnection", "Closed", System.DateTime.Now);
                }
                Log("getSOPaymentDetails", "END", "List size : " + sOPaymentDetails.Count, System.DateTime.Now);
                return sOPaymentDetails;


            }
            catch (System.Exception ex)
            {
                Log("getSOPaymentDetails", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);

                return null;

            }
            finally
            {
                if ((dbConn != null))
                {
                    if (dbConn.State == ConnectionState.Open)
                    {
                        dbConn.Close();

                    }
                }

            }
        }
        /// <summary>
        /// Downloads one blob, named as "container/path", into a byte array. A value with no '/'
        /// returns null without an END log. Any exception, including a missing blob or a null Blob,
        /// is logged and returns null.
        /// </summary>
        public byte[] ExportFromContainer(string Blob)
        {
            try
            {
                Log("ExportFromContainer", "START", "Parameters: ImageUrl: " + Blob, System.DateTime.Now);

                byte[] data = null;

                // The value is split only at the first '/': "logos/m/7.png" gives container
                // "logos" and blob name "m/7.png".
                string[] spl = Blob.Split(new Char[] { '/' }, 2);

                if (spl.Count() == 2)
                {
                    // The token from GetActiveSASToken, with every occurrence of the container
                    // name removed, becomes the client's base URI. A null token throws at Replace,
                    // an empty one fails in the Uri constructor, and a Blob starting with '/'
                    // gives an empty container name that Replace rejects; all three end in the
                    // catch.
                    string key = GetActiveSASToken();
                    key = key.Replace(spl[0], "");
                    CloudBlobClient blobClient = new CloudBlobClient(new Uri(key));

                    CloudBlobContainer container = blobClient.GetContainerReference(spl[0]);
                    CloudBlob blob = container.GetBlobReference(spl[1]);

                    // CreateIfNotExists sends a request that creates the container when it does
                    // not exist, before the download is attempted.
                    blob.Container.CreateIfNotExists();

                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        // The whole blob is buffered in memory, then ToArray copies it into the
                        // returned array.
                        blob.DownloadToStream(memoryStream);
                        data = memoryStream.ToArray();
                    }

                    Log("ExportFromContainer", "END", "retrun Picture.", System.DateTime.Now);

                    return data;
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                Log("ExportFromContainer", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);

                return null;

            }
        }
        /// <summary>
        /// Fetches one token string from Blob_SAS_Tokens, limited to rows marked Active for System
        /// "BO" and sorted descending by the first selected column. It returns "" when no row
        /// matches or the column is NULL, and null when the query throws; ExportFromContainer turns
        /// either case into its own null return.
        /// </summary>
        private string GetActiveSASToken()
        {
            string token = string.Empty;

            SqlConnection dbConnection = new SqlConnection(conString);

            try
            {

                if ((dbConnection != null))
                {
                    if (dbConnection.State == ConnectionState.Open)
                    {
                        dbConnection.Close();

                    }
                }

                dbConnection.Open();


                if ((dbConnection != null))
                {
                    if (dbConnection.State == ConnectionState.Open)
                    {
                        string sqlQuery = " select Top 1.SAS_Token from Blob_SAS_Tokens where Token_Status=@Token_Status and System=@System order by 1 desc";


                        SqlCommand cmd = new SqlCommand(sqlQuery, dbConnection);

                        cmd.Parameters.Clear();
                        // Both filter values are fixed, so this method can only return tokens for
                        // the "BO" system with status "Active".
                        cmd.Parameters.AddWithValue("@Token_Status", "Active");
                        cmd.Parameters.AddWithValue("@System", "BO");

                        SqlDataReader dr = cmd.ExecuteReader();
                        // The loop keeps the last value read and leaves token as "" when no row
                        // comes back.
                        while (dr.Read())
                        {
                            token = (dr["SAS_Token"] == DBNull.Value) ? "" : dr["SAS_Token"].ToString();
                        }

                        dbConnection.Close();
                    }

                }

                return token;

            }
            catch (System.Exception ex)
            {
                Log("GetActiveSASToken", "ERROR", "Exception message : " + ex.Message, System.DateTime.Now);

                return null;

            }
            finally
            {
                // No null test is needed here, because dbConnection is assigned before the try and
                // can never be null at this point.
                if (dbConnection.State == ConnectionState.Open)
                {
                    dbConnection.Close();
                }
            }
        }
        /// <summary>
        /// Returns a new image with the same size and pixel format, in which only the disk of the
        /// given center and radius shows the source; everything outside it is filled with
        /// backGround. The caller passes center (Width/2, Height/2) and radius Width/2 with integer
        /// division, so a 301x301 logo gets center (150,150) and radius 150, and the disk spans
        /// pixels 0 to 299, leaving the last column and row in the background colour. For a 200x100
        /// image the disk's top and bottom fall outside the bitmap and are cut off.
        /// </summary>
        private Image ClipToCircle(Image srcImage, PointF center, float radius, Color backGround)
        {
            Image dstImage = new Bitmap(srcImage.Width, srcImage.Height, srcImage.PixelFormat);
            // An indexed pixel format, common in GIF and 8-bit PNG files, makes Graphics.FromImage
            // throw, and the caller's catch turns that into a null result.
            using (Graphics g = Graphics.FromImage(dstImage))
            {
                var r = new RectangleF(center.X - radius, center.Y - radius, radius * 2, radius * 2);
                // The background is painted over the whole bitmap first, and the clip is set
                // afterwards, so the clip limits only the DrawImage call and the corners keep the
                // background colour.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Brush b = new SolidBrush(backGround))
                {
                    g.FillRectangle(b, 0, 0, dstImage.Width, dstImage.Height);
                }

                var path = new GraphicsPath();
                // A square bounding rectangle makes the ellipse a circle of the given radius.
                path.AddEllipse(r);
                g.SetClip(path);
                g.DrawImage(srcImage, 0, 0);
            }

            return dstImage;
        }
    }
}

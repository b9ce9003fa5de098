/*
 * Writes log entries to a database table with a dated text-file fallback, and reads standing
 * orders, merchant payment records and three kinds of configuration from SQL Server into model
 * objects. Every reader method follows the same sequence: it logs START, opens a fresh connection
 * from conString, runs one query or stored procedure, maps each row with DBNull replaced by a
 * default, closes the connection, logs END and returns the result. Any exception is logged as
 * ERROR and becomes a null return, and a finally block closes the connection if it is still open.
 * Log uses its own connection from LogConString and falls back to logTextFile, retrying up to
 * three times, when the insert fails. The isTrace flag adds DBConnection entries and, in
 * getMerchantPaymentsHistory, a JSON dump of the result.
 */
using elriDor.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;
using System.Web.Script.Serialization;

namespace elriDor
{
    partial class Global
    {
        //############# GENRAL FUNCTIONS ################

        public void Log(String eventName, String eventType, String description, DateTime date)
        {
            // Log inserts one row into SOExec_Logs tagged with this instance's srvName. It does
            // not throw to the caller, because every failure path ends in the text-file fallback,
            // which catches its own exceptions, and the finally block only checks State before
            // closing.
            SqlCommand command = null;
            SqlConnection sConnection = null;
            try
            {

                // LogConString is a separate field from the conString used by the reader methods,
                // so log rows and business data are reached through different connection settings.
                sConnection = new SqlConnection(LogConString);
                command = new SqlCommand();
                String query = "insert into SOExec_Logs (srv_Name,eventName,eventType,description,date) values " +
                    "(@srv_Name,@eventName,@eventType,@description,@date) ";

                command.CommandText = query;
                command.Connection = sConnection;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@srv_Name", this.srvName);
                command.Parameters.AddWithValue("@eventName", eventName);
                command.Parameters.AddWithValue("@eventType", eventType);
                command.Parameters.AddWithValue("@description", description);
                // The date is stored as a 17-digit text stamp running from year to milliseconds;
                // getPendingStandingOrders parses DateCreated with the same yyyyMMddHHmmssfff
                // pattern.
                command.Parameters.AddWithValue("@date", date.ToString("yyyyMMddHHmmssfff"));
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
                sConnection.Open();
                // ExecuteNonQuery returns the number of rows affected, and for this single-row
                // insert any count other than 1 is treated as a failed write.
                int queryResult = command.ExecuteNonQuery();
                sConnection.Close();
                if (queryResult != 1)
                {
                    // logTextFile returns true on failure, so redo stays true only while writes
                    // fail. The loop stops after the first success or after three attempts, and
                    // the entry is lost if all three fail.
                    Boolean redo = true;
                    for (int tries = 0; redo && tries < 3; tries++)
                    {
                        redo = logTextFile(eventName, eventType, description, date);
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is written to the text file first, in a single attempt, so the
                // file records why the database write did not happen. The original entry then gets
                // up to three attempts of its own.
                logTextFile("ERROR", "Exception in LogService Function", ex.Message, DateTime.Now);
                Boolean redo = true;
                for (int tries = 0; redo && tries < 3; tries++)
                {
                    redo = logTextFile(eventName, eventType, description, date);
                }
            }
            finally
            {
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
            }
        }
        public Boolean logTextFile(String eventName, String eventType, String description, DateTime date)
        {
            // logTextFile appends one line to a text file under the executable's folder and
            // reports the outcome inverted: false means the line was written and true means the
            // write failed. Callers use the result directly as a retry flag. It never throws,
            // since every exception is caught and turned into true.
            FileStream txtFile = null;
            try
            {
                String executePath = Path.GetDirectoryName(Application.ExecutablePath);
                // The folder path comes from the current clock, not from the date argument, so an
                // entry is filed under the day it is written. For example, a write on the 7th of a
                // month goes to SOExec_Logs, then the year, month and 07 folders, in 07.txt, even
                // when the event date belongs to the previous day.
                String logPath = executePath + "/SOExec_Logs/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd");
                // CreateDirectory builds every missing level of the path and does nothing when the
                // path already exists, so calling it on each write raises no error.
                Directory.CreateDirectory(logPath);
                String filePath = logPath + "/" + DateTime.Now.ToString("dd") + ".txt";
                // FileMode.Append creates the file when it is absent and writes at its end, so all
                // entries from the same day accumulate in one file.
                txtFile = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                StringBuilder sb = new StringBuilder();
                // The date argument is appended with its default ToString format, which follows
                // the current culture, unlike the fixed pattern used for the database row.
                sb.Append("eventName : ").Append(eventName).Append(", eventType : ").Append(eventType).Append(", description : \"").Append(description).Append("\", date : ").Append(date);
                StreamWriter sw = new StreamWriter(txtFile);
                sw.WriteLine(sb.ToString());
                // Closing the StreamWriter flushes the line and also closes txtFile. The Close in
                // finally handles the case where an exception happened before this point.
                sw.Close();

                return false;
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                if (txtFile != null)
                {
                    txtFile.Close();
                }
            }
        }

        public List<StandingOrder> getPendingStandingOrders()
        {
            // getPendingStandingOrders runs the GetPendingStandingOrders stored procedure without
            // parameters and maps each row to a StandingOrder. A null result means an exception
            // was logged, while an empty list means the procedure returned no rows, so callers
            // must tell the two apart.
            StandingOrder standingOrder = null;
            List<StandingOrder> standingOrderList = null;
            SqlCommand command = null;
            SqlConnection sConnection = null;
            SqlDataReader dr = null;
            AESEncDecryption aesEnc = new AESEncDecryption();
            try
            {
                Log("getPendingStandingOrders", "START", "No Parameters", DateTime.Now);
                sConnection = new SqlConnection(conString);
                command = new SqlCommand();

                standingOrderList = new List<StandingOrder>();
                command.Connection = sConnection;

                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
                // With isTrace on, the Opened entry is written just before Open runs, so it
                // records the attempt rather than a confirmed open. A failing Open still goes to
                // the catch block.
                if (isTrace)
                {
                    Log("getPendingStandingOrders", "DBConnection", "Opened", DateTime.Now);
                    sConnection.Open();
                }
                else
                {
                    sConnection.Open();
                }



                // With CommandType.StoredProcedure, CommandText is taken as a procedure name
                // rather than SQL text.
                String query = "GetPendingStandingOrders";
                command.CommandText = query;
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Clear();
                dr = command.ExecuteReader();
                // HasRows only guards the loop; on an empty result Read would return false at once
                // and give the same empty list.
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        standingOrder = new StandingOrder();
                        // Each column falls back to a default on DBNull, but non-null values go
                        // through int.Parse, decimal.Parse or bool.Parse. A single unparsable
                        // value aborts the whole read and makes the method return null; it does
                        // not skip just that row.
                        standingOrder.MerchantID = dr["MerchantID"] == DBNull.Value ? 0 : int.Parse(dr["MerchantID"].ToString());
                        standingOrder.ID = dr["ID"] == DBNull.Value ? 0 : int.Parse(dr["ID"].ToString());
                        standingOrder.MerchantSOID = dr["MerchantSOID"] == DBNull.Value ? 0 : int.Parse(dr["MerchantSOID"].ToString());
                        standingOrder.IBAN = dr["IBAN"] == DBNull.Value ? "" : dr["IBAN"].ToString();
                        standingOrder.SOType = dr["SOType"] == DBNull.Value ? "" : dr["SOType"].ToString();
                        standingOrder.TotalAmount = dr["TotalAmount"] == DBNull.Value ? 0 : decimal.Parse(dr["TotalAmount"].ToString());
                        standingOrder.TotalFee = dr["TotalFee"] == DBNull.Value ? 0 : decimal.Parse(dr["TotalFee"].ToString());
                        standingOrder.TotalNbrOfRecords = dr["TotalNbrOfRecords"] == DBNull.Value ? 0 : int.Parse(dr["TotalNbrOfRecords"].ToString());
                        standingOrder.MapToTrans = dr["MapToTrans"] == DBNull.Value ? "" : dr["MapToTrans"].ToString();
                        standingOrder.XLSFilePath = dr["XLSFilePath"] == DBNull.Value ? "" : dr["XLSFilePath"].ToString();
                        // DateCreated maps both DBNull and an empty string to DateTime.MinValue.
                        // Otherwise the text must be exactly 17 digits in yyyyMMddHHmmssfff form;
                        // for example, a value ending in 153045123 parses to 15:30:45.123.
                        standingOrder.DateCreated = dr["DateCreated"] == DBNull.Value ? DateTime.MinValue : dr["DateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["DateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        // bool.Parse accepts the text True or False, which is how a SQL bit value
                        // converts with ToString; text such as 1 would throw here.
                        standingOrder.IsExecuted = dr["IsExecuted"] == DBNull.Value ? false : bool.Parse(dr["IsExecuted"].ToString());
                        standingOrder.SOUniqueNumber = dr["SOUniqueNumber"] == DBNull.Value ? "" : dr["SOUniqueNumber"].ToString();
                        standingOrder.PaymentId = dr["PaymentId"] == DBNull.Value ? "" : dr["PaymentId"].ToString();
                        standingOrder.PaymentStatus = dr["PaymentStatus"] == DBNull.Value ? "" : dr["PaymentStatus"].ToString();

                        standingOrderList.Add(standingOrder);




                    }
                }

                // The read connection is closed before the END entry, so it is not held open while
                // Log opens its own logging connection.
                sConnection.Close();
                if (isTrace)
                {
                    Log("getPendingStandingOrders", "DBConnection", "Closed", DateTime.Now);

                }
                Log("getPendingStandingOrders", "END", "List size : " + standingOrderList.Count, DateTime.Now);
                return standingOrderList;

            }
            catch (Exception ex)
            {
                Log("getPendingStandingOrders", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                // On the exception path this closes the connection; on success it is already
                // closed and the State check skips it.
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
            }

        }
        public List<SOPaymentRecord> getMerchantPaymentsHistory(String SOType)
        {
            // getMerchantPaymentsHistory runs the GetMerchantPaymentsHistory stored procedure
            // filtered by SOType and builds one SOPaymentRecord per row. Each record mixes
            // database columns, decrypted values and fixed values set in this loop.
            SOPaymentRecord standingOrder = null;
            List<SOPaymentRecord> standingOrderList = null;
            SqlCommand command = null;
            SqlConnection sConnection = null;
            SqlDataReader dr = null;
            AESEncDecryption aesEnc = new AESEncDecryption();
            try
            {
                Log("getMerchantPaymentsHistory", "START", "SOType : " + SOType, DateTime.Now);
                sConnection = new SqlConnection(conString);
                command = new SqlCommand();

                standingOrderList = new List<SOPaymentRecord>();
                command.Connection = sConnection;

                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
                if (isTrace)
                {
                    Log("getMerchantPaymentsHistory", "DBConnection", "Opened", DateTime.Now);
                    sConnection.Open();
                }
                else
                {
                    sConnection.Open();
                }



                String query = "GetMerchantPaymentsHistory";
                command.CommandText = query;
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Clear();
                // AddWithValue infers the parameter type from the .NET value. A null SOType gives
                // a parameter with a null Value, which SqlClient treats as not supplied, so the
                // call fails and the method returns null.
                command.Parameters.AddWithValue("@SOType", SOType);
                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        standingOrder = new SOPaymentRecord();
                        standingOrder.MerchantID = dr["MerchantID"] == DBNull.Value ? 0 : int.Parse(dr["MerchantID"].ToString());
                        standingOrder.SOID = dr["SOID"] == DBNull.Value ? 0 : int.Parse(dr["SOID"].ToString());
                        // Amount keeps the raw text of CrAmount, whereas Commission, Tips and the
                        // other money columns are parsed to decimal.
                        standingOrder.Amount = dr["CrAmount"] == DBNull.Value ? "" : dr["CrAmount"].ToString();
                        // The iban column holds ciphertext that is decrypted row by row before it
                        // becomes BeneficiaryAccount. Any exception from AesDecryptString ends the
                        // whole read with a null result.
                        standingOrder.BeneficiaryAccount = aesEnc.AesDecryptString(dr["iban"] == DBNull.Value ? "" : dr["iban"].ToString(), "IBAN_KEY_PLCHLDR");
                        standingOrder.BeneficiaryBank = dr["BIC"] == DBNull.Value ? "" : dr["BIC"].ToString();
                        standingOrder.BeneficiaryName = dr["Name"] == DBNull.Value ? "" : dr["Name"].ToString();
                        // ChargingOption is not read from the row; every record gets OUR.
                        standingOrder.ChargingOption = "OUR";
                        standingOrder.Country = dr["country"] == DBNull.Value ? "" : dr["country"].ToString();
                        standingOrder.Currency = dr["currency"] == DBNull.Value ? "" : dr["currency"].ToString();
                        standingOrder.Commission = dr["commission"] == DBNull.Value ? 0 : decimal.Parse(dr["commission"].ToString());
                        standingOrder.Tips = dr["Tips"] == DBNull.Value ? 0 : decimal.Parse(dr["Tips"].ToString());
                        standingOrder.RealCommission = dr["RealCommission"] == DBNull.Value ? 0 : decimal.Parse(dr["RealCommission"].ToString());
                        standingOrder.CommissionLimit = dr["CommissionLimit"] == DBNull.Value ? 0 : decimal.Parse(dr["CommissionLimit"].ToString());
                        // These date and text columns stay null on DBNull rather than empty,
                        // unlike most string columns here, so consumers must null-check them.
                        standingOrder.AgreementEffectDate = dr["AgreementEffectDate"] == DBNull.Value ? null : dr["AgreementEffectDate"].ToString();
                        standingOrder.CommissionExpiryDate = dr["CommissionExpiryDate"] == DBNull.Value ? null : dr["CommissionExpiryDate"].ToString();
                        standingOrder.CommissionAgreementEffectDate = dr["CommissionAgreementEffectDate"] == DBNull.Value ? null : dr["CommissionAgreementEffectDate"].ToString();
                        standingOrder.TranType = dr["TranType"] == DBNull.Value ? null : dr["TranType"].ToString();
                        standingOrder.SenderName = dr["SenderName"] == DBNull.Value ? null : dr["SenderName"].ToString();
                        standingOrder.isWalletSO = dr["isWalletSO"] == DBNull.Value ? false : bool.Parse(dr["isWalletSO"].ToString());

                        // The debit account is identical for every row: IXRIRIOAccountNo is
                        // decrypted once per row and only its last 10 characters are kept. A
                        // decrypted value shorter than 10 characters makes Substring throw, and
                        // the method then returns null.
                        String AccountNo = aesEnc.AesDecryptString(IXRIRIOAccountNo, "");
                        standingOrder.DebitAccountNumber = AccountNo.Substring(AccountNo.Length - 10);

                        // ExecutionDateOfPayment is the read-time date as yyyy-MM-dd, and
                        // PurposeOfPaymentCode is fixed at 000, whatever the row contains.
                        standingOrder.ExecutionDateOfPayment = DateTime.Now.ToString("yyyy-MM-dd");
                        standingOrder.PurposeOfPaymentCode = "000";
                        standingOrder.TransactionUniqueNumber = dr["TranSimID"] == DBNull.Value ? "" : dr["TranSimID"].ToString();
                        standingOrder.PaymentDetails = dr["ReasonForTransfer"] == DBNull.Value ? null : dr["ReasonForTransfer"].ToString();
                        // BIC feeds both BeneficiaryBank and BankBIC, so the two always hold the
                        // same value.
                        standingOrder.BankBIC = dr["BIC"] == DBNull.Value ? "" : dr["BIC"].ToString();
                        standingOrder.BankName = dr["BankName"] == DBNull.Value ? "" : dr["BankName"].ToString();
                        // ReceiverPhone is also stored encrypted and is decrypted under a
                        // different key from iban.
                        standingOrder.ReceiverPhone = aesEnc.AesDecryptString(dr["ReceiverPhone"] == DBNull.Value ? "" : dr["ReceiverPhone"].ToString(), "PHONE_KEY_PLCHLD");
                        // LastSOExecutionDate uses a two-digit year, yyMMddHHmmssfff, which is 15
                        // digits long, unlike the 17-digit stamps elsewhere. A 17-digit value
                        // would fail ParseExact here and turn the whole result into null.
                        standingOrder.LastSOExecutionDate = dr["LastSOExecutionDate"] == DBNull.Value ? DateTime.MinValue : String.IsNullOrEmpty(dr["LastSOExecutionDate"].ToString()) ? DateTime.MinValue : DateTime.ParseExact(dr["LastSOExecutionDate"].ToString(), "yyMMddHHmmssfff", null);
                        standingOrder.SOMinAmount_LimitDays = dr["SOMinAmount_LimitDays"] == DBNull.Value ? 0 : int.Parse(dr["SOMinAmount_LimitDays"].ToString());
                        standingOrder.isStaticCommission = dr["isStaticCommission"] == DBNull.Value ? false : bool.Parse(dr["isStaticCommission"].ToString());
                        standingOrder.PhiloDiscount = dr["PhiloDiscount"] == DBNull.Value ? 0 : decimal.Parse(dr["PhiloDiscount"].ToString());
                        standingOrder.PhiloCardType = dr["PhiloCardType"] == DBNull.Value ? "" : dr["PhiloCardType"].ToString();
                        standingOrder.TrxDate = dr["TrxDate"] == DBNull.Value ? "" : dr["TrxDate"].ToString();
                        standingOrder.isPrepaid = dr["isPrepaid"] == DBNull.Value ? false : bool.Parse(dr["isPrepaid"].ToString());
                        standingOrder.fee = dr["Fee"] == DBNull.Value ? 0 : decimal.Parse(dr["Fee"].ToString());
                        standingOrderList.Add(standingOrder);
                    }
                }

                sConnection.Close();
                if (isTrace)
                {
                    Log("getMerchantPaymentsHistory", "DBConnection", "Closed", DateTime.Now);

                }
                // The JSON dump sits in its own try, so a serialization failure is logged and the
                // list is still returned. It runs only with isTrace on, and the list-size END
                // entry is written either way, so tracing produces two END entries.
                if (isTrace)
                {
                    try
                    {
                        Log("getMerchantPaymentsHistory", "END", "List : " + serializeToJSON(standingOrderList), DateTime.Now);

                    }
                    catch (Exception ex)
                    {

                        Log("getMerchantPaymentsHistory", "END", "Couldnt parse List: " + ex.Message, DateTime.Now);

                    }

                }
                Log("getMerchantPaymentsHistory", "END", "List size : " + standingOrderList.Count, DateTime.Now);

                return standingOrderList;

            }
            catch (Exception ex)
            {
                Log("getMerchantPaymentsHistory", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
            }

        }

        //############# DATABASE FUNCTIONS ################
        public String serializeToJSON(Object obj)
        {
            // serializeToJSON and deserializeJSON both go through the shared JSONserializer field,
            // so any settings on that instance apply to every log dump and every deserialization.
            return JSONserializer.Serialize(obj);
        }
        public T deserializeJSON<T>(String str)
        {
            T s = JSONserializer.Deserialize<T>(str);
            return s;
        }
        public SOExec_Config getSOConfig()
        {

            // getSOConfig reads the row with the highest id from SOExec_Config, so the most
            // recently inserted configuration wins. config is created before the query runs, so an
            // empty table still returns an SOExec_Config with default values; null signals only an
            // exception.
            SOExec_Config config = null;
            SqlCommand command = null;
            SqlConnection sConnection = null;
            SqlDataReader dr = null;
            try
            {
                Log("getSOConfig", "START", "No Parameters are available", DateTime.Now);
                sConnection = new SqlConnection(conString);
                command = new SqlCommand();
                config = new SOExec_Config();
                String query = "select top 1 * from SOExec_Config order by id desc";



                command.Connection = sConnection;
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
                if (isTrace)
                {
                    Log("getSOConfig", "DBConnection", "Opened", DateTime.Now);
                    sConnection.Open();
                }
                else
                {
                    sConnection.Open();
                }



                command.CommandText = query;
                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    // top 1 limits the loop to one pass; with more rows, each pass would overwrite
                    // the same config object.
                    while (dr.Read())
                    {
                        config.id = dr["id"] == DBNull.Value ? 0 : int.Parse(dr["id"].ToString());
                        // Each delay column defaults to 0 on DBNull and is otherwise parsed with
                        // int.Parse, so a non-integer value makes the method return null.
                        config.srv_EOBDMsTimeDelay = dr["srv_EOBDMsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dr["srv_EOBDMsTimeDelay"].ToString());
                        config.srv_RTMsTimeDelay = dr["srv_RTMsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dr["srv_RTMsTimeDelay"].ToString());
                        config.srv_ScheduledMsTimeDelay = dr["srv_ScheduledMsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dr["srv_ScheduledMsTimeDelay"].ToString());
                        config.srv_RecMsTimeDelay = dr["srv_RecMsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dr["srv_RecMsTimeDelay"].ToString());
                        config.srv_EOWMsTimeDelay = dr["srv_EOWMsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dr["srv_EOWMsTimeDelay"].ToString());
                        config.srv_EOMMsTimeDelay = dr["srv_EOMMsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dr["srv_EOMMsTimeDelay"].ToString());
                        config.srv_EODMsTimeDelay = dr["srv_EODMsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dr["srv_EODMsTimeDelay"].ToString());
                        // dateCreated and dateTreated use yyyyMMddHHmmss, 14 digits without
                        // milliseconds, unlike the 17-digit stamps written by Log.
                        config.dateCreated = dr["dateCreated"] == DBNull.Value ? DateTime.MinValue : dr["dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["dateCreated"].ToString(), "yyyyMMddHHmmss", null);
                        config.dateTreated = dr["dateTreated"] == DBNull.Value ? DateTime.MinValue : dr["dateTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["dateTreated"].ToString(), "yyyyMMddHHmmss", null);
                        config.srv_minutesToNotifyMaintenance = dr["srv_minutesToNotifyMaintenance"] == DBNull.Value ? 0 : int.Parse(dr["srv_minutesToNotifyMaintenance"].ToString());
                        config.srv_autoSwitch = dr["srv_autoSwitch"] == DBNull.Value ? false : bool.Parse(dr["srv_autoSwitch"].ToString());

                        // The time columns default to the text 00, and EOWDay to FRIDAY, only when
                        // the column is DBNull; an empty string in the column is kept as it is.
                        config.EOBDTime = dr["EOBDTime"] == DBNull.Value ? "00" : dr["EOBDTime"].ToString();
                        config.EOMTime = dr["EOMTime"] == DBNull.Value ? "00" : dr["EOMTime"].ToString();
                        config.EOWTime = dr["EOWTime"] == DBNull.Value ? "00" : dr["EOWTime"].ToString();
                        config.EODTime = dr["EODTime"] == DBNull.Value ? "00" : dr["EODTime"].ToString();
                        config.ScheduledTime = dr["ScheduledTime"] == DBNull.Value ? "00" : dr["ScheduledTime"].ToString();
                        config.ExtTrsfTime = dr["ExtTrsfTime"] == DBNull.Value ? "00" : dr["ExtTrsfTime"].ToString();
                        config.EOWDay = dr["EOWDay"] == DBNull.Value ? "FRIDAY" : dr["EOWDay"].ToString();
                        config.ContactPhoneNumber = dr["ContactPhoneNumber"] == DBNull.Value ? "" : dr["ContactPhoneNumber"].ToString();


                    }
                }
                sConnection.Close();
                if (isTrace)
                {
                    Log("getSOConfig", "DBConnection", "Closed", DateTime.Now);
                }
                // The whole config object is serialized into the END log entry.
                Log("getSOConfig", "END", "Returned Configuration : " + serializeToJSON(config), DateTime.Now);
                return config;

            }
            catch (Exception ex)
            {
                Log("getSOConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
            }
        }
        public SysConfig getSysConfig()
        {

            // getSysConfig follows the same pattern as getSOConfig against SysConfig. It reads the
            // newest row by id, returns a default-valued object when there is no row, and returns
            // null only on an exception.
            SysConfig config = null;
            SqlCommand command = null;
            SqlConnection sConnection = null;
            SqlDataReader dr = null;
            try
            {
                Log("getSysConfig", "START", "No Parameters are available", DateTime.Now);
                sConnection = new SqlConnection(conString);
                command = new SqlCommand();

                config = new SysConfig();

                String query = "select top 1 * from SysConfig order by id desc";



                command.Connection = sConnection;
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
                if (isTrace)
                {
                    Log("getSysConfig", "DBConnection", "Opened", DateTime.Now);
                    sConnection.Open();
                }
                else
                {
                    sConnection.Open();
                }
                command.CommandText = query;
                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        // The DBNull test reads ID and the parse reads id. SqlDataReader falls
                        // back to a case-insensitive name match, so both resolve to the same
                        // column unless the result has two columns whose names differ only in
                        // case.
                        config.ID = dr["ID"] == DBNull.Value ? 0 : int.Parse(dr["id"].ToString());
                        // The alert lists are kept as single raw strings; no splitting is done
                        // here.
                        config.mobileNbrsToAlert = dr["mobileNbrsToAlert"] == DBNull.Value ? "" : dr["mobileNbrsToAlert"].ToString();
                        config.emailsToAlert = dr["emailsToAlert"] == DBNull.Value ? "" : dr["emailsToAlert"].ToString();
                        config.ixriRioOpEmail = dr["ixriRioOpEmail"] == DBNull.Value ? "" : dr["ixriRioOpEmail"].ToString();
                        config.ixriRioITEmail = dr["ixriRioITEmail"] == DBNull.Value ? "" : dr["ixriRioITEmail"].ToString();

                    }
                }

                sConnection.Close();
                if (isTrace)
                {
                    Log("getSysConfig", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSysConfig", "END", "Returned Configuration : " + serializeToJSON(config), DateTime.Now);

                return config;
            }
            catch (Exception ex)
            {
                Log("getSysConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
            }
        }

        public SMSConfig getSMSConfig()
        {
            // getSMSConfig reads the newest SMS_Config row into an SMSConfig, including
            // SMSPassword, which is returned to the caller exactly as stored in the column.
            SMSConfig config = null;
            SqlCommand command = null;
            SqlConnection sConnection = null;
            SqlDataReader dr = null;
            try
            {
                Log("getSMSConfig", "START", "No Parameters are available", DateTime.Now);
                sConnection = new SqlConnection(conString);
                command = new SqlCommand();
                config = new SMSConfig();

                String query = "select top 1 * from SMS_Config order by id desc";



                command.Connection = sConnection;
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
                if (isTrace)
                {
                    Log("getSMSConfig", "DBConnection", "Opened", DateTime.Now);
                    sConnection.Open();
                }
                else
                {
                    sConnection.Open();
                }
                command.CommandText = query;
                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        config.ID = dr["ID"] == DBNull.Value ? 0 : int.Parse(dr["ID"].ToString());
                        config.SMSSender = dr["SMSSender"] == DBNull.Value ? "" : dr["SMSSender"].ToString();
                        config.SMSPassword = dr["SMSPassword"] == DBNull.Value ? "" : dr["SMSPassword"].ToString();
                        config.SMSUsername = dr["SMSUsername"] == DBNull.Value ? "" : dr["SMSUsername"].ToString();
                        config.SMSSenderID = dr["SMSSenderID"] == DBNull.Value ? "" : dr["SMSSenderID"].ToString();
                    }
                }

                sConnection.Close();
                if (isTrace)
                {
                    Log("getSMSConfig", "DBConnection", "Closed", DateTime.Now);
                }
                // The END entry serializes an anonymous object holding only ID, SMSSender,
                // SMSUsername and SMSSenderID, so SMSPassword is never written to the log, unlike
                // the full-object dumps in getSOConfig and getSysConfig.
                Log("getSMSConfig", "END", "Returned Configuration : " + serializeToJSON(new { config.ID, config.SMSSender, config.SMSUsername, config.SMSSenderID }), DateTime.Now);

                return config;
            }
            catch (Exception ex)
            {
                Log("getSMSConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (sConnection != null)
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                    }
            }
        }

        /// <summary>
        /// doContinueProcess treats a status as on only when it reads ON after trimming and
        /// upper-casing, so on or a padded On returns true and any other text returns false. A null
        /// status throws NullReferenceException.
        /// </summary>
        private Boolean doContinueProcess(String status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }
    }
}

/*
 * Sends SMS messages through a SOAP service proxy, reads merchant and configuration data from SQL
 * Server, and initiates and submits outgoing payments over a REST API, all within the partial
 * Global class. SendDirectSMS builds one SMS object, and for text over 160 characters it calls
 * GetLongMessage to produce a hex-encoded, segmented body. The five reader methods each open their
 * own connection from conString, map rows into a dictionary or list, and return null (or "error")
 * instead of throwing. initiatePayment finds the beneficiary bank from the IBAN and makes sure the
 * shared APIToken is present and unexpired. It then posts the request with retries, and stores and
 * submits the resulting payment. Shared state such as isTrace, isProduction, APIToken and the
 * configured endpoints comes from other parts of Global.
 */
using Microsoft.VisualBasic;
using elriDor.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Web.Script.Serialization;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Net.Security;

namespace elriDor
{
    partial class Global
    {
        #region Public functions
        /// <summary>
        /// Returns true only when the service reply, split on "#!#", has "0" as its first token.
        /// Every exception, including one from an empty reply or a null argument, is logged when
        /// tracing is on and turned into false.
        /// </summary>
        public bool SendDirectSMS(string strMobile, string Message)
        {
            // Sets the protocol on the process-wide ServicePointManager, so it affects every later
            // HTTPS call in the application, not only this SMS request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            bool bResult;
            try
            {
                if (isTrace)
                {
                    Log("SendSmS", "START", "Sending SMS : " + Message + " to MobileNo: " + strMobile, DateTime.Now);
                }
                SMSService.ElbaridService aReferenceService = new SMSService.ElbaridService();
                aReferenceService.Url = SMSSender;
                SMSService.AuthHeader oAuthHeader = new SMSService.AuthHeader();
                oAuthHeader.username = SMSUsername;
                AESEncDecryption oAes = new AESEncDecryption();
                // The stored SMSPassword is decrypted on every call, and the plain value is held
                // only in the auth header of this proxy instance.
                oAuthHeader.password = oAes.AesDecryptString(SMSPassword, "");
                aReferenceService.AuthHeaderValue = oAuthHeader;
                string[] arrSplittedInput = { "#!#" };
                SMSService.Sms lobjSMS = new SMSService.Sms();
                // Text of up to 160 characters goes as type "1" with the plain text only. Longer
                // text goes as type "2" and also carries the segmented hex body from
                // GetLongMessage, while message keeps the full original text in both cases.
                if (Message.Length <= 160)
                {
                    lobjSMS.sms_type_id = "1";
                }
                else
                {
                    lobjSMS.unicodeMessage = GetLongMessage(Message);
                    lobjSMS.sms_type_id = "2";
                }
                lobjSMS.phoneNumber = strMobile;
                lobjSMS.message = Message;
                lobjSMS.priority = "1";
                lobjSMS.notify = "1";
                lobjSMS.senderId = SMSSenderID;
                lobjSMS.vbApp = "SoapRequest";
                // A 17-digit local timestamp with milliseconds, so two sends within the same
                // millisecond get the same value.
                lobjSMS.vbIdTime = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                if (isTrace)
                {
                    Log("SendSmS", "lobjSMS", serializeToJSON(lobjSMS), DateTime.Now);
                }
                string[] arrResponses;
                // A comma anywhere in strMobile makes the call go to broadcast as a list of
                // numbers; the number string is passed through unchanged in both branches.
                if (strMobile.Contains(","))
                {
                    //send to many telephone numbers
                    arrResponses = aReferenceService.broadcast(lobjSMS).Split(arrSplittedInput, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    //send to 1 telephone number
                    arrResponses = aReferenceService.templateSMS(lobjSMS).Split(arrSplittedInput, StringSplitOptions.RemoveEmptyEntries);
                }
                // If the reply is empty or contains only separators, RemoveEmptyEntries leaves no
                // elements, so indexing [0] throws into the catch below, which yields false.
                if (arrResponses[0] == "0")
                {

                    bResult = true;
                }
                else
                {
                    bResult = false;
                }
                if (isTrace)
                {
                    Log("SendSmS", "END", "SMS Sent to MobileNo: " + strMobile, DateTime.Now);
                }
                return bResult;
            }
            catch (Exception ex)
            {
                if (isTrace)
                {
                    Log("SendSmS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                }
                bResult = false;
            }
            return bResult;
        }
        /// <summary>
        /// Builds the segmented body for long messages. The text is cut into blocks of 153
        /// characters, each character becomes its hex code, and each block gets a header made of
        /// udh, the total segment count and the block's own number. Example: a 200-character
        /// message gives Seg[0] = "2". Block one is "000040" + udh + "02" + "01" + the hex of
        /// characters 1–153, and block two is udh + "02" + "02" + the hex of characters 154–200.
        /// Any exception is logged and returns an empty string.
        /// </summary>
        public string GetLongMessage(string strMessage)
        {
            int i;
            string MyChar;
            long Asci;
            string Hex;
            string[] Seg = null;
            string FinalSeg01 = "";
            string FinalSeg02 = "";
            string FinalSeg03 = "";
            string FinalSeg04 = "";
            string FinalSeg05 = "";
            string FinalSeg06 = "";
            try
            {
                string udh = "050003C8";
                int intCharacters;
                long MaxTo;
                intCharacters = Strings.Len(strMessage);
                // Math.Ceiling gives a whole number, so the Split on '.' leaves a single element
                // and Seg[0] is just the count; for example, 460 characters give ceil(460/153) =
                // 4.
                Seg = Math.Ceiling((double)intCharacters / 153).ToString().Split(new char[] { '.' });
                // Block one is built only when at least 153 characters exist; SendDirectSMS calls
                // this only for text over 160 characters, so on that path it is always present.
                if (strMessage.Length >= 153)
                {
                    for (i = 1; i <= 153; i++)
                    {
                        MyChar = strMessage.Substring((i - 1), 1);
                        // Strings.Asc returns the character code under the current code page, and
                        // Conversion.Hex turns it into upper-case hex. That hex is left-padded
                        // below so single-digit codes still take two characters, e.g. a tab (9)
                        // becomes "09". Codes needing more than two hex digits are kept at full
                        // length.
                        Asci = Strings.Asc(MyChar);
                        Hex = Conversion.Hex(Asci);
                        if (Hex.Length < 2)
                        {
                            Hex = "0" + Hex;
                        }

                        FinalSeg01 = FinalSeg01 + Hex;
                    }
                    // Only the first block carries the extra "000040" prefix; the count is written
                    // as "0" plus Seg[0], which gives two digits for counts up to 9.
                    FinalSeg01 = "000040" + udh + "0" + Seg[0] + "01" + FinalSeg01;
                }

                if (strMessage.Length > 153)
                {
                    // MaxTo caps block two at character 306, or at the end of the text when the
                    // text is shorter; the later blocks repeat this with bounds 459, 612 and 765.
                    if (strMessage.Length >= 306)
                    {
                        MaxTo = 306;
                    }
                    else
                    {
                        MaxTo = strMessage.Length;
                    }

                    // Loop indexes are 1-based character positions, hence Substring(i - 1, 1).
                    for (i = 154; i <= MaxTo; i++)
                    {
                        MyChar = strMessage.Substring((i - 1), 1);
                        Asci = Strings.Asc(MyChar);
                        Hex = Conversion.Hex(Asci);
                        if (Hex.Length < 2)
                        {
                            Hex = "0" + Hex;
                        }

                        FinalSeg02 = FinalSeg02 + Hex;
                    }
                    // From block two on there is no "000040" prefix, only udh, the count and the
                    // block number.
                    FinalSeg02 = udh + "0" + Seg[0] + "02" + FinalSeg02;

                }

                if (strMessage.Length > 306)
                {
                    if (strMessage.Length >= 459)
                    {
                        MaxTo = 459;
                    }
                    else
                    {
                        MaxTo = strMessage.Length;
                    }

                    for (i = 307; i <= MaxTo; i++)
                    {
                        MyChar = strMessage.Substring(i - 1, 1);
                        Asci = Strings.Asc(MyChar);
                        Hex = Conversion.Hex(Asci);
                        if (Hex.Length < 2)
                        {
                            Hex = "0" + Hex;
                        }
                        FinalSeg03 = FinalSeg03 + Hex;
                    }
                    FinalSeg03 = udh + "0" + Seg[0] + "03" + FinalSeg03;
                }

                if (strMessage.Length > 459)
                {
                    if (strMessage.Length >= 612)
                    {
                        MaxTo = 612;
                    }
                    else
                    {
                        MaxTo = strMessage.Length;
                    }
                    for (i = 460; i <= MaxTo; i++)
                    {
                        MyChar = strMessage.Substring(i - 1, 1);
                        Asci = Strings.Asc(MyChar);
                        Hex = Conversion.Hex(Asci);
                        if (Hex.Length < 2)
                        {
                            Hex = "0" + Hex;
                        }
                        FinalSeg04 = FinalSeg04 + Hex;
                    }
                    FinalSeg04 = udh + "0" + Seg[0] + "04" + FinalSeg04;
                }

                if (strMessage.Length > 612)
                {
                    if (strMessage.Length >= 765)
                    {
                        MaxTo = 765;
                    }
                    else
                    {
                        MaxTo = strMessage.Length;
                    }
                    for (i = 613; i <= MaxTo; i++)
                    {
                        MyChar = strMessage.Substring(i - 1, 1);
                        Asci = Strings.Asc(MyChar);
                        Hex = Conversion.Hex(Asci);
                        if (Hex.Length < 2)
                        {
                            Hex = "0" + Hex;
                        }
                        FinalSeg05 = FinalSeg05 + Hex;
                    }
                    FinalSeg05 = udh + "0" + Seg[0] + "05" + FinalSeg05;
                }

                if (strMessage.Length > 765)
                {
                    // The last block has no upper bound, so every character past position 765
                    // lands in block six, however long the text is.
                    for (i = 766; i <= strMessage.Length; i++)
                    {
                        MyChar = strMessage.Substring(i - 1, 1);
                        Asci = Strings.Asc(MyChar);
                        Hex = Conversion.Hex(Asci);
                        if (Hex.Length < 2)
                        {
                            Hex = "0" + Hex;
                        }
                        FinalSeg06 = FinalSeg06 + Hex;
                    }
                    FinalSeg06 = udh + "0" + Seg[0] + "06" + FinalSeg06;
                }
                // Blocks that were not needed are still empty strings, so the concatenation yields
                // only the built blocks, in order.
                string final = FinalSeg01 + FinalSeg02 + FinalSeg03 + FinalSeg04 + FinalSeg05 + FinalSeg06;
                return final.TrimEnd();
            }
            catch (Exception ex)
            {
                Log("GetLongMessage", "Error", "Exception Message : " + ex.Message, DateTime.Now);
                return "";
            }
        }

        /// <summary>
        /// Returns a map from MERCHANTID to SOMINAMOUNT for rows whose STATUS is 'ACTIVE'. It
        /// returns null, not an empty dictionary, in four cases: the query yields no rows, any row
        /// has a null in either column, a MERCHANTID repeats (Dictionary.Add throws), or any other
        /// exception occurs.
        /// </summary>
        public Dictionary<string, decimal> getSOMinAmounts()
        {
            SqlCommand myCommand = null;
            SqlConnection myConnection = null;
            SqlDataReader myReader = null;
            Dictionary<string, decimal> soMinAmmount = null;
            AESEncDecryption oAes = new AESEncDecryption();
            try
            {
                Log("getSOMinAmount", "START", "No Parameters Available", DateTime.Now);
                // Each call creates and opens its own connection, so the method needs no setup
                // beforehand other than a valid conString.
                myConnection = new SqlConnection(conString);
                myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
                // Both branches open the connection; tracing only adds the log entry before it.
                if (isTrace)
                {
                    Log("getSOMinAmount", "DBConnection", "Opened", DateTime.Now);
                    myConnection.Open();
                }
                else
                {
                    myConnection.Open();
                }

                myCommand.CommandText = "SELECT MERCHANTID,SOMINAMOUNT FROM  MERCHANT_SO  WHERE STATUS='ACTIVE'";
                myCommand.Parameters.Clear();
                // merchantID starts at "0" but is overwritten from each row before use, because a
                // null MERCHANTID returns early.
                string merchantID = "0";// default to 0 to avoid NULL ref
                myReader = myCommand.ExecuteReader();
                if (myReader.HasRows)
                {
                    soMinAmmount = new Dictionary<string, decimal>();
                    while (myReader.Read())
                    {

                        // A single null in either column abandons the whole result and returns
                        // null, even if earlier rows were already added.
                        if (myReader["MERCHANTID"] == DBNull.Value)
                        {
                            myConnection.Close();
                            if (isTrace)
                            {
                                Log("getSOMinAmount", "DBConnection", "Closed", DateTime.Now);
                            }
                            return null;
                        }
                        else
                        {
                            merchantID = myReader["MERCHANTID"].ToString();
                        }
                        if (myReader["SOMINAMOUNT"] == DBNull.Value)
                        {
                            myConnection.Close();
                            if (isTrace)
                            {
                                Log("getSOMinAmount", "DBConnection", "Closed", DateTime.Now);
                            }
                            return null;
                        }
                        else
                        {
                            // The amount is parsed from its string form using the current
                            // culture's number format.
                            decimal SOMinAmount = decimal.Parse(myReader["SOMINAMOUNT"].ToString());
                            soMinAmmount.Add(merchantID, SOMinAmount);
                        }


                    }

                }
                myConnection.Close();
                if (isTrace)
                {
                    Log("getSOMinAmount", "DBConnection", "Closed", DateTime.Now);
                }
                // The END entry is written whether tracing is on or not, and it includes the whole
                // serialized map.
                Log("getSOMinAmount", "END", "Returned Data :  " + serializeToJSON(soMinAmmount), DateTime.Now);
                return soMinAmmount;
            }
            catch (Exception ex)
            {
                Log("getSOMinAmount", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                // The finally block closes the connection on the exception path; on the other
                // paths it is already closed, so the state check skips it.
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the GetMerchantCommissionCumulation stored procedure and maps MerchantUserID to
        /// commissionSum. Unlike getSOMinAmounts, no rows gives an empty dictionary. Null comes
        /// back only on an exception, which includes a null commissionSum (its empty string fails
        /// decimal.Parse) and a repeated MerchantUserID.
        /// </summary>
        public Dictionary<string, decimal> getMerchantCommissionCumulation()
        {
            SqlCommand myCommand = null;
            SqlConnection myConnection = null;
            SqlDataReader myReader = null;
            Dictionary<string, decimal> soMinAmmount = null;
            AESEncDecryption oAes = new AESEncDecryption();
            try
            {
                Log("getMerchantCommissionCumulation", "START", "No Parameters Available", DateTime.Now);
                myConnection = new SqlConnection(conString);
                myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getMerchantCommissionCumulation", "DBConnection", "Opened", DateTime.Now);
                    myConnection.Open();
                }
                else
                {
                    myConnection.Open();
                }

                // CommandType is switched to StoredProcedure so that CommandText is taken as the
                // procedure name.
                myCommand.CommandText = "GetMerchantCommissionCumulation";//stored procedure
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Clear();
                myReader = myCommand.ExecuteReader();
                if (myReader.HasRows)
                {
                    soMinAmmount = new Dictionary<string, decimal>();
                    while (myReader.Read())
                    {
                        // MerchantUserID is used as text as it is, and a null value becomes an
                        // empty-string key.
                        string merchantUserID = myReader["MerchantUserID"].ToString();
                        decimal commissionSum = decimal.Parse(myReader["commissionSum"].ToString());
                        soMinAmmount.Add(merchantUserID, commissionSum);
                    }

                }
                else
                {
                    // An empty result is kept distinct from failure: callers get an empty map here
                    // and null only from the catch.
                    soMinAmmount = new Dictionary<string, decimal>();
                }
                myConnection.Close();
                if (isTrace)
                {
                    Log("getMerchantCommissionCumulation", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getMerchantCommissionCumulation", "END", "Returned Data :  " + serializeToJSON(soMinAmmount), DateTime.Now);
                return soMinAmmount;
            }
            catch (Exception ex)
            {
                Log("getMerchantCommissionCumulation", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the isProduction flag of the SOExec_SrvDetails row whose srv_name equals
        /// srvName, as "True" or "False". It returns an empty string when no row matches or the
        /// column is null, and "error" on any exception, so callers have to compare strings rather
        /// than read a bool.
        /// </summary>
        public string isServiceOnProduction()
        {
            string status = "";

            SqlCommand myCommand = null;
            SqlConnection myConnection = null;
            SqlDataReader myReader = null;
            try
            {
                Log("isServiceOnProduction", "START", "No Parameters are available", DateTime.Now);
                myConnection = new SqlConnection(conString);
                myCommand = new SqlCommand();
                string ssql = "select * from SOExec_SrvDetails where srv_name=@srvName ";

                myCommand.Connection = myConnection;
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
                if (isTrace)
                {
                    Log("isServiceOnProduction", "DBConnection", "Opened", DateTime.Now);
                    myConnection.Open();
                }
                else
                {
                    myConnection.Open();
                }

                myCommand.CommandText = ssql;
                myCommand.Parameters.Clear();
                // srvName is passed as a parameter, so its value is never spliced into the SQL
                // text.
                myCommand.Parameters.AddWithValue("@srvName", srvName);
                myReader = myCommand.ExecuteReader();
                if (myReader.HasRows)
                {
                    // When several rows match, the last one read wins.
                    while (myReader.Read())
                    {
                        // bool.Parse followed by ToString turns the stored value into "True" or
                        // "False"; a value it cannot parse throws, and the method returns "error".
                        status = myReader["isProduction"] == DBNull.Value ? "" : bool.Parse(myReader["isProduction"].ToString()).ToString();
                    }
                }
                myConnection.Close();
                if (isTrace)
                {
                    Log("isServiceOnProduction", "DBConnection", "Closed", DateTime.Now);
                }
                Log("isServiceOnProduction", "END", "Returned isServiceOnProduction : " + status, DateTime.Now);
                return status;
            }
            catch (Exception ex)
            {
                Log("isServiceOnProduction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads every row of Utilities into Utility objects, using 0, empty strings or false for
        /// null columns. No rows gives an empty list; null is returned only on an exception, such
        /// as a non-numeric id.
        /// </summary>
        public List<Model.Utility> getAppUtilities()
        {
            List<Model.Utility> utilities = null;
            Model.Utility utility = null;
            SqlCommand myCommand = null;
            SqlConnection myConnection = null;
            SqlDataReader myReader = null;
            try
            {
                Log("getAppUtilities", "START", "No Parameters are available", DateTime.Now);
                myConnection = new SqlConnection(conString);
                myCommand = new SqlCommand();
                utilities = new List<Model.Utility>();
                string ssql = "select * from Utilities";

                myCommand.Connection = myConnection;
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getAppUtilities", "DBConnection", "Opened", DateTime.Now);
                    myConnection.Open();
                }
                else
                {
                    myConnection.Open();
                }

                myCommand.CommandText = ssql;
                myCommand.Parameters.Clear();
                myCommand.Parameters.AddWithValue("@status", "active");
                myReader = myCommand.ExecuteReader();
                if (myReader.HasRows)
                {
                    while (myReader.Read())
                    {
                        utility = new Model.Utility();
                        // int.Parse and bool.Parse work on the string form of each column, so id
                        // must render as an integer and isProduction as "True" or "False".
                        utility.id = myReader["id"] == DBNull.Value ? 0 : int.Parse(myReader["id"].ToString());
                        utility.utilityKey = myReader["utilityKey"] == DBNull.Value ? "" : myReader["utilityKey"].ToString();
                        utility.utilityValue = myReader["utilityValue"] == DBNull.Value ? "" : myReader["utilityValue"].ToString();
                        utility.isProduction = myReader["isProduction"] == DBNull.Value ? false : bool.Parse(myReader["isProduction"].ToString());
                        utilities.Add(utility);
                    }

                }
                myConnection.Close();
                if (isTrace)
                {
                    Log("getAppUtilities", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getAppUtilities", "END", "Returned Utilities : " + serializeToJSON(utilities), DateTime.Now);
                return utilities;
            }
            catch (Exception ex)
            {
                Log("getAppUtilities", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loads each Merchant_Customizations row into a CustomizedMerchant, using MerchantID 0 and
        /// an empty ObjectFormat for nulls. SOReportCustomizations holds JSON that is deserialized
        /// into a string-to-string dictionary, and it is left null when the column is null. An
        /// empty list means no rows; null means an exception, including one thrown by
        /// deserializeJSON, which discards every row already read.
        /// </summary>
        public List<Model.CustomizedMerchant> getCustomizedMerchants()
        {
            List<Model.CustomizedMerchant> merchants = null;
            Model.CustomizedMerchant merchant = null;
            SqlCommand myCommand = null;
            SqlConnection myConnection = null;
            SqlDataReader myReader = null;
            try
            {
                Log("getCustomizedMerchants", "START", "No Parameters are available", DateTime.Now);
                myConnection = new SqlConnection(conString);
                myCommand = new SqlCommand();
                merchants = new List<Model.CustomizedMerchant>();
                string ssql = "select * from Merchant_Customizations ";

                myCommand.Connection = myConnection;
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getCustomizedMerchants", "DBConnection", "Opened", DateTime.Now);
                    myConnection.Open();
                }
                else
                {
                    myConnection.Open();
                }

                myCommand.CommandText = ssql;
                myCommand.Parameters.Clear();

                myReader = myCommand.ExecuteReader();
                if (myReader.HasRows)
                {
                    while (myReader.Read())
                    {
                        merchant = new Model.CustomizedMerchant();
                        merchant.MerchantID = myReader["MerchantID"] == DBNull.Value ? 0 : int.Parse(myReader["MerchantID"].ToString());
                        merchant.ObjectFormat = myReader["ObjectFormat"] == DBNull.Value ? "" : myReader["ObjectFormat"].ToString();
                        // Only a database null skips deserialization; an empty string in the
                        // column is still handed to deserializeJSON.
                        merchant.SOReportCustomizations = myReader["SOReportCustomizations"] == DBNull.Value ? null :
                            deserializeJSON<Dictionary<string, string>>(myReader["SOReportCustomizations"].ToString());
                        merchants.Add(merchant);
                    }

                }
                myConnection.Close();
                if (isTrace)
                {
                    Log("getCustomizedMerchants", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getCustomizedMerchants", "END", "Returned Merchants : " + serializeToJSON(merchants), DateTime.Now);
                return merchants;
            }
            catch (Exception ex)
            {
                Log("getCustomizedMerchants", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Builds and sends a payment request for one SO payment record and reports progress as a
        /// status string rather than throwing. Failures before the API call return "BICAndName
        /// empty", "BIC empty or Name empty", "Token is null" or, on any exception, "error". After
        /// the call, the text says how far it got: an empty response, initiation only, initiation
        /// and submission with or without a warning, "error 500", or an unparsable response.
        /// </summary>
        public string initiatePayment(SOPaymentRecord SOPayment, string SOType)
        {
            string strResult = "Payment Initiation Not Completed";
            try
            {
                Log("initiatePayment", "START", "SOType:" + SOType + ", Transaction : " + serializeToJSON(SOPayment), DateTime.Now);

                // The result is split on a comma into BIC and bank name. A reply without a comma
                // leaves a single element, so indexing [1] throws, and the outer catch turns that
                // into "error".
                string bicAndName = getBICFromIBAN(SOPayment.BeneficiaryAccount);
                if (!string.IsNullOrEmpty(bicAndName))
                {
                    string[] arrBicAndName = bicAndName.Split(new string[] { "," }, StringSplitOptions.None);
                    if (!string.IsNullOrEmpty(arrBicAndName[0]) && !string.IsNullOrEmpty(arrBicAndName[1]))
                    {
                        AESEncDecryption oAes = new AESEncDecryption();

                        // The Russia block is sent with all of its fields empty.
                        Russia russia = new Russia() { BenBankCentralBankAccount = "", BeneficiaryType = "", BIKCode = "", IIN = "", KPP = "", VOCode = "" };

                        // The beneficiary name has newlines removed and passes through
                        // convertGreekToLatin, while the beneficiary address, bank address and
                        // branch are sent empty.
                        BeneficiaryDetails beneficiaryDetails = new BeneficiaryDetails()
                        {
                            BeneficiaryAddress = "",
                            BeneficiaryBankAddress = "",
                            BeneficiaryBankBIC = arrBicAndName[0],
                            BeneficiaryName = convertGreekToLatin(SOPayment.BeneficiaryName.Replace(Environment.NewLine, "")),
                            BeneficiaryBankBranch = "",
                            BeneficiaryBankName = arrBicAndName[1],
                            BeneficiaryIBAN = SOPayment.BeneficiaryAccount,
                            Russia = russia
                        };
                        // Amount is a string parsed with the current culture; commission and fee
                        // are then deducted and tips added. For example, "100.00" − 2.50 − 1.00 +
                        // 0.50 gives 97.00 as the instructed amount.
                        decimal amount = decimal.Parse(SOPayment.Amount) - SOPayment.Commission - SOPayment.fee + SOPayment.Tips;

                        // ChargingOption is left empty when the upper-cased bank name contains a
                        // specific literal, and is "OUR" otherwise. For TranType WALLETTOUTILITIES
                        // in any case with SOType exactly "RT", DetailsofPayment is "BILL NUMBER "
                        // plus PaymentDetails cut to 15 characters. The cut happens before
                        // newlines are removed, so the result can be shorter. Otherwise it is a
                        // fixed prefix plus ExecutionDateOfPayment. EndToEndId and InstrId both
                        // drop the first six characters of TransactionUniqueNumber, which throws
                        // when it is shorter than that.
                        PaymentRequest paymentRequest = new PaymentRequest()
                        {
                            BeneficiaryDetails = beneficiaryDetails,
                            ChargingOption = beneficiaryDetails.BeneficiaryBankName.ToUpper().Contains("ASTRO") ? "" : "OUR",
                            ContactPhoneNumber = ContactPhoneNumber,
                            DetailsofPayment = SOPayment.TranType != null && SOPayment.TranType.ToUpper().Equals("WALLETTOUTILITIES") && SOPayment.SOType.Equals("RT") ?
                            "BILL NUMBER " + (SOPayment.PaymentDetails.Length > 15 ? SOPayment.PaymentDetails.Substring(0, 15).Replace(Environment.NewLine, "") : SOPayment.PaymentDetails.Replace(Environment.NewLine, "")) :
                            "SO From ixriRio-" + SOPayment.ExecutionDateOfPayment,
                            EndToEndId = "SO - " + SOPayment.TransactionUniqueNumber.Substring(6),
                            InstrId = "SO - " + SOPayment.TransactionUniqueNumber.Substring(6),
                            InstructedAmount = amount,
                            InstructedCCY = SOPayment.Currency,
                            IntermediaryBankBIC = "",
                            PaymentIBAN = oAes.AesDecryptString(this.IXRIRIOAccountNo, ""),
                            ValueDate = DateTime.Now.ToString("yyyy-MM-dd")
                        };

                        //get the current API Token
                        if (APIToken == null)
                        {
                            // A token obtained through getExistingToken is used as it is; only a
                            // token that was already held is checked for expiry on this call.
                            getExistingToken();
                        }
                        else
                        {
                            //if the existing token is expired then renew
                            if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) < DateTime.Now)
                            {
                                // expires_in holds a yyyyMMddHHmmssfff timestamp, not a duration;
                                // ParseExact throws on any other format, which ends in "error".
                                createAPIToken();
                            }
                        }
                        //create the api request
                        if (APIToken != null)
                        {
                            // Authorization is token_type and access_token joined by a space, and
                            // both the client-id header and the URL follow isProduction.
                            Dictionary<string, string> headers = new Dictionary<string, string>();
                            headers.Add("Authorization", APIToken.token_type + " " + APIToken.access_token);
                            headers.Add("X-IBM-Client-Id", isProduction ? PRODUCTION_client_id : client_id);
                            RestAPIRequest restAPIRequest = new RestAPIRequest()
                            {
                                contentType = JSONContent,
                                methodType = "POST",
                                requireAuthorization = true,
                                URL = isProduction ? PRODUCTION_POSTInitiatePayment : POSTInitiatePayment,
                                headers = headers,
                                body = serializeToJSON(paymentRequest)
                            };
                            PaymentResponse paymentResponse = null;

                            // The call is repeated while the response contains the "2900"
                            // ErrorCode or "Unknown Error", up to five attempts in all. Any other
                            // response, success or failure, ends the loop after one attempt.
                            bool isTimedOut = true;
                            int callattempts = 0;
                            while (isTimedOut)
                            {
                                //API call
                                callWebService(ref restAPIRequest);
                                callattempts++;
                                // callattempts is increased before the test, so after the fifth
                                // call the condition is false even if the error persists, and the
                                // last response is then parsed as usual. A null response makes
                                // Contains throw, and the method returns "error".
                                isTimedOut = (restAPIRequest.response.Contains("\"ErrorCode\":\"2900\"") || restAPIRequest.response.Contains("Unknown Error")) && callattempts < 5;
                            }
                            if (isTrace)
                            {
                                Log("initiatePayment", "Api Call", "Nbr Of Trials : " + callattempts + "- final Response = " + restAPIRequest.response, DateTime.Now);
                            }

                            try
                            {
                                // The inner catch also covers pushPaymentToDB and submitPayment,
                                // so an exception from either is reported as "Response Not
                                // Parsable" after strResult had already reached "Completed Only".
                                paymentResponse = deserializeJSON<PaymentResponse>(restAPIRequest.response);
                                // A response without a PaymentId counts as empty even when it
                                // parsed.
                                if (paymentResponse == null || string.IsNullOrEmpty(paymentResponse.PaymentId))
                                {
                                    strResult = "Payment Initiation Empty response";
                                    if (isTrace)
                                    {
                                        Log("initiatePayment", "Api Call", "Empty Response", DateTime.Now);
                                    }
                                }
                                else
                                {

                                    strResult = "Payment Initiation Completed Only";

                                    // The payment is stored before submission, and the store
                                    // result is only logged, so a failed store does not stop
                                    // submitPayment.
                                    string payRes = pushPaymentToDB(paymentResponse, SOPayment.MapToTrans);
                                    if (isTrace)
                                    {
                                        Log("initiatePayment", "PushPayment", "Status : " + payRes, DateTime.Now);
                                    }
                                    string submissionStatus = submitPayment(paymentResponse.PaymentId, "1234");
                                    // Submission statuses other than "success", "warning" or text
                                    // containing "error 500" leave strResult at "Payment
                                    // Initiation Completed Only".
                                    if (submissionStatus.Equals("success"))
                                    {
                                        strResult = "Payment Initiation And Submission Completed";
                                    }
                                    else if (submissionStatus.Equals("warning"))
                                    {
                                        strResult = "Payment Initiation And Submission Completed With WARNING";
                                    }
                                    else if (submissionStatus.ToLower().Contains("error 500"))
                                    {
                                        strResult = "error 500";
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                strResult = "Error in Payment Initiation - Response Not Parsable";
                            }
                        }
                        else
                        {
                            strResult = "Token is null";
                        }
                    }
                    else
                    {
                        strResult = "BIC empty or Name empty";
                    }
                }
                else
                {
                    strResult = "BICAndName empty";
                }
                Log("initiatePayment", "END", "Returned : " + strResult, DateTime.Now);
                return strResult;
            }
            catch (Exception ex)
            {
                Log("initiatePayment", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }
        #endregion
    }
}

/*
 * Builds and emails a standing-order payment report, and supplies two database lookups and a
 * month-end date check used around that process. sendSOReport fetches payment details, reshapes
 * them, renders a report file and mails it, either to the merchant or to a developer address
 * depending on the sendEmailToMerchant flag. If mailing fails, it sends a second mail with the
 * same attachments to an operations address. getBICFromIBAN and getSOsPermerchant each open their
 * own connection from conString, call a stored procedure and close the connection in finally.
 * Every method logs START/END entries through Log, and the database methods also log connection
 * events when isTrace is set.
 */
using Microsoft.Reporting.WinForms;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using elriDor.Model;
using static System.Environment;

namespace elriDor
{
    partial class Global
    {
        /// <summary>
        /// Returns "Sent" on success, one of several status strings when a step yields nothing, or
        /// null if any step throws. An empty date means the report is named after the first row's
        /// SOReference rather than a date.
        /// </summary>
        public string sendSOReport(string SOIdentifierValue, string SOIdentifierType, string date="")
        {
                string result = "";

                try
                {
                    Log("sendSOReport", "START", "Sending SO for SOIdentifier Type :" + SOIdentifierType + ", Value : " + SOIdentifierValue+", date :"+date, DateTime.Now);

                    List<SOPaymentDetail> SOPaymentDetails = getSOPaymentDetails(SOIdentifierValue, SOIdentifierType, date);

                    if (SOPaymentDetails != null)
                    {
                        if (SOPaymentDetails.Count > 0)
                        {
                            // The first row's SOReference is passed for the whole list, so all
                            // rows are treated as belonging to one standing order.
                            List<SOPaymentDetail> SOPaymentDetailsCustomized = customizeData(SOPaymentDetails, SOPaymentDetails[0].SOReference);

                            if (SOPaymentDetailsCustomized != null)
                            {
                                if (SOPaymentDetailsCustomized.Count>0)
                                {

                                    // The boolean argument is true only when the summed Fee values
                                    // exceed zero. For example, fees "1.50" and "-1.50" sum to 0
                                    // and give false. Every Fee must parse as a decimal, or the
                                    // catch below returns null.
                                    string filePath = generateRdlcReport(SOPaymentDetailsCustomized, SOPaymentDetailsCustomized.Select(r => decimal.Parse(r.Fee)).Sum()>decimal.Zero);

                                    // generateRdlcReport signals failure with an empty string or
                                    // the literal "error" (compared case-insensitively), so both
                                    // are rejected before mailing.
                                    if (!string.IsNullOrEmpty(filePath)&&!filePath.ToLower().Equals("error"))
                                    {
                                        string merchantEmail="";
                                        // When sendEmailToMerchant is off, the report goes to
                                        // DeveloperEmail instead of the merchant.
                                        if (sendEmailToMerchant)
                                        {
                                            merchantEmail = SOPaymentDetails[0].MerchantEmail;
                                        }
                                        else
                                        {
                                            merchantEmail = DeveloperEmail;
                                        }
                                        // Four names are built, PDF and XLS for both the Report
                                        // and ReportCSC variants. The prefix is the SOReference
                                        // when date is empty, the date itself when it has 6 or 8
                                        // characters, and otherwise nothing. A 7-character date
                                        // therefore yields names beginning "_Report_".
                                        string[] attachmentFileNames = new string[]
                                        {
                                        (string.IsNullOrEmpty(date)?SOPaymentDetails[0].SOReference:((date.Length==6||date.Length==8)?date:"")) +"_Report_" + SOPaymentDetails[0].MerchantName + ".pdf",
                                        (string.IsNullOrEmpty(date)?SOPaymentDetails[0].SOReference:((date.Length==6||date.Length==8)?date:"")) +"_Report_" + SOPaymentDetails[0].MerchantName + ".xls",
                                        (string.IsNullOrEmpty(date)?SOPaymentDetails[0].SOReference:((date.Length==6||date.Length==8)?date:"")) +"_ReportCSC_" + SOPaymentDetails[0].MerchantName + ".pdf",
                                        (string.IsNullOrEmpty(date)?SOPaymentDetails[0].SOReference:((date.Length==6||date.Length==8)?date:"")) +"_ReportCSC_" + SOPaymentDetails[0].MerchantName + ".xls",
                                        };

                                        // The attachment names travel as one comma-joined string
                                        // next to filePath, so a comma inside MerchantName would
                                        // split a name in two.
                                        bool isSent = SendNewMailReport(merchantEmail,
                                                    "Merchant Standing Order Payment Report" + ": " + SOPaymentDetails[0].MerchantName,
                                                    "",
                                                    filePath, string.Join(",",attachmentFileNames),
                                                    "");

                                        if (isSent)
                                        {
                                            result = "Sent";
                                        }
                                        else
                                        {
                                            result = "Report Generated but couldnt send it by email";

                                            // The fallback mail's body carries the merchant's own
                                            // address even when merchantEmail was the developer
                                            // address. ixriRioITEmail goes in the last argument.
                                            SendNewMailReport(ixriRioOpEmail, "Failure in sending SO Report",
                                                "Kindly forward attached report(s) to "+ SOPaymentDetails[0].MerchantEmail, 
                                                filePath, string.Join(",", attachmentFileNames),
                                                ixriRioITEmail);
                                        }
                                    }
                                    else
                                    {
                                        result = "Couldnt generate rdlc Report";
                                    }
                                }
                                else
                                {
                                    result = "Couldnt get Customized SO PaymentDetails";
                                }
                            }
                            else
                            {
                                result = "Couldnt get Customized SO PaymentDetails";
                            }
                            
                        }
                        else
                        {
                            result = "Couldnt get SOPAymentDetails";
                        }
                    }
                    else
                    {
                        result = "Couldnt get SOPAymentDetails";
                    }

                    Log("sendSOReport", "END", "ReportStatus :" + result, DateTime.Now);
                    
                    return result;
                }
                catch (Exception ee)
                {
                    Log("sendSOReport", "END", "Exception Message:" + ee.Message, DateTime.Now);
                    // Null, not a status string, marks an exception, so callers must check for
                    // null separately from the text results.
                    return null;
                }
               
        }

        /// <summary>
        /// Returns "BIC,InstitutionName" for exactly one matching row. It returns "" for no match
        /// or for more than one match, and "error" on exception.
        /// </summary>
        public string getBICFromIBAN(string IBAN)
        {
            SqlCommand com = null;
            SqlConnection con = null;
            SqlDataReader sqlData = null;

            try
            {
                string result = "";
                Log("getBICFromIBAN", "START", "IBAN : " + IBAN, DateTime.Now);
                
                // A new connection is created per call, so the State check below never finds it
                // open. The finally block is what closes it when an exception occurs.
                con = new SqlConnection(conString);

                com = new SqlCommand();

                com.Connection = con;

                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getBICFromIBAN", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                com.CommandText = "GetBICFromIBAN";
                com.CommandType = CommandType.StoredProcedure;

                com.Parameters.Clear();
                com.Parameters.AddWithValue("@BeneficiaryIBAN", IBAN);
                string matchStatus = "";

                sqlData = com.ExecuteReader();

                if (sqlData.HasRows)
                {
                    int rowCount = 0;
                    while (sqlData.Read())
                    {
                        // Only a single matching row is accepted.
                        rowCount = rowCount + 1;
                        
                        // The first row fills result. A second row clears it and stops reading, so
                        // ambiguous IBANs give "" rather than an arbitrary pick.
                        if(rowCount == 1)
                        {
                            // A null BIC or name becomes "". The name is cut to its first 50
                            // characters, so a 62-character institution name keeps only 50.
                            result = (sqlData["IBAN_BIC"] == DBNull.Value ? "" : sqlData["IBAN_BIC"].ToString()) + "," +
                      (sqlData["Institution_name"] == DBNull.Value ? "" : sqlData["Institution_name"].ToString()).Substring(0, (sqlData["Institution_name"].ToString().Length>50?50: sqlData["Institution_name"].ToString().Length));

                            matchStatus = "1 BICandName found";
                        }
                        else
                        {
                            result = "";
                            matchStatus = "multiple BICandName found";
                            break;
                        }
                    }
                }
                    con.Close();

                if (isTrace)
                {
                    Log("getBICFromIBAN", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getBICFromIBAN", "END", "Log : "+matchStatus+", BICandName : " + result, DateTime.Now);
                
                return result;
            }
            catch (Exception e1)
            {
                Log("getBICFromIBAN", "ERROR", "Exception message : " + e1.Message, DateTime.Now);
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

        public List<StandingOrder> getSOsPermerchant(string CurrentMonth,string EODMerchantIDs)
        {
            StandingOrder standingOrder = null;
            List<StandingOrder> SOs = null;
            SqlCommand com = null;
            SqlConnection con = null;
            SqlDataReader sqlData = null;

            AESEncDecryption encdec = new AESEncDecryption();

            try
            {
                Log("getSOsPermerchant", "START", "No Parameters", DateTime.Now);
                
                con = new SqlConnection(conString);

                com = new SqlCommand();

                SOs = new List<StandingOrder>();

                com.Connection = con;

                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getSOsPermerchant", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                com.CommandText = "getSOsPermerchant";
                com.CommandType = CommandType.StoredProcedure;

                com.Parameters.Clear();
                com.Parameters.AddWithValue("@CurrentDate", CurrentMonth);
                com.Parameters.AddWithValue("@EODMerchantIDs", EODMerchantIDs);

                sqlData = com.ExecuteReader();

                if (sqlData.HasRows)
                {
                    while (sqlData.Read())
                    {
                        // A fresh StandingOrder is created per row, so each list entry is
                        // independent.
                        standingOrder = new StandingOrder();

                        // Null columns default to 0 or "". Non-null MerchantID and TotalFee must
                        // parse as int and decimal, or the whole call returns null.
                        standingOrder.MerchantID = (sqlData["MerchantID"] == DBNull.Value ? 0 : int.Parse(sqlData["MerchantID"].ToString()));
                        // Leading commas are stripped, so ",12,15" becomes "12,15". A trailing
                        // comma is kept.
                        standingOrder.MapToTrans = (sqlData["MapToTrans"] == DBNull.Value ? "" : sqlData["MapToTrans"].ToString().TrimStart(','));
                        standingOrder.TotalFee = (sqlData["TotalFee"] == DBNull.Value ? 0 : decimal.Parse(sqlData["TotalFee"].ToString()));

                        SOs.Add(standingOrder);
                    }

                }
                con.Close();

                if (isTrace)
                {
                    Log("getSOsPermerchant", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getSOsPermerchant", "END", "List size : " + SOs.Count, DateTime.Now);
                
                return SOs;
            }
            catch (Exception e1)
            {
                Log("getSOsPermerchant", "ERROR", "Exception message : " + e1.Message,DateTime.Now);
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

        public bool IsEndOfMonth(DateTime today)
        {
            // Adding one day to the last day of any month lands on day 1 of the next. This handles
            // 30-day months, 31-day months and leap-year February without special cases. The
            // time-of-day part does not affect the result.
            bool result = today.AddDays(1).Day == 1;
            
            return result;
        }
    }
}

/*
 * Handles standing-order payments between a bank's REST API and a local SQL Server table, and also
 * provides credit-limit checks, balance lookups and a Greek-to-Latin transliteration helper.
 * pushPaymentToDB inserts a row for a payment already created at the bank. submitPayment then
 * sends the OTP to the bank and writes the outcome back to that row through updatePaymentResponse
 * or updatePaymentStatus, both keyed by PaymentId, so the row must exist first for those updates
 * to report "True". getCreditTransactionsByUserID returns the same List of Transaction that
 * CheckCreditLimits takes, and getUserBalance reads a user's current and held balances. All of
 * them share the partial class's conString, isTrace, APIToken and isProduction fields, open and
 * close their own connection on each call, and report failures as strings such as "error" instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Data.SqlClient;
using elriDor.Model;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace elriDor
{
    /// <summary>
    /// This class provides the functionalities used by the Execution WebService
    /// </summary>
    partial class Global
    {
        #region "Converison"
        /// <summary>
        /// Returns the input in capitals, rewritten into Latin letters when it holds any character
        /// outside the allowed ASCII set. The result comes from a long chain of ordered string
        /// replacements, so each rule sees the output of every rule before it. Moving a line
        /// changes which patterns can still match.
        /// </summary>
        string convertGreekToLatin(string text)
        {
            Log("convertGreekToLatin", "Start", "strWord: " + text, DateTime.Now);
            // Every replacement rule below is written in capital letters, so the text is
            // uppercased before anything else. Lowercase input such as "καλό" becomes "ΚΑΛΌ" and
            // can then match the rules.
            string generatedWord = text.ToUpper();

            // The test runs on the original text, not on the uppercased copy. The pattern is
            // anchored at both ends and uses *, so an empty string matches. Text made only of
            // ASCII letters, digits, spaces and the listed punctuation skips conversion and is
            // returned just uppercased. Any other character, whether Greek, accented, or
            // punctuation such as "!", sends the whole text through the rules.
            Regex RegularExpressionWithRange = new Regex("^[a-zA-Z0-9/?:().,'+ \\-]*$");   //any letter from a - Z (small letters and capital letters) and from 0 to 9 and / ? : ( ) . , ' + -  
            Match m = RegularExpressionWithRange.Match(text);

            if (!(m.Success))
            {
                // Two-letter vowel groups are replaced before the single-letter rules further
                // down. Once Α and Ι had each been turned into Latin, "ΑΙ" could no longer be
                // found as a pair.
                generatedWord = generatedWord.Replace("ΑΙ", "E");
                generatedWord = generatedWord.Replace("ΕΙ", "I");
                generatedWord = generatedWord.Replace("ΟΙ", "I");
                generatedWord = generatedWord.Replace("ΥΙ", "I");

                generatedWord = generatedWord.Replace("ΟΥ", "U");

                // The three-letter groups that start with ΑΥ, ΕΥ or ΗΥ must run before the plain
                // ΑΥ/ΕΥ/ΗΥ rules below. Those later rules would otherwise rewrite the Υ to V and
                // leave nothing for these patterns to match.
                generatedWord = generatedWord.Replace("ΑΥΘ", "AFΘ");
                generatedWord = generatedWord.Replace("ΕΥΘ", "EFΘ");
                generatedWord = generatedWord.Replace("ΗΥΘ", "IFΘ");

                generatedWord = generatedWord.Replace("ΑΥΚ", "AFΚ");
                generatedWord = generatedWord.Replace("ΕΥΚ", "EFΚ");
                generatedWord = generatedWord.Replace("ΗΥΚ", "IFΚ");

                generatedWord = generatedWord.Replace("ΑΥΞ", "AFΞ");
                generatedWord = generatedWord.Replace("ΕΥΞ", "EFΞ");
                generatedWord = generatedWord.Replace("ΗΥΞ", "IFΞ");

                generatedWord = generatedWord.Replace("ΑΥΠ", "AFΠ");
                generatedWord = generatedWord.Replace("ΕΥΠ", "EFΠ");
                generatedWord = generatedWord.Replace("ΗΥΞ", "IFΠ");

                generatedWord = generatedWord.Replace("ΑΥΠ", "AFΠ");
                generatedWord = generatedWord.Replace("ΕΥΠ", "EFΠ");
                generatedWord = generatedWord.Replace("ΗΥΠ", "IFΠ");

                generatedWord = generatedWord.Replace("ΑΥΣ", "AFΣ");
                generatedWord = generatedWord.Replace("ΕΥΣ", "EFΣ");
                generatedWord = generatedWord.Replace("ΗΥΣ", "IFΣ");

                generatedWord = generatedWord.Replace("ΑΥΦ", "AFΦ");
                generatedWord = generatedWord.Replace("ΕΥΦ", "EFΦ");
                generatedWord = generatedWord.Replace("ΗΥΦ", "IFΦ");

                generatedWord = generatedWord.Replace("ΑΥΧ", "AFΧ");
                generatedWord = generatedWord.Replace("ΕΥΧ", "EFΧ");
                generatedWord = generatedWord.Replace("ΗΥΧ", "IFΧ");

                generatedWord = generatedWord.Replace("ΑΥΨ", "AFΨ");
                generatedWord = generatedWord.Replace("ΕΥΨ", "EFΨ");
                generatedWord = generatedWord.Replace("ΗΥΨ", "IFΨ");

                // Any ΑΥ, ΕΥ or ΗΥ still left after the three-letter rules is taken to be followed
                // by some other letter, and its Υ becomes V.
                generatedWord = generatedWord.Replace("ΑΥ", "AV");
                generatedWord = generatedWord.Replace("ΕΥ", "EV");
                generatedWord = generatedWord.Replace("ΗΥ", "IV");

                // Consonant pairs are handled as units before the single letters, so "ΜΠ" yields
                // "B" and "ΝΤ" yields "D" rather than "MP" and "NT".
                generatedWord = generatedWord.Replace("ΓΓ", "NG");
                generatedWord = generatedWord.Replace("ΓΚ", "NG");
                generatedWord = generatedWord.Replace("ΓΧ", "NH");
                generatedWord = generatedWord.Replace("ΜΠ", "B");
                generatedWord = generatedWord.Replace("ΝΤ", "D");
                generatedWord = generatedWord.Replace("ΣΛ", "ZL");
                generatedWord = generatedWord.Replace("ΤΖ", "TJ");
                generatedWord = generatedWord.Replace("ΤΘ", "TTH");

                // Single Greek capitals map to Latin here. Θ, Χ and Ψ produce two Latin letters
                // each ("TH", "CH", "PS"), which the reverse block below relies on when it matches
                // "TH", "CH" and "PS".
                generatedWord = generatedWord.Replace("Α", "A");
                generatedWord = generatedWord.Replace("Β", "V");
                generatedWord = generatedWord.Replace("Γ", "G");
                generatedWord = generatedWord.Replace("Δ", "D");
                generatedWord = generatedWord.Replace("Ε", "E");
                generatedWord = generatedWord.Replace("Ζ", "Z");
                generatedWord = generatedWord.Replace("Η", "I");
                generatedWord = generatedWord.Replace("Θ", "TH");
                generatedWord = generatedWord.Replace("Ι", "I");
                generatedWord = generatedWord.Replace("Κ", "K");
                generatedWord = generatedWord.Replace("Λ", "L");
                generatedWord = generatedWord.Replace("Μ", "M");
                generatedWord = generatedWord.Replace("Ν", "N");
                generatedWord = generatedWord.Replace("Ξ", "X");
                generatedWord = generatedWord.Replace("Ο", "O");
                generatedWord = generatedWord.Replace("Π", "P");
                generatedWord = generatedWord.Replace("Ρ", "R");
                generatedWord = generatedWord.Replace("Σ", "S");
                generatedWord = generatedWord.Replace("Τ", "T");
                generatedWord = generatedWord.Replace("Υ", "I");
                generatedWord = generatedWord.Replace("Φ", "F");
                generatedWord = generatedWord.Replace("Χ", "CH");
                generatedWord = generatedWord.Replace("Ψ", "PS");
                generatedWord = generatedWord.Replace("Ω", "O");
                // The accented capitals are replaced only after the plain-letter rules, so in this
                // first pass they become unaccented Greek capitals and stay Greek. For example,
                // "ΚΑΛΌ" leaves this block as "KAL" followed by a Greek Ο.
                generatedWord = generatedWord.Replace("Ά", "Α");      // tonos over capital
                generatedWord = generatedWord.Replace("Έ", "Ε");      // tonos over capital
                generatedWord = generatedWord.Replace("Ή", "Η");      // tonos over capital
                generatedWord = generatedWord.Replace("Ί", "Ι");      // tonos over capital
                generatedWord = generatedWord.Replace("Ό", "Ο");      // tonos over capital
                generatedWord = generatedWord.Replace("Ώ", "Ω");      // tonos over capital
                generatedWord = generatedWord.Replace("Ύ", "Υ");      // tonos over capital

                // This block maps Latin capitals back to Greek, which gives every letter another
                // chance to go through the Greek rules, including the now unaccented ones. "TH" is
                // matched before the single "T" so it returns to Θ. Letters with no rule here,
                // such as V, C, H, J and U, stay Latin from this point on. After this step, "KAL"
                // plus Greek Ο becomes the all-Greek "ΚΑΛΟ".
                generatedWord = generatedWord.Replace("A", "Α");
                generatedWord = generatedWord.Replace("B", "ΜΠ");
                generatedWord = generatedWord.Replace("G", "Γ");
                generatedWord = generatedWord.Replace("D", "Δ");
                generatedWord = generatedWord.Replace("E", "Ε");
                generatedWord = generatedWord.Replace("Z", "Ζ");
                generatedWord = generatedWord.Replace("TH", "Θ");
                generatedWord = generatedWord.Replace("I", "Ι");
                generatedWord = generatedWord.Replace("K", "Κ");
                generatedWord = generatedWord.Replace("L", "Λ");
                generatedWord = generatedWord.Replace("M", "Μ");
                generatedWord = generatedWord.Replace("N", "Ν");
                generatedWord = generatedWord.Replace("X", "Ξ");
                generatedWord = generatedWord.Replace("O", "Ο");
                generatedWord = generatedWord.Replace("P", "Π");
                generatedWord = generatedWord.Replace("R", "Ρ");
                generatedWord = generatedWord.Replace("S", "Σ");
                generatedWord = generatedWord.Replace("T", "Τ");
                generatedWord = generatedWord.Replace("I", "Υ");
                generatedWord = generatedWord.Replace("F", "Φ");
                generatedWord = generatedWord.Replace("CH", "Χ");
                generatedWord = generatedWord.Replace("PS", "Ψ");
                generatedWord = generatedWord.Replace("O", "Ω");

                // This block repeats the first pass on the re-Greeked text. Continuing the trace,
                // "ΚΑΛΟ" ends as "KALO". A cluster makes the same round trip: "ΜΠ" becomes "B",
                // then "ΜΠ" again, then "B" at the end.
                generatedWord = generatedWord.Replace("ΑΙ", "E");
                generatedWord = generatedWord.Replace("ΕΙ", "I");
                generatedWord = generatedWord.Replace("ΟΙ", "I");
                generatedWord = generatedWord.Replace("ΥΙ", "I");

                generatedWord = generatedWord.Replace("ΟΥ", "U");

                generatedWord = generatedWord.Replace("ΑΥΘ", "AFΘ");
                generatedWord = generatedWord.Replace("ΕΥΘ", "EFΘ");
                generatedWord = generatedWord.Replace("ΗΥΘ", "IFΘ");

                generatedWord = generatedWord.Replace("ΑΥΚ", "AFΚ");
                generatedWord = generatedWord.Replace("ΕΥΚ", "EFΚ");
                generatedWord = generatedWord.Replace("ΗΥΚ", "IFΚ");

                generatedWord = generatedWord.Replace("ΑΥΞ", "AFΞ");
                generatedWord = generatedWord.Replace("ΕΥΞ", "EFΞ");
                generatedWord = generatedWord.Replace("ΗΥΞ", "IFΞ");

                generatedWord = generatedWord.Replace("ΑΥΠ", "AFΠ");
                generatedWord = generatedWord.Replace("ΕΥΠ", "EFΠ");
                generatedWord = generatedWord.Replace("ΗΥΞ", "IFΠ");

                generatedWord = generatedWord.Replace("ΑΥΠ", "AFΠ");
                generatedWord = generatedWord.Replace("ΕΥΠ", "EFΠ");
                generatedWord = generatedWord.Replace("ΗΥΠ", "IFΠ");

                generatedWord = generatedWord.Replace("ΑΥΣ", "AFΣ");
                generatedWord = generatedWord.Replace("ΕΥΣ", "EFΣ");
                generatedWord = generatedWord.Replace("ΗΥΣ", "IFΣ");

                generatedWord = generatedWord.Replace("ΑΥΦ", "AFΦ");
                generatedWord = generatedWord.Replace("ΕΥΦ", "EFΦ");
                generatedWord = generatedWord.Replace("ΗΥΦ", "IFΦ");

                generatedWord = generatedWord.Replace("ΑΥΧ", "AFΧ");
                generatedWord = generatedWord.Replace("ΕΥΧ", "EFΧ");
                generatedWord = generatedWord.Replace("ΗΥΧ", "IFΧ");

                generatedWord = generatedWord.Replace("ΑΥΨ", "AFΨ");
                generatedWord = generatedWord.Replace("ΕΥΨ", "EFΨ");
                generatedWord = generatedWord.Replace("ΗΥΨ", "IFΨ");

                generatedWord = generatedWord.Replace("ΑΥ", "AV");
                generatedWord = generatedWord.Replace("ΕΥ", "EV");
                generatedWord = generatedWord.Replace("ΗΥ", "IV");

                generatedWord = generatedWord.Replace("ΓΓ", "NG");
                generatedWord = generatedWord.Replace("ΓΚ", "NG");
                generatedWord = generatedWord.Replace("ΓΧ", "NH");
                generatedWord = generatedWord.Replace("ΜΠ", "B");
                generatedWord = generatedWord.Replace("ΝΤ", "D");
                generatedWord = generatedWord.Replace("ΣΛ", "ZL");
                generatedWord = generatedWord.Replace("ΤΖ", "TJ");
                generatedWord = generatedWord.Replace("ΤΘ", "TTH");

                generatedWord = generatedWord.Replace("Α", "A");
                generatedWord = generatedWord.Replace("Β", "V");
                generatedWord = generatedWord.Replace("Γ", "G");
                generatedWord = generatedWord.Replace("Δ", "D");
                generatedWord = generatedWord.Replace("Ε", "E");
                generatedWord = generatedWord.Replace("Ζ", "Z");
                generatedWord = generatedWord.Replace("Η", "I");
                generatedWord = generatedWord.Replace("Θ", "TH");
                generatedWord = generatedWord.Replace("Ι", "I");
                generatedWord = generatedWord.Replace("Κ", "K");
                generatedWord = generatedWord.Replace("Λ", "L");
                generatedWord = generatedWord.Replace("Μ", "M");
                generatedWord = generatedWord.Replace("Ν", "N");
                generatedWord = generatedWord.Replace("Ξ", "X");
                generatedWord = generatedWord.Replace("Ο", "O");
                generatedWord = generatedWord.Replace("Π", "P");
                generatedWord = generatedWord.Replace("Ρ", "R");
                generatedWord = generatedWord.Replace("Σ", "S");
                generatedWord = generatedWord.Replace("Τ", "T");
                generatedWord = generatedWord.Replace("Υ", "I");
                generatedWord = generatedWord.Replace("Φ", "F");
                generatedWord = generatedWord.Replace("Χ", "CH");
                generatedWord = generatedWord.Replace("Ψ", "PS");
                generatedWord = generatedWord.Replace("Ω", "O");
            }
            // The logged value is exactly what is returned. Input that matched the allowed pattern
            // is returned only uppercased.
            Log("convertGreekToLatin", "End", "Returned: " + generatedWord, DateTime.Now);
            return generatedWord;

        }
        #endregion

        /// <summary>
        /// pushPaymentToDB stores the payment details locally after creating it on the bank
        /// </summary>
        /// <param name="payment"></param>
        /// <returns></returns>
        public string pushPaymentToDB(elriDor.Model.PaymentResponse payment, string MapToTrans)
        {
            // Inserts one External_Payments row from a bank payment response. It returns "True"
            // when SQL Server hands back a generated id of 1 or more, "False" otherwise, and
            // "error" on any exception.
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("pushPaymentToDB", "START", "MapToTrans : " + MapToTrans + ", payment : " + serializeToJSON(payment), DateTime.Now);
                // Each call builds its own connection from the shared conString. No connection or
                // command is kept between calls.
                con = new SqlConnection(conString);
                cmd = new SqlCommand();

                string strQuery = "insert into External_Payments (PaymentType, MapToTrans, PaymentId, PaymentStatus, PaymentIBAN, ContactPhoneNumber, TotalAmount, TotalAmountCCY, ExchangeRate, ExpiryDate, ResponseMessage, BeneficiaryDetails, TransactionDetails, Charges,Auth, TransactionHistoryList,DateCreated, DateModified)  output inserted.id values (@PaymentType, @MapToTrans, @PaymentId, @PaymentStatus, @PaymentIBAN, @ContactPhoneNumber, @TotalAmount, @TotalAmountCCY, @ExchangeRate, @ExpiryDate, @ResponseMessage, @BeneficiaryDetails, @TransactionDetails, @Charges, @Auth, @TransactionHistoryList,@DateCreated, @DateModified) ";
                cmd.Connection = con;
                // The connection was just constructed, so this close-if-open check runs before the
                // single Open below.
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
                // Tracing only adds a log line. The "Opened" entry is written before Open is
                // called, so it appears even when opening the connection fails.
                if (isTrace)
                {
                    Log("pushPaymentToDB", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = strQuery;
                cmd.Parameters.Clear();
                // The payment type column is always set to "Standing Order", whatever the payment
                // object contains.
                cmd.Parameters.AddWithValue("@PaymentType", "Standing Order");
                // Each nullable field is sent as DBNull.Value when null. ADO.NET treats a
                // parameter whose value is a CLR null as not supplied and rejects the command, so
                // this pattern lets the row be written with SQL NULLs.
                if (MapToTrans == null) { cmd.Parameters.AddWithValue("@MapToTrans", DBNull.Value); } else { cmd.Parameters.AddWithValue("@MapToTrans", MapToTrans); }
                if (payment.PaymentId == null) { cmd.Parameters.AddWithValue("@PaymentId", DBNull.Value); } else { cmd.Parameters.AddWithValue("@PaymentId", payment.PaymentId); }
                if (payment.PaymentStatus == null) { cmd.Parameters.AddWithValue("@PaymentStatus", DBNull.Value); } else { cmd.Parameters.AddWithValue("@PaymentStatus", payment.PaymentStatus); }
                if (payment.PaymentIBAN == null) { cmd.Parameters.AddWithValue("@PaymentIBAN", DBNull.Value); } else { cmd.Parameters.AddWithValue("@PaymentIBAN", payment.PaymentIBAN); }
                if (payment.ContactPhoneNumber == null) { cmd.Parameters.AddWithValue("@ContactPhoneNumber", DBNull.Value); } else { cmd.Parameters.AddWithValue("@ContactPhoneNumber", payment.ContactPhoneNumber); }

                if (payment.TotalAmountCCY == null) { cmd.Parameters.AddWithValue("@TotalAmountCCY", DBNull.Value); } else { cmd.Parameters.AddWithValue("@TotalAmountCCY", payment.TotalAmountCCY); }

                if (payment.ExpiryDate == null) { cmd.Parameters.AddWithValue("@ExpiryDate", DBNull.Value); } else { cmd.Parameters.AddWithValue("@ExpiryDate", payment.ExpiryDate); }
                if (payment.ResponseMessage == null) { cmd.Parameters.AddWithValue("@ResponseMessage", DBNull.Value); } else { cmd.Parameters.AddWithValue("@ResponseMessage", payment.ResponseMessage); }
                if (payment.ExchangeRate == null) { cmd.Parameters.AddWithValue("@ExchangeRate", DBNull.Value); } else { cmd.Parameters.AddWithValue("@ExchangeRate", payment.ExchangeRate); }

                // TotalAmount has no null branch and is always sent as given.
                cmd.Parameters.AddWithValue("@TotalAmount", payment.TotalAmount);

                // Nested objects are stored as JSON text produced by serializeToJSON.
                // updatePaymentResponse rewrites these same five columns with the same encoding,
                // so both methods must change together if the format changes.
                if (payment.BeneficiaryDetails == null) { cmd.Parameters.AddWithValue("@BeneficiaryDetails", DBNull.Value); } else { cmd.Parameters.AddWithValue("@BeneficiaryDetails", serializeToJSON(payment.BeneficiaryDetails)); }
                if (payment.TransactionDetails == null) { cmd.Parameters.AddWithValue("@TransactionDetails", DBNull.Value); } else { cmd.Parameters.AddWithValue("@TransactionDetails", serializeToJSON(payment.TransactionDetails)); }
                if (payment.Charges == null) { cmd.Parameters.AddWithValue("@Charges", DBNull.Value); } else { cmd.Parameters.AddWithValue("@Charges", serializeToJSON(payment.Charges)); }
                if (payment.TransactionHistoryList == null) { cmd.Parameters.AddWithValue("@TransactionHistoryList", DBNull.Value); } else { cmd.Parameters.AddWithValue("@TransactionHistoryList", serializeToJSON(payment.TransactionHistoryList)); }
                if (payment.Authorization == null) { cmd.Parameters.AddWithValue("@Auth", DBNull.Value); } else { cmd.Parameters.AddWithValue("@Auth", serializeToJSON(payment.Authorization)); }

                // Both timestamps are local-time strings in the 17-character "yyyyMMddHHmmssfff"
                // layout. They come from two separate DateTime.Now calls, so they can differ by a
                // millisecond.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@DateModified", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                // ExecuteScalar returns the id from the query's "output inserted.id" clause. The
                // (int) cast only succeeds when that column holds an int. Any other type throws,
                // and the catch then returns "error" even though the insert has already run.
                int generatedID = (int)cmd.ExecuteScalar(); // Having define the attribute IDENTITY
                con.Close();
                // bool.ToString gives "True" or "False" with a capital letter. Callers such as
                // submitPayment lowercase the result before comparing it to "true".
                string result = ((generatedID >= 1).ToString());
                if (isTrace)
                {
                    Log("pushPaymentToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushPaymentToDB", "END", "Payment Added :  " + result + ", GeneratedID : " + generatedID, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The caller just receives "error" and
                // cannot tell a connection failure from a bad value.
                Log("pushPaymentToDB", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // This closes the connection when an exception left it open. On the normal path it
                // was already closed above.
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// submitPayment submits exsiting and acknowledged payments, upon receiving OTP for each
        /// </summary>
        /// <param name="PaymentId"></param>
        /// <param name="OTP"></param>
        /// <returns></returns>
        public string submitPayment(string PaymentId, string OTP)
        {
            // Every path that reaches the bank sets result again, so this text only stands until
            // one of those branches assigns it.
            string result = "Payment Submission Not Completed";
            try
            {
                Log("submitPayment", "START", "PaymentId : " + PaymentId, DateTime.Now);

                // With no token loaded, getExistingToken is called. With a token loaded, its
                // expiry is checked and createAPIToken is called once the expiry is in the past.
                if (APIToken == null)
                {
                    getExistingToken();
                }
                else
                {
                    // expires_in is held as a string in the "yyyyMMddHHmmssfff" layout. A value in
                    // any other layout makes ParseExact throw, and the outer catch then returns
                    // "error" before any bank call is made.
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) < DateTime.Now)
                    {
                        createAPIToken();
                    }
                }

                // The token is tested again after the refresh step. If it is still null, the bank
                // is never called and the method returns "Token is null".
                if (APIToken != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    // The production flag picks both the client id here and the submit URL below,
                    // so the two always come from the same environment.
                    headers.Add("X-IBM-Client-Id", ((isProduction) ? PRODUCTION_client_id : client_id));
                    headers.Add("Authorization", APIToken.token_type + " " + APIToken.access_token);
                    RestAPIRequest request = new RestAPIRequest
                    {
                        contentType = JSONContent,
                        methodType = "POST",
                        requireAuthorization = true,
                        URL = (isProduction) ? PRODUCTION_POSTSubmitPayment : POSTSubmitPayment,
                        headers = headers,
                        body = "{\"OTP\":\"" + OTP + "\"}"
                    };
                    // The configured URL carries the literal text "PaymentID", which is replaced
                    // by the actual id. The match is case-sensitive.
                    request.URL = request.URL.Replace("PaymentID", PaymentId);

                    {
                        PaymentResponse paymentResponse = null;
                        // isTimedOut starts true so the loop body runs at least once.
                        bool isTimedOut = true;
                        int trial = 0;
                        while (isTimedOut == true)
                        {

                            callWebService(ref request);
                            trial++;
                            // The call is repeated while the response carries error code 2900 or
                            // "Unknown Error", up to five attempts in total. For example, after
                            // four "2900" replies trial is 4 and 4 < 5 allows a fifth call. After
                            // that call trial is 5, so the loop ends whatever came back. A null
                            // response makes Contains throw, and the outer catch returns "error".
                            isTimedOut = (request.response.Contains("\"ErrorCode\":\"2900\"") || request.response.Contains("Unknown Error")) && trial < 5;
                        }
                        if (isTrace)
                        {
                            Log("submitPayment", "Api Call", "Nbr Of Trials : " + trial + "- final Response = " + request.response, DateTime.Now);
                        }
                        try
                        {
                            // All three lowercased fragments must be present together for a reply
                            // to count as the gateway failing to reach the bank endpoint. Any
                            // other reply goes to JSON parsing.
                            if (request.response.ToLower().Contains("\"httpcode\":\"500\"") && request.response.ToLower().Contains("\"httpmessage\":\"url open error\"") && request.response.ToLower().Contains("\"moreinformation\":\"could not connect to endpoint\""))
                            {
                                // The local row is flagged with status "ERROR 500" through
                                // updatePaymentStatus, which needs a row with this PaymentId to
                                // exist.
                                string updatePaymentResult = updatePaymentStatus(PaymentId, "ERROR 500");
                                // Any result other than "true" leads to an SMS alert to
                                // mobileNbrsToAlert. That covers "False", when no row or more than
                                // one row matched, and "error", when the update threw.
                                if (!updatePaymentResult.ToLower().Equals("true"))
                                {
                                    result = "Failed to update payment status to error 500";
                                    SendDirectSMS(mobileNbrsToAlert, "SO Payment ID : " + PaymentId + " returned HTTP code 500 but was not flagged");
                                }
                                else
                                {
                                    result = "error 500";
                                }

                            }
                            else
                            {


                                // From here on, a reply that cannot be turned into a
                                // PaymentResponse is handled by the inner catch below.
                                paymentResponse = this.deserializeJSON<PaymentResponse>(request.response);

                                // A reply that parses but has no PaymentId is treated as empty,
                                // for example a bank error body with a different shape. The local
                                // row is then left unchanged.
                                if (paymentResponse == null || string.IsNullOrEmpty(paymentResponse.PaymentId))
                                {
                                    result = "Payment Submission Empty response";
                                    if (isTrace)
                                    {
                                        Log("submitPayment", "Api Call", "Empty Response", DateTime.Now);
                                    }
                                }
                                else
                                {
                                    result = "success";
                                    // The bank's reply overwrites the stored status, message and
                                    // JSON columns of the row with the same PaymentId.
                                    string updatePaymentResult = updatePaymentResponse(paymentResponse);

                                    // The payment went through at the bank, but the local row was
                                    // not updated to match. "warning" tells the caller the two now
                                    // differ.
                                    if (!updatePaymentResult.ToLower().Equals("true"))
                                    {
                                        result = "warning";
                                    }
                                }
                            }

                        }
                        catch (Exception)
                        {
                            // This catch also covers exceptions thrown by updatePaymentStatus,
                            // updatePaymentResponse or SendDirectSMS, so such a failure is
                            // reported as "Response Not Parsable" too.
                            result = "Error in Payment Submission - Response Not Parsable";
                        }

                    }
                }
                else
                {
                    // The bank is not contacted and the payment row is left as it was.
                    result = "Token is null";
                }
                Log("submitPayment", "END", "Returned : " + result, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from the token refresh, the request setup or the retry loop end here,
                // including a null response.
                Log("submitPayment", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }

        }

        /// <summary>
        /// updates the payment in the local database with the response received from the bank after payment execution
        /// </summary>
        /// <param name="paymentResponse"></param>
        /// <returns></returns>
        public string updatePaymentResponse(PaymentResponse paymentResponse)
        {
            // Updates the External_Payments row matching the response's PaymentId with the bank's
            // latest status, message and JSON detail columns. It returns "True" only when exactly
            // one row changed, "False" for zero or several rows, and "error" on exception.
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("updatePaymentResponse", "START", "Parameters : " + serializeToJSON(paymentResponse), DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();

                // Only these columns change, and amounts, IBAN and phone keep their inserted
                // values. DateModified is built by SQL Server from its own getDate() in the same
                // 17-character layout that pushPaymentToDB writes from the application clock.
                string strQuery = "update  External_Payments set PaymentStatus=@PaymentStatus, ResponseMessage=@ResponseMessage,BeneficiaryDetails = @BeneficiaryDetails, TransactionDetails=@TransactionDetails, Charges=@Charges, Auth=@Auth, TransactionHistoryList=@TransactionHistoryList,DateModified=format(getDate(),'yyyyMMddHHmmssfff') where PaymentId=@PaymentId";

                cmd.Connection = con;
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updatePaymentResponse", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = strQuery;
                cmd.Parameters.Clear();

                // These two values are passed as they are, with no DBNull mapping. A null status
                // or id leaves the parameter without a value, execution fails, and the method
                // returns "error".
                cmd.Parameters.AddWithValue("@PaymentStatus", paymentResponse.PaymentStatus);
                cmd.Parameters.AddWithValue("@PaymentId", paymentResponse.PaymentId);

                if (paymentResponse.ResponseMessage == null) { cmd.Parameters.AddWithValue("@ResponseMessage", DBNull.Value); } else { cmd.Parameters.AddWithValue("@ResponseMessage", paymentResponse.ResponseMessage); }

                if (paymentResponse.BeneficiaryDetails == null) { cmd.Parameters.AddWithValue("@BeneficiaryDetails", DBNull.Value); } else { cmd.Parameters.AddWithValue("@BeneficiaryDetails", serializeToJSON(paymentResponse.BeneficiaryDetails)); }
                if (paymentResponse.TransactionDetails == null) { cmd.Parameters.AddWithValue("@TransactionDetails", DBNull.Value); } else { cmd.Parameters.AddWithValue("@TransactionDetails", serializeToJSON(paymentResponse.TransactionDetails)); }
                if (paymentResponse.Charges == null) { cmd.Parameters.AddWithValue("@Charges", DBNull.Value); } else { cmd.Parameters.AddWithValue("@Charges", serializeToJSON(paymentResponse.Charges)); }
                if (paymentResponse.TransactionHistoryList == null) { cmd.Parameters.AddWithValue("@TransactionHistoryList", DBNull.Value); } else { cmd.Parameters.AddWithValue("@TransactionHistoryList", serializeToJSON(paymentResponse.TransactionHistoryList)); }
                if (paymentResponse.Authorization == null) { cmd.Parameters.AddWithValue("@Auth", DBNull.Value); } else { cmd.Parameters.AddWithValue("@Auth", serializeToJSON(paymentResponse.Authorization)); }

                // ExecuteNonQuery returns the number of rows the UPDATE touched.
                int result = cmd.ExecuteNonQuery();
                con.Close();
                // For example, an id that was never pushed gives 0 rows and "False". Two rows
                // sharing an id give 2 rows and also "False", although both were updated.
                string updateResult = ((result == 1).ToString());
                if (isTrace)
                {
                    Log("updatePaymentResponse", "DBConnection", "Closed", DateTime.Now);
                }

                Log("updatePaymentResponse", "END", "Payment ID : " + paymentResponse.PaymentId + ", updated? : " + updateResult, DateTime.Now);
                return updateResult;
            }
            catch (Exception ex)
            {
                // As in the other DB methods, the caller receives "error" and the message goes
                // only to the log.
                Log("updatePaymentResponse", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
            }
        }
        /// <summary>
        /// updates the status of a local payment
        /// </summary>
        /// <param name="paymentId"></param>
        /// <param name="paymentStatus"></param>
        /// <returns></returns>
        public string updatePaymentStatus(string paymentId, string paymentStatus)
        {
            // Sets only PaymentStatus and DateModified for the row matching paymentId.
            // submitPayment uses it to mark unreachable-endpoint failures as "ERROR 500". It
            // returns "True", "False" or "error" by the same rules as updatePaymentResponse.
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("updatePaymentStatus", "START", "Parameters : paymentId= " + paymentId + ", paymentStatus = " + paymentStatus, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();

                string strQuery = "update  External_Payments set PaymentStatus=@PaymentStatus,DateModified=format(getDate(),'yyyyMMddHHmmssfff') where PaymentId=@PaymentId";

                cmd.Connection = con;
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updatePaymentStatus", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = strQuery;
                cmd.Parameters.Clear();
                // The status text is stored exactly as given. Nothing here checks it against a
                // fixed set of values.
                cmd.Parameters.AddWithValue("@PaymentStatus", paymentStatus);
                cmd.Parameters.AddWithValue("@PaymentId", paymentId);

                int result = cmd.ExecuteNonQuery();
                con.Close();
                // "True" only when exactly one row matched the id.
                string updateResult = ((result == 1).ToString());
                if (isTrace)
                {
                    Log("updatePaymentStatus", "DBConnection", "Closed", DateTime.Now);
                }

                Log("updatePaymentStatus", "END", "Payment ID : " + paymentId + ", updated? : " + updateResult, DateTime.Now);
                return updateResult;
            }
            catch (Exception ex)
            {
                // Failures to open the connection or run the update end here.
                Log("updatePaymentStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
            }
        }
        #region "SOExecution Credit Check DB Calls"


        /// <summary>
        /// CheckCreditLimits compares the transaction total for each window (monthly/weekly/daily)
        /// with the associated credit limit and the ixriRio load amount
        /// </summary>
        /// <param name="transactions"></param>
        /// <param name="amount"></param>
        /// <param name="wallet"></param>
        /// <returns>
        /// "error" -> if a system error occured
        /// "" -> if no credit limit was hit
        /// "monthly limit exceeded"/ "weekly limit exceeded"/"daily limit exceeded" -> depending on the window where the limit was hit
        /// </returns>
        public string CheckCreditLimits(List<elriDor.Model.Transaction> transactions, decimal amount, elriDor.Model.Wallet wallet)
        {
            // Adds the new amount and then each credit in the sorted list to a running total, and
            // compares that total with each enabled limit whose window the current row falls in.
            // For example, with amount 100, only a daily limit of 500, and two credits of 300 and
            // 200 from earlier today, the totals run 100, 400 and then 600. The third row is the
            // one that exceeds the limit, so the result is "daily limit exceeded".
            try
            {
                // The running total starts at the new amount, so that amount is always part of
                // every comparison.
                decimal transactionTotal = amount;
                string response = "";
                // Sort uses Transaction's own ordering and rearranges the caller's list in place.
                // That order decides which credits are already in the total when each window is
                // tested.
                transactions.Sort();
                Log("CheckCreditLimits", "START", "Transactions : " + serializeToJSON(transactions) + ", amount = " + amount + ", wallet : " + serializeToJSON(wallet), DateTime.Now);
                // The amount itself comes first as a row of now (added to the caller's list too),
                // so it is checked against every window even when the user has no credits in it.
                transactions.Insert(0, new elriDor.Model.Transaction { TimeStampTreated = DateTime.Now });
                // The loop is cumulative: at row i the total is the amount plus the CrAmount of
                // rows 0 through i, including rows that fell outside some window.
                for (int i = 0; i < transactions.Count; i++)
                {
                    transactionTotal += transactions[i].CrAmount;
                    // A zero limit means that window is not enforced. The windows are tested in the
                    // order monthly, weekly, daily, each one that the row falls in, and the first
                    // limit exceeded is returned. A TimeStampTreated of DateTime.MinValue falls in
                    // no window, so such a row adds to the total but triggers no check.
                    if (wallet.MaxMonthlyAmountReceived != decimal.Zero && transactions[i].TimeStampTreated > DateTime.Now.AddMonths(-1)) // monthly window
                    {
                        // The test is strictly greater, so a total exactly equal to a limit
                        // passes.
                        if (transactionTotal > wallet.MaxMonthlyAmountReceived)
                        {
                            response = "monthly limit exceeded";
                            break;
                        }
                    }
                    if (wallet.MaxWeeklyAmountReceived != decimal.Zero && transactions[i].TimeStampTreated > DateTime.Now.AddDays(-7)) // weekly window
                    {
                        if (transactionTotal > wallet.MaxWeeklyAmountReceived)
                        {
                            response = "weekly limit exceeded";
                            break;
                        }
                    }
                    if (wallet.MaxDailyAmountReceived != decimal.Zero && transactions[i].TimeStampTreated > DateTime.Now.AddDays(-1)) // daily window
                    {
                        if (transactionTotal > wallet.MaxDailyAmountReceived)
                        {
                            response = "daily limit exceeded";
                            break;
                        }
                    }
                }
                // An empty string means no enabled limit was exceeded.
                Log("CheckCreditLimits", "END", "Returned : " + response, DateTime.Now);
                return response;
            }
            catch (Exception e)
            {
                // A null transaction list or wallet throws inside the try, because the loop always
                // runs at least once, and becomes "error".
                Log("CheckCreditLimits", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                return "error";
            }
        }
        /// <summary>
        /// getCreditTransactionsByUserID fetches credit transactions from the past year for a who match the userID and have the status 
        /// "APPROVED" from system database
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public List<elriDor.Model.Transaction> getCreditTransactionsByUserID(int userID)
        {
            // Runs the GetCreditLimit stored procedure for one user and maps each returned row to
            // a Transaction. It returns an empty list when there are no rows and null on any
            // error.
            elriDor.Model.Transaction tran = null;
            List<elriDor.Model.Transaction> transactions = null;

            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader myDR = null;
            try
            {
                Log("getCreditTransactionsByUserID", "START", "UserID : " + userID, DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                // The list is created before the query runs, which is how an empty result is told
                // apart from the null returned on failure.
                transactions = new List<elriDor.Model.Transaction>();

                cmd.Connection = con;
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getCreditTransactionsByUserID", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                // Filtering is done by the stored procedure using the three parameters below. This
                // code only maps the rows it gets back.
                cmd.CommandText = "GetCreditLimit";
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@StatusApproved", "APPROVED");
                cmd.Parameters.AddWithValue("@UserID", userID);

                // The cutoff is one year before now in the 15-character "yyMMddHHmmssfff" layout
                // with a two-digit year. This differs from the 17-character "yyyyMMddHHmmssfff"
                // layout used in External_Payments.
                string stampToTreat = DateTime.Now.AddYears(-1).ToString("yyMMddHHmmssfff");

                cmd.Parameters.AddWithValue("@timestampTreated", stampToTreat);
                myDR = cmd.ExecuteReader();

                // With no rows, the list stays empty and is returned as is.
                if (myDR.HasRows)
                {
                    while (myDR.Read())
                    {
                        tran = new elriDor.Model.Transaction();
                        // CrAmount and Amount have no DBNull branch. A null turns into an empty
                        // string, decimal.Parse throws, and the whole call returns null, dropping
                        // the rows already read.
                        tran.CrAmount = decimal.Parse(myDR["CrAmount"].ToString());

                        tran.Amount = decimal.Parse(myDR["Amount"].ToString());
                        // A missing TranID becomes 0, and a missing Status becomes "".
                        tran.TranID = (myDR["TranID"] == DBNull.Value) ? 0 : int.Parse(myDR["TranID"].ToString());
                        // TranSimID must be present and numeric, or the call fails as described
                        // above.
                        tran.TranSimID = long.Parse(myDR["TranSimID"].ToString());
                        tran.Status = (myDR["Status"] == DBNull.Value) ? "" : myDR["Status"].ToString();
                        // Both a NULL and an empty timestamp become DateTime.MinValue. Any other
                        // value must match "yyMMddHHmmssfff" exactly, or parsing throws and the
                        // method returns null.
                        tran.TimeStampTreated = (myDR["TimeStampTreated"] == DBNull.Value) ? DateTime.MinValue : (myDR["TimeStampTreated"].ToString().Equals("")) ? DateTime.MinValue : DateTime.ParseExact(myDR["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null);

                        transactions.Add(tran);
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getCreditTransactionsByUserID", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getCreditTransactionsByUserID", "END", "List size : " + transactions.Count, DateTime.Now);
                return transactions;
            }
            catch (Exception e)
            {
                Log("getCreditTransactionsByUserID", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // Callers must check for null before using the list. Passing it on to
                // CheckCreditLimits as is would give "error".
                return null;
            }
            finally
            {
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
            }
        }
        /// <summary>
        /// getUserBalance fetches the balance of a user based on a boolean parameter depending on whether it is with held or not
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="withHeld"></param>
        /// <returns></returns>
        public string getUserBalance(int userID, bool withHeld)
        {
            // Runs the GetUserBalance stored procedure and returns the balance as text. The
            // current balance comes from the first row, and the held balance from the second row
            // is added in when withHeld is true. It returns "error" on failure.
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader myDR = null;
            try
            {
                string userBalance = "";
                Log("getUserBalance", "START", "userID : " + userID + ", withHeld : " + withHeld.ToString(), DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();

                cmd.Connection = con;
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getUserBalance", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = "GetUserBalance";
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@StatusApproved", "APPROVED");
                cmd.Parameters.AddWithValue("@UserID", userID);
                // Both balances start at zero. With no rows the method returns "0", and a missing
                // second row adds nothing.
                decimal UserBalance = default(decimal);
                decimal HeldBalance = default(decimal);
                myDR = cmd.ExecuteReader();

                if (myDR.HasRows)
                {
                    // Rows are told apart only by position, and any row after the second is read
                    // but ignored.
                    int i = 0;
                    while (myDR.Read())
                    {
                        i++;
                        if (i == 1) // the first record is the current balance
                        {
                            // The first row's Balance has no DBNull branch, so a NULL current
                            // balance makes decimal.Parse throw and the method return "error".
                            UserBalance = decimal.Parse(myDR["Balance"].ToString());
                        }
                        else if (i == 2) // the second record is the held balance
                        {
                            // A NULL held balance is allowed and leaves HeldBalance at zero.
                            if (!(myDR["Balance"] == DBNull.Value))
                                HeldBalance = decimal.Parse(myDR["Balance"].ToString());
                        }
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getUserBalance", "DBConnection", "Closed", DateTime.Now);
                }

                // For example, rows 150.00 and 20.00 give "170.00" with withHeld true and "150.00"
                // with it false. Decimal addition keeps the two decimal places.
                userBalance = (withHeld) ? (UserBalance + HeldBalance).ToString() : UserBalance.ToString();
                Log("getUserBalance", "END", "userBalance : " + UserBalance + ", heldBalance : " + HeldBalance + ", returned balance : " + userBalance, DateTime.Now);
                return userBalance;
            }
            catch (Exception e)
            {
                Log("getUserBalance", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // "error" can be told apart from a real balance because every balance string is
                // numeric.
                return "error";
            }
            finally
            {
                if ((con != null))
                {
                    if ((con.State == System.Data.ConnectionState.Open))
                    {
                        con.Close();
                    }
                }
            }
        }
        #endregion
    }
}

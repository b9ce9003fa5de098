/*
 * Holds one service mode's settings and makes its REST calls to the remote API, logging each call
 * to a database and caching an access token. getInstance keeps one lazily built instance per mode
 * key, and the private constructor reads connection strings, timer defaults and flags from the
 * application config file. The set* methods then fill the API, SMS, account and schedule fields
 * from dictionaries that callers supply, and isProduction picks which value of each test or
 * PRODUCTION_ pair is used. callWebService sends a request, inserts it into the request log with
 * pushAPIRequestToDB, and stores the reply through updateAPIRequestResponse. getExistingToken
 * reuses the in-memory token, then the newest unexpired row in the token table, and only then asks
 * createAPIToken for a new one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using elriDor.Model;

namespace elriDor
{
    partial class Global
    {
        /// <summary>
        /// Test-environment endpoint and credentials, filled by setUtilities and used whenever
        /// isProduction is false. The base URI is prefixed to each RestAPIRequest.URL, and the
        /// credential fields make up the form body that createAPIToken sends.
        /// </summary>
        public string astroBankApiURI;
        public string client_id;
        public string client_secret;
        public string grant_type;
        public string scope;
        public string username;
        public string password;
        /// <summary>
        /// Relative paths that are appended to the selected base URI; of these, only POSTToken is
        /// read in this class.
        /// </summary>
        public  string POSTToken;
        public  string POSTInitiatePayment;
        public  string POSTSubmitPayment;
        /// <summary>
        /// Production counterparts of the fields above, chosen in their place whenever isProduction
        /// is true.
        /// </summary>
        public string PRODUCTION_astroBankApiURI;
        public string PRODUCTION_client_id;
        public string PRODUCTION_client_secret;
        public string PRODUCTION_grant_type;
        public string PRODUCTION_scope;
        public string PRODUCTION_username;
        public string PRODUCTION_password;
        public string PRODUCTION_POSTToken;
        public string PRODUCTION_POSTInitiatePayment;
        public string PRODUCTION_POSTSubmitPayment;
        /// <summary>
        /// Payment lookup paths for test and production, filled by setUtilities alongside the other
        /// paths.
        /// </summary>
        public string GETPayment;
        public string PRODUCTION_GETPayment;
        public int reportCurrentPageIndex = 0;
        public List<Stream> renderedReportStreams;

        /// <summary>
        /// Set by setServiceUtilities and read at call time by callWebService and createAPIToken,
        /// so it must be set before the first token request to reach the intended environment.
        /// </summary>
        public bool isProduction;


        //SMS
        public string SMSUsername;
        /// <summary>
        /// SMS account settings, filled by setSMSConfigUtilities; getMemberVariables leaves them
        /// out of its dump.
        /// </summary>
        public string SMSPassword;
        public string SMSSender;
        public string SMSSenderID;

        /// <summary>
        /// Delay values parsed as long by setSOConfigUtilities; each getInstance mode key has a
        /// matching field here.
        /// </summary>
        public long srv_RTMsTimeDelay;
        public long srv_EOBDMsTimeDelay;
        public long srv_RecMsTimeDelay;
        public long srv_EOWMsTimeDelay;
        public long srv_ScheduledMsTimeDelay;
        public long srv_EOMMsTimeDelay;
        public long srv_EODMsTimeDelay;

        /// <summary>
        /// Parsed as a double by setSOConfigUtilities, so fractional values are kept.
        /// </summary>
        public double srv_minutesToNotifyMaintenance;
        public bool srv_autoSwitch;
        /// <summary>
        /// Time, day and phone settings, stored as the raw text that setSOConfigUtilities receives,
        /// with no parsing or validation here.
        /// </summary>
        public  string EOBDTime;
        public  string EOWTime;
        public string ScheduledTime;
        public  string ExtTrsfTime;
        public  string EOWDay;
        public string ContactPhoneNumber;
        public string EOMTime;
        public string EODTime;
        /// <summary>
        /// Alert recipients and team addresses, filled as raw strings by setSysConfigUtilities.
        /// </summary>
        public string mobileNbrsToAlert;
        public string ixriRioOpEmail;
        public string ixriRioITEmail;
        public string emailsToAlert;
        /// <summary>
        /// Filled by setAccounts from a string dictionary.
        /// </summary>
        public string IXRIRIOAccountNo;
        public string IXRIRIODescription;

        /// <summary>
        /// Decrypted in the constructor. conString reaches the token table and LogConString reaches
        /// the API request log, so the two tables can live in different databases.
        /// </summary>
        public string conString;
        public string LogConString;

        /// <summary>
        /// One slot for each getInstance key. Each instance keeps its own fields and token, so the
        /// set* methods must be called on every instance that needs those values.
        /// </summary>
        private static Global EOBDSelfInstance;
        private static Global RTSelfInstance;
        private static Global RecSelfInstance;
        private static Global EOWSelfInstance;
        private static Global ScheduledSelfInstance;
        private static Global EOMSelfInstance;
        private static Global EODSelfInstance;

        private System.Web.Script.Serialization.JavaScriptSerializer JSONserializer;

        /// <summary>
        /// Cached token. Once createAPIToken or the token table has filled it, its expires_in holds
        /// an absolute local stamp in yyyyMMddHHmmssfff form rather than the seconds count the API
        /// returns. It is null until the first fetch and after any failed renewal.
        /// </summary>
        public  Token APIToken;

        public double defaultEOBDTimerDelay;
        public double defaultRTTimerDelay;
        public double defaultRecTimerDelay;
        public double defaultEOWTimerDelay;
        public double defaultScheduledTimerDelay;
        public double defaultEOMTimerDelay;
        public double defaultEODTimerDelay;
        /// <summary>
        /// isTrace adds the connection open/close messages and the not-logged messages; START, END
        /// and ERROR entries are written whether it is set or not.
        /// </summary>
        public string srvName;
        public bool isTrace;


        /// <summary>
        /// Read from config in the constructor; a missing setting gives false.
        /// </summary>
        public bool sendEmailToMerchant;

        public string encryptionAppPath;

        /// <summary>
        /// Content-type strings from config; createAPIToken sends the token body with
        /// URLEncodedContent.
        /// </summary>
        public string JSONContent;
        public string URLEncodedContent;

        public string DeveloperEmail;

        /// <summary>
        /// Read from config; EODMerchantIDs is also printed by getMemberVariables.
        /// </summary>
        public string CSCEmail;
        public string CSCMerchantID;
        public string EODMerchantIDs;

        /// <summary>
        /// Private, so instances come only from getInstance. Both connection strings sit encrypted
        /// in the config file and are decrypted with AESEncDecryption before use. A flag setting
        /// other than true or false throws FormatException; the exception passes out of
        /// getInstance, the slot stays null, and the next call tries again.
        /// </summary>
        private Global()
        {
            AESEncDecryption AESDecryptor = new AESEncDecryption();
            // A missing connection string entry makes the indexer return null, so the
            // .ConnectionString access throws.
            conString = AESDecryptor.AesDecryptString(ConfigurationManager.ConnectionStrings["SOExecConnectionString"].ConnectionString, "CONNECTION_STRING_KEY_PLACEHOLDER");
            LogConString = AESDecryptor.AesDecryptString(ConfigurationManager.ConnectionStrings["LogsConnectionString"].ConnectionString, "CONNECTION_STRING_KEY_PLACEHOLDER");

            defaultRTTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultRTTimerDelay"]);
            DeveloperEmail = Convert.ToString(ConfigurationManager.AppSettings["DeveloperEmail"]);
            defaultEOBDTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEOBDTimerDelay"]);
            CSCEmail = Convert.ToString(ConfigurationManager.AppSettings["CSCEmail"]);
            CSCMerchantID = Convert.ToString(ConfigurationManager.AppSettings["CSCMerchantID"]);
            defaultEOWTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEOWTimerDelay"]);
            defaultRecTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultRecTimerDelay"]);
            defaultScheduledTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultScheduledTimerDelay"]);
            defaultEOMTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEOMTimerDelay"]);
            defaultEODTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEODTimerDelay"]);

            EODMerchantIDs = Convert.ToString(ConfigurationManager.AppSettings["EODMerchantIDs"]);

            srvName = Convert.ToString(ConfigurationManager.AppSettings["srvName"]);
            isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);


            sendEmailToMerchant = Convert.ToBoolean(ConfigurationManager.AppSettings["sendEmailToMerchant"]);

            JSONserializer = new System.Web.Script.Serialization.JavaScriptSerializer();

            JSONContent = Convert.ToString(ConfigurationManager.AppSettings["JSONContent"]);
            URLEncodedContent = Convert.ToString(ConfigurationManager.AppSettings["URLEncodedContent"]);

            encryptionAppPath = Convert.ToString(ConfigurationManager.AppSettings["encryptionAppPath"]);      

        }

        /// <summary>
        /// Sends one request and writes the outcome back into the caller's object, which is why it
        /// takes api by ref and returns nothing. The target is the selected base URI plus api.URL,
        /// so api.URL must be a relative path. After an HTTP error status the error body and status
        /// code still reach api.response and api.httpStatus; any other exception is only logged and
        /// leaves both fields as they were.
        /// </summary>
        public void callWebService(ref RestAPIRequest api)
        {
            // Holds the request log id as text. It stays empty when a failure happens before
            // pushAPIRequestToDB runs, and that later blocks the response update.
            string added = "";
            try
            {                
                // maskSecrets runs on the serialized request before it is written to the log.
                Log("callWebService", "START", "Parameters : " + maskSecrets(serializeToJSON(api)), DateTime.Now);

                HttpWebRequest webRequest = WebRequest.Create((isProduction? PRODUCTION_astroBankApiURI: astroBankApiURI) + api.URL) as HttpWebRequest;
                // The timeout is 180000 ms, so one call can block for up to three minutes.
                webRequest.Timeout = 180000;

                // Each request uses its own connection, which is closed after the response.
                webRequest.KeepAlive = false;
                webRequest.Method = api.methodType;

                if(api.headers != null)
                {
                    foreach (KeyValuePair<string, string> pair in api.headers)
                    {
                        // Headers are added exactly as given. WebHeaderCollection throws
                        // ArgumentException for restricted names such as Content-Type, and that
                        // lands in the general catch before anything is sent.
                        webRequest.Headers.Add(pair.Key, pair.Value);
                    }
                }              
                if (api.requireAuthorization)
                {
                    // This sends the process's Windows credentials. No token header is added here,
                    // so any bearer token reaches the server only through api.headers.
                    webRequest.UseDefaultCredentials = true;
                }

                // Every method except GET gets a body; the method is compared after trimming and
                // lowercasing. A null api.body throws in GetBytes and falls to the general catch.
                if (!api.methodType.Trim().ToLower().Equals("get"))
                {
                    byte[] byteArray = Encoding.UTF8.GetBytes(api.body);
                    // ContentLength is the UTF-8 byte count, not the character count: "é" counts
                    // as 2.
                    webRequest.ContentLength = byteArray.Length;
                    webRequest.ContentType = api.contentType;
                    Stream dataStream = webRequest.GetRequestStream();
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Close();
                }

                // The request is logged after the body is sent but before the response is read, so
                // a row exists even when the call then fails. Its response columns are filled in
                // afterwards by updateAPIRequestResponse.
                added = pushAPIRequestToDB(api);
              
                HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse;
                StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                string strResponse = sr.ReadToEnd();
                sr.Close();

                // pushAPIRequestToDB returns "error" on failure. Empty and "0" also count as no
                // row, and in all three cases the response is only logged, not stored.
                if (!string.IsNullOrEmpty(added) && !added.Equals("0") && !added.Equals("error"))
                {
                    updateAPIRequestResponse(strResponse, int.Parse(added), response.StatusCode.ToString());
                }
                else
                {
                    if (isTrace)
                    {
                        Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now);
                    }
                }
                // updateAPIRequestResponse catches its own errors, so a logging failure never
                // stops the response from reaching api.response.
                api.response = strResponse;
                api.httpStatus = response.StatusCode.ToString();
                Log("callWebService", "END", "Response : " + strResponse, DateTime.Now);


            }
            catch (WebException WebExcp)
            {
                Log("callWebService", "ERROR", "WebException message : " + WebExcp.Message, DateTime.Now);
                // A WebException carries the response for status errors such as 404 or 500. For
                // timeouts or name-resolution failures Response is null, and only the message is
                // kept.
                var httpResponse = WebExcp.Response as HttpWebResponse;
                string strResponse = "";
  
                if (httpResponse == null)
                    strResponse = "WebException Error Message : " + WebExcp.Message;
                else
                {
                    StreamReader sr = new StreamReader(httpResponse.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                    strResponse = sr.ReadToEnd();
                    sr.Close();
                }
               // Same rule as on the success path. If the exception came before the insert, added
               // is still empty and no row is updated.
               if (!string.IsNullOrEmpty(added) && !added.Equals("0") && !added.Equals("error"))
               {
                    updateAPIRequestResponse(strResponse, int.Parse(added), httpResponse == null ? "": httpResponse.StatusCode.ToString());
               }
               else
               {
                    if (isTrace)
                    {
                        Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now);
                    }
               }
                api.response = strResponse;
                // An empty status means no HTTP response arrived.
                api.httpStatus = httpResponse == null ? "" : httpResponse.StatusCode.ToString();
            }
            catch (Exception ex)
            {
                // Body-writing, header and response-reading errors land here. api.response keeps
                // its earlier value, which is null for a fresh request.
                Log("callWebService", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
            }
        }


        /// <summary>
        /// Hides the values of client_secret and password written as key=value pairs, up to the
        /// next &amp; or double quote. For "client_id=a&amp;client_secret=xyz&amp;scope=s" the
        /// result is "client_id=a&amp;client_secret=****&amp;scope=s". Text in any other form, such
        /// as a JSON "password":"x" pair, is returned unchanged, as are null and empty input.
        /// </summary>
        private string maskSecrets(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return System.Text.RegularExpressions.Regex.Replace(text, "(client_secret|password)=[^&\"]*", "$1=****");
        }



        /*
         * get token from memory or db, create a new one when none is valid
         */
        public Token getExistingToken()
        {
            // Returns the cached token while it is still valid and renews it once expired. Without
            // a cached token it loads the newest unexpired row from the token table, and only then
            // creates a new one. The result can be null when renewal fails or any exception is
            // caught, so callers have to check it.
            Token curToken = null;

            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dReader = null;

            // The connection is created before the try, so the finally can close it on every path,
            // including the early return.
            conn = new SqlConnection(conString);
            cmd = new SqlCommand();
            try
            {
                Log("getExistingToken", "START", "No Parameters are available", DateTime.Now);

                if (APIToken != null)
                {
                    Log("getExistingToken", "END", "Token instance already available", DateTime.Now);
                    // Expiry is checked against local time to the millisecond. A stamp that fails
                    // ParseExact, such as an empty one, throws FormatException, and the method
                    // returns null through the catch.
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                    {
                        // The token is cleared first, so a failed createAPIToken leaves null
                        // instead of the expired token.
                        APIToken = null;
                        createAPIToken();
                        Log("getExistingToken", "END", "Token instance already available and expired -Token renewed = "+(APIToken != null), DateTime.Now);
                    }
                    else
                    {
                        Log("getExistingToken", "END", "Token instance already available", DateTime.Now);
                    }
                    return APIToken;
                }              

                       
                // top 1 with expires_in descending picks the unexpired token that lasts longest,
                // so at most one row is read.
                string query = "select top 1 * from ExPay_API_Tokens where EXPIRES_IN > @date order by expires_in desc "; 
                              

                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getExistingToken", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }


                cmd.CommandText = query;
                cmd.Parameters.Clear();
                // The current time is sent as a 17-digit yyyyMMddHHmmssfff string, the same
                // fixed-width form that createAPIToken stores. For equal-length digit strings,
                // text order matches time order.
                cmd.Parameters.AddWithValue("@date", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                dReader = cmd.ExecuteReader();
                if (dReader.HasRows)
                {
                    while (dReader.Read())
                    {
                        curToken = new Token();
                        // Database nulls become empty strings; an empty expires_in later fails
                        // ParseExact on the cached path.
                        curToken.access_token = dReader["access_token"] == DBNull.Value ? "" : dReader["access_token"].ToString();
                        curToken.expires_in = dReader["expires_in"] == DBNull.Value ? "" : dReader["expires_in"].ToString();
                        curToken.refresh_Token = dReader["refresh_Token"] == DBNull.Value ? "" : dReader["refresh_Token"].ToString();
                        curToken.scope = dReader["scope"] == DBNull.Value ? "" : dReader["scope"].ToString();
                        curToken.token_type = dReader["token_type"] == DBNull.Value ? "" : dReader["token_type"].ToString();
                        curToken.consented_on = dReader["consented_on"] == DBNull.Value ? "" : dReader["consented_on"].ToString();
                        curToken.refresh_token_expires_in = dReader["refresh_token_expires_in"] == DBNull.Value ? "" : dReader["refresh_token_expires_in"].ToString();
                        // Assigning inside the loop caches the row in memory, so later calls skip
                        // the database until it expires.
                        APIToken = curToken;
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    Log("getExistingToken", "DBConnection", "Closed", DateTime.Now);
                }             

                // No unexpired row was found, so a new token is requested; createAPIToken also
                // stores it in the table.
                if (curToken == null)
                {
                    createAPIToken();
                    Log("getExistingToken", "END", "DB Token expired- Token Renewed = " + (APIToken != null), DateTime.Now);
                }
                else
                {
                    Log("getExistingToken", "END", "DB Token", DateTime.Now);
                }

                return APIToken;

            }
            catch (Exception ex)
            {
                Log("getExistingToken", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

        }


        /*
         * create
         */
        public void createAPIToken()
        {
            // Requests a new token, caches it in APIToken, then inserts it into the token table.
            // APIToken is set to null when the reply cannot be parsed or when any later step
            // throws, the database insert included, so a token the API issued is dropped from
            // memory if it cannot be saved.
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("createAPIToken", "START", "No Parameters are available", DateTime.Now);
                RestAPIRequest api = new RestAPIRequest();               
                api.contentType = URLEncodedContent;
                api.methodType = "POST";
                // No Windows credentials are used for the token call; the client credentials
                // travel in the form body.
                api.requireAuthorization = false;
                api.URL = isProduction?PRODUCTION_POSTToken: POSTToken;

                Dictionary<string, string> body = new Dictionary<string, string>();
                body.Add("client_id", isProduction?PRODUCTION_client_id: client_id);
                body.Add("client_secret", isProduction ? PRODUCTION_client_secret : client_secret);
                body.Add("grant_type", isProduction ? PRODUCTION_grant_type : grant_type);
                body.Add("scope", isProduction ? PRODUCTION_scope : scope);
                body.Add("username", isProduction ? PRODUCTION_username : username);
                body.Add("password", isProduction ? PRODUCTION_password : password);
                // Six fields in insertion order, form-encoded as key=value pairs joined by &, with
                // each side escaped.
                api.body = convertBodyToString(body);

                // callWebService does not throw for HTTP errors, so a failed call shows up here
                // only through what api.response holds.
                callWebService(ref api);

                bool isExtractionError = false;
                Token curToken = null;

                // A reply that does not deserialize sets isExtractionError instead of throwing out
                // of the method.
                try
                {
                    curToken = deserializeJSON<Token>(api.response);
                    isExtractionError = false;
                }
                catch (Exception)
                {
                    Log("createAPIToken", "ERROR", "Post token response not parsable", DateTime.Now);
                    isExtractionError = true;
                }

                if (!isExtractionError)
                {
                    // The API gives a lifetime in seconds, which is turned into an absolute local
                    // stamp. For example, "3600" received at 14:05:00.000 gives a stamp ending in
                    // 150500000, one hour later. A missing or non-numeric value throws, and the
                    // outer catch leaves APIToken null.
                    curToken.expires_in = DateTime.Now.AddSeconds(double.Parse(curToken.expires_in)).ToString("yyyyMMddHHmmssfff");
                    APIToken = curToken;
                   
                    conn = new SqlConnection(conString);
                    cmd = new SqlCommand();
                    if (isTrace)
                    {
                        Log("createAPIToken", "AddReturnedTokenFrom Api to DB", serializeToJSON(curToken), DateTime.Now);
                    }
                    

                    // output inserted.id returns the new row id, which ExecuteScalar reads below.
                    string query = "insert into ExPay_API_Tokens ( token_type,access_token,expires_in,scope,refresh_Token,DateCreated,refresh_token_expires_in,consented_on)  output inserted.id values ( @token_type,@access_token,@expires_in,@scope,@refresh_Token,@DateCreated,@refresh_token_expires_in,@consented_on) ";

                    cmd.Connection = conn;
                    if (conn != null)
                    {
                        if (conn.State == System.Data.ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                    if (isTrace)
                    {
                        Log("createAPIToken", "DBConnection", "Opened", DateTime.Now);
                        conn.Open();
                    }
                    else
                    {
                        conn.Open();
                    }

                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@refresh_token_expires_in", curToken.refresh_token_expires_in);
                    cmd.Parameters.AddWithValue("@consented_on", curToken.consented_on);
                    cmd.Parameters.AddWithValue("@token_type", curToken.token_type);
                    cmd.Parameters.AddWithValue("@access_token", curToken.access_token);
                    cmd.Parameters.AddWithValue("@expires_in", curToken.expires_in);
                    cmd.Parameters.AddWithValue("@scope", curToken.scope);
                    cmd.Parameters.AddWithValue("@refresh_Token", curToken.refresh_Token);
                    cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                    // Unboxing to int needs an int id column; any other type throws
                    // InvalidCastException, which the catch below handles by resetting APIToken.
                    int newID = (int)cmd.ExecuteScalar();
                    conn.Close();
                    // The insert result is only logged; callers are not told whether the token was
                    // saved.
                    string bResult = (newID >= 1).ToString();
                    if (isTrace)
                    {
                        Log("createAPIToken", "DBConnection", "Closed", DateTime.Now);
                    }
                   
                    Log("createAPIToken", "END", "Token added : " + bResult, DateTime.Now);

                }
                else
                {
                    // A parse failure leaves no token, so getExistingToken then returns null.
                    APIToken = null;
                    Log("createAPIToken", "END", "Token instance null", DateTime.Now);
                }

            }    
            catch (Exception ex)
            {
                Log("createAPIToken", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                APIToken = null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Builds a form-encoded body from the dictionary in its enumeration order; the output is
        /// not JSON, whatever the local variable is called. A null value makes Uri.EscapeDataString
        /// throw ArgumentNullException.
        /// </summary>
        public string convertBodyToString(Dictionary<string, string> body)
        {
            string jsonSerialized = "";
            foreach (KeyValuePair<string, string> pair in body)
            {
                jsonSerialized += Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value) + "&";
            }
            // Keys and values are URL-encoded, so "a&b" is sent as "a%26b". This drops the
            // trailing "&". For example, {a:1, b:2} gives "a=1&b=2". An empty
            // dictionary makes Substring throw ArgumentOutOfRangeException.
            return jsonSerialized.Substring(0, jsonSerialized.Length - 1);
        }



        /// <summary>
        /// Inserts one row into the request log through LogConString and returns its new id as
        /// text, or "error" if anything throws; callWebService relies on these two outcomes. The
        /// body is masked before storage, headers are stored as their JSON form, and null or empty
        /// string fields become "".
        /// </summary>
        public string pushAPIRequestToDB(RestAPIRequest APIrequest)
        {

            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("pushAPIRequestToDB", "START", maskSecrets(serializeToJSON(APIrequest)), DateTime.Now);

                conn = new SqlConnection(LogConString);
                cmd = new SqlCommand();

                string query = "insert into ExPay_API_Requests( methodType,URL,contentType,body,headers,response,requireAuthorization,DateCreated,httpStatus)  output inserted.id values ( @methodType,@URL,@contentType,@body,@headers,@response,@requireAuthorization,@DateCreated,@httpStatus) ";

                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
              

                cmd.CommandText = query;
                cmd.Parameters.Clear();               
               
                cmd.Parameters.AddWithValue("@methodType", string.IsNullOrEmpty(APIrequest.methodType)? "" : APIrequest.methodType);
                cmd.Parameters.AddWithValue("@URL", string.IsNullOrEmpty(APIrequest.URL) ? "" : APIrequest.URL);
                cmd.Parameters.AddWithValue("@contentType", string.IsNullOrEmpty(APIrequest.contentType) ? "" : APIrequest.contentType);
                // For the token request, masking hides the client_secret and password values in
                // the stored form body.
                cmd.Parameters.AddWithValue("@body", string.IsNullOrEmpty(APIrequest.body) ? "" : maskSecrets(APIrequest.body));
                // serializeToJSON is called twice, once for the emptiness test and once for the
                // stored value.
                cmd.Parameters.AddWithValue("@headers", string.IsNullOrEmpty(serializeToJSON(APIrequest.headers)) ? "" : serializeToJSON(APIrequest.headers));
                // When called from callWebService these fields are still empty for a fresh
                // request, because the response is stored afterwards by updateAPIRequestResponse.
                cmd.Parameters.AddWithValue("@response", string.IsNullOrEmpty(APIrequest.response) ? "" : APIrequest.response);
                cmd.Parameters.AddWithValue("@requireAuthorization", APIrequest.requireAuthorization);              
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@httpStatus", string.IsNullOrEmpty(APIrequest.httpStatus) ? "" : APIrequest.httpStatus);


                // The id comes from the output clause; the unboxing cast needs an int id column.
                int newID = (int)cmd.ExecuteScalar();
                conn.Close();
                string bResult = (newID >= 1).ToString();
                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Closed", DateTime.Now);
                }
               

                Log("pushAPIRequestToDB", "END", "API added : " + bResult+ ", GeneratedID : "+ newID, DateTime.Now);
                // Returned as text so that callers can compare it with "error"; callWebService
                // parses it back with int.Parse.
                return newID.ToString();


            }
            
            catch (Exception ex)
            {
                Log("pushAPIRequestToDB", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

        }





        /// <summary>
        /// Fills in the response body and status of the log row created by pushAPIRequestToDB.
        /// Errors are only logged, so a failed update leaves the row with its inserted values, and
        /// the caller is not told.
        /// </summary>
        public void updateAPIRequestResponse(string response, int apiId ,string httpStatus)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
     

            try
            {
                Log("updateAPIRequestResponse", "START", "Parameters : APIid= "+ apiId +", response = " + response, DateTime.Now);

                conn = new SqlConnection(LogConString);
                cmd = new SqlCommand();

                string query = "update  ExPay_API_Requests set response=@response, httpStatus=@httpStatus where id=@apiId";

                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
               

                cmd.CommandText = query;
                cmd.Parameters.Clear();

                cmd.Parameters.AddWithValue("@response", string.IsNullOrEmpty(response) ? "" : response);
                cmd.Parameters.AddWithValue("@httpStatus", string.IsNullOrEmpty(httpStatus) ? "" : httpStatus);
                cmd.Parameters.AddWithValue("@apiId", apiId);


                // ExecuteNonQuery returns the number of affected rows: 1 means the id matched a
                // row, 0 means no row had it.
                int newID = cmd.ExecuteNonQuery();
                conn.Close();
                string bResult = (newID == 1).ToString();
                if (isTrace)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Closed", DateTime.Now);
                }
              
                Log("updateAPIRequestResponse", "END", "API id : "+apiId +" updated : " + bResult, DateTime.Now);
                
               


            }

            catch (Exception ex)
            {
                Log("updateAPIRequestResponse", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

        }



        /// <summary>
        /// Returns the instance for a mode key and creates it on first use. "true", "false", ""
        /// (the default), "EOW", "Scheduled", "EOM" and "EOD" each have their own slot. Keys are
        /// case-sensitive, so "eow" or any other string returns null, and a null argument throws
        /// NullReferenceException from Equals. A created instance is never replaced, so values from
        /// the set* methods persist for the life of the process.
        /// </summary>
        public static Global getInstance(string isEOBD ="")
        {
            if (isEOBD.Equals("true")) {
                if (EOBDSelfInstance == null)
                {
                    EOBDSelfInstance = new Global();
                }
                return EOBDSelfInstance;
            }
            else if (isEOBD.Equals("false"))
            {
                if (RTSelfInstance == null)
                {
                    RTSelfInstance = new Global();
                }
                return RTSelfInstance;
            }
            else if (isEOBD.Equals(""))
            {
                if (RecSelfInstance == null)
                {
                    RecSelfInstance = new Global();
                }
                return RecSelfInstance;
            }
            else if (isEOBD.Equals("EOW"))
            {
                if (EOWSelfInstance == null)
                {
                    EOWSelfInstance = new Global();
                }
                return EOWSelfInstance;
            }
            else if (isEOBD.Equals("Scheduled"))
            {
                if (ScheduledSelfInstance == null)
                {
                    ScheduledSelfInstance = new Global();
                }
                return ScheduledSelfInstance;
            }
            else if (isEOBD.Equals("EOM"))
            {
                if (EOMSelfInstance == null)
                {
                    EOMSelfInstance = new Global();
                }
                return EOMSelfInstance;
            }
            else if (isEOBD.Equals("EOD"))
            {
                if (EODSelfInstance == null)
                {
                    EODSelfInstance = new Global();
                }
                return EODSelfInstance;
            }
            else
            {
                return null;
            }
        }

        

        /// <summary>
        /// Only Saturday and Sunday are excluded. No holiday calendar is consulted, and the time of
        /// day in date is ignored.
        /// </summary>
        public bool IsBusinessDay(DateTime date)
        {
            return date.DayOfWeek != DayOfWeek.Saturday &&
                   date.DayOfWeek != DayOfWeek.Sunday;
        }

        /// <summary>
        /// Copies schedule settings from a dictionary keyed by the exact names below. A missing key
        /// throws KeyNotFoundException, a null value throws on ToString, and an unparsable number
        /// or flag throws FormatException. Fields assigned before the failure keep their new
        /// values.
        /// </summary>
        public void setSOConfigUtilities(Dictionary<string, object> SOConfigUtilities)
        {
            // Values may be any object; each is turned into text and parsed, so a boxed 5000 and
            // the string "5000" both give 5000.
            srv_RTMsTimeDelay = long.Parse( SOConfigUtilities["srv_RTMsTimeDelay"].ToString());
            srv_RecMsTimeDelay = long.Parse(SOConfigUtilities["srv_RecMsTimeDelay"].ToString());
            srv_EOBDMsTimeDelay = long.Parse(SOConfigUtilities["srv_EOBDMsTimeDelay"].ToString());
            srv_EOWMsTimeDelay = long.Parse(SOConfigUtilities["srv_EOWMsTimeDelay"].ToString());
            srv_ScheduledMsTimeDelay = long.Parse(SOConfigUtilities["srv_ScheduledMsTimeDelay"].ToString());
            ScheduledTime = SOConfigUtilities["ScheduledTime"].ToString();
            // bool.Parse accepts "true" or "True" with surrounding whitespace ignored; "1" or
            // "yes" throws FormatException.
            srv_autoSwitch = bool.Parse(SOConfigUtilities["srv_autoSwitch"].ToString());
            EOBDTime = SOConfigUtilities["EOBDTime"].ToString();
            EOWTime = SOConfigUtilities["EOWTime"].ToString();
            EOWDay = SOConfigUtilities["EOWDay"].ToString();
            ExtTrsfTime = SOConfigUtilities["ExtTrsfTime"].ToString();

            srv_minutesToNotifyMaintenance = double.Parse(SOConfigUtilities["srv_minutesToNotifyMaintenance"].ToString());
            ContactPhoneNumber = SOConfigUtilities["ContactPhoneNumber"].ToString();

            srv_EOMMsTimeDelay = long.Parse(SOConfigUtilities["srv_EOMMsTimeDelay"].ToString());
            EOMTime = SOConfigUtilities["EOMTime"].ToString();

            srv_EODMsTimeDelay = long.Parse(SOConfigUtilities["srv_EODMsTimeDelay"].ToString());
            EODTime = SOConfigUtilities["EODTime"].ToString();

        }

        /// <summary>
        /// Direct dictionary lookups: a missing key throws KeyNotFoundException, and any field
        /// already assigned keeps its new value.
        /// </summary>
        public void setAccounts(Dictionary<string, string> accounts)
        {
            IXRIRIODescription = accounts["IXRIRIODescription"];
            IXRIRIOAccountNo = accounts["IXRIRIOAccountNo"];
        }
        /// <summary>
        /// Same lookup rules as setAccounts; all four keys must be present.
        /// </summary>
        public void setSMSConfigUtilities(Dictionary<string, string> smsConfigUtilities)
        {
            SMSSender = smsConfigUtilities["SMSSender"];
            SMSSenderID = smsConfigUtilities["SMSSenderID"];
            SMSUsername = smsConfigUtilities["SMSUsername"];
            SMSPassword = smsConfigUtilities["SMSPassword"];
        }

        /// <summary>
        /// Values are converted with ToString, so a null value throws NullReferenceException.
        /// </summary>
        public void setSysConfigUtilities(Dictionary<string, object> sysConfigUtilities)
        {
            mobileNbrsToAlert = sysConfigUtilities["mobileNbrsToAlert"].ToString();
            emailsToAlert = sysConfigUtilities["emailsToAlert"].ToString();

            ixriRioITEmail = sysConfigUtilities["ixriRioITEmail"].ToString();
            ixriRioOpEmail = sysConfigUtilities["ixriRioOpEmail"].ToString();
        }

     
        /// <summary>
        /// Switches every later URI and credential choice between the test and PRODUCTION_ fields.
        /// The value is parsed with bool.Parse, so "1" throws.
        /// </summary>
        public void setServiceUtilities(Dictionary<string, object> serviceUtilities)
        {
            isProduction = bool.Parse( serviceUtilities["isProduction"].ToString());           
        }

        /// <summary>
        /// Reads every test and production endpoint and credential. All 22 keys must be present, or
        /// KeyNotFoundException stops the method partway, with earlier fields already set.
        /// </summary>
        public void setUtilities(Dictionary<string, string> utilities)
        {
            astroBankApiURI = utilities["astroBankApiURI"];
            client_id = utilities["client_id"];
            client_secret = utilities["client_secret"];
            grant_type = utilities["grant_type"];
            scope = utilities["scope"];
            username = utilities["username"];
            password = utilities["password"];

            //PRODUCTION
            PRODUCTION_astroBankApiURI = utilities["PRODUCTION_astroBankApiURI"];
            PRODUCTION_client_id = utilities["PRODUCTION_client_id"];
            PRODUCTION_client_secret = utilities["PRODUCTION_client_secret"];
            PRODUCTION_grant_type = utilities["PRODUCTION_grant_type"];
            PRODUCTION_scope = utilities["PRODUCTION_scope"];
            PRODUCTION_username = utilities["PRODUCTION_username"];
            PRODUCTION_password = utilities["PRODUCTION_password"];


            POSTToken = utilities["POSTToken"];
            POSTInitiatePayment = utilities["POSTInitiatePayment"];
            POSTSubmitPayment = utilities["POSTSubmitPayment"];

            PRODUCTION_POSTToken = utilities["PRODUCTION_POSTToken"];
            PRODUCTION_POSTInitiatePayment = utilities["PRODUCTION_POSTInitiatePayment"];
            PRODUCTION_POSTSubmitPayment = utilities["PRODUCTION_POSTSubmitPayment"];

            GETPayment = utilities["GETPayment"];
            PRODUCTION_GETPayment = utilities["PRODUCTION_GETPayment"];


        }



        /// <summary>
        /// Builds a multi-line dump of selected settings for logging. The client_secret and
        /// password values, test and production alike, are replaced with "****". The SMS settings
        /// and connection strings are left out. Each entry is "name:value" on its own line, and the
        /// label mobileNbrsToNotify shows the mobileNbrsToAlert field.
        /// </summary>
        public string getMemberVariables()
        {
            string str = "" +
               "\r\nsrv_autoSwitch:" + srv_autoSwitch +
               ",\r\nmobileNbrsToNotify:" + mobileNbrsToAlert +
               "\r\nsrv_EOBDMsTimeDelay:" + srv_EOBDMsTimeDelay +
               ",\r\nsrv_RTMsTimeDelay:" + srv_RTMsTimeDelay +
               ",\r\nsrv_EODMsTimeDelay:" + srv_EODMsTimeDelay +
               ",\r\nIXRIRIOAccountNo:" + IXRIRIOAccountNo +
               ",\r\nIXRIRIODescription:" + IXRIRIODescription +
               ",\r\nisProduction:" + isProduction +
               ",\r\nastroBankApiURI:" + astroBankApiURI +
               ",\r\nclient_id:" + client_id +
               ",\r\nclient_secret:" + "****" +
               ",\r\nscope:" + scope +
               ",\r\ngrant_type:" + grant_type +
               ",\r\nusername:" + username +
               ",\r\npassword:" + "****" +

               ",\r\nPRODUCTION_astroBankApiURI:" + PRODUCTION_astroBankApiURI +
               ",\r\nPRODUCTION_client_id:" + PRODUCTION_client_id +
               ",\r\nPRODUCTION_client_secret:" + "****" +
               ",\r\nPRODUCTION_scope:" + PRODUCTION_scope +
               ",\r\nPRODUCTION_grant_type:" + PRODUCTION_grant_type +
               ",\r\nPRODUCTION_username:" + PRODUCTION_username +
               ",\r\nPRODUCTION_password:" + "****" +

                ",\r\nPOSTToken:" + POSTToken +
                ",\r\nPOSTInitiatePayment:" + POSTInitiatePayment +
                ",\r\nPOSTSubmitPayment:" + POSTSubmitPayment +

                ",\r\nPRODUCTION_POSTToken:" + PRODUCTION_POSTToken +
                ",\r\nPRODUCTION_POSTInitiatePayment:" + PRODUCTION_POSTInitiatePayment +
                ",\r\nPRODUCTION_POSTSubmitPayment:" + PRODUCTION_POSTSubmitPayment +
                ",\r\nixriRioOpEmail:" + ixriRioOpEmail +
                ",\r\nixriRioITEmail:" + ixriRioITEmail +
                ",\r\n srv_EOMMsTimeDelay:" + srv_EOMMsTimeDelay +
                ",\r\n EOMTime:" + EOMTime +
                ",\r\nEODTime:" + EODTime +
                ",\r\nEOWTime:" + EOWTime +
                ",\r\nEOWDay:" + EOWDay +
                ",\r\nEODMerchantIDs:" + EODMerchantIDs +
                ",\r\n"+
                "\r\nsrv_minutesToNotifyMaintenance:"+ srv_minutesToNotifyMaintenance;


        return str;
        }

    }
}

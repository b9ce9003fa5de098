/*
 * Fills report columns on a sales order's payment rows from per-merchant settings. customizeData
 * is the only method: it looks up the merchant of the first payment through
 * getCustomizedMerchants. For each customization key that merchant has configured, it makes one
 * full pass over the rows. Each pass decodes a row's AdditionalInfo JSON, reads the configured
 * field and writes it onto the row. Rows whose type contains WALLETTOMERCH get a fixed placeholder
 * instead. A failure on one row is logged and skips only that row in that pass, while any failure
 * outside the per-row blocks makes the method log and return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Helpers;
using elriDor.Model;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace elriDor
{
    partial class Global
    {

        /// <summary>
        /// Returns a new list holding the same payment objects as SOPaymentDetails, with report
        /// fields filled in; on any uncaught failure it returns null, so callers must check for
        /// null. Every row is assumed to belong to the merchant of the first row, and SOReference
        /// is used only in log text.
        /// </summary>
        public List<SOPaymentDetail> customizeData(List<SOPaymentDetail> SOPaymentDetails,string SOReference)
        {
            // This outer try turns setup failures into a logged null result. Examples are an empty
            // list, a MerchantID that int.Parse rejects, or an error from getCustomizedMerchants.
            // Per-row failures are caught further in and never reach it.
            try
            {

                Log("customizeData", "START", "SOReference:" + SOReference, DateTime.Now);


                // The copy is a new list, but the elements are the same objects. SOPaymentDetail
                // must be a class, since the loops below assign to members of the foreach
                // variable. So every change below is also visible through the caller's
                // SOPaymentDetails list.
                List<SOPaymentDetail> SOPaymentDetailsCustomized = new List<SOPaymentDetail>(SOPaymentDetails);

                //Merchant Customization

                //Get customize merchant dictionary
                List<CustomizedMerchant> customizedMerchants = getCustomizedMerchants();

                // The merchant is chosen from the first row only; with an empty list the [0] index
                // throws and the method returns null. Find returns null when no configured
                // merchant has that ID.
                CustomizedMerchant merchant = customizedMerchants.Find(cm => cm.MerchantID == int.Parse(SOPaymentDetailsCustomized[0].MerchantID));

                // With no matching merchant, or with no customization settings, the rows pass
                // through unchanged and the copy is still returned.
                if (merchant != null)
                {
                    // SOReportCustomizations maps a report column name (such as Branch or PAClass)
                    // to the key of the field to read from each row's AdditionalInfo. Each block
                    // below checks one column name, and the blocks run in sequence, each as a
                    // separate pass over all rows.
                    if (merchant.SOReportCustomizations != null)
                    {

                        //Customize branch field
                        if (merchant.SOReportCustomizations.Keys.Contains("Branch"))
                        {
                            // The Branch block applies to every row regardless of its type, unlike
                            // most blocks below, which only touch WALLETTOUTILITIES and
                            // WALLETTOMERCH rows.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {
                                try
                                {
                                    // AdditionalInfo is wrapped as the value of a "fields"
                                    // property before decoding, so it must itself be a JSON value.
                                    // For example, {"store_id":12,"school":"North"} becomes
                                    // {"fields":{"store_id":12,"school":"North"}}, and
                                    // fields["school"] then reads "North". Malformed JSON throws
                                    // here and only this row is skipped.
                                    dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                    string customizationBranch = merchant.SOReportCustomizations["Branch"];
                                    // Assigning the dynamic value to a string needs it to be a
                                    // JSON string; a number such as 12 cannot convert to string at
                                    // runtime, so the row lands in the catch and keeps its old
                                    // Branch.
                                    string branch = dynamicAdditionalInfo.fields[customizationBranch];

                                    SOPaymentDetail.Branch = branch;
                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize Branch", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }
                        }
                        else if (merchant.SOReportCustomizations.Keys.Contains("BranchCode"))
                        {

                            // BranchCode is only used when Branch is not configured; if both keys
                            // exist, the Branch block above wins and this one never runs. Here the
                            // field value is a code that is turned into a branch name by lookup.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized) {

                                try {

                                    dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                    string customizationBranchCode = merchant.SOReportCustomizations["BranchCode"];
                                    string branchCode = "";

                                    // store_id is the one key read with a null check and ToString,
                                    // so a numeric or missing store_id still yields a string code.
                                    // A JSON 12 becomes "12", and a null value becomes "". Any
                                    // other key must hold a JSON string or the row fails at the
                                    // assignment below.
                                    if (customizationBranchCode == "store_id")
                                    {

                                        branchCode = (dynamicAdditionalInfo.fields[customizationBranchCode] != null) ? dynamicAdditionalInfo.fields[customizationBranchCode].ToString() : "" ;

                                    }
                                    else
                                    {
                                        branchCode = dynamicAdditionalInfo.fields[customizationBranchCode];

                                    }
             
                                    // The lookup uses the first row's MerchantID for every row,
                                    // parsed again each time, matching the single-merchant
                                    // assumption made at the top. Whatever
                                    // getMerchantBranchByBranchCode returns becomes the row's
                                    // Branch.
                                    string branch = getMerchantBranchByBranchCode(int.Parse(SOPaymentDetailsCustomized[0].MerchantID), branchCode);

                                    SOPaymentDetail.Branch = branch;

                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize BranchCode", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }


                        }


                        //Customized PAClass
                        if (merchant.SOReportCustomizations.Keys.Contains("PAClass"))
                        {

                            // PAClass, like the blocks after it, only acts on two kinds of row.
                            // For rows whose type is exactly WALLETTOUTILITIES (case-insensitive),
                            // it reads the configured field. For rows whose type merely contains
                            // WALLETTOMERCH, it writes a placeholder. Rows of any other type keep
                            // their current value.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {
                                    // A row with a null type throws NullReferenceException at
                                    // ToUpper; the catch logs it and that row is skipped for this
                                    // column only.
                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                    {
                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationPAClass = merchant.SOReportCustomizations["PAClass"];
                                        string clas = dynamicAdditionalInfo.fields[customizationPAClass];

                                        SOPaymentDetail.PAClass = clas;


                                    }

                                    else if (SOPaymentDetail.type.ToUpper().Contains("WALLETTOMERCH"))
                                    {

                                        // Merchant-payment rows carry no such field, so they get
                                        // the literal placeholder OTHER, which the PAEvent,
                                        // PAStudentFLName and several later blocks also use.
                                        SOPaymentDetail.PAClass = "OTHER";

                                    }
                                    
                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize PAClass", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }


                        }




                        //Customized PAEvent
                        if (merchant.SOReportCustomizations.Keys.Contains("PAEvent"))
                        {
                            // Same shape as PAClass: utility payments read the field named by the
                            // PAEvent setting, and merchant payments get OTHER.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {

                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES")) {

                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationPAEvent = merchant.SOReportCustomizations["PAEvent"];
                                        string ev = dynamicAdditionalInfo.fields[customizationPAEvent];

                                        SOPaymentDetail.PAEvent = ev;

                                    }
                                    else if (SOPaymentDetail.type.ToUpper().Contains("WALLETTOMERCH"))
                                    {

                                        SOPaymentDetail.PAEvent = "OTHER";

                                    }


                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize PAEvent", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }


                        }


                        //Customized PAStudentFLName
                        if (merchant.SOReportCustomizations.Keys.Contains("PAStudentFLName"))
                        {

                            // Same shape again, filling PAStudentFLName from the configured field
                            // or with OTHER for merchant payments.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {
                            
                                try
                                {
                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES")) {

                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationPAStudentFLName = merchant.SOReportCustomizations["PAStudentFLName"];
                                        string studentFLName = dynamicAdditionalInfo.fields[customizationPAStudentFLName];

                                        SOPaymentDetail.PAStudentFLName = studentFLName;

                                    }
                                    else if(SOPaymentDetail.type.ToUpper().Contains("WALLETTOMERCH"))
                                        {

                                            SOPaymentDetail.PAStudentFLName = "OTHER";

                                        }
                                    }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize PAStudentFLName", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }


                        }


                        //Customized PAAmount
                        if (merchant.SOReportCustomizations.Keys.Contains("PAAmount"))
                        {

                            // PAAmount can overwrite the row's standard Amount column, not a
                            // separate custom one, and it has no WALLETTOMERCH branch, so merchant
                            // payments keep their amount untouched.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {
                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES")) {

                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationPAAmount= merchant.SOReportCustomizations["PAAmount"];
                                        string amount = dynamicAdditionalInfo.fields[customizationPAAmount];
                                        
                                        // An empty or null field value keeps the existing Amount.
                                        // For example, "25.00" replaces it, while "" leaves it as
                                        // it was.
                                        if (!string.IsNullOrEmpty(amount))
                                        {
                                            SOPaymentDetail.Amount = amount;
                                        }

                                    }


                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize PAAmount", "Exception message : " + ex.Message, DateTime.Now);
                                }
                            }


                        }


                        //Customized PAQuantity
                        if (merchant.SOReportCustomizations.Keys.Contains("PAQuantity"))
                        {

                            // PAQuantity always ends up set on utility and merchant rows, because
                            // a missing quantity falls back to "1" instead of leaving the column
                            // blank.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {
                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES")) {

                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationPAQuantity = merchant.SOReportCustomizations["PAQuantity"];

                                        string quantity = "";
                                        // This inner try isolates the field read, so a failure
                                        // here does not skip the row. quantity stays "" and the
                                        // default below applies.
                                        try
                                        {
                                            quantity = dynamicAdditionalInfo.fields[customizationPAQuantity];
                                        }
                                        catch
                                        {
                                            // The warning is written only when isTrace is set;
                                            // otherwise a failed quantity read is silent.
                                            if (isTrace)
                                            {
                                                Log("customizeData", "WARNING", "SO " + SOReference + ", quantity field n/a", DateTime.Now);
                                            }
                                        }
                                        // An empty or null quantity becomes "1". For example, "3"
                                        // stays "3", while "" or a failed read gives "1".
                                        SOPaymentDetail.PAQuantity = (string.IsNullOrEmpty(quantity)) ? "1" : quantity;
                                       
                                    }
                                    
                                    else if (SOPaymentDetail.type.ToUpper().Contains("WALLETTOMERCH"))
                                    {

                                        // Merchant payments always count as a single item.
                                        SOPaymentDetail.PAQuantity = "1";

                                    }

                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize PAQuantity", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }


                        }

                        //Customized CustomerID
                        if (merchant.SOReportCustomizations.Keys.Contains("CustomerID"))
                        {

                            // CustomerID only touches utility payments and has no WALLETTOMERCH
                            // branch, so merchant rows keep whatever CustomerID they had.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {

                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                    {

                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationCustomerID = merchant.SOReportCustomizations["CustomerID"];

                                        // The default of "" plus the inner try means a failed read
                                        // falls through to the N/A default below instead of
                                        // skipping the row.
                                        string customerID = "";

                                        try
                                        {
                                            customerID = dynamicAdditionalInfo.fields[customizationCustomerID];

                                        }
                                        catch
                                        {
                                            if (isTrace)
                                            {
                                                Log("customizeData", "WARNING", "SO " + SOReference + ", CustomerID field n/a", DateTime.Now);
                                            }
                                        }


                                        // A missing or empty ID is shown as N/A, not left blank.
                                        SOPaymentDetail.CustomerID = (string.IsNullOrEmpty(customerID)) ? "N/A" : customerID;

                                    }

                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize CustomerID", "Exception message : " + ex.Message, DateTime.Now);
                                }
                            }
                        }

                        //Fields for ALDENOR merchnat
                        if (merchant.SOReportCustomizations.Keys.Contains("ALDENORChildFirstName") || merchant.SOReportCustomizations.Keys.Contains("ALDENORChildLastName"))
                        {

                            // This block runs if either name part is configured. It builds one
                            // combined student name column from up to two fields.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {

                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                    {

                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        // A name key that is not configured reads as "", a field
                                        // that no payment has, so that part of the name is empty.
                                        string customizationALDENORChildFirstName = merchant.SOReportCustomizations.Keys.Contains("ALDENORChildFirstName") ? merchant.SOReportCustomizations["ALDENORChildFirstName"] : "";
                                        string customizationALDENORChildLastName = merchant.SOReportCustomizations.Keys.Contains("ALDENORChildLastName") ? merchant.SOReportCustomizations["ALDENORChildLastName"] : "";


                                        // If either read yields a non-string value, the conversion
                                        // fails and the catch skips this row's ALDENORStudentName.
                                        string childFirstName = dynamicAdditionalInfo.fields[customizationALDENORChildFirstName];
                                        string childLastName = dynamicAdditionalInfo.fields[customizationALDENORChildLastName];

                                        // The space is always inserted. "Ana" and "Lee" give "Ana
                                        // Lee", while a missing last name gives "Ana " with a
                                        // trailing space.
                                        SOPaymentDetail.ALDENORStudentName = childFirstName + " " + childLastName;

                                    }
                                    else if(SOPaymentDetail.type.ToUpper().Contains("WALLETTOMERCH")){

                                        // Merchant payments get OTHER as the whole name.
                                        SOPaymentDetail.ALDENORStudentName = "OTHER";

                                    }

                                  
                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize PAStudentFLName", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }


                        }


                        // GTCACCAPaper follows the same single-field shape as PAClass: the
                        // configured field for utility payments, OTHER for merchant payments, and
                        // no change for other types.
                        if (merchant.SOReportCustomizations.Keys.Contains("GTCACCAPaper"))
                        {

                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {
                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                    {
                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationGTCACCAPaper = merchant.SOReportCustomizations["GTCACCAPaper"];
                                        string gTCACCAPaper = dynamicAdditionalInfo.fields[customizationGTCACCAPaper];

                                        SOPaymentDetail.GTCACCAPaper = gTCACCAPaper;

                                    }
                                    else if (SOPaymentDetail.type.ToUpper().Contains("WALLETTOMERCH"))
                                    {

                                        SOPaymentDetail.GTCACCAPaper = "OTHER";

                                    }

                                   
                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize PAStudentFLName", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }


                        }


                        // RALVORIASchool follows the same single-field shape, writing the
                        // RALVORIASchool column.
                        if (merchant.SOReportCustomizations.Keys.Contains("RALVORIASchool"))
                        {
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {

                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                    {

                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationRALVORIASchool = merchant.SOReportCustomizations["RALVORIASchool"];
                                        string ralvoriaSchool = dynamicAdditionalInfo.fields[customizationRALVORIASchool];

                                        SOPaymentDetail.RALVORIASchool = ralvoriaSchool;

                                    }
                                    else if (SOPaymentDetail.type.ToUpper().Contains("WALLETTOMERCH"))
                                    {

                                        SOPaymentDetail.RALVORIASchool = "OTHER";

                                    }

                                   
                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize RALVORIASchool", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }

                           
                        }


                        // RALVORIAAccountCode follows the same single-field shape, writing the
                        // RALVORIAAccountCode column.
                        if (merchant.SOReportCustomizations.Keys.Contains("RALVORIAAccountCode"))
                        {
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {
                                try
                                {
                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                    {
                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationRALVORIAAccnt = merchant.SOReportCustomizations["RALVORIAAccountCode"];
                                        string ralvoriaAccnt = dynamicAdditionalInfo.fields[customizationRALVORIAAccnt];

                                        SOPaymentDetail.RALVORIAAccountCode = ralvoriaAccnt;

                                    }
                                    else if (SOPaymentDetail.type.ToUpper().Contains("WALLETTOMERCH"))
                                    {

                                        SOPaymentDetail.RALVORIAAccountCode = "OTHER";

                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize RALVORIAAccountCode", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }
                        }

                        // RALVORIAAmount writes a separate column, not Amount, and like PAAmount
                        // it has no WALLETTOMERCH branch.
                        if (merchant.SOReportCustomizations.Keys.Contains("RALVORIAAmount"))
                        {
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {
                                try
                                {
                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                    {
                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        string customizationRALVORIAAmount = merchant.SOReportCustomizations["RALVORIAAmount"];
                                        string ralvoriaAmount = dynamicAdditionalInfo.fields[customizationRALVORIAAmount];

                                        // An empty value leaves RALVORIAAmount as it was on the
                                        // payment.
                                        if (!string.IsNullOrEmpty(ralvoriaAmount))
                                        {
                                            SOPaymentDetail.RALVORIAAmount = ralvoriaAmount;
                                        }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize RALVORIAAmount", "Exception message : " + ex.Message, DateTime.Now);
                                }
                            }

                            
                        }


                        // This block runs if any of the three name parts is configured, and it
                        // builds the name in first, middle, last order.
                        if (merchant.SOReportCustomizations.Keys.Contains("RALVORIAStudentFName")
                            || merchant.SOReportCustomizations.Keys.Contains("RALVORIAStudentLName")
                            || merchant.SOReportCustomizations.Keys.Contains("RALVORIAStudentMName"))
                        {
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {
                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                    {
                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");
                                        // A name key that is not configured reads as "", a field
                                        // that no payment has, so that part of the name is empty.
                                        string customizationFirstName = merchant.SOReportCustomizations.Keys.Contains("RALVORIAStudentFName") ? merchant.SOReportCustomizations["RALVORIAStudentFName"] : "";
                                        string customizationLastName = merchant.SOReportCustomizations.Keys.Contains("RALVORIAStudentLName") ? merchant.SOReportCustomizations["RALVORIAStudentLName"] : "";
                                        string customizationMiddleName = merchant.SOReportCustomizations.Keys.Contains("RALVORIAStudentMName") ? merchant.SOReportCustomizations["RALVORIAStudentMName"] : "";

                                        string firstName = dynamicAdditionalInfo.fields[customizationFirstName];
                                        string lastName = dynamicAdditionalInfo.fields[customizationLastName];
                                        string middleName = dynamicAdditionalInfo.fields[customizationMiddleName];

                                        // Both spaces are always inserted, so an empty middle name
                                        // leaves a double space. "Ana", "", "Lee" give "Ana  Lee",
                                        // and the full name "Ana Marie Lee" needs all three
                                        // fields.
                                        SOPaymentDetail.RALVORIAStudentName = firstName + " " + middleName + " " + lastName;

                                    }
                                    else if (SOPaymentDetail.type.ToUpper().Contains("WALLETTOMERCH"))
                                    {

                                        SOPaymentDetail.RALVORIAStudentName = "OTHER";

                                    }


                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize PAStudentFLName", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }

                         
                        }

                        //For Cytenex merchant
                        if (merchant.SOReportCustomizations.Keys.Contains("CytenexStudentFN"))
                        {
                            // Only CytenexStudentFN is checked before entering this block. The
                            // body then reads four more keys: CytenexPaymentReason,
                            // CytenexStudentLN, CytenexGuardianFN and CytenexGuardianLN, with no
                            // check that they are configured.
                            foreach (SOPaymentDetail SOPaymentDetail in SOPaymentDetailsCustomized)
                            {

                                try
                                {

                                    if (SOPaymentDetail.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                    {
                                        // The three assignments below run in order. If a later one
                                        // fails, the earlier ones stay set on the row; for
                                        // example, CytenexPaymentReason may be filled while both
                                        // full names are not.
                                        dynamic dynamicAdditionalInfo = Json.Decode("{\"fields\":" + SOPaymentDetail.AdditionalInfo + "}");

                                        //PaymentReason = PaymentReason field
                                        SOPaymentDetail.CytenexPaymentReason = dynamicAdditionalInfo.fields[merchant.SOReportCustomizations["CytenexPaymentReason"]];
                                        // The char ' ' joins the two dynamic values. "Ana" and
                                        // "Lee" give "Ana Lee", as long as both reads are strings.
                                        SOPaymentDetail.CytenexStudentFullName = dynamicAdditionalInfo.fields[merchant.SOReportCustomizations["CytenexStudentFN"]]
                                                                                + ' '
                                                                                + dynamicAdditionalInfo.fields[merchant.SOReportCustomizations["CytenexStudentLN"]];

                                        // The guardian name is built the same way from the
                                        // guardian first and last name fields.
                                        SOPaymentDetail.CytenexGuardianFullName = dynamicAdditionalInfo.fields[merchant.SOReportCustomizations["CytenexGuardianFN"]]
                                               + ' '
                                               + dynamicAdditionalInfo.fields[merchant.SOReportCustomizations["CytenexGuardianLN"]];

                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log("customizeData", "Customize PAClass", "Exception message : " + ex.Message, DateTime.Now);
                                }

                            }


                        }



                    }
                    
                }
                
                // The END entry is written only on the success path, including when no merchant or
                // customization applied; the error path logs ERROR instead.
                Log("customizeData", "END", "CustomizedReportData for SO" + SOReference, DateTime.Now);

                // The copy is returned even when no block ran, so a non-null result does not mean
                // any column was changed.
                return SOPaymentDetailsCustomized;
            }
            catch (Exception ex)
            {

                // Only the exception message is logged, not the stack trace or the SOReference.
                Log("customizeData", "ERROR", "Exception message : " + ex.Message, DateTime.Now);

                // Null here replaces the whole result, not just the failed rows. Any changes
                // already made to the shared payment objects before the failure remain on the
                // caller's list.
                return null;

            }
        }

    }


}

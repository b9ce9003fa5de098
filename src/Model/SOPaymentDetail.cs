/*
 * One line of a standing-order payment report: the merchant, transaction ids and times, amounts,
 * beneficiary, sender, receiver and customer fields, then columns that only some merchants use.
 * Nearly everything is a string. CommissionValue, GrossAmount and NetAmount are decimals, so only
 * those three can be added up without parsing.
 */
using System;

namespace elriDor.Model
{
    public class SOPaymentDetail
    {
        /// <summary>
        /// MerchantID is a string here, while SOPaymentRecord and StandingOrder hold it as an int,
        /// so it must be converted when moving between them.
        /// </summary>
        public string MerchantID { get; set; }
        public string MerchantName { get; set; }
        public string MerchantEmail { get; set; }
        public string SOReference { get; set; }
        public string TranID { get; set; }
        public string TranSimID { get; set; }
        public string TranDateTime { get; set; }
        public string DateTime { get; set; }
        public string Amount { get; set; }
        public string Tips { get; set; }
        public string Fee { get; set; }
        public string Rate { get; set; }
        public string commission { get; set; }
        /// <summary>
        /// These three decimal amounts sit beside the string Amount, Fee and Tips above. Nothing in
        /// this class links the two forms, so whoever fills a report line has to keep them in step.
        /// </summary>
        public decimal CommissionValue { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal NetAmount { get; set; }
        public string ImageURL { get; set; }
        public string PaymentMode { get; set; }
        public string BeneficiaryIBAN { get; set; }
        public string BeneficiaryName { get; set; }
        public string BankName { get; set; }
        public string NbrOfTransactions { get; set; }
        public string Currency { get; set; }
        public string Branch { get; set; }
        public string MerchantUser { get; set; }
        public string MerchantUserType { get; set; }
        public string type { get; set; }
        public string SenderName { get; set; }
        public string SenderPhone { get; set; }
        public string ReasonForTransfer { get; set; }
        public string ReceiverName { get; set; }
        public string ReferenceNo { get; set; }
        public string ReportType { get; set; }
        public string AdditionalInfo { get; set; }
        public string CustomerName { get; set; }
        public string CustomerSurname { get; set; }
        public string CustomerID { get; set; }
        public string AuthenticationCode { get; set; }
        public string AuthCodeColumnVisibility { get; set; }
        /// <summary>
        /// The fields from here on are groups of extra columns that share a name prefix. Each is a
        /// plain string with no tie to the fields above, so a new group of this kind is simply
        /// added as more properties.
        /// </summary>
        public string PAAmount { get; set; }
        public string PAClass { get; set; }
        public string PAEvent { get; set; }
        public string PAQuantity { get; set; }
        public string PAStudentFLName { get; set; }
        public string GTCStudentName { get; set; }
        public string GTCACCAPaper { get; set; }
        public string GCSStudentName { get; set; }
        public string GCSSchool { get; set; }
        public string GCSAccountCode { get; set; }
        public string ALDENORStudentName { get; set; }
        public string RALVORIASchool { get; set; }
        public string RALVORIAStudentName { get; set; }
        public string RALVORIAAccountCode { get; set; }
        public string RALVORIAAmount { get; set; }
        public string CytenexPaymentReason { get; set; }
        public string CytenexStudentFullName { get; set; }
        public string CytenexGuardianFullName { get; set; }
    }
}

/*
 * Builds the DataSet that report rendering reads: one table, SOPaymentDetails, whose columns are
 * fixed in the constructor. A layout field read as =Fields!Name.Value has to be one of these
 * column names.
 */
using System.Data;

namespace elriDor
{
    /// <summary>
    /// The report's data set: one table, SOPaymentDetails, with the columns generateRdlcReport
    /// fills and the RDLC layouts read as the dtSOPaymentDetails data set.
    /// </summary>
    public class dsSOPaymentReport : DataSet
    {
        public dsSOPaymentReport()
        {
            DataTable table = Tables.Add("SOPaymentDetails");
            // Every listed name becomes a string column, so dates, counts and money here are held
            // as text and must be formatted before they are stored.
            foreach (string column in new string[] { "TranDate", "TranTime", "DateTime", "SOReference", "CommissionValue", "MerchantName",
                "MerchantID", "TranID", "TranSimID", "Tips", "Amount", "ImageURL", "PaymentMode", "BeneficiaryIBAN", "BankName", "BeneficiaryName",
                "MerchantEmail", "NbrOfTransactions", "Currency", "Branch", "MerchantUser", "senderName", "senderPhone", "MerchantUserType",
                "AuthenticationCode", "commission", "ReasonForTransfer", "ReferenceNo", "ReceiverName", "PAClass", "PAEvent", "PAStudentFLName",
                "ALDENORStudentName", "GTCACCAPaper", "PAQuantity", "Fee", "Rate", "CustomerName", "CustomerID", "PaymentType", "RALVORIASchool",
                "RALVORIAStudentName", "RALVORIAAccountCode", "CytenexGuardianFullName" })
            {
                table.Columns.Add(column, typeof(string));
            }
            // Only these two columns are typed decimal; the renderer turns each value to text with
            // Convert.ToString when it fills a cell.
            table.Columns.Add("GrossAmount", typeof(decimal));
            table.Columns.Add("NetAmount", typeof(decimal));
        }
    }
}

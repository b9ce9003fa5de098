/*
 * The answer about a payment: its id and status, the total and its currency, and the exchange rate
 * and expiry date as strings, plus a message and the beneficiary. Transaction details, charges,
 * history and authorization are untyped objects, so any shape the source sends is kept as it is.
 */
using System;

namespace elriDor.Model
{
    public class PaymentResponse
    {
        public string PaymentId { get; set; }
        public string PaymentStatus { get; set; }
        public string PaymentIBAN { get; set; }
        public string ContactPhoneNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public string TotalAmountCCY { get; set; }
        public string ExchangeRate { get; set; }
        public string ExpiryDate { get; set; }
        public string ResponseMessage { get; set; }
        public BeneficiaryDetails BeneficiaryDetails { get; set; }
        public object TransactionDetails { get; set; }
        public object Charges { get; set; }
        public object TransactionHistoryList { get; set; }
        public object Authorization { get; set; }
    }
}

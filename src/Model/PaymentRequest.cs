/*
 * A payment to send: the beneficiary, the PaymentIBAN, the amount and its currency code, a
 * charging option, end-to-end and instruction ids, payment details, a contact number and a value
 * date held as a string.
 */
using System;

namespace elriDor.Model
{
    public class PaymentRequest
    {
        public BeneficiaryDetails BeneficiaryDetails { get; set; }
        public string ChargingOption { get; set; }
        public string ContactPhoneNumber { get; set; }
        public string DetailsofPayment { get; set; }
        public string EndToEndId { get; set; }
        public string InstrId { get; set; }
        public decimal InstructedAmount { get; set; }
        public string InstructedCCY { get; set; }
        public string IntermediaryBankBIC { get; set; }
        public string PaymentIBAN { get; set; }
        public string ValueDate { get; set; }
    }
}

/*
 * One merchant transaction due for a standing order. It carries the beneficiary, the commission
 * and fee terms, and the flags that decide how it is paid. executeStandingOrders folds a group of
 * these into the first record, which then stands for the whole standing order.
 */
using System;

namespace elriDor.Model
{
    public class SOPaymentRecord
    {
        public int MerchantID { get; set; }
        public int SOID { get; set; }
        /// <summary>
        /// Decimal text. executeStandingOrders parses it with decimal.Parse and writes the group's
        /// sum back into the first record, so a value that does not parse aborts that run.
        /// </summary>
        public string Amount { get; set; }
        public string BeneficiaryAccount { get; set; }
        public string BeneficiaryBank { get; set; }
        public string BeneficiaryName { get; set; }
        public string ChargingOption { get; set; }
        public string Country { get; set; }
        public string Currency { get; set; }
        public decimal Commission { get; set; }
        public decimal Tips { get; set; }
        public decimal RealCommission { get; set; }
        public decimal CommissionLimit { get; set; }
        public string AgreementEffectDate { get; set; }
        public string CommissionExpiryDate { get; set; }
        public string CommissionAgreementEffectDate { get; set; }
        public string TranType { get; set; }
        public string SenderName { get; set; }
        /// <summary>
        /// pay checks isWalletSO before isPrepaid, so a record with both flags set is paid to a
        /// wallet.
        /// </summary>
        public bool isWalletSO { get; set; }
        public string DebitAccountNumber { get; set; }
        public string ExecutionDateOfPayment { get; set; }
        public string PurposeOfPaymentCode { get; set; }
        public string TransactionUniqueNumber { get; set; }
        public string PaymentDetails { get; set; }
        public string BankBIC { get; set; }
        public string BankName { get; set; }
        public string ReceiverPhone { get; set; }
        /// <summary>
        /// Together with SOMinAmount_LimitDays this bounds how long an amount below the merchant
        /// minimum may wait. pay holds it back only while LastSOExecutionDate plus that many days
        /// is still in the future.
        /// </summary>
        public DateTime LastSOExecutionDate { get; set; }
        public int SOMinAmount_LimitDays { get; set; }
        public bool isStaticCommission { get; set; }
        public decimal PhiloDiscount { get; set; }
        public string PhiloCardType { get; set; }
        public string TrxDate { get; set; }
        public bool isPrepaid { get; set; }
        public decimal fee { get; set; }
        /// <summary>
        /// executeStandingOrders overwrites both of these: SOType with the mode's name, and
        /// MapToTrans with the group's TransactionUniqueNumbers joined by commas.
        /// </summary>
        public string SOType { get; set; }
        public string MapToTrans { get; set; }
    }
}

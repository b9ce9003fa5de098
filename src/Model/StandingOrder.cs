/*
 * A bank standing order waiting for reconciliation. pay creates one after a bank payment is
 * submitted; Rec then reconciles it through its MapToTrans list and reports it by SOUniqueNumber.
 * TotalAmount is the net amount: commission and fee taken off, tips added.
 */
using System;

namespace elriDor.Model
{
    public class StandingOrder
    {
        public int ID { get; set; }
        public int MerchantID { get; set; }
        public int MerchantSOID { get; set; }
        public string IBAN { get; set; }
        public string SOType { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalFee { get; set; }
        public decimal TotalCommission { get; set; }
        public int TotalNbrOfRecords { get; set; }
        public string MapToTrans { get; set; }
        public string XLSFilePath { get; set; }
        public DateTime DateCreated { get; set; }
        public bool IsExecuted { get; set; }
        public string SOUniqueNumber { get; set; }
        public string PaymentId { get; set; }
        public string PaymentStatus { get; set; }
    }
}

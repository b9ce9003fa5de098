using System;

namespace elriDor.Model
{
    public class Transaction : IComparable<Transaction>
    {
        public int TranID { get; set; }
        public long TranSimID { get; set; }
        public decimal Amount { get; set; }
        public decimal CrAmount { get; set; }
        public string Status { get; set; }
        public DateTime TimeStampTreated { get; set; }

        /// <summary>
        /// Newest TimeStampTreated first, the order CheckCreditLimits walks the windows in.
        /// </summary>
        public int CompareTo(Transaction other)
        {
            return other.TimeStampTreated.CompareTo(TimeStampTreated);
        }
    }
}

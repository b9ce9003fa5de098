/*
 * Further beneficiary codes, nested in BeneficiaryDetails: central bank account, beneficiary type,
 * BIK, IIN, KPP and VO codes, all strings.
 */
using System;

namespace elriDor.Model
{
    public class Russia
    {
        public string BenBankCentralBankAccount { get; set; }
        public string BeneficiaryType { get; set; }
        public string BIKCode { get; set; }
        public string IIN { get; set; }
        public string KPP { get; set; }
        public string VOCode { get; set; }
    }
}

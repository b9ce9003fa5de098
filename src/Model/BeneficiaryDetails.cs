/*
 * Payee of a bank payment: name, address and IBAN, the bank's name, branch, address and BIC, and a
 * nested Russia record with further payee codes.
 */
using System;

namespace elriDor.Model
{
    public class BeneficiaryDetails
    {
        public string BeneficiaryAddress { get; set; }
        public string BeneficiaryBankAddress { get; set; }
        public string BeneficiaryBankBIC { get; set; }
        public string BeneficiaryName { get; set; }
        public string BeneficiaryBankBranch { get; set; }
        public string BeneficiaryBankName { get; set; }
        public string BeneficiaryIBAN { get; set; }
        public Russia Russia { get; set; }
    }
}

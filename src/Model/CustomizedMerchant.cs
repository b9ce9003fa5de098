/*
 * Per-merchant settings: MerchantID, an ObjectFormat string, and string-to-string customizations
 * for SO reports.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class CustomizedMerchant
    {
        public int MerchantID { get; set; }
        public string ObjectFormat { get; set; }
        public Dictionary<string, string> SOReportCustomizations { get; set; }
    }
}

/*
 * Alert settings: mobile numbers and emails to alert, and two more email addresses, each kept as a
 * single string.
 */
using System;

namespace elriDor.Model
{
    public class SysConfig
    {
        public int ID { get; set; }
        public string mobileNbrsToAlert { get; set; }
        public string emailsToAlert { get; set; }
        public string ixriRioOpEmail { get; set; }
        public string ixriRioITEmail { get; set; }
    }
}

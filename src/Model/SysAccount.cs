/*
 * An account with a balance and a status. loadSettings passes only the first account's Description
 * and AccountNo on to Global.
 */
using System;

namespace elriDor.Model
{
    public class SysAccount
    {
        public int id { get; set; }
        public string Description { get; set; }
        public string AccountNo { get; set; }
        public decimal Balance { get; set; }
        public string Status { get; set; }
        public DateTime DateChanged { get; set; }
    }
}

/*
 * SMS sending settings: a row ID, the sender, a username, a password and a sender ID.
 */
using System;

namespace elriDor.Model
{
    public class SMSConfig
    {
        public int ID { get; set; }
        public string SMSSender { get; set; }
        public string SMSPassword { get; set; }
        public string SMSUsername { get; set; }
        public string SMSSenderID { get; set; }
    }
}

/*
 * Settings row for the standing-order service. It holds a millisecond timer delay for each of the
 * seven modes (EOBD, RT, Scheduled, Rec, EOW, EOM, EOD), run times and the weekly day as strings,
 * minutes before a maintenance notice, an auto-switch flag, a contact number, and created and
 * treated timestamps. Because the times are strings, their format is checked only by the code that
 * compares them.
 */
using System;

namespace elriDor.Model
{
    public class SOExec_Config
    {
        public int id { get; set; }
        public int srv_EOBDMsTimeDelay { get; set; }
        public int srv_RTMsTimeDelay { get; set; }
        public int srv_ScheduledMsTimeDelay { get; set; }
        public int srv_RecMsTimeDelay { get; set; }
        public int srv_EOWMsTimeDelay { get; set; }
        public int srv_EOMMsTimeDelay { get; set; }
        public int srv_EODMsTimeDelay { get; set; }
        public DateTime dateCreated { get; set; }
        public DateTime dateTreated { get; set; }
        public int srv_minutesToNotifyMaintenance { get; set; }
        public bool srv_autoSwitch { get; set; }
        public string EOBDTime { get; set; }
        public string EOMTime { get; set; }
        public string EOWTime { get; set; }
        public string EODTime { get; set; }
        public string ScheduledTime { get; set; }
        public string ExtTrsfTime { get; set; }
        public string EOWDay { get; set; }
        public string ContactPhoneNumber { get; set; }
    }
}

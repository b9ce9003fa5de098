/*
 * A notification from a named module, with a subject, a body, a numeric priority and a date.
 */
using System;

namespace elriDor.Model
{
    public class ModuleNotification
    {
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }
        public DateTime date { get; set; }
    }
}

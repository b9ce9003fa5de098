/*
 * A key-value setting. loadSettings maps utilityKey to utilityValue, so keys must be unique.
 */
using System;

namespace elriDor.Model
{
    public class Utility
    {
        public int id { get; set; }
        public string utilityKey { get; set; }
        public string utilityValue { get; set; }
        public bool isProduction { get; set; }
    }
}

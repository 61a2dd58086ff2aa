/*
 * Holds, per string key, a destination number together with a mobile id and a UTC expiry time. The
 * store itself only adds a trace dump; expiry is recorded here but not enforced.
 */
using System;
using System.Text;
using System.Collections.Generic;
using IpPbx.WebAccess.Tools.Common;

namespace IpPbx.WebAccess.DataCollector.Store
{
    public class CallDestinationEntry
    {
        public string DestinationNumber { get; set; }
        public string MobileId { get; set; }
        public DateTime ExpirationTime { get; set; }

        public CallDestinationEntry()
        {
            DestinationNumber = string.Empty;
            MobileId = string.Empty;
            // With no timeout supplied, the entry expires one minute after creation.
            ExpirationTime = DateTime.UtcNow.AddMinutes(1);
        }

        public CallDestinationEntry(string mobileId, string destinationNumber, int destinationNumberTimeout)
        {
            DestinationNumber = destinationNumber;
            MobileId = mobileId;
            // Timeout is in seconds against UTC, so 30 gives an expiry 30 seconds after
            // construction.
            ExpirationTime = DateTime.UtcNow.AddSeconds(destinationNumberTimeout);
        }
    }

    public class CallDestinationStore : Dictionary<string, CallDestinationEntry>
    {
        public CallDestinationStore() : base() { }

        /// <summary>
        /// Returns a fixed message when empty; otherwise writes one line per entry in dictionary
        /// enumeration order, with the UTC expiry in default DateTime formatting.
        /// </summary>
        public string GetTraceText()
        {
            if (Count == 0)
            {
                return "CallDestinationStore is empty";
            }

            StringBuilder outLine = new StringBuilder();

            outLine.AppendLine("\r\n----------------------------------------------");
            outLine.AppendLine("MobileId / Destination Number / Expiration Time");

            foreach(CallDestinationEntry entry in this.Values)
            {
                outLine.AppendFormat("{0} / {1} / {2}", entry.MobileId, entry.DestinationNumber, entry.ExpirationTime).AppendLine();
            }

            outLine.AppendLine("----------------------------------------------");

            return outLine.ToString();
        }
    }
}

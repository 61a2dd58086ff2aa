/*
 * Pairs one internal number with its public numbers, serialized under the short names "INum" and
 * "PNums".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IpPbx.WebAccess.DataCollector
{
    [DataContract]
    public class UserNumberEntry
    {
        [DataMember(Name = "INum")]
        public string InternalNumber
        {
            get;
            set;
        }

        [DataMember(Name = "PNums")]
        public List<string> PublicNumbers
        {
            get;
            set;
        }

        /// <summary>
        /// Every constructor creates the list, so PublicNumbers is not null right after
        /// construction.
        /// </summary>
        public UserNumberEntry()
        {
            InternalNumber = string.Empty;
            PublicNumbers = new List<string>();
        }

        public UserNumberEntry(string internalNumber)
        {
            InternalNumber = internalNumber;
            PublicNumbers = new List<string>();
        }

        /// <summary>
        /// The given public number becomes the first item in the list, stored as passed with no
        /// empty check.
        /// </summary>
        public UserNumberEntry(string internalNumber, string publicNumber)
        {
            InternalNumber = internalNumber;
            PublicNumbers = new List<string>();
            PublicNumbers.Add(publicNumber);
        }
    }
}

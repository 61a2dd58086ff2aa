namespace IpPbx.WebAccess.Contract
{
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// Represents a call forwarding entiy
    /// </summary>
    [DataContract]
    public class ForwardingEntry
    {
        /// <summary>
        /// Possible types of call forwarding
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// If the number is busy, redirect call to another number
            /// </summary>
            Busy = 0,

            /// <summary>
            /// If there is no reply, redirect call to another number
            /// </summary>
            NoReply,

            /// <summary>
            /// Unconditional call forwarding. All incoming calls will be redirected to another number
            /// </summary>
            Unconditional,

            /// <summary>
            /// Undefined state - no call forwarding settings
            /// </summary>
            Undefined,

            BusyForwarding = Busy,
            NoReplyForwarding = NoReply,
            UnconditionalForwarding = Unconditional
        }

        /// <summary>
        /// Call forwarding type
        /// </summary>
        [DataMember(Name = "TypeId")]
        public ForwardingEntry.Type TypeId { get; set; }

        /// <summary>
        /// Call forwarding number
        /// </summary>
        [DataMember(Name = "FwdNumber")]
        public string Number { get; set; }

        /// <summary>
        /// Call forwarding time in seconds
        /// </summary>
        [DataMember(Name = "FwdWaitTime")]
        public int WaitTime { get; set; }

        /// <summary>
        /// This value determines wether to redirect the call to voicemail.
        /// </summary>
        [DataMember(Name = "FwdToVoicemail")]
        public bool ToVoicemail { get; set; }

        /// <summary>
        /// Determine wether to redirect the call to a number
        /// </summary>
        [DataMember(Name = "FwdToNumber")]
        public bool ToNumber { get; set; }

        /// <summary>
        /// Is this forwarding entry enabled or disabled
        /// </summary>
        [DataMember(Name = "FwdEnabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Convenience overload for entries without a wait time; WaitTime is fixed at 0.
        /// </summary>
        public ForwardingEntry(ForwardingEntry.Type type, string number, bool redirectToVoicemail, bool enabled)
            : this(type, number, 0, redirectToVoicemail, enabled)
        {
        }


        /// <summary>
        /// This is the main constructor for ForwardingEntry
        /// </summary>
        /// <param name="type">Call forwarding type</param>
        /// <param name="number">Call forwarding number</param>
        /// <param name="waitTime">Call forwarding time in seconds</param>
        /// <param name="redirectToVoicemail">Determines wether toredirect the call to voicemail.</param>
        /// <param name="enabled">Is this forwarding entry enabled or disabled</param>
        public ForwardingEntry(ForwardingEntry.Type type, string number, int waitTime, bool redirectToVoicemail, bool enabled)
        {
            // There is no parameterless constructor, so a deserialized instance gets none of these
            // assignments and keeps whatever the serializer sets.
            this.TypeId = type;
            this.Number = number;
            this.WaitTime = waitTime;
            this.Enabled = enabled;

            // ToVoicemail and ToNumber are always set as opposites here, so exactly one target is
            // chosen; setting the properties directly later can break that pairing.
            if (redirectToVoicemail)
            {
                this.ToVoicemail = true;
                this.ToNumber = false;
            }
            else
            {
                this.ToVoicemail = false;
                this.ToNumber = true;
            }
        }


        /// <summary>
        /// Create a well formatted string 
        /// </summary>
        public override string ToString()
        {
            // Fields are joined with "-", e.g.
            // "Type:Busy-Enabled:True-Number:123-Waittime:0-ToVoiceMail:False-ToNumber:True". A
            // number containing "-" makes the output ambiguous to split.
            var result = new StringBuilder();
            result.AppendFormat("Type:{0}", TypeId);
            result.AppendFormat("-");
            result.AppendFormat("Enabled:{0}", Enabled);
            result.AppendFormat("-");
            result.AppendFormat("Number:{0}", Number);
            result.AppendFormat("-");
            result.AppendFormat("Waittime:{0}", WaitTime);
            result.AppendFormat("-");
            result.AppendFormat("ToVoiceMail:{0}", ToVoicemail);
            result.AppendFormat("-");
            result.AppendFormat("ToNumber:{0}", ToNumber);

            return result.ToString();
        }
    }
}

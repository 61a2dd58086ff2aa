/*
 * Captures a snapshot of the host, the account and the runtime from System.Environment when the
 * object is constructed. GetTraceText formats that snapshot into a framed, multi-line block for
 * trace output. The values are stored as strings and are not refreshed later, though callers can
 * overwrite them through the setters.
 */
using System;
using System.Text;

namespace IpPbx.WebAccess.Tools.Common
{
    public class MachineInfo
    {
        //------------------------------------------------------------------------------
        #region Public Properties

        public string MachineName { get; set; }

        public string NETVersion { get; set; }

        public string OSVersion { get; set; }

        public string ProcessorCount { get; set; }

        public string UserDomainName { get; set; }

        public string UserName { get; set; }


        #endregion

        //------------------------------------------------------------------------------
        #region C'tor

        /// <summary>
        /// Constructor
        /// </summary>
        public MachineInfo()
        {
            // Values are read once here. Later changes, such as a different user context, do not
            // show up unless the properties are set again.
            MachineName = System.Environment.MachineName;
            ProcessorCount = System.Environment.ProcessorCount.ToString();
            OSVersion = System.Environment.OSVersion.ToString();
            UserDomainName = System.Environment.UserDomainName;
            UserName = System.Environment.UserName;
            NETVersion = System.Environment.Version.ToString();
        }

        #endregion

        //------------------------------------------------------------------------------
        #region Public Functions

        public string GetTraceText()
        {
            var strBuilder = new StringBuilder();
            // The leading line break separates the block from the trace line it is appended to.
            // Each field then takes its own line between the dashed rules.
            strBuilder.AppendLine("\r\n----------------------------------------------");
            strBuilder.AppendFormat("Machine Name: {0}", MachineName).AppendLine();
            strBuilder.AppendFormat("Domain: {0}", UserDomainName).AppendLine();
            strBuilder.AppendFormat("User: {0}", UserName).AppendLine();
            strBuilder.AppendFormat("Processor Count: {0}", ProcessorCount).AppendLine();
            strBuilder.AppendFormat("OS Version: {0}", OSVersion).AppendLine();
            strBuilder.AppendFormat("NET Version: {0}", NETVersion).AppendLine();
            strBuilder.AppendLine("----------------------------------------------");

            return strBuilder.ToString();
        }
        #endregion

    }
}

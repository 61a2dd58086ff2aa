/*
 * Captures a snapshot of the machine and user environment when constructed and formats it as a
 * framed text block for tracing. All values are stored as strings and are not refreshed
 * afterwards. The setters overwrite them, and GetTraceText prints whatever values are current.
 */
using System;
using System.Text;

namespace Wizard
{
    public class MachineInfo
    {
        #region Constructors

        public MachineInfo()
        {
            m_MachineName = Environment.MachineName;
            // Stored as text, e.g. "8", so every field has the same type and prints directly.
            m_ProcessorCount = Environment.ProcessorCount.ToString();
            // Holds the platform and version description as Environment reports it.
            m_OSVersion = Environment.OSVersion.ToString();
            m_UserDomainName = Environment.UserDomainName;
            m_UserName = Environment.UserName;
            // This is the version of the runtime the process runs on, not the OS version.
            m_NetVersion = Environment.Version.ToString();
        }

        #endregion Constructors



        #region Properties

        public string MachineName
        {
            get
            {
                return m_MachineName;
            }
            set
            {
                m_MachineName = value;
            }
        }

        public string NETVersion
        {
            get
            {
                return m_NetVersion;
            }
            set
            {
                m_NetVersion = value;
            }
        }

        public string OSVersion
        {
            get
            {
                return m_OSVersion;
            }
            set
            {
                m_OSVersion = value;
            }
        }

        public string ProcessorCount
        {
            get
            {
                return m_ProcessorCount;
            }
            set
            {
                m_ProcessorCount = value;
            }
        }

        public string UserDomainName
        {
            get
            {
                return m_UserDomainName;
            }
            set
            {
                m_UserDomainName = value;
            }
        }

        public string UserName
        {
            get
            {
                return m_UserName;
            }
            set
            {
                m_UserName = value;
            }
        }

        #endregion Properties


        #region Methods

        /// <summary>
        /// Produces one block: a blank line and a dash rule, one "Label: value" line per field,
        /// then a closing rule. A null field prints as nothing after its label.
        /// </summary>
        public string GetTraceText()
        {
            StringBuilder sbTraceText = new StringBuilder();

            // The leading line break keeps the block off any text already written on the current
            // trace line.
            sbTraceText.AppendLine("\r\n----------------------------------------------");
            sbTraceText.AppendFormat("Machine Name: {0}", m_MachineName).AppendLine();
            sbTraceText.AppendFormat("Domain: {0}", m_UserDomainName).AppendLine();
            sbTraceText.AppendFormat("User: {0}", m_UserName).AppendLine();
            sbTraceText.AppendFormat("Processor Count: {0}", m_ProcessorCount).AppendLine();
            sbTraceText.AppendFormat("OS Version: {0}", m_OSVersion).AppendLine();
            sbTraceText.AppendFormat("NET Version: {0}", m_NetVersion).AppendLine();
            sbTraceText.AppendLine("----------------------------------------------");


            return sbTraceText.ToString();
        }

        #endregion Methods

        #region Attributes

        /// <summary>
        /// Backing fields, filled once by the constructor and changed only through the setters.
        /// </summary>
        private string m_MachineName;
        private string m_NetVersion;
        private string m_OSVersion;
        private string m_ProcessorCount;
        private string m_UserDomainName;
        private string m_UserName;

        #endregion Attributes
    }
}

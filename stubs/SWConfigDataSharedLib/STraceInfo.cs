// Stand-in for the vendor's shared library SWConfigDataSharedLib (not to be had): its tracing class.
// Writes trace files where the programs' own log views look for them:
// CommonApplicationData/<OemType>/Traces/<program>_<date>.log, the program being the entry
// assembly's name (WAConfigWizard) or, in a web application, IpPbxDataCollector.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SWConfigDataSharedLib.Tracing
{
    public class STraceInfo
    {
        private static readonly object _fileLock = new object();
        private static string _logDirectory;
        private static string _programName;

        private readonly Type _type;

        public STraceInfo(TraceSwitch traceSwitch, Type type) : this(traceSwitch, type, false)
        {
        }

        public STraceInfo(TraceSwitch traceSwitch, Type type, bool useGlobalSettings)
        {
            TraceSwitch = traceSwitch;
            _type = type;
        }

        public TraceSwitch TraceSwitch { get; set; }

        public void Trace(string method, string format, params object[] args)
        {
            Write(TraceLevel.Info, "Trace", method, format, args);
        }

        public void TraceVerbose(string method, string format, params object[] args)
        {
            Write(TraceLevel.Verbose, "Verbose", method, format, args);
        }

        public void TraceInfo(string method, string format, params object[] args)
        {
            Write(TraceLevel.Info, "Info", method, format, args);
        }

        public void TraceInfo(string message)
        {
            Write(TraceLevel.Info, "Info", null, message, null);
        }

        public void TraceWarning(string method, string format, params object[] args)
        {
            Write(TraceLevel.Warning, "Warning", method, format, args);
        }

        public void TraceError(string method, string format, params object[] args)
        {
            Write(TraceLevel.Error, "Error", method, format, args);
        }

        public void TraceError(string message)
        {
            Write(TraceLevel.Error, "Error", null, message, null);
        }

        public void TraceException(Exception ex)
        {
            TraceException(ex, false);
        }

        /// <summary>A silent exception is expected by its caller: it is written at the verbose level only.</summary>
        public void TraceException(Exception ex, bool isSilent)
        {
            Write(isSilent ? TraceLevel.Verbose : TraceLevel.Error, "Exception", null, ex == null ? "" : ex.ToString(), null);
        }

        public void TraceExceptionVerbose(Exception ex)
        {
            TraceExceptionVerbose(ex, false);
        }

        public void TraceExceptionVerbose(Exception ex, bool isSilent)
        {
            Write(TraceLevel.Verbose, "Exception", null, ex == null ? "" : (isSilent ? ex.Message : ex.ToString()), null);
        }

        private void Write(TraceLevel level, string levelName, string method, string format, object[] args)
        {
            try
            {
                if (TraceSwitch == null || TraceSwitch.Level < level)
                {
                    return;
                }
                string message = format ?? "";
                if (args != null && args.Length > 0)
                {
                    message = string.Format(message, args);
                }
                string source = _type == null ? "" : _type.Name;
                if (!string.IsNullOrEmpty(method))
                {
                    source += "." + method;
                }
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}: {4}{5}",
                    DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, levelName, source, message, Environment.NewLine);
                lock (_fileLock)
                {
                    string directory = LogDirectory();
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(Path.Combine(directory, _programName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
                }
            }
            catch (Exception)
            {
                // Tracing never breaks its caller.
            }
        }

        private static string LogDirectory()
        {
            if (_logDirectory == null)
            {
                string oemType = "Velvodex";
                ClientSettingsSection section = ConfigurationManager.GetSection("applicationSettings/SWConfigDataSharedLib.Properties.Settings") as ClientSettingsSection;
                SettingElement setting = section == null ? null : section.Settings.Get("OemType");
                if (setting != null && setting.Value.ValueXml != null && setting.Value.ValueXml.InnerText.Trim().Length > 0)
                {
                    oemType = setting.Value.ValueXml.InnerText.Trim();
                }
                Assembly entry = Assembly.GetEntryAssembly();
                _programName = entry == null ? "IpPbxDataCollector" : entry.GetName().Name;
                _logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), oemType, "Traces");
            }
            return _logDirectory;
        }
    }
}

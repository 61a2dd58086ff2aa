/*
 * Runs a Windows Forms setup wizard that hooks a data collector service into IIS and stores
 * related settings on each configured server. Main loads settings from the executable's config
 * file (or fixed values with /Debug), sets culture and resources, and refuses a second instance.
 * It then starts either a tracing form or a chain of wizard forms kept in a shared static
 * dictionary. Navigation methods track the current form by name and carry the window position and
 * TopMost flag over. ConfigureIIS creates the app pool and directories and rewrites web.config
 * through WriteWebConfig; all state is static, so Main's initialization must come before any other
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Drawing;

using SWConfigDataSharedLib.Tracing;
using IpPbx.WebAccess.Tools;
using IpPbx.WebAccess.Tools.Common;
using IpPbx.WebAccess.Tools.IIS;


namespace Wizard
{
  public class WAConfigWizard
  {
    #region Types

    /// <summary>
    /// Three member names (dataContractSerializer, serviceDebug, serviceMetadata) are written
    /// verbatim as XML element names by GetWebConfigElement through ToString, so renaming them
    /// changes the generated web.config; the two endpoint members only select which endpoint
    /// element to build.
    /// </summary>
    public enum WebConfigElementTypes
    {
      endpointRest,
      endpointSoap,
      serviceMetadata,
      dataContractSerializer,
      serviceDebug
    }

    /// <summary>
    /// GetProtocolConfig maps the site's bindings onto these values; ERROR stands for a site with
    /// neither an http nor an https binding and makes WriteWebConfig leave web.config untouched.
    /// </summary>
    public enum WebProtocolConfig
    {
      HTTP,
      HTTPS,
      BOTH,
      ERROR
    }

    #endregion


    #region Constant Members

    /// <summary>
    /// Both names are used as IIS virtual directory names by ConfigureIIS, which expects the sub
    /// directory below the main one, matching the first two path segments of the URL constants
    /// below.
    /// </summary>
    public const string MainVirtualDirectory = "iwa";
    public const string SubVirtualDirectory = "ippbxdc";
    public const string IpPbxAppPool = "IpPbxAppPool";

    public const string WebAccessTestUrl = "/iwa/ippbxdc/main.svc/GetDestinationNumber?id=test";
    /// <summary>
    /// Appended to the chosen base URL by WriteWebAccessGlobalConfigItems and stripped again by
    /// GetWebAccessUrl, so both must keep using this exact string for the round trip to give back
    /// the base.
    /// </summary>
    public const string DestinationNumberUrl = "/iwa/ippbxdc/main.svc/GetDestinationNumber?id=";

    /// <summary>
    /// Kept as strings because they go straight into XML attribute values;
    /// includeExceptionDetailInFaults also supplies the "false" written for disabled metadata GET
    /// flags in GetWebConfigElement.
    /// </summary>
    public const string includeExceptionDetailInFaults = "false";
    public const string maxItemsInObjectGraph = "5120000";
    public const string maxBufferPoolSize = "5120000";
    public const string maxReceivedMessageSize = "5120000";
    public const string maxBufferSize = "5120000";

    #endregion


    #region Static Members

    /// <summary>
    /// The TraceSwitch is created with display name "Main" and initial value "2", which TraceSwitch
    /// reads as TraceLevel.Warning.
    /// </summary>
    private static SWConfigDataSharedLib.Tracing.STraceInfo _log = new SWConfigDataSharedLib.Tracing.STraceInfo(new TraceSwitch("Main", "Main", "2"), typeof(WAConfigWizard));

    private static bool _showTraceTool = false;
    /// <summary>
    /// Applied to each form as it is shown, so DisableTopMost affects only forms shown afterwards,
    /// not the one already on screen.
    /// </summary>
    private static bool _isWizardTopMost = true;

    /// <summary>
    /// Keys are the form names that the navigation methods switch on; a name missing here makes
    /// their lookups throw KeyNotFoundException. Filled once by PrepareForms, so forms are reused
    /// rather than recreated and keep their contents when revisited.
    /// </summary>
    private static Dictionary<String, Form> _wizardForms { get; set; }
    /// <summary>
    /// Name of the visible form, which must always be a key in _wizardForms; it stays empty until
    /// Main sets it to "Start" after the forms exist.
    /// </summary>
    private static String _currentForm = String.Empty;
    /// <summary>
    /// Location copied from the form being hidden to the one being shown, so the wizard appears to
    /// stay in one place.
    /// </summary>
    private static Point _currentWindowPosition = new Point();
    /// <summary>
    /// Set by WriteWebConfig and read by ConfigureIIS, because WriteWebConfig returns nothing and
    /// swallows its exceptions.
    /// </summary>
    private static bool _webConfigWriteFailed = false;


    #endregion


    #region Static Properties

    public static ResourceManager ResManager { get; set; }
    public static CultureInfo CultureData { get; set; }
    public static Config ConfigData { get; set; }
    public static WebProtocolConfig WebConfig { get; set; }
    public static IISManagementServices IISManager { get; set; }
    /// <summary>
    /// Set by CloseApp after the user confirms, so any later CloseApp call returns true without
    /// prompting again.
    /// </summary>
    public static bool ShutdownInProgress { get; set; }
    /// <summary>
    /// Set by ReadAppConfig or by failed trace settings reads; Main checks it and exits with a
    /// message before any form is shown.
    /// </summary>
    public static bool ErrorOccured { get; set; }

    public static STraceInfo Log { get { return _log; } }
    #endregion


    #region Static Methods

    /// <summary>
    /// Windows Forms needs a single-threaded apartment. The steps below run in a fixed order, each
    /// depending on ConfigData filled by the ones before it: config, culture, resources, instance
    /// check, optional trace settings, server settings, error exit, IIS check, then the UI.
    /// </summary>
    [STAThread]
    static void Main(String[] args)
    {
      ShutdownInProgress = false;
      ErrorOccured = false;

      #region Configuration
      _log.TraceVerbose("ctor", "----------------------------------------------");
      _log.TraceVerbose("ctor", "Init Config Wizard / Checking Installation...");
      _log.TraceVerbose("ctor", "----------------------------------------------");

      // "/Debug" must be the first argument; it replaces the config file with fixed OEM, product
      // and language values, so ReadAppConfig, which also sets the log directory, is skipped.
      if ((args.Length > 0) && (args[0].ToString() == "/Debug"))
      {
        ConfigData = new Config(Application.ExecutablePath, true);
        ConfigData.OemType = "Velvodex";
        ConfigData.OemProduct = "WebAccess";
        ConfigData.Language = "de-DE";
      }
      else
      {
        ConfigData = new Config(Application.ExecutablePath);
        ReadAppConfig();
      }

      // An invalid or empty language name falls back to CultureInfo(""), the invariant culture, so
      // lookups then use the neutral resources.
      if (IpPbxUtilities.IsValidCultureName(ConfigData.Language))
      {
        CultureData = new CultureInfo(ConfigData.Language);
      }
      else
      {
        CultureData = new CultureInfo("");
      }

      // The resource base name is built from OemType, so each OEM type needs its own embedded
      // resource set; e.g. OemType X is looked up as Wizard.Lang.X. Nothing is loaded until
      // GetLanguageString first asks for a string.
      ResManager = new ResourceManager("Wizard.Lang." + ConfigData.OemType, Assembly.GetExecutingAssembly());

      _log.TraceInfo("ReadAppConfig", "Language Init completed");
      _log.TraceInfo("ctor", ConfigData.MachineInfo.GetTraceText());
      #endregion

      #region Instance check
      // Runs after the resources are set up so the message can be localized; the same string
      // serves as text and caption.
      if (IpPbxUtilities.GetPriorProcess() != null)
      {
        MessageBox.Show(GetLanguageString("MSG_INSTANCE_ERROR"), GetLanguageString("MSG_INSTANCE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        return;
      }
      #endregion

      #region Command line parameter
      if (ErrorOccured == false)
      {
        // "/Tracing" counts either as the only argument or as the second of two, e.g. "/Debug
        // /Tracing" opens the tracing tool with the debug values. Because || short-circuits, the
        // wizard trace settings are not read when the data collector ones fail; the error exit
        // below then stops before the tracing tool opens.
        if ((
            (args.Length == 1) && (args[0].ToString() == "/Tracing")
            ) || (
            (args.Length == 2) && (args[1].ToString() == "/Tracing")
            ))
        {
          if ((ConfigData.readDataCollectorTraceSettings() == false) || (ConfigData.readConfigWizardTraceSettings() == false))
          {
            ErrorOccured = true;
          }
          _showTraceTool = true;
        }
      }
      #endregion

      #region DCSettings
      // Server settings are read only for the wizard path; the tracing tool runs without them.
      if ((ErrorOccured == false) && (_showTraceTool == false))
      {
        ConfigData.readDCSettings();
      }
      #endregion

      #region Redirect
      // No message loop is running yet, so Application.Exit closes nothing here and the return is
      // what ends Main.
      if (ErrorOccured == true)
      {
        MessageBox.Show("An error occured. Please take a look into the log file for more details.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        Application.Exit();
        return;
      }
      #endregion

      #region Init Completed
      _log.TraceInfo("ctor", "Init complete");
      #endregion

      #region ConfigWizardForms
      // Must run before the forms are built: besides storing the result for later use, it creates
      // IISManager, which ConfigureIIS uses.
      ConfigData.IsIISConfigured = IsIISConfigured();

      // Both calls have to happen before the first form or control is created, which is why
      // PrepareForms and TracingForm come after them.
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      if (_showTraceTool == true)
      {
        Application.Run(new TracingForm());
        return;
      }

      PrepareForms();
      _currentForm = "Start";
      // The Start form becomes the main form of the message loop; hiding it in ShowNextForm does
      // not end the loop, only closing it or Application.Exit does.
      Application.Run(_wizardForms[_currentForm]);
      #endregion
    }

    /// <summary>
    /// All eight forms are constructed up front, before any is shown; each key must match the
    /// strings used by the navigation methods.
    /// </summary>
    private static void PrepareForms()
    {
      _wizardForms = new Dictionary<String, Form>();
      _wizardForms.Add("Start", new StartForm());
      _wizardForms.Add("ServiceConfig", new ServiceConfigForm());
      _wizardForms.Add("ServiceAdvanced", new ServiceAdvancedForm());
      _wizardForms.Add("IpPbxServer", new IpPbxServerForm());
      _wizardForms.Add("ClientConfig", new ClientConfigForm());
      _wizardForms.Add("IIS", new IISForm());
      _wizardForms.Add("MEM", new MemForm());
      _wizardForms.Add("End", new EndForm());
    }

    /// <summary>
    /// Hides the current form and shows its successor in the sequence Start, ServiceConfig,
    /// ClientConfig, IIS, MEM, End. ServiceAdvanced and IpPbxServer are outside this sequence and
    /// reached only through their own Show methods. A form with no case here, such as End, leaves
    /// _currentForm unchanged, so the same form is hidden and shown again.
    /// </summary>
    public static void ShowNextForm()
    {
      _currentWindowPosition = _wizardForms[_currentForm].Location;
      _wizardForms[_currentForm].Hide();

      switch (_currentForm)
      {
        case "Start":
          _currentForm = "ServiceConfig";
          break;

        case "ServiceConfig":
          _currentForm = "ClientConfig";
          break;

        case "ClientConfig":
          _currentForm = "IIS";
          break;

        case "IIS":
          _currentForm = "MEM";
          break;

        case "MEM":
          _currentForm = "End";
          break;
      }

      // Position and TopMost are set on every show because the form instances are reused.
      Form wizardForm = _wizardForms[_currentForm];
      wizardForm.Location = _currentWindowPosition;
      wizardForm.TopMost = _isWizardTopMost;
      wizardForm.Show();
    }

    /// <summary>
    /// Steps back along the same sequence; both side forms lead back to ServiceConfig, and Start,
    /// having no case, is simply shown again.
    /// </summary>
    public static void ShowLastForm()
    {
      _currentWindowPosition = _wizardForms[_currentForm].Location;
      _wizardForms[_currentForm].Hide();

      // Only this path calls LoadDialogData on ServiceConfig before showing it; returning from
      // ServiceAdvanced goes through the switch and shows ServiceConfig without reloading.
      if (_currentForm.Equals("IpPbxServer"))
      {
        ServiceConfigForm serviceConfigForm = (ServiceConfigForm)_wizardForms["ServiceConfig"];
        serviceConfigForm.LoadDialogData();
        serviceConfigForm.Location = _currentWindowPosition;
        serviceConfigForm.TopMost = _isWizardTopMost;
        serviceConfigForm.Show();
        _currentForm = "ServiceConfig";
        return;
      }

      switch (_currentForm)
      {
        case "ServiceConfig":
          _currentForm = "Start";
          break;

        case "ServiceAdvanced":
        case "ClientConfig":
          _currentForm = "ServiceConfig";
          break;

        case "IIS":
          _currentForm = "ClientConfig";
          break;

        case "MEM":
          _currentForm = "IIS";
          break;

        case "End":
          _currentForm = "MEM";
          break;
      }

      Form wizardForm = _wizardForms[_currentForm];
      wizardForm.Location = _currentWindowPosition;
      wizardForm.TopMost = _isWizardTopMost;
      wizardForm.Show();
    }

    /// <summary>
    /// Opens the server form for serverId from whichever form is current. ResetForm runs before
    /// LoadDialogData, so the load is the last thing to fill the fields. ShowLastForm leads from
    /// here to ServiceConfig no matter which form opened it.
    /// </summary>
    public static void ShowIpPbxServerForm(Int32 serverId, Boolean enableLoadPbxPhonebook)
    {
      _currentWindowPosition = _wizardForms[_currentForm].Location;
      _wizardForms[_currentForm].Hide();

      IpPbxServerForm IpPbxServerForm = (IpPbxServerForm)_wizardForms["IpPbxServer"];
      IpPbxServerForm.Location = _currentWindowPosition;
      IpPbxServerForm.TopMost = _isWizardTopMost;
      IpPbxServerForm.ResetForm(enableLoadPbxPhonebook);
      IpPbxServerForm.LoadDialogData(serverId);
      IpPbxServerForm.Show();
      _currentForm = "IpPbxServer";
    }

    /// <summary>
    /// Same pattern as ShowIpPbxServerForm but without a reset; ShowLastForm leads back to
    /// ServiceConfig from here.
    /// </summary>
    public static void ShowServiceAdvancedForm()
    {
      _currentWindowPosition = _wizardForms[_currentForm].Location;
      _wizardForms[_currentForm].Hide();

      ServiceAdvancedForm serviceAdvancedForm = (ServiceAdvancedForm)_wizardForms["ServiceAdvanced"];
      serviceAdvancedForm.Location = _currentWindowPosition;
      serviceAdvancedForm.TopMost = _isWizardTopMost;
      serviceAdvancedForm.LoadDialogData();
      serviceAdvancedForm.Show();
      _currentForm = "ServiceAdvanced";
    }

    public static void DisableTopMost()
    {
      _isWizardTopMost = false;
    }

    /// <summary>
    /// Reads the settings by position rather than by setting name, then derives the log directory
    /// from OemType.
    /// </summary>
    private static void ReadAppConfig()
    {
      try
      {
        _log.TraceInfo("ReadAppConfig", "Reading Application Configuration...");

        XmlDocument xmlFile = new XmlDocument();
        // With no resolver, external resources referenced by the file are not resolved during
        // Load.
        xmlFile.XmlResolver = null;
        xmlFile.Load(Path.Combine(ConfigData.Directories.ConfigWizard, "WAConfigWizard.exe.config"));
        // The first three child elements are taken as Language, OemType and OemProduct in that
        // order, each value being the text of the element's first child. A missing section makes
        // configNode null, and the resulting exception lands in the catch.
        XmlNode configNode = xmlFile.SelectSingleNode("/configuration/applicationSettings/SWConfigDataSharedLib.Properties.Settings");

        ConfigData.Language = configNode.ChildNodes[0].FirstChild.InnerText;
        ConfigData.OemType = configNode.ChildNodes[1].FirstChild.InnerText;
        ConfigData.OemProduct = configNode.ChildNodes[2].FirstChild.InnerText;

        configNode = xmlFile.SelectSingleNode("/configuration/applicationSettings/WebAccess.Properties.Settings");
        Boolean tempValue = false;
        // A value that is not a valid boolean leaves EnableSoap at whatever Config set.
        if (Boolean.TryParse(configNode.ChildNodes[0].FirstChild.InnerText, out tempValue))
        {
          ConfigData.EnableSoap = tempValue;
        }

        // Example: with OemType "Velvodex", the logs go to CommonApplicationData\Velvodex\Traces.
        ConfigData.Directories.Logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ConfigData.OemType, "Traces");

        _log.TraceInfo("ReadAppConfig", "Application Configuration loaded -> {0} / {1} / {2}", ConfigData.OemType, ConfigData.OemProduct, ConfigData.Language);

        configNode = null;
        xmlFile = null;
      }
      catch (Exception ex)
      {
        // Failures only flag ErrorOccured; Main then shows its generic error and exits.
        ErrorOccured = true;
        _log.TraceException(ex);
      }
    }

    /// <summary>
    /// Rebuilds the service and behavior sections of the data collector's web.config so they match
    /// the site's bindings. Errors are only logged here; ConfigureIIS then returns false.
    /// </summary>
    public static void WriteWebConfig(WAConfigWizard.WebProtocolConfig bindingProtocol)
    {
      XmlDocument xd_File = new XmlDocument();
      xd_File.XmlResolver = null;
      String s_WCFConfigFile = Path.Combine(ConfigData.Directories.DataCollector, "web.config");
      // Cleared first so a failure from an earlier call does not carry over.
      _webConfigWriteFailed = false;

      try
      {
        if (bindingProtocol == WAConfigWizard.WebProtocolConfig.ERROR)
        {
          _log.TraceError("writeWebConfig", "WCF Web Config will not be saved!");
          return;
        }

        _log.TraceInfo("writeWebConfig", "Opening WCF Web Config...");
        xd_File.Load(s_WCFConfigFile);
        XmlNode endpointBehaviour;
        XmlAttribute xatt_Node;

        #region Endpoints / service
        // Only the first service element is rebuilt. RemoveAll on an element drops its child nodes
        // and its attributes, which is why behaviorConfiguration and name are added back below.
        endpointBehaviour = xd_File.SelectSingleNode("/configuration/system.serviceModel/services/service");
        endpointBehaviour.RemoveAll();

        // Example: BOTH with EnableSoap true gives four endpoints, REST and SOAP each for HTTP and
        // HTTPS; HTTP with EnableSoap false gives a single REST endpoint.
        if (bindingProtocol == WAConfigWizard.WebProtocolConfig.BOTH)
        {
          endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.endpointRest, WebProtocolConfig.HTTP));
          endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.endpointRest, WebProtocolConfig.HTTPS));
          if (ConfigData.EnableSoap)
          {
            endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.endpointSoap, WebProtocolConfig.HTTP));
            endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.endpointSoap, WebProtocolConfig.HTTPS));
          }
        }
        else if (bindingProtocol == WAConfigWizard.WebProtocolConfig.HTTP)
        {
          endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.endpointRest, WebProtocolConfig.HTTP));
          if (ConfigData.EnableSoap)
          {
            endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.endpointSoap, WebProtocolConfig.HTTP));
          }
        }
        else if (bindingProtocol == WAConfigWizard.WebProtocolConfig.HTTPS)
        {
          endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.endpointRest, WebProtocolConfig.HTTPS));
          if (ConfigData.EnableSoap)
          {
            endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.endpointSoap, WebProtocolConfig.HTTPS));
          }
        }

        // This value must equal the name attribute given to the behavior element below, which
        // keeps the two rebuilt sections linked.
        xatt_Node = xd_File.CreateAttribute("behaviorConfiguration");
        xatt_Node.Value = "ServiceBehavior";
        endpointBehaviour.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("name");
        xatt_Node.Value = "IpPbx.WebAccess.DataCollector.Core.Main";
        endpointBehaviour.Attributes.Append(xatt_Node);
        #endregion

        #region Behaviour
        // Likewise only the first behavior under serviceBehaviors is replaced; its children are
        // dataContractSerializer, serviceMetadata (only with SOAP) and serviceDebug, in that
        // order.
        endpointBehaviour = xd_File.SelectSingleNode("/configuration/system.serviceModel/behaviors/serviceBehaviors/behavior");
        endpointBehaviour.RemoveAll();

        endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.dataContractSerializer, bindingProtocol));
        if (ConfigData.EnableSoap)
        {
          endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.serviceMetadata, bindingProtocol));
        }
        endpointBehaviour.AppendChild(GetWebConfigElement(xd_File, WebConfigElementTypes.serviceDebug, bindingProtocol));

        xatt_Node = xd_File.CreateAttribute("name");
        xatt_Node.Value = "ServiceBehavior";
        endpointBehaviour.Attributes.Append(xatt_Node);
        #endregion

        // All edits above are in memory, so an exception before this line leaves the file on disk
        // unchanged.
        xd_File.Save(s_WCFConfigFile);
        endpointBehaviour = null;
        xatt_Node = null;
        _log.TraceInfo("writeWebConfig", "WCF Web Config saved successfully!");
      }
      catch (Exception ex)
      {
        // Not rethrown; callers learn of the failure only through _webConfigWriteFailed.
        _log.TraceException(ex);
        _log.TraceError("writeWebConfig", "WCF Web Config could not be saved! An exception occurred!");
        _webConfigWriteFailed = true;
      }
      finally
      {
        xd_File = null;
      }
    }

    /// <summary>
    /// Builds one detached element owned by xd_File for the caller to append, and returns null for
    /// a type no branch handles. Binding configuration names are written as references only, so
    /// web.config must already contain bindings with those names.
    /// </summary>
    private static XmlNode GetWebConfigElement(XmlDocument xd_File, WAConfigWizard.WebConfigElementTypes elementType, WAConfigWizard.WebProtocolConfig webConfig)
    {
      XmlNode       newNode = null;
      XmlAttribute  xatt_Node;

      if (elementType == WebConfigElementTypes.endpointRest)
      {
        // REST endpoint at the empty address, i.e. the service base address. HTTPS picks the https
        // names; any other value, including BOTH, picks the http ones.
        newNode = xd_File.CreateNode(XmlNodeType.Element, "endpoint", null);

        xatt_Node = xd_File.CreateAttribute("address");
        xatt_Node.Value = "";
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("behaviorConfiguration");
        xatt_Node.Value = "webHttpBindingBehaviour";
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("binding");
        xatt_Node.Value = "webHttpBinding";
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("bindingConfiguration");
        if (webConfig == WebProtocolConfig.HTTPS)
        {
          xatt_Node.Value = "webHttpsBindingConfig";
        }
        else
        {
          xatt_Node.Value = "webHttpBindingConfig";
        }
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("name");
        if (webConfig == WebProtocolConfig.HTTPS)
        {
          xatt_Node.Value = "webHttpsBindingEndpoint";
        }
        else
        {
          xatt_Node.Value = "webHttpBindingEndpoint";
        }
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("contract");
        xatt_Node.Value = "IpPbx.WebAccess.DataCollector.Interface.IDataCollector";
        newNode.Attributes.Append(xatt_Node);
      }
      else if (elementType == WebConfigElementTypes.endpointSoap)
      {
        // SOAP endpoint at the relative address "soap", following the same HTTPS-or-other naming
        // rule.
        newNode = xd_File.CreateNode(XmlNodeType.Element, "endpoint", null);

        xatt_Node = xd_File.CreateAttribute("address");
        xatt_Node.Value = "soap";
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("binding");
        xatt_Node.Value = "basicHttpBinding";
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("bindingConfiguration");
        if (webConfig == WebProtocolConfig.HTTPS)
        {
          xatt_Node.Value = "basicHttpsBindingConfig";
        }
        else
        {
          xatt_Node.Value = "basicHttpBindingConfig";
        }
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("name");
        if (webConfig == WebProtocolConfig.HTTPS)
        {
          xatt_Node.Value = "basicHttpsBindingEndpoint";
        }
        else
        {
          xatt_Node.Value = "basicHttpBindingEndpoint";
        }
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("contract");
        xatt_Node.Value = "IpPbx.WebAccess.DataCollector.Interface.IDataCollector";
        newNode.Attributes.Append(xatt_Node);
      }
      else if (elementType == WebConfigElementTypes.dataContractSerializer)
      {
        // The element name is the enum member's name, so the enum and the XML schema must agree.
        newNode = xd_File.CreateNode(XmlNodeType.Element, WebConfigElementTypes.dataContractSerializer.ToString(), null);

        xatt_Node = xd_File.CreateAttribute("maxItemsInObjectGraph");
        xatt_Node.Value = WAConfigWizard.maxItemsInObjectGraph;
        newNode.Attributes.Append(xatt_Node);
      }
      else if (elementType == WebConfigElementTypes.serviceDebug)
      {
        newNode = xd_File.CreateNode(XmlNodeType.Element, WebConfigElementTypes.serviceDebug.ToString(), null);

        xatt_Node = xd_File.CreateAttribute("includeExceptionDetailInFaults");
        xatt_Node.Value = WAConfigWizard.includeExceptionDetailInFaults;
        newNode.Attributes.Append(xatt_Node);
      }
      else if (elementType == WebConfigElementTypes.serviceMetadata)
      {
        newNode = xd_File.CreateNode(XmlNodeType.Element, WebConfigElementTypes.serviceMetadata.ToString(), null);

        // Example: HTTPS gives httpGetEnabled="false" and httpsGetEnabled="true"; BOTH gives
        // "true" for both.
        xatt_Node = xd_File.CreateAttribute("httpGetEnabled");
        if (webConfig == WebProtocolConfig.HTTP || webConfig == WebProtocolConfig.BOTH)
        {
          xatt_Node.Value = "true";
        }
        else
        {
          xatt_Node.Value = includeExceptionDetailInFaults;
        }
        newNode.Attributes.Append(xatt_Node);

        xatt_Node = xd_File.CreateAttribute("httpsGetEnabled");
        if (webConfig == WebProtocolConfig.HTTPS || webConfig == WebProtocolConfig.BOTH)
        {
          xatt_Node.Value = "true";
        }
        else
        {
          xatt_Node.Value = includeExceptionDetailInFaults;
        }
        newNode.Attributes.Append(xatt_Node);
      }

      return newNode;
    }

    /// <summary>
    /// Any exception counts as not configured and is logged only at verbose level.
    /// </summary>
    private static Boolean IsIISConfigured()
    {
      try
      {
        IISManager = new IISManagementServices();
        return (IISManager.GetApplicationPool(IpPbxAppPool) != null);
      }
      catch (Exception ex)
      {
        _log.TraceInfo("IsIISConfigured", "IpPbxAppPool could not be found");
        _log.TraceExceptionVerbose(ex);
      }

      return false;
    }

    /// <summary>
    /// Returns true without touching IIS when no website was chosen. Otherwise three stages run in
    /// order (app pool, virtual directories, web.config); the first failing stage returns false,
    /// and changes made by earlier stages stay in place.
    /// </summary>
    public static Boolean ConfigureIIS()
    {
      if (String.IsNullOrWhiteSpace(ConfigData.SelectedIISWebsite))
      {
        _log.TraceInfo("ConfigureIIS", "IIS Configuration not required");
        return true;
      }

      #region AppPool
      try
      {
        // Check if there is already an ApplicationPool
        ApplicationPool appPool = IISManager.GetApplicationPool(IpPbxAppPool);
        if (appPool != null)
        {
          _log.TraceWarning("ConfigureIIS", "ApplicationPool '{0}' already exists", IpPbxAppPool);

          // An existing pool is reused only if its version string contains "4.0"; e.g. "v4.0"
          // passes while "v2.0" stops the whole configuration.
          if (!appPool.DotNetVersion.Contains("4.0"))
          {
            _log.TraceError("ConfigureIIS", "Existing '{0}' does NOT use NET Framework 4.0", IpPbxAppPool);
            return false;
          }
        }
        else
        {
          IISManager.CreateAppPool(IpPbxAppPool);
          _log.TraceInfo("ConfigureIIS", "ApplicationPool '{0}' created", IpPbxAppPool);
        }
      }
      catch (Exception ex)
      {
        _log.TraceError("ConfigureIIS", "Application Pool operations failed");
        _log.TraceException(ex);

        return false;
      }
      #endregion

      #region Virtual Directory
      try
      {
        // An existing main directory is kept as found, without checking its physical path; only a
        // missing one is created and mapped to WebPath.
        var mainVd = IISManager.FindVirtualDirectory(ConfigData.SelectedIISWebsite, MainVirtualDirectory);
        if (mainVd != null)
        {
          _log.TraceWarning("ConfigureIIS", "Main Virtual Directory '{0}' already exists and is mapped to '{1}'", mainVd.Path, MainVirtualDirectory);
        }
        else
        {
          IISManager.CreateVirtualDirectory(ConfigData.SelectedIISWebsite, MainVirtualDirectory, ConfigData.Directories.WebPath);
          _log.TraceInfo("ConfigureIIS", "Main Virtual Directory '{0}' created and mapped to '{1}'", ConfigData.Directories.WebPath, MainVirtualDirectory);
        }

        var vd = IISManager.FindVirtualDirectory(ConfigData.SelectedIISWebsite, SubVirtualDirectory);
        // True only when the sub directory exists under a parent whose name is not the main
        // directory.
        var dirExists = vd != null && vd.ParentDirectory != null && vd.ParentDirectory.Name != MainVirtualDirectory;

        // A missing sub directory, or one under another parent, gets an application created below
        // the main directory with the DataCollector path and IpPbxAppPool. A sub directory already
        // under the main directory, or without a parent, is only logged, whichever pool it uses.
        if (vd == null || dirExists)
        {
          // Sub directory missing or not below the main directory => Create an application for this virtual directory in IIS
          IISManager.CreateApplicationFromSubDirectory(ConfigData.SelectedIISWebsite, MainVirtualDirectory, ConfigData.Directories.DataCollector, IpPbxAppPool);
          _log.TraceInfo("ConfigureIIS", "Sub Directory '{0}' converted into Application", SubVirtualDirectory);
        }
        else if (vd != null && vd.ApplicationPool == IpPbxAppPool)
        {
          _log.TraceWarning("ConfigureIIS", "Sub Directory '{0}' already converted into Application", SubVirtualDirectory);
        }
        else if (vd != null && vd.ApplicationPool != IpPbxAppPool)
        {
          _log.TraceWarning("ConfigureIIS", "Sub Directory '{0}' already exists with other AppPool", SubVirtualDirectory);
        }
        else
        {
          _log.TraceError("ConfigureIIS", "Sub Directory '{0}' does not exist", SubVirtualDirectory);
          return false;
        }
      }
      catch (Exception ex)
      {
        _log.TraceError("ConfigureIIS", "Virtual Directory operations failed");
        _log.TraceException(ex);

        return false;
      }
      #endregion

      #region web.config
      try
      {
        // Bindings come from the chosen website, so the web.config endpoints follow the protocols
        // that site serves.
        var bindingsInformation = IISManager.GetBindingInformation(ConfigData.SelectedIISWebsite);
        LogBindingInformation(bindingsInformation);

        var bindingProtocol = GetProtocolConfig(bindingsInformation);
        WriteWebConfig(bindingProtocol);
        // Needed because WriteWebConfig swallows its own exceptions; the catch below only sees
        // failures from reading or evaluating the bindings.
        if (_webConfigWriteFailed)
        {
          return false;
        }
      }
      catch (Exception ex)
      {
        _log.TraceError("ConfigureIIS", "Website Binding Information could not be received.");
        _log.TraceException(ex);

        return false;
      }
      #endregion

      _log.TraceInfo("ConfigureIIS", "IIS Configuration completed");
      return true;
    }

    /// <summary>
    /// Example: http and https bindings give BOTH; only https gives HTTPS; an empty list or only
    /// other protocol types give ERROR.
    /// </summary>
    private static WebProtocolConfig GetProtocolConfig(List<BindingInformation> bindingsInformation)
    {
      var bindingProtocol = WebProtocolConfig.ERROR;
      var lst = bindingsInformation.Select(itm => itm.ProtocolType).ToList();

      if (lst.Contains(ProtocolType.Http) && lst.Contains(ProtocolType.Https))
      {
        bindingProtocol = WebProtocolConfig.BOTH;
      }
      else if (lst.Contains(ProtocolType.Http))
      {
        bindingProtocol = WebProtocolConfig.HTTP;
      }
      else if (lst.Contains(ProtocolType.Https))
      {
        bindingProtocol = WebProtocolConfig.HTTPS;
      }

      return bindingProtocol;
    }

    /// <summary>
    /// Writes all bindings as one multi-line trace entry framed by separator lines, using each
    /// binding's ToString.
    /// </summary>
    private static void LogBindingInformation(List<BindingInformation> bindingsInformation)
    {
      _log.TraceInfo("ConfigureIIS", "Bindings of the Website : {0}", ConfigData.SelectedIISWebsite);
      var bindingsLog = new System.Text.StringBuilder();
      bindingsLog.Append(Environment.NewLine);
      bindingsLog.Append("----------------------------------------------" + Environment.NewLine);
      bindingsLog.Append(" IIS Website Binding Information" + Environment.NewLine);
      bindingsLog.Append("----------------------------------------------" + Environment.NewLine);
      foreach (var binding in bindingsInformation)
      {
        bindingsLog.Append(binding.ToString());
        bindingsLog.Append("" + Environment.NewLine);
      }
      bindingsLog.Append("----------------------------------------------" + Environment.NewLine);
      _log.TraceInfo("ConfigureIIS", bindingsLog.ToString());
    }

    /// <summary>
    /// Reads DestinationNumberURI from each server whose login row has LoadPBXPhonebook set and
    /// strips the DestinationNumberUrl part, leaving the base URL. With several such rows, the last
    /// one read wins even if it returns empty. An exception ends the loop and returns the value
    /// gathered so far; with no matching row the result is empty.
    /// </summary>
    public static String GetWebAccessUrl()
    {
      String s_URI = String.Empty;
      CDSlib cds_Lib;

      try
      {
        foreach (Settings.LoginsRow lrow in ConfigData.DCSettings.Logins.Rows)
        {
          if (lrow.LoadPBXPhonebook == true)
          {
            _log.TraceInfo("GetWebAccessUrl", "Getting WebAccess URL from server '{0}'", lrow.ServerAddress);

            cds_Lib = new CDSlib(lrow.Username, lrow.Password, lrow.ServerAddress);
            s_URI = cds_Lib.ReadGlobalConfigItem("Server", "MEM", "DestinationNumberURI");

            if (String.IsNullOrEmpty(s_URI) == false)
            {
              // Replace removes that path wherever it occurs, so a value stored by
              // WriteWebAccessGlobalConfigItems comes back as the base it was built from.
              s_URI = s_URI.Replace(WAConfigWizard.DestinationNumberUrl, "");
            }

            _log.TraceInfo("GetWebAccessUrl", "Server: {0} / URL: '{1}'", lrow.ServerAddress, s_URI);
          }
        }

        if (String.IsNullOrEmpty(s_URI))
        {
          _log.TraceWarning("GetWebAccessUrl", "No WebAccess URL could be received.");
        }
      }
      catch (Exception ex)
      {
        _log.TraceError("GetWebAccessUrl", "WebAccess URL could not be received. Exception occured.");
        _log.TraceException(ex);
      }

      return s_URI;
    }

    /// <summary>
    /// Writes to every server in the login table and stops at the first failed write with false, so
    /// servers handled earlier keep their new values. Exceptions from CDSlib are not caught here.
    /// Each item is skipped when its source value is empty.
    /// </summary>
    public static Boolean WriteWebAccessGlobalConfigItems()
    {
      String s_URI;
      CDSlib cds_Lib;

      foreach (Settings.LoginsRow lrow in ConfigData.DCSettings.Logins.Rows)
      {
        _log.TraceInfo("WriteWebAccessGlobalConfigItems", "Writing GlobalConfigItems for server '{0}'", lrow.ServerAddress);

        cds_Lib = new CDSlib(lrow.Username, lrow.Password, lrow.ServerAddress);

        #region DestinationNumberURI
        if (String.IsNullOrEmpty(ConfigData.SelectedWebAccessUrl) == false)
        {
          s_URI = ConfigData.SelectedWebAccessUrl;

          // One trailing slash is removed because DestinationNumberUrl starts with one; e.g. a
          // base ending in "/" yields a single slash before "iwa". A base ending in two slashes
          // keeps one of them.
          if (s_URI.EndsWith("/"))
          {
            s_URI = s_URI.Substring(0, s_URI.Length - 1);
          }

          s_URI += WAConfigWizard.DestinationNumberUrl;

          if (cds_Lib.WriteGlobalConfigItem("Server", "MEM", "DestinationNumberURI", s_URI) == false)
          {
            _log.TraceError("WriteWebAccessGlobalConfigItems", "DestinationNumberURI could not be added for server '{0}'", lrow.ServerAddress);
            return false;
          }
        }
        #endregion

        #region MEMUWebAccessInternalNumber
        if (String.IsNullOrEmpty(lrow.MemInternalNumber) == false)
        {
          if (cds_Lib.WriteGlobalConfigItem("Server", "MEM", "MEMUWebAccessInternalNumber", lrow.MemInternalNumber) == false)
          {
            _log.TraceError("WriteWebAccessGlobalConfigItems", "MEMUWebAccessInternalNumber could not be added for server '{0}'", lrow.ServerAddress);
            return false;
          }
        }
        #endregion

        _log.TraceInfo("WriteWebAccessGlobalConfigItems", "Process completed for server '{0}'", lrow.ServerAddress);
      }

      _log.TraceInfo("WriteWebAccessGlobalConfigItems", "Process completed for all servers.");
      return true;
    }

    /// <summary>
    /// Returns whether the wizard is closing: true when already shutting down or when the user
    /// confirms, false when the user declines.
    /// </summary>
    public static Boolean CloseApp()
    {
      #region Shutdown
      if (ShutdownInProgress == true)
      {
        return true;
      }
      #endregion

      #region Ask for closing the wizard
      String s_Text = GetLanguageString("MSG_CLOSE_WIZARD");
      String s_Caption = GetLanguageString("MSG_TITLE_INFO");

      // Yes exits the application without saving anything; No returns false so the caller can keep
      // the wizard open.
      DialogResult res = MessageBox.Show(s_Text, s_Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      if (res == DialogResult.Yes)
      {
        ShutdownInProgress = true;
        _log.TraceInfo("closeApp", "ConfigWizard closed by user -> nothing saved.");
        Application.Exit();
        return true;
      }
      return false;
      #endregion
    }

    /// <summary>
    /// ResourceManager.GetString returns null for a code missing from the resources; exceptions,
    /// such as no resource set existing for this OemType, are logged and turned into an empty
    /// string.
    /// </summary>
    public static String GetLanguageString(String s_Code)
    {
      try
      {
        return ResManager.GetString(s_Code, CultureData);
      }
      catch (Exception ex)
      {
        _log.TraceException(ex);
      }

      return String.Empty;
    }
    #endregion
  }
}

/*
 * Provides the wizard dialog that adds a new server login or edits an existing row of
 * WAConfigWizard.ConfigData.DCSettings.Logins. A caller first calls resetForm for a new entry or
 * fillForm with a row index, which sets i_ServerId (-1 means new), and then shows the form. The
 * save button runs validateAndSaveForm, which checks the fields and looks for duplicate addresses
 * or names. It then resolves the address, logs in through CDSlib and requires an administrator
 * account, validates the optional MEM number, and finally calls saveData to write the row. A
 * placeholder text stands in for the stored password, is mapped back to the stored value during
 * validation, and is skipped on save. Cancel, close and a successful save all hide this form and
 * show f_DataCollector again, and the window position is handed over through
 * WAConfigWizard.CurrentWindowPosition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SWConfigDataSharedLib.Tracing;

namespace Wizard
{
    public class frmServerEdit : Form
    {
        /// <summary>
        /// Trace output for this form; the switch value "2" sets TraceLevel.Warning as the default
        /// level of the "ServerEdit" switch.
        /// </summary>
        private static STraceInfo log = new STraceInfo(new TraceSwitch("ServerEdit", "ServerEdit", "2"), typeof(frmServerEdit), true);

        /// <summary>
        /// Form that this dialog hands control back to. It must be assigned before the form is
        /// used, because save, cancel and close all make it visible again.
        /// </summary>
        public frmDataCollector f_DataCollector;

        #region winforms

        private IContainer components;

        private Panel pnlMain;

        private Button cmdCancel;

        private Button cmdSave;

        private GroupBox gbxAccount;

        private Label lblName;

        private Label lblPassword;

        private Label lblUsername;

        private TextBox txtName;

        private TextBox txtPassword;

        private TextBox txtUsername;

        private GroupBox gbxServer;

        private TextBox txtServerAddress;

        private Label lblIPAddress;

        private Label lblHelp;
        private GroupBox gbxHelp;
        /// <summary>
        /// groupBox1 holds the MEM number field and its label.
        /// </summary>
        private GroupBox groupBox1;
        private CheckBox cbxLoadPbxPhonebook;
        private TextBox txtMemNumber;
        private Label lblMemNumber;

        #endregion

        // Variablen
        private int i_ServerId = -1;

        /// <summary>
        /// Internal number returned by CDSlib.ValidateMemNumber during validation, which saveData
        /// writes into MemInternalNumber.
        /// </summary>
        private string internalMemNumber = String.Empty;


        /// <summary>
        /// Controls exist only after InitializeComponent, so the localized texts from
        /// Common.GetLanguageString are applied afterwards and replace the designer's English
        /// defaults.
        /// </summary>
        public frmServerEdit()
        {
            InitializeComponent();
            cmdSave.Text = Common.GetLanguageString("CMD_SAVE");
            cmdCancel.Text = Common.GetLanguageString("CMD_CANCEL");
            gbxAccount.Text = Common.GetLanguageString("FRMSRVEDIT_GBX_ACCOUNT");
            gbxServer.Text = Common.GetLanguageString("FRMSRVEDIT_GBX_SERVER");
            cbxLoadPbxPhonebook.Text = Common.GetLanguageString("FRMSRVEDIT_CBX_LOADPHONEBOOK");
            lblName.Text = Common.GetLanguageString("FRMSRVEDIT_LBL_NAME");
            lblUsername.Text = Common.GetLanguageString("FRMSRVEDIT_LBL_USERNAME");
            lblPassword.Text = Common.GetLanguageString("FRMSRVEDIT_LBL_PASSWORD");
            lblIPAddress.Text = Common.GetLanguageString("FRMSRVEDIT_LBL_SERVERADDRESS");
            lblMemNumber.Text = Common.GetLanguageString("FRMSRVEDIT_LBL_MEMNUM");
            lblHelp.Text = Common.GetLanguageString("FRMSRVEDIT_LBL_HELP");
            Text = Common.GetLanguageString("FRMSRVEDIT_TITLE");
        }


        #region Methods Events

        /// <summary>
        /// Controls stay disabled for the whole validation, which can block on name resolution and
        /// a server login. They are enabled again whether or not it succeeded. Only on success is
        /// the server list in f_DataCollector reloaded and this form swapped for it; on failure the
        /// form stays open with the entered values.
        /// </summary>
        private void cmdSave_Click(object sender, EventArgs e)
        {
            // Stores the current position in the shared WAConfigWizard.CurrentWindowPosition,
            // which frmServerEdit_VisibleChanged reads back to place the form.
            WAConfigWizard.CurrentWindowPosition = Location;
            EnableControls(false);
            if (validateAndSaveForm())
            {
                f_DataCollector.loadServers();
                f_DataCollector.Visible = true;
                Visible = false;
            }
            EnableControls(true);
        }

        /// <summary>
        /// Discards the input without validating or saving, so the config rows stay untouched.
        /// </summary>
        private void cmdCancel_Click(object sender, EventArgs e)
        {
            WAConfigWizard.CurrentWindowPosition = Location;
            f_DataCollector.Visible = true;
            Visible = false;
        }

        /// <summary>
        /// Closing with the title bar button is turned into hiding, so the same instance stays
        /// alive for reuse. The close goes through only while WAConfigWizard.ShutdownInProgress is
        /// set.
        /// </summary>
        private void frmServerEdit_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!WAConfigWizard.ShutdownInProgress)
            {
                e.Cancel = true;
                f_DataCollector.Visible = true;
                Visible = false;
            }
        }

        #endregion

        #region Methods Functions

        /// <summary>
        /// Un- bzw. ausblenden aller interaktiven Formularfelder
        /// </summary>
        /// <param name="isEnabled"></param>
        private void EnableControls(bool isEnabled)
        {
            txtServerAddress.Enabled = isEnabled;
            txtMemNumber.Enabled = isEnabled;
            txtName.Enabled = isEnabled;
            txtUsername.Enabled = isEnabled;
            txtPassword.Enabled = isEnabled;
            cbxLoadPbxPhonebook.Enabled = isEnabled;
            cmdCancel.Enabled = isEnabled;
            cmdSave.Enabled = isEnabled;
            // DoEvents lets the new enabled state repaint before the caller goes on with blocking
            // work on the UI thread. The 100 ms sleep adds a short pause after each toggle.
            Application.DoEvents();
            Thread.Sleep(100);
        }


        /// <summary>
        /// Prüfung von Server-Adresse, Login, prüft auf Vollständigkeit, Korrektheit der Server-Adresse, Erreichbarkeit des Servers, Adminrechte
        /// schreibt ServerData in den DataCollector
        /// </summary>
        /// <returns></returns>
        /// 
        private bool validateAndSaveForm()
        {
            // The password field may still hold the placeholder set by fillForm. In that case the
            // edited row's stored password is used for the login test instead of the placeholder
            // text.
            string _clearPassword;
            if (txtPassword.Text == "no password here")
            {
                _clearPassword = WAConfigWizard.ConfigData.DCSettings.Logins[i_ServerId].Password;
            }
            else
            {
                _clearPassword = txtPassword.Text;
            }

            // Trimmed values are written back into the fields, so the emptiness checks, the
            // duplicate check and saveData all see the trimmed text. Username and password are not
            // trimmed.
            txtName.Text = txtName.Text.Trim();
            txtServerAddress.Text = txtServerAddress.Text.Trim();
            txtMemNumber.Text = txtMemNumber.Text.Trim();

            // Each failed check shows its own message or relies on one already shown, then throws.
            // The catch below only logs, and the method then returns false, so the exceptions
            // serve as the exit from the validation chain.
            try
            {
                #region Feldprüfung

                // Required fields are checked in this order, and only the first empty one is
                // reported. The placeholder password counts as non-empty, so editing without
                // retyping the password passes.
                if ((string.IsNullOrEmpty(txtName.Text)))
                {
                    MessageBox.Show(this, Common.GetLanguageString("MSG_NAME_MISSING"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new Exception("Missing Display Name!");
                }
                else if ((string.IsNullOrEmpty(txtUsername.Text)))
                {
                    MessageBox.Show(this, Common.GetLanguageString("MSG_USERNAME_MISSING"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new Exception("Missing Username!");
                }
                else if (string.IsNullOrEmpty(txtPassword.Text))
                {
                    MessageBox.Show(this, Common.GetLanguageString("MSG_PASSWORD_MISSING"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new Exception("Missing Password!");
                }
                else if (string.IsNullOrEmpty(txtServerAddress.Text))
                {
                    MessageBox.Show(this, Common.GetLanguageString("MSG_SERVER_MISSING"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new Exception("Missing Server Address!");
                }

                // Runs before the address is checked for validity. The called method shows its own
                // message, so only the exception is raised here.
                if (CheckIfServerConfigurationAlreadyExists( txtServerAddress.Text, txtName.Text ))
                {
                    throw new Exception( "Server Configuration already exists" );
                }

                // The MEM number is optional: an empty value is accepted after the user confirms
                // with Yes, and No aborts the save.
                if (string.IsNullOrEmpty(txtMemNumber.Text))
                {
                    DialogResult r2Result = MessageBox.Show(this, Common.GetLanguageString("MSG_MEM_NUMBER_MISSING"), Common.GetLanguageString("FRMSRVEDIT_TITLE"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r2Result == DialogResult.No)
                    {
                        throw new Exception("Missing MEM Number!");
                    }
                    log.TraceWarning("validateAndSaveForm", "Missing MEM Number -> Ignored by user");
                }

                // Text that is not an IP address is treated as a host name and resolved. An empty
                // result offers three choices: Abort fails the save, Retry runs the whole
                // validation again from the start, and Ignore logs and keeps the unresolved
                // address.
                if (!Common.IsIPAddressValid(txtServerAddress.Text))
                {
                    List<string> serverAddresses = Common.GetIPAddresses(txtServerAddress.Text);

                    if (serverAddresses.Count == 0)
                    {
                        DialogResult r0Result = MessageBox.Show(this, Common.GetLanguageString("MSG_SERVER_INVALID"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                        if (r0Result == DialogResult.Abort)
                        {
                            throw new Exception("Server Address '" + txtServerAddress.Text + "' could not be resolved!");
                        }
                        else if (r0Result == DialogResult.Retry)
                        {
                            // Retry recurses, so all earlier checks and their dialogs run again,
                            // and the recursive result becomes this call's result.
                            return this.validateAndSaveForm();
                        }
                        else
                        {
                            log.TraceError("validateAndSaveForm", "Invalid Server Address -> Ignored by user");
                        }
                    }
                    else
                    {
                        log.TraceInfo("validateAndSaveForm", "Server Address is valid a FQDN");
                    }
                }
                else
                {
                    log.TraceInfo("validateAndSaveForm", "Server Address is valid a IP Address");
                }

                // The login test uses _clearPassword, so an edited row whose password was not
                // retyped is tested with its stored password.
                CDSlib cds = new CDSlib(txtUsername.Text, _clearPassword, txtServerAddress.Text);
                var loginUserInfo = cds.GetUserInfo();
                // A null user info means the login failed: Retry starts the validation over and
                // Cancel fails it. A successful login still requires IsAdmin, otherwise the save
                // is refused.
                if (loginUserInfo == null)
                {
                    DialogResult r1Result = MessageBox.Show(this, Common.GetLanguageString("MSG_LOGIN_FAILED_SERVER"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                    if (r1Result == DialogResult.Cancel)
                    {
                        throw new Exception("Server CDS Connection Test failed for '" + txtServerAddress.Text + "'");

                    }
                    else if (r1Result == DialogResult.Retry)
                    {
                        return this.validateAndSaveForm();
                    }
                }
                else
                {
                    log.TraceInfo("validateAndSaveForm", "{0} ({1}) / IsAdmin: {2}", loginUserInfo.Username, loginUserInfo.UserId, loginUserInfo.IsAdmin);
                    if (!loginUserInfo.IsAdmin)
                    {
                        MessageBox.Show(this, Common.GetLanguageString("MSG_LOGIN_FAILED_NOADMIN"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // The account name and id reported by the server go into the logged
                        // exception text.
                        string errMsg = String.Format("Used IpPbx Account '{0}' ({1}) does not have the required 'System Administrator' privileges!", loginUserInfo.Username, loginUserInfo.UserId);
                        throw new Exception(errMsg);
                    }
                    else
                    {
                        log.TraceInfo("validateAndSaveForm", "Server CDS Connection Test succeeded ({0})", txtServerAddress.Text);
                    }
                }

                // The block below runs only when a MEM number was entered. With an empty number
                // internalMemNumber stays empty, and saveData stores no internal number.
                internalMemNumber = String.Empty;
                // ValidateMemNumber fills internalMemNumber through its out parameter, which
                // saveData later writes into the row.
                if (!string.IsNullOrEmpty(txtMemNumber.Text))
                {
                    if (!cds.ValidateMemNumber(txtMemNumber.Text, out internalMemNumber))
                    {
                        MessageBox.Show(this, Common.GetLanguageString("MSG_MEM_NUMBER_INVALID"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        throw new Exception("MEM Number invalid (" + txtMemNumber.Text + ")");
                    }
                    log.TraceInfo("validateAndSaveForm", "MEM Number valid (" + txtMemNumber.Text + ")");
                }

                #endregion

                #region Speichern

                // Reached only when every check passed or was overridden by the user.
                saveData();

                #endregion


                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
            }
            // Both the thrown validation failures and any exception from resolution, login or
            // saving end up here.
            log.TraceError("validateAndSaveForm", "Server Data validation failed");


            return false;
        }

        /// <summary>
        /// indicates if a server configuration with the same server IP 
        /// or with the same display name already exists or not
        /// </summary>
        /// <param name="serverAdress">server address (IP, FQDN)</param>
        /// <param name="serverDisplayName">displayed name</param>
        /// <returns> true if a configuration with the same server address or with the
        /// same display name exists already </returns>
        private bool CheckIfServerConfigurationAlreadyExists(string serverAdress, string serverDisplayName)
        {
            // supposition: to be unique in one of these two categories is sufficient
            bool doesExist = false;

            // resolve address
            List<string> currentServerAddresses = new List<string>();
            if ( Common.IsIPAddressValid( serverAdress ) )
            {
                currentServerAddresses.Add( serverAdress );
            }
            else // host is a FQDN
            {
                currentServerAddresses = Common.GetIPAddresses( serverAdress );
            }


            // Row indexes serve as ids. The row being edited (i_ServerId) is skipped so that
            // saving an unchanged entry does not match itself. The first match stops the loop
            // after showing its message.
            Settings.LoginsDataTable loginTable = WAConfigWizard.ConfigData.DCSettings.Logins;
            for ( int i = 0; i < loginTable.Rows.Count; i++ )
            {
                if ( i_ServerId != i )
                {
                    // resolve address
                    List<string> existingServerAddresses = new List<string>();
                    if ( Common.IsIPAddressValid( loginTable[i].ServerAddress ) )
                    {
                        existingServerAddresses.Add( loginTable[i].ServerAddress );
                    }
                    else // host is a FQDN
                    {
                        existingServerAddresses = Common.GetIPAddresses( loginTable[i].ServerAddress );
                    }
                    int noOfIPsCommon = currentServerAddresses.Intersect( existingServerAddresses ).Count();
                    if ( noOfIPsCommon != 0 )
                    {
                        doesExist = true;
                        log.TraceError("CheckIfServerConfigurationAlreadyExists", "Server Address '{0}' already exists!", loginTable[i].ServerAddress);
                        MessageBox.Show( this, Common.GetLanguageString( "MSG_SERVERADDRESS_EXISTS" ), Common.GetLanguageString( "MSG_TITLE_ERROR" ), MessageBoxButtons.OK, MessageBoxIcon.Error );
                        break;
                    }

                    // Names are compared with string.Equals, which is exact and case-sensitive, so
                    // "PBX" and "pbx" count as different.
                    if ( serverDisplayName.Equals(loginTable[i].Name) )
                    {
                        doesExist = true;
                        log.TraceError("CheckIfServerConfigurationAlreadyExists", "Server Display Name '{0}' already exists!", loginTable[i].Name);
                        MessageBox.Show( this, Common.GetLanguageString( "MSG_SERVERNAME_EXISTS" ), Common.GetLanguageString( "MSG_TITLE_ERROR" ), MessageBoxButtons.OK, MessageBoxIcon.Error );
                        break;
                    }
                } // if
            } // for

            return doesExist;
        }


        /// <summary>
        /// Setzt die Eingabefelder zurück
        /// </summary>
        public void resetForm(bool enableLoadPbxPhonebook)
        {
            // -1 marks the form as creating a new row, which saveData and the duplicate check rely
            // on. The index is reset before the checkbox is set, so if this turns the box on,
            // cbxLoadPbxPhonebook_CheckedChanged compares against every existing row and may ask
            // the user about a current phonebook server.
            i_ServerId = -1;
            txtName.Text = "";
            txtUsername.Text = "";
            txtPassword.Text = "";
            txtServerAddress.Text = "";
            txtMemNumber.Text = "";
            cbxLoadPbxPhonebook.Checked = enableLoadPbxPhonebook;
        }

        /// <summary>
        /// Füllt das Formular mit zuvor definierten Serverdaten
        /// </summary>
        /// <param name="i_LoginId"></param>
        public void fillForm(int i_LoginId)
        {
            // i_ServerId is set before the checkbox so that cbxLoadPbxPhonebook_CheckedChanged
            // skips this row's own phonebook flag. The index must be a valid Logins row. The
            // password is replaced by the placeholder that txtPassword_Enter, validateAndSaveForm
            // and saveData recognise.
            this.i_ServerId = i_LoginId;
            this.txtName.Text = WAConfigWizard.ConfigData.DCSettings.Logins[i_LoginId].Name;
            this.txtUsername.Text = WAConfigWizard.ConfigData.DCSettings.Logins[i_LoginId].Username;
            this.txtPassword.Text = "no password here";
            this.txtServerAddress.Text = WAConfigWizard.ConfigData.DCSettings.Logins[i_LoginId].ServerAddress;
            this.txtMemNumber.Text = WAConfigWizard.ConfigData.DCSettings.Logins[i_LoginId].MemNumber;
            this.cbxLoadPbxPhonebook.Checked = WAConfigWizard.ConfigData.DCSettings.Logins[i_LoginId].LoadPBXPhonebook;
        }

        /// <summary>
        /// Schreibt die Logindaten in die Konfiguration
        /// </summary>
        public void saveData()
        {
            // When the phonebook option is checked, the flag is first cleared on every row and
            // then set on the saved row, so that row ends up the only one with LoadPBXPhonebook.
            // When it is unchecked, other rows keep their flags.
            if (this.cbxLoadPbxPhonebook.Checked == true)
            {
                for (int i = 0; i < WAConfigWizard.ConfigData.DCSettings.Logins.Rows.Count; i++)
                {
                    WAConfigWizard.ConfigData.DCSettings.Logins[i].LoadPBXPhonebook = false;
                }
            }
            // New rows take the password text as typed, while edited rows go through the
            // placeholder check below.
            if (this.i_ServerId == -1)
            {
                Settings.LoginsRow newClient = WAConfigWizard.ConfigData.DCSettings.Logins.NewLoginsRow();
                newClient.LoadPBXPhonebook = this.cbxLoadPbxPhonebook.Checked;
                newClient.Name = this.txtName.Text;
                newClient.Password = this.txtPassword.Text;
                newClient.MemNumber = this.txtMemNumber.Text;
                newClient.MemInternalNumber = this.internalMemNumber;
                newClient.ServerAddress = this.txtServerAddress.Text;
                newClient.Username = this.txtUsername.Text;
                WAConfigWizard.ConfigData.DCSettings.Logins.AddLoginsRow(newClient);
                log.TraceInfo("Server added -> " + this.txtName.Text + " (" + this.txtServerAddress.Text + ")");
            }
            else
            {
                WAConfigWizard.ConfigData.DCSettings.Logins[this.i_ServerId].Name = this.txtName.Text;
                WAConfigWizard.ConfigData.DCSettings.Logins[this.i_ServerId].Username = this.txtUsername.Text;
                // The placeholder means the user never entered the field, so the stored password
                // is left as it is.
                if (this.txtPassword.Text != "no password here")
                {
                    WAConfigWizard.ConfigData.DCSettings.Logins[this.i_ServerId].Password = this.txtPassword.Text;
                }
                WAConfigWizard.ConfigData.DCSettings.Logins[this.i_ServerId].LoadPBXPhonebook = this.cbxLoadPbxPhonebook.Checked;
                WAConfigWizard.ConfigData.DCSettings.Logins[this.i_ServerId].ServerAddress = this.txtServerAddress.Text;
                WAConfigWizard.ConfigData.DCSettings.Logins[this.i_ServerId].MemNumber = this.txtMemNumber.Text;
                WAConfigWizard.ConfigData.DCSettings.Logins[this.i_ServerId].MemInternalNumber = this.internalMemNumber;
                log.TraceInfo("Server edited -> " + this.txtName.Text + " (" + this.txtServerAddress.Text + ")");
            }
        }

        #endregion

        /// <summary>
        /// Clears the placeholder as soon as the field gets focus, so typing starts from an empty
        /// field and the new text replaces the stored password on save. If the user then leaves the
        /// field empty, validation reports the password as missing.
        /// </summary>
        private void txtPassword_Enter(object sender, EventArgs e)
        {
            if (txtPassword.Text == "no password here")
            {
                txtPassword.Text = "";
            }
        }

        /// <summary>
        /// Only checking the box is handled. Each other row that already has LoadPBXPhonebook
        /// causes a Yes/No question. Yes keeps the box checked, and saveData clears the old flag on
        /// save. No unchecks the box again, which re-raises this event with nothing to do. The
        /// #current# token in the localized message is replaced by that other row's name.
        /// </summary>
        private void cbxLoadPbxPhonebook_CheckedChanged(object sender, EventArgs e)
        {
            if (cbxLoadPbxPhonebook.Checked == true)
            {
                for (int i = 0; i < WAConfigWizard.ConfigData.DCSettings.Logins.Rows.Count; i++)
                {
                    if ((WAConfigWizard.ConfigData.DCSettings.Logins[i].LoadPBXPhonebook) && (i != i_ServerId))
                    {
                        string loginName;
                        // Used for logging only: an edited row is named by its stored name, and a
                        // new one by the typed name or a fixed fallback.
                        if (i_ServerId != -1)
                            loginName = WAConfigWizard.ConfigData.DCSettings.Logins[i_ServerId].Name;
                        else if (this.txtName.Text != "")
                            loginName = this.txtName.Text;
                        else
                            loginName = "No Name";
                        log.TraceError("cbxLoadPbxPhonebook", "The PBX Phonebook cannot be received from '" + loginName + "'. At the moment '" + WAConfigWizard.ConfigData.DCSettings.Logins[i].Name + "' will be used for this purpose. Asking user...");
                        string msg = Common.GetLanguageString("MSG_LOAD_PBXPHONEBOOK_DOUBLE");
                        msg = msg.Replace("#current#", WAConfigWizard.ConfigData.DCSettings.Logins[i].Name);
                        DialogResult result = MessageBox.Show(this, msg, Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                        if (result == DialogResult.Yes)
                        {
                            log.TraceInfo("cbxLoadPbxPhonebook", "LoadPbxPhonebook setting changed -> new server '" + loginName + "'");
                        }
                        else
                        {
                            cbxLoadPbxPhonebook.Checked = false;
                            log.TraceInfo("cbxLoadPbxPhonebook", "LoadPbxPhonebook setting NOT changed -> current server '" + WAConfigWizard.ConfigData.DCSettings.Logins[i].Name + "'");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Point.IsEmpty is true only for (0,0), so a stored position of exactly 0,0 counts as none
        /// and the form keeps its current placement.
        /// </summary>
        private void frmServerEdit_VisibleChanged(object sender, EventArgs e)
        {
            if (!WAConfigWizard.CurrentWindowPosition.IsEmpty)
                Location = WAConfigWizard.CurrentWindowPosition;
        }

        #region computergenerierter Teil

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only when disposing is true, that is when called through
            // Dispose() rather than from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmServerEdit));
            this.pnlMain = new System.Windows.Forms.Panel();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdSave = new System.Windows.Forms.Button();
            this.gbxAccount = new System.Windows.Forms.GroupBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.lblUsername = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lblName = new System.Windows.Forms.Label();
            this.gbxServer = new System.Windows.Forms.GroupBox();
            this.cbxLoadPbxPhonebook = new System.Windows.Forms.CheckBox();
            this.txtServerAddress = new System.Windows.Forms.TextBox();
            this.lblIPAddress = new System.Windows.Forms.Label();
            this.lblHelp = new System.Windows.Forms.Label();
            this.gbxHelp = new System.Windows.Forms.GroupBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.txtMemNumber = new System.Windows.Forms.TextBox();
            this.lblMemNumber = new System.Windows.Forms.Label();
            this.gbxAccount.SuspendLayout();
            this.gbxServer.SuspendLayout();
            this.gbxHelp.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlMain.Location = new System.Drawing.Point(-8, 278);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(553, 1);
            this.pnlMain.TabIndex = 9;
            // 
            // cmdCancel
            // 
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.cmdCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cmdCancel.Location = new System.Drawing.Point(8, 290);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(75, 22);
            this.cmdCancel.TabIndex = 7;
            this.cmdCancel.Text = "Cancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // cmdSave
            // 
            this.cmdSave.Font = new System.Drawing.Font("Tahoma", 9F);
            this.cmdSave.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cmdSave.Location = new System.Drawing.Point(451, 290);
            this.cmdSave.Name = "cmdSave";
            this.cmdSave.Size = new System.Drawing.Size(75, 22);
            this.cmdSave.TabIndex = 6;
            this.cmdSave.Text = "Save";
            this.cmdSave.UseVisualStyleBackColor = true;
            this.cmdSave.Click += new System.EventHandler(this.cmdSave_Click);
            // 
            // gbxAccount
            // 
            this.gbxAccount.Controls.Add(this.txtPassword);
            this.gbxAccount.Controls.Add(this.txtUsername);
            this.gbxAccount.Controls.Add(this.lblPassword);
            this.gbxAccount.Controls.Add(this.lblUsername);
            this.gbxAccount.Controls.Add(this.txtName);
            this.gbxAccount.Controls.Add(this.lblName);
            this.gbxAccount.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbxAccount.ForeColor = System.Drawing.Color.Black;
            this.gbxAccount.Location = new System.Drawing.Point(273, 79);
            this.gbxAccount.Name = "gbxAccount";
            this.gbxAccount.Size = new System.Drawing.Size(253, 188);
            this.gbxAccount.TabIndex = 2;
            this.gbxAccount.TabStop = false;
            this.gbxAccount.Text = "Account";
            // 
            // txtPassword
            // 
            this.txtPassword.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtPassword.Location = new System.Drawing.Point(10, 151);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(231, 21);
            this.txtPassword.TabIndex = 5;
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.Enter += new System.EventHandler(this.txtPassword_Enter);
            // 
            // txtUsername
            // 
            this.txtUsername.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtUsername.Location = new System.Drawing.Point(10, 97);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(231, 21);
            this.txtUsername.TabIndex = 4;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPassword.Location = new System.Drawing.Point(7, 133);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(63, 15);
            this.lblPassword.TabIndex = 4;
            this.lblPassword.Text = "Password";
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUsername.Location = new System.Drawing.Point(7, 79);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(66, 15);
            this.lblUsername.TabIndex = 2;
            this.lblUsername.Text = "Username";
            // 
            // txtName
            // 
            this.txtName.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtName.Location = new System.Drawing.Point(10, 46);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(231, 21);
            this.txtName.TabIndex = 3;
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblName.Location = new System.Drawing.Point(7, 28);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(123, 15);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "Server Display Name";
            // 
            // gbxServer
            // 
            this.gbxServer.Controls.Add(this.cbxLoadPbxPhonebook);
            this.gbxServer.Controls.Add(this.txtServerAddress);
            this.gbxServer.Controls.Add(this.lblIPAddress);
            this.gbxServer.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbxServer.ForeColor = System.Drawing.Color.Black;
            this.gbxServer.Location = new System.Drawing.Point(8, 79);
            this.gbxServer.Name = "gbxServer";
            this.gbxServer.Size = new System.Drawing.Size(253, 107);
            this.gbxServer.TabIndex = 0;
            this.gbxServer.TabStop = false;
            this.gbxServer.Text = "Server";
            // 
            // cbxLoadPbxPhonebook
            // 
            this.cbxLoadPbxPhonebook.AutoSize = true;
            this.cbxLoadPbxPhonebook.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbxLoadPbxPhonebook.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cbxLoadPbxPhonebook.Location = new System.Drawing.Point(10, 78);
            this.cbxLoadPbxPhonebook.Name = "cbxLoadPbxPhonebook";
            this.cbxLoadPbxPhonebook.Size = new System.Drawing.Size(162, 19);
            this.cbxLoadPbxPhonebook.TabIndex = 1;
            this.cbxLoadPbxPhonebook.Text = "Receive PBX Phonebook";
            this.cbxLoadPbxPhonebook.UseVisualStyleBackColor = true;
            this.cbxLoadPbxPhonebook.CheckedChanged += new System.EventHandler(this.cbxLoadPbxPhonebook_CheckedChanged);
            // 
            // txtServerAddress
            // 
            this.txtServerAddress.BackColor = System.Drawing.Color.White;
            this.txtServerAddress.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtServerAddress.Location = new System.Drawing.Point(10, 46);
            this.txtServerAddress.Name = "txtServerAddress";
            this.txtServerAddress.Size = new System.Drawing.Size(231, 21);
            this.txtServerAddress.TabIndex = 0;
            // 
            // lblIPAddress
            // 
            this.lblIPAddress.AutoSize = true;
            this.lblIPAddress.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblIPAddress.Location = new System.Drawing.Point(7, 28);
            this.lblIPAddress.Name = "lblIPAddress";
            this.lblIPAddress.Size = new System.Drawing.Size(117, 15);
            this.lblIPAddress.TabIndex = 0;
            this.lblIPAddress.Text = "FQDN or IP Address";
            // 
            // lblHelp
            // 
            this.lblHelp.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblHelp.Location = new System.Drawing.Point(7, 12);
            this.lblHelp.Name = "lblHelp";
            this.lblHelp.Size = new System.Drawing.Size(499, 54);
            this.lblHelp.TabIndex = 13;
            this.lblHelp.Text = resources.GetString("lblHelp.Text");
            this.lblHelp.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // gbxHelp
            // 
            this.gbxHelp.Controls.Add(this.lblHelp);
            this.gbxHelp.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbxHelp.Location = new System.Drawing.Point(8, 1);
            this.gbxHelp.Name = "gbxHelp";
            this.gbxHelp.Size = new System.Drawing.Size(518, 72);
            this.gbxHelp.TabIndex = 16;
            this.gbxHelp.TabStop = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.txtMemNumber);
            this.groupBox1.Controls.Add(this.lblMemNumber);
            this.groupBox1.Location = new System.Drawing.Point(8, 187);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(253, 80);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            // 
            // txtMemNumber
            // 
            this.txtMemNumber.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtMemNumber.Location = new System.Drawing.Point(10, 43);
            this.txtMemNumber.Name = "txtMemNumber";
            this.txtMemNumber.Size = new System.Drawing.Size(231, 21);
            this.txtMemNumber.TabIndex = 2;
            // 
            // lblMemNumber
            // 
            this.lblMemNumber.AutoSize = true;
            this.lblMemNumber.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMemNumber.Location = new System.Drawing.Point(7, 26);
            this.lblMemNumber.Name = "lblMemNumber";
            this.lblMemNumber.Size = new System.Drawing.Size(193, 15);
            this.lblMemNumber.TabIndex = 4;
            this.lblMemNumber.Text = "MobileExtensionManager Number";
            // 
            // frmServerEdit
            // 
            this.AcceptButton = this.cmdSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(535, 321);
            this.Controls.Add(this.gbxServer);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.gbxHelp);
            this.Controls.Add(this.gbxAccount);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdSave);
            this.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmServerEdit";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configuration Wizard";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmServerEdit_FormClosing);
            this.VisibleChanged += new System.EventHandler(this.frmServerEdit_VisibleChanged);
            this.gbxAccount.ResumeLayout(false);
            this.gbxAccount.PerformLayout();
            this.gbxServer.ResumeLayout(false);
            this.gbxServer.PerformLayout();
            this.gbxHelp.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

    }
}

/*
 * Edits one PBX server login, either a new entry or an existing row of the shared Logins table in
 * WAConfigWizard.ConfigData, and writes it back only after the input has passed every check. The
 * form is reused: the caller runs ResetForm and then LoadDialogData to pick new-server or edit
 * mode, and closing it only hides it in favour of the wizard's previous form. Save disables the
 * inputs, runs validateAndSaveForm (required fields, duplicate check, address resolution, an admin
 * login test through CDSlib, MEM number check) and hands over to SaveDialogData only when all of
 * these pass. Both the phonebook checkbox handler and SaveDialogData keep the PBX phonebook flag
 * on a single row.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using IpPbx.WebAccess.Tools.Common;

namespace Wizard
{
    public partial class IpPbxServerForm : Form
    {
        /// <summary>
        /// Index of the Logins row being edited, or -1 while the form describes a new server;
        /// SaveDialogData, the duplicate check and the phonebook prompt all branch on it.
        /// </summary>
        private int _serverId = -1;
        /// <summary>
        /// Internal number returned by CDSlib.ValidateMemNumber during validation; SaveDialogData
        /// writes it to MemInternalNumber.
        /// </summary>
        private string _internalMemNumber = string.Empty;

        public IpPbxServerForm()
        {
            InitializeComponent();
            // Overwrites the designer's fixed texts with language strings, so it must run after
            // InitializeComponent has created the controls.
            TranslateForm();
        }

        private void TranslateForm()
        {
            cmdSave.Text = WAConfigWizard.GetLanguageString("CMD_SAVE");
            cmdCancel.Text = WAConfigWizard.GetLanguageString("CMD_CANCEL");
            gbxAccount.Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_GBX_ACCOUNT");
            gbxServer.Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_GBX_SERVER");
            cbxLoadPbxPhonebook.Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_CBX_LOADPHONEBOOK");
            lblName.Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_LBL_NAME");
            lblUsername.Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_LBL_USERNAME");
            lblPassword.Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_LBL_PASSWORD");
            lblIPAddress.Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_LBL_SERVERADDRESS");
            lblMemNumber.Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_LBL_MEMNUM");
            lblHelp.Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_LBL_HELP");
            Text = WAConfigWizard.GetLanguageString("FRMSRVEDIT_TITLE");
        }

        #region events

        /// <summary>
        /// Closing through the title bar or Alt+F4 is cancelled unless the wizard is shutting down,
        /// so the instance survives and the previous form is shown instead.
        /// </summary>
        private void IpPbxServerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!WAConfigWizard.ShutdownInProgress)
            {
                e.Cancel = true;
                WAConfigWizard.ShowLastForm();
            }
        }

        /// <summary>
        /// Controls stay disabled for the whole validation, including its message boxes, CDS calls
        /// and any Retry recursion, and are enabled again whether or not the save worked.
        /// </summary>
        private void cmdSave_Click(object sender, EventArgs e)
        {
            EnableControls(false);

            if (validateAndSaveForm())
            {
                WAConfigWizard.ShowLastForm();
            }

            EnableControls(true);
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            WAConfigWizard.ShowLastForm();
        }

        /// <summary>
        /// For an existing server the box holds the marker text set by LoadDialogData; focusing it
        /// clears that text so a new password can be typed. If the box is then left empty, saving
        /// fails the missing-password check, because the stored password is only reused while the
        /// marker text is still present.
        /// </summary>
        private void txtPassword_Enter(object sender, EventArgs e)
        {
            if (txtPassword.Text == "no password here")
            {
                txtPassword.Text = "";
            }
        }

        /// <summary>
        /// Unchecking needs no prompt. Checking it looks for any other row that already receives
        /// the phonebook and asks whether to move the flag here; answering No unchecks the box
        /// again, which re-enters this handler and returns at once. Answering Yes only logs here,
        /// because the other rows are cleared later by SaveDialogData.
        /// </summary>
        private void cbxLoadPbxPhonebook_CheckedChanged(object sender, EventArgs e)
        {
            string serverName;

            if (!cbxLoadPbxPhonebook.Checked)
            {
                return;
            }

            for (int i = 0; i < WAConfigWizard.ConfigData.DCSettings.Logins.Rows.Count; i++)
            {
                if ((WAConfigWizard.ConfigData.DCSettings.Logins[i].LoadPBXPhonebook) && (i != _serverId))
                {
                    // In edit mode the stored row name is used for the log, otherwise the typed
                    // name, or "No Name" when that is blank.
                    if (_serverId != -1)
                        serverName = WAConfigWizard.ConfigData.DCSettings.Logins[_serverId].Name;
                    else
                        serverName = !String.IsNullOrWhiteSpace (txtName.Text) ? txtName.Text : "No Name";

                    WAConfigWizard.Log.TraceError("cbxLoadPbxPhonebook", "The PBX Phonebook cannot be received from '" + serverName + "'. At the moment '" + WAConfigWizard.ConfigData.DCSettings.Logins[i].Name + "' will be used for this purpose. Asking user...");

                    var text = WAConfigWizard.GetLanguageString("MSG_LOAD_PBXPHONEBOOK_DOUBLE");
                    // The language string's #current# token is replaced by the name of the server
                    // that holds the flag now.
                    text = text.Replace("#current#", WAConfigWizard.ConfigData.DCSettings.Logins[i].Name);

                    var result = MessageBox.Show(this, text, WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                    if (result == DialogResult.Yes)
                    {
                        WAConfigWizard.Log.TraceInfo("cbxLoadPbxPhonebook", "LoadPbxPhonebook setting changed -> new server '" + serverName + "'");
                    }
                    else
                    {
                        cbxLoadPbxPhonebook.Checked = false;
                        WAConfigWizard.Log.TraceInfo("cbxLoadPbxPhonebook", "LoadPbxPhonebook setting NOT changed -> current server '" + WAConfigWizard.ConfigData.DCSettings.Logins[i].Name + "'");
                    }
                }
            }
        }

        #endregion

        #region handling

        /// <summary>
        /// DoEvents lets the enabled state be drawn before the slow work that follows blocks the UI
        /// thread, and the short sleep gives the repaint time to finish.
        /// </summary>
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

            Application.DoEvents();
            Thread.Sleep(100);
        }

        /// <summary>
        /// The checkbox is set last, after _serverId is -1, so any prompt it raises treats the form
        /// as a new server.
        /// </summary>
        public void ResetForm(bool enableLoadPbxPhonebook)
        {
            _serverId = -1;
            txtName.Text = String.Empty;
            txtUsername.Text = String.Empty;
            txtPassword.Text = String.Empty;
            txtServerAddress.Text = String.Empty;
            txtMemNumber.Text = String.Empty;
            cbxLoadPbxPhonebook.Checked = enableLoadPbxPhonebook;
        }

        /// <summary>
        /// Returns true only after SaveDialogData has run. Every failed check shows its own message
        /// and then throws, so the catch at the end is the single place that logs the failure and
        /// returns false. A Retry answer calls this method again from the start and returns that
        /// call's result.
        /// </summary>
        private bool validateAndSaveForm()
        {
            string passwordToUse;

            // While the marker text is still in the box, the login test uses the password stored
            // in row _serverId, so editing a server does not require typing the password again.
            if (txtPassword.Text == "no password here")
            {
                passwordToUse = WAConfigWizard.ConfigData.DCSettings.Logins[_serverId].Password;
            }
            else
            {
                passwordToUse = txtPassword.Text;
            }

            #region removing whitespaces

            // Trimming first means a name, address or MEM number made only of spaces counts as
            // missing below, and the trimmed values are the ones saved. The username and password
            // are not trimmed.
            txtName.Text = txtName.Text.Trim();
            txtServerAddress.Text = txtServerAddress.Text.Trim();
            txtMemNumber.Text = txtMemNumber.Text.Trim();

            #endregion

            try
            {
                #region check input data for missing values

                if (String.IsNullOrEmpty(txtName.Text))
                {
                    MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_NAME_MISSING"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new Exception("Missing Display Name!");
                }
                if (String.IsNullOrEmpty(txtUsername.Text))
                {
                    MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_USERNAME_MISSING"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new Exception("Missing Username!");
                }
                if (String.IsNullOrEmpty(txtPassword.Text))
                {
                    MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_PASSWORD_MISSING"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new Exception("Missing Password!");
                }
                if (String.IsNullOrEmpty(txtServerAddress.Text))
                {
                    MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_SERVER_MISSING"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new Exception("Missing Server Address!");
                }
                // The duplicate check shows its own message, so only the exception is raised here.
                if (CheckIfServerConfigurationAlreadyExists(txtServerAddress.Text, txtName.Text))
                {
                    throw new Exception("Server Configuration already exists");
                }
                // A missing MEM number is the only missing value the user may accept; answering
                // Yes continues with an empty number, which later skips the MEM check.
                if (String.IsNullOrEmpty(txtMemNumber.Text))
                {
                    DialogResult result = MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_MEM_NUMBER_MISSING"), WAConfigWizard.GetLanguageString("FRMSRVEDIT_TITLE"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.No)
                    {
                        throw new Exception("Missing MEM Number!");
                    }
                    WAConfigWizard.Log.TraceWarning("validateAndSaveForm", "Missing MEM Number -> Ignored by user");
                }

                #endregion

                #region server address validation

                // A literal IP address is accepted as it is; anything else must resolve to at
                // least one address, and Ignore lets an unresolvable name through to the login
                // test.
                if (!IpPbxUtilities.IsIPAddressValid(txtServerAddress.Text))
                {
                    // validate DnsName / FQDN
                    var resolvedAddresses = IpPbxUtilities.GetIPAddresses(txtServerAddress.Text);
                    if (resolvedAddresses.Count == 0)
                    {
                        DialogResult result = MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_SERVER_INVALID"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                        if (result == DialogResult.Abort)
                        {
                            throw new Exception("Server Address '" + txtServerAddress.Text + "' could not be resolved!");
                        }
                        else if (result == DialogResult.Retry)
                        {
                            return validateAndSaveForm();
                        }
                        else
                        {
                            WAConfigWizard.Log.TraceError("validateAndSaveForm", "Invalid Server Address -> Ignored by user");
                        }
                    }
                    else
                    {
                        WAConfigWizard.Log.TraceInfo("validateAndSaveForm", "Server Address is valid a FQDN");
                    }
                }
                else
                {
                    WAConfigWizard.Log.TraceInfo("validateAndSaveForm", "Server Address is valid a IP Address");
                }

                #endregion

                #region CDS login test

                // The login test always runs with the trimmed address and the username as typed,
                // whichever branch of the address check was taken.
                var cds = new CDSlib(txtUsername.Text, passwordToUse, txtServerAddress.Text);

                var userInfo = cds.GetUserInfo();
                // Null from GetUserInfo is treated as a failed login. Retry runs the whole
                // validation again, so corrected field values are picked up.
                if (userInfo == null)
                {
                    DialogResult result = MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_LOGIN_FAILED_SERVER"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                    if (result == DialogResult.Cancel)
                    {
                        throw new Exception("Server CDS Connection Test failed for '" + txtServerAddress.Text + "'");
                    }
                    else if (result == DialogResult.Retry)
                    {
                        return validateAndSaveForm();
                    }
                }
                else
                {
                    WAConfigWizard.Log.TraceInfo("validateAndSaveForm", "{0} ({1}) / IsAdmin: {2}", userInfo.Username, userInfo.UserId, userInfo.IsAdmin);

                    // A successful login is still rejected unless the account has administrator
                    // rights.
                    if (!userInfo.IsAdmin)
                    {
                        MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_LOGIN_FAILED_NOADMIN"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);

                        var errorMessage = string.Format("Used IpPbx Account '{0}' ({1}) does not have the required 'System Administrator' privileges!", userInfo.Username, userInfo.UserId);
                        throw new Exception(errorMessage);
                    }

                    WAConfigWizard.Log.TraceInfo("validateAndSaveForm", "Server CDS Connection Test succeeded ({0})", txtServerAddress.Text);
                }

                #endregion

                #region verify MemNumber

                // Reset before validation so a failed or skipped check never stores the
                // internal number from an earlier save; an empty number stores none.
                _internalMemNumber = string.Empty;
                if (!String.IsNullOrEmpty(txtMemNumber.Text))
                {
                    // On success the out argument fills _internalMemNumber, which SaveDialogData
                    // stores together with the number as typed.
                    if (!cds.ValidateMemNumber(txtMemNumber.Text, out _internalMemNumber))
                    {
                        MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_MEM_NUMBER_INVALID"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        throw new Exception("MEM Number invalid (" + txtMemNumber.Text + ")");
                    }
                    WAConfigWizard.Log.TraceInfo("validateAndSaveForm", "MEM Number valid (" + txtMemNumber.Text + ")");
                }

                #endregion

                SaveDialogData();

                return true;
            }
            catch (Exception ex)
            {
                WAConfigWizard.Log.TraceException(ex, true);
                WAConfigWizard.Log.TraceError("validateAndSaveForm", "Server Data validation failed");
            }

            return false;
        }

        private bool CheckIfServerConfigurationAlreadyExists(string serverAdress, string serverDisplayName)
        {
            bool retVal = false;

            var resolvedAddress1 = new System.Collections.Generic.List<string>();
            if (IpPbxUtilities.IsIPAddressValid(serverAdress))
            {
                resolvedAddress1.Add(serverAdress);
            }
            else
            {
                resolvedAddress1 = IpPbxUtilities.GetIPAddresses(serverAdress);
            }

            Settings.LoginsDataTable logins = WAConfigWizard.ConfigData.DCSettings.Logins;
            for (int i = 0; i < logins.Rows.Count; i++)
            {
                // Skipping the current row lets an edited server keep its own name and address.
                if (_serverId != i)
                {
                    var resolvedAddress2 = new System.Collections.Generic.List<string>();
                    if (IpPbxUtilities.IsIPAddressValid(logins[i].ServerAddress))
                    {
                        resolvedAddress2.Add(logins[i].ServerAddress);
                    }
                    else
                    {
                        resolvedAddress2 = IpPbxUtilities.GetIPAddresses(logins[i].ServerAddress);
                    }

                    var intersectResult = resolvedAddress1.Intersect(resolvedAddress2);
                    if (intersectResult.Count() != 0)
                    {
                        retVal = true;

                        WAConfigWizard.Log.TraceError("CheckIfServerConfigurationAlreadyExists", "Server Address '{0}' already exists.", logins[i].ServerAddress);
                        MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_SERVERADDRESS_EXISTS"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    }

                    if (serverDisplayName.Equals(logins[i].Name))
                    {
                        retVal = true;

                        WAConfigWizard.Log.TraceError("CheckIfServerConfigurationAlreadyExists", "Server Display Name '{0}' already exists.", logins[i].Name);
                        MessageBox.Show(this, WAConfigWizard.GetLanguageString("MSG_SERVERNAME_EXISTS"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// A negative index leaves the form in the state ResetForm set up. Otherwise the row's
        /// values are copied into the controls and the password box gets the marker text instead of
        /// the stored password, which SaveDialogData and validateAndSaveForm both recognise.
        /// </summary>
        public void LoadDialogData(int serverId)
        {
            if (serverId < 0)
            {
                return;
            }

            _serverId = serverId;
            txtName.Text = WAConfigWizard.ConfigData.DCSettings.Logins[serverId].Name;
            txtUsername.Text = WAConfigWizard.ConfigData.DCSettings.Logins[serverId].Username;
            txtPassword.Text = "no password here";
            txtServerAddress.Text = WAConfigWizard.ConfigData.DCSettings.Logins[serverId].ServerAddress;
            txtMemNumber.Text = WAConfigWizard.ConfigData.DCSettings.Logins[serverId].MemNumber;
            // Setting the checkbox after _serverId means the phonebook handler excludes this row
            // when it looks for another holder of the flag.
            cbxLoadPbxPhonebook.Checked = WAConfigWizard.ConfigData.DCSettings.Logins[serverId].LoadPBXPhonebook;
        }

        /// <summary>
        /// Writes the validated control values to the Logins table, appending a row when _serverId
        /// is -1 and updating row _serverId otherwise.
        /// </summary>
        private void SaveDialogData()
        {
            // remember users last decision
            if (cbxLoadPbxPhonebook.Checked)
            {
                // Clearing the flag on every row before setting it on the saved one leaves exactly
                // one row with the phonebook flag whenever the box is checked; with the box
                // unchecked the other rows keep their flags.
                for (int i = 0; i < WAConfigWizard.ConfigData.DCSettings.Logins.Rows.Count; i++)
                {
                    WAConfigWizard.ConfigData.DCSettings.Logins[i].LoadPBXPhonebook = false;
                }
            }

            if (_serverId == -1)
            {
                // new server
                var row = WAConfigWizard.ConfigData.DCSettings.Logins.NewLoginsRow();
                row.LoadPBXPhonebook = cbxLoadPbxPhonebook.Checked;
                row.Name = txtName.Text;
                // A new row takes the password box text as it is.
                row.Password = txtPassword.Text;
                row.MemNumber = txtMemNumber.Text;
                row.MemInternalNumber = _internalMemNumber;
                row.ServerAddress = txtServerAddress.Text;
                row.Username = txtUsername.Text;

                WAConfigWizard.ConfigData.DCSettings.Logins.AddLoginsRow(row);

                WAConfigWizard.Log.TraceInfo("Server added -> " + txtName.Text + " (" + txtServerAddress.Text + ")");
            }
            else
            {
                // edit server
                WAConfigWizard.ConfigData.DCSettings.Logins[_serverId].Name = txtName.Text;
                WAConfigWizard.ConfigData.DCSettings.Logins[_serverId].Username = txtUsername.Text;
                // In edit mode the stored password is kept while the marker text is still in the
                // box, so only a newly typed password replaces it.
                if (txtPassword.Text != "no password here")
                {
                    WAConfigWizard.ConfigData.DCSettings.Logins[_serverId].Password = txtPassword.Text;
                }
                WAConfigWizard.ConfigData.DCSettings.Logins[_serverId].LoadPBXPhonebook = cbxLoadPbxPhonebook.Checked;
                WAConfigWizard.ConfigData.DCSettings.Logins[_serverId].ServerAddress = txtServerAddress.Text;
                WAConfigWizard.ConfigData.DCSettings.Logins[_serverId].MemNumber = txtMemNumber.Text;
                WAConfigWizard.ConfigData.DCSettings.Logins[_serverId].MemInternalNumber = _internalMemNumber;

                WAConfigWizard.Log.TraceInfo("Server edited -> " + txtName.Text + " (" + txtServerAddress.Text + ")");
            }
        }

        #endregion
    }
}

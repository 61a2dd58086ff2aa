/*
 * Drives the wizard page where the user picks the URL under which the web service is reached and
 * can optionally test it. Each time the page becomes visible, it rebuilds the URL list from the
 * stored configuration and the bindings of the selected IIS website. Back and Next store the
 * window position and the chosen URL in the wizard's shared state, show the neighbouring page and
 * hide this one. A hidden check action sends a test request to the chosen URL while the controls
 * are locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Wizard
{
    public partial class frmMEM : Form
    {
        #region Attributes

        // Form References
        public frmIIS f_IIS;
        /// <summary>
        /// Created on the first Next click and reused afterwards, so the following page keeps its
        /// state as the user moves back and forth.
        /// </summary>
        private frmEnd f_End;

        // Logging
        private static SWConfigDataSharedLib.Tracing.STraceInfo log = new SWConfigDataSharedLib.Tracing.STraceInfo(new TraceSwitch("MEM", "MEM", "2"), typeof(frmMEM), true);

        #endregion Attributes


        #region Constructors

        public frmMEM()
        {
            InitializeComponent();

            // Set Texts for controls
            try
            {
                // All assignments share one try block, so a failing lookup skips the ones after
                // it.
                pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("banner");
                lblNoticeText.Text = Common.GetLanguageString("FRMMEM_LBL_DESC");
                cmdCheck.Text = Common.GetLanguageString("FRMMEM_CMD_CHECK");
                cmdNext.Text = Common.GetLanguageString("CMD_NEXT");
                cmdBack.Text = Common.GetLanguageString("CMD_BACK");
                cmdCancel.Text = Common.GetLanguageString("CMD_CANCEL");
                lblHeader.Text = Common.GetLanguageString("FRMMEM_HEADER");
                lblSubHeader.Text = Common.GetLanguageString("FRMMEM_SUBHEADER");
                this.Text = Common.GetLanguageString("FORM_TITLE");
            }
            catch (Exception exc)
            {
                log.TraceException(exc, true);
            }
        }

        #endregion Constructors


        #region Methods

        private void frmMEM_VisibleChanged(object sender, EventArgs e)
        {
            // Rebuilding on every show picks up a website or URL changed on earlier pages.
            if (this.Visible)
            {
                LoadWebAccessURIs();
            }

            // Set window position to previous current ones
            if (!WAConfigWizard.CurrentWindowPosition.IsEmpty)
            {
                // An empty point means no page has stored a position yet, so the designer location
                // is kept.
                this.Location = WAConfigWizard.CurrentWindowPosition;
            }
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // Wenn der User auf Cancel klickt
            if (!WAConfigWizard.ShutdownInProgress)
            {
                // Skipped while a shutdown is already running, so the close path is not entered
                // twice.
                WAConfigWizard.CloseApp();
            }
        }

        private void cmdNext_Click(object sender, EventArgs e)
        {
            // Save current window position for Dialog
            WAConfigWizard.CurrentWindowPosition = this.Location;

            // set current WebAccess URL
            WAConfigWizard.ConfigData.SelectedWebAccessUrl = this.cbxWebAccessUrl.Text;
            log.TraceInfo("cmdNext", "Selected WebAccess URL: {0}", cbxWebAccessUrl.Text);

            if (f_End == null)
            {
                this.f_End = new frmEnd();
                // The back-reference lets the next page return to this instance.
                this.f_End.f_MEM = this;
                this.f_End.Show();
            }
            else
            {
                this.f_End.Visible = true;
            }
            // The form is hidden, not closed, so FormClosing and its shutdown handling do not run.
            this.Visible = false;
        }

        private void cmdBack_Click(object sender, EventArgs e)
        {
            // Save current window position for Dialog
            WAConfigWizard.CurrentWindowPosition = this.Location;

            // set current WebAccess URL
            WAConfigWizard.ConfigData.SelectedWebAccessUrl = this.cbxWebAccessUrl.Text;
            log.TraceInfo("cmdNext", "Selected WebAccess URL: {0}", cbxWebAccessUrl.Text);

            // f_IIS must have been assigned by the code that created this page, since nothing here
            // sets it.
            f_IIS.Visible = true;
            this.Visible = false;
        }


        private void frmMEM_FormClosing(object sender, FormClosingEventArgs e)
        {
                // The close goes ahead only during a running shutdown or when CloseApp returns
                // true; otherwise it is cancelled and the page stays open.
                if (!WAConfigWizard.ShutdownInProgress && !WAConfigWizard.CloseApp())
                {
                    e.Cancel = true;
                }
            
        }

        private void cmdCheck_Click(object sender, EventArgs e)
        {
            // perform connection check
            WebAccessConnectionCheck();
        }

        /// <summary>
        /// Show Connect Button when shift is pressed
        /// </summary>
        private void lblNoticeText_Click(object sender, EventArgs e)
        {
            // Requires Shift alone; Shift combined with Ctrl or Alt does not reveal the button.
            if (ModifierKeys == Keys.Shift)
            {
                cmdCheck.Visible = true;
            }
        }

        private void LoadWebAccessURIs()
        {
            // Cleared first so repeated showings do not append the same entries again.
            this.cbxWebAccessUrl.Items.Clear();

            // already entered address
            lock (WAConfigWizard.ConfigData.IpPbxWebAccessUrl)
            {
                if (!string.IsNullOrEmpty(WAConfigWizard.ConfigData.IpPbxWebAccessUrl))
                {
                    // The stored URL goes first, ahead of any binding URL.
                    this.cbxWebAccessUrl.Items.Add(WAConfigWizard.ConfigData.IpPbxWebAccessUrl);
                    log.TraceInfo("LoadWebAccessURIs", WAConfigWizard.ConfigData.IpPbxWebAccessUrl);
                }
            }


            // bindings
            List<IpPbx.WebAccess.Tools.IISConfiguration.BindingInformation> lsBindings = WAConfigWizard.IISManager.GetBindingInformation(WAConfigWizard.ConfigData.SelectedIISWebsite);
            // Every URL of every binding of the selected website is added, in the order returned.
            foreach (IpPbx.WebAccess.Tools.IISConfiguration.BindingInformation Binding in lsBindings)
            {
                foreach (string url in Binding.URLs)
                {
                    this.cbxWebAccessUrl.Items.Add(url);
                    log.TraceInfo("LoadWebAccessURIs", url);
                }
            }

            // Fallback if no bindings found
            if(this.cbxWebAccessUrl.Items.Count == 0)
            {
                cbxWebAccessUrl.Items.Add("http://" + WAConfigWizard.ConfigData.MachineInfo.MachineName);
                cbxWebAccessUrl.Items.Add("https://" + WAConfigWizard.ConfigData.MachineInfo.MachineName);
                log.TraceInfo("LoadWebAccessURIs", "Using local machine name ({0})", WAConfigWizard.ConfigData.MachineInfo.MachineName);
            }

            if (this.cbxWebAccessUrl.Items.Count > 0)
            {
                // default = last selection
                if (!string.IsNullOrEmpty(WAConfigWizard.ConfigData.SelectedWebAccessUrl))
                {
                    // Setting Text keeps the earlier choice even if it is no longer in the list,
                    // since the combo box text is editable.
                    this.cbxWebAccessUrl.Text = WAConfigWizard.ConfigData.SelectedWebAccessUrl;
                }
                else
                {
                    // With no earlier choice, the first entry is used: the stored URL if present,
                    // else the first binding URL.
                    cbxWebAccessUrl.SelectedIndex = 0;
                }
            }

        }

        /// <summary>
        /// Method to check the connection to the WebAccess Server
        /// </summary>
        private void WebAccessConnectionCheck()
        {
            // Disabling first stops the user from changing the URL or leaving the page during the
            // request.
            ChangeControlState(false);
            // The certificate callback is set before the request, so HTTPS URLs are checked by it.
            InitiateSSLTrust();

            WebClient webClient = new WebClient();
            string url = String.Empty;
            // With no proxy, the request goes directly to the host in the URL.
            webClient.Proxy = null;

            try
            {
                url = cbxWebAccessUrl.Text + "/iwa/ippbxdc/" + "main.svc/GetDestinationNumber?id=test";
                // Runs synchronously on the UI thread, so the form waits until the response or
                // failure arrives. Any response without an exception counts as success, and its
                // body is not inspected.
                string ret = webClient.DownloadString(url);
                log.TraceInfo("ConnectionCheck", "Check successful ({0})", url);
                MessageBox.Show(this, Common.GetLanguageString("FRMMEM_CONNECT_SUCCESS"), Common.GetLanguageString("MSG_TITLE_INFO"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exc)
            {
                log.TraceException(exc, true);

                log.TraceWarning("ConnectionCheck", "Check failed ({0})", url);
                // The exception message is appended so the user sees the cause, such as a name
                // resolution or certificate failure.
                string msg = Common.GetLanguageString("FRMMEM_CONNECT_FAILED") + " (" + exc.Message + ")";
                MessageBox.Show(this, msg, Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Reached on both success and failure, since every exception is caught above.
            ChangeControlState(true);
        }

        /// <summary>
        /// Methode wird benutzt um die aktuellen Sicherheitseinstellungen für die Verschlüsselung
        /// auf die Basis der Systemeinstellungen zu stellen.
        /// </summary>
        public void InitiateSSLTrust()
        {
            try
            {
                // Accept only certificates that pass the system's validation
                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback(
                        delegate(
                            object sender2,
                            X509Certificate certificate,
                            X509Chain chain,
                            SslPolicyErrors sslPolicyErrors)
                        {
                            // The callback is stored process-wide on ServicePointManager and
                            // applies to every later HTTPS request made through it, not only this
                            // check.
                            return sslPolicyErrors == SslPolicyErrors.None;
                        });

            }
            catch (Exception exc)
            {
                log.TraceException(exc, true);
            }
        }

        /// <summary>
        /// Controls are changed to enabled/disabled for test
        /// </summary>
        private void ChangeControlState(bool areEnabled)
        {
            // Cancel is included, so the wizard cannot be closed with its button while a check
            // runs.
            this.cbxWebAccessUrl.Enabled = areEnabled;
            this.gbxMEM.Enabled = areEnabled;
            this.lblNoticeText.Enabled = areEnabled;
            this.cmdBack.Enabled = areEnabled;
            this.cmdNext.Enabled = areEnabled;
            this.cmdCheck.Enabled = areEnabled;
            this.cmdCancel.Enabled = areEnabled;
        }



        #endregion Methods
    }
}

/*
 * Lets the user choose or type the WebAccess URL and stores it in ConfigData.SelectedWebAccessUrl
 * on both Next and Back. Each time the form becomes visible, the combo box is rebuilt. It starts
 * with the configured IpPbxWebAccessUrl, adds the IIS binding URLs of the website chosen on the
 * IIS page, and falls back to http and https with the machine name. The Check button sends one GET
 * request to a fixed service path under the chosen URL. While that request runs, all controls are
 * disabled, and the result is reported in a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;

namespace Wizard
{
    /// <summary>
    /// Wizard Form to select the WebAccess URL
    /// </summary>
    public partial class MemForm : Form
    {
        #region Public
        public MemForm()
        {
            InitializeComponent();
            TranslateForm();
        }
        #endregion
        
        #region Protected
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
        
        #region Private

        #region Methods
        private void TranslateForm()
        {
            WAConfigWizard.Log.TraceVerbose("TranslateForm", "()");

            pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("banner");
            lblNoticeText.Text = WAConfigWizard.GetLanguageString("FRMMEM_LBL_DESC");
            cmdCheck.Text = WAConfigWizard.GetLanguageString("FRMMEM_CMD_CHECK");

            cmdNext.Text = WAConfigWizard.GetLanguageString("CMD_NEXT");
            cmdBack.Text = WAConfigWizard.GetLanguageString("CMD_BACK");
            cmdCancel.Text = WAConfigWizard.GetLanguageString("CMD_CANCEL");

            lblHeader.Text = WAConfigWizard.GetLanguageString("FRMMEM_HEADER");
            lblSubHeader.Text = WAConfigWizard.GetLanguageString("FRMMEM_SUBHEADER");

            Text = WAConfigWizard.GetLanguageString("FORM_TITLE");
        }
        /// <summary>
        /// Switches every interactive control at once, including Back, Next and Cancel, so nothing
        /// can be triggered while a check is running. It is called in pairs, false then true.
        /// </summary>
        private void ChangeControlState(Boolean areEnabled)
        {
            cbxWebAccessUrl.Enabled = areEnabled;
            gbxMEM.Enabled = areEnabled;
            lblNoticeText.Enabled = areEnabled ;
            cmdBack.Enabled = areEnabled;
            cmdNext.Enabled = areEnabled;
            cmdCheck.Enabled = areEnabled;
            cmdCancel.Enabled = areEnabled;
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. Entries are added without removing
        /// duplicates, so a configured URL that is also a binding URL appears twice.
        /// </summary>
        private void LoadWebAccessURIs()
        {
            cbxWebAccessUrl.Items.Clear();

            lock (WAConfigWizard.ConfigData.IpPbxWebAccessUrl ?? String.Empty)
            {
                // When set, the configured WebAccess URL is always the first entry.
                if (!String.IsNullOrEmpty(WAConfigWizard.ConfigData.IpPbxWebAccessUrl))
                {
                    cbxWebAccessUrl.Items.Add(WAConfigWizard.ConfigData.IpPbxWebAccessUrl);
                    WAConfigWizard.Log.TraceInfo("LoadWebAccessURIs", WAConfigWizard.ConfigData.IpPbxWebAccessUrl);
                }
            }

            // Uses the website stored by the IIS page. Each binding may contribute several URLs,
            // and they are added in binding order.
            List<IpPbx.WebAccess.Tools.IIS.BindingInformation> bindings = WAConfigWizard.IISManager.GetBindingInformation(WAConfigWizard.ConfigData.SelectedIISWebsite);

            foreach (IpPbx.WebAccess.Tools.IIS.BindingInformation bi in bindings)
            {
                foreach (String url in bi.URLs)
                {
                    cbxWebAccessUrl.Items.Add(url);
                    WAConfigWizard.Log.TraceInfo("LoadWebAccessURIs", url);
                }
            }


            if (cbxWebAccessUrl.Items.Count == 0)
            {
                // Add host name as possible URI
                cbxWebAccessUrl.Items.Add("http://" + WAConfigWizard.ConfigData.MachineInfo.MachineName);
                cbxWebAccessUrl.Items.Add("https://" + WAConfigWizard.ConfigData.MachineInfo.MachineName);              
                
                WAConfigWizard.Log.TraceInfo("LoadWebAccessURIs", "Using local machine name ({0})", WAConfigWizard.ConfigData.MachineInfo.MachineName);
            }
            // A previously stored selection wins over the first item. The combo box is editable,
            // so its Text may hold a URL that is not in the list.
            if (cbxWebAccessUrl.Items.Count > 0)
            {
                if (!String.IsNullOrEmpty(WAConfigWizard.ConfigData.SelectedWebAccessUrl))
                {
                    cbxWebAccessUrl.Text = WAConfigWizard.ConfigData.SelectedWebAccessUrl;
                }
                else
                {
                    cbxWebAccessUrl.SelectedIndex = 0;
                }
            }
            
           
        }
        /// <summary>
        /// Runs synchronously, so the form is blocked until the request finishes or fails. The user
        /// sees the result dialog before the controls are re-enabled.
        /// </summary>
        private void WebAccessConnectionCheck()
        {
            ChangeControlState(false);

            InitiateSSLTrust();

            WebClient wc = new WebClient();

            wc.Proxy = null; // DO not use proxy to access WA

            // Do not Test every URL, only one should be enough
            // Do Test Main Page Access
            String testURL = cbxWebAccessUrl.Text + "/iwa/ippbxdc/main.svc/GetDestinationNumber?id=test";

            try
            {
                // The response body is discarded. Success only means no exception was thrown.
                wc.DownloadString(testURL);

                WAConfigWizard.Log.TraceInfo("ConnectionCheck", "Check successful ({0})", testURL);

                MessageBox.Show(this,
                    WAConfigWizard.GetLanguageString("FRMMEM_CONNECT_SUCCESS"),
                    WAConfigWizard.GetLanguageString("MSG_TITLE_INFO"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                WAConfigWizard.Log.TraceException(ex);
                WAConfigWizard.Log.TraceWarning("ConnectionCheck", "Check failed ({0})", testURL);

                // The localized failure text is followed by the exception message in parentheses.
                String errorMessage = WAConfigWizard.GetLanguageString("FRMMEM_CONNECT_FAILED");
                errorMessage = errorMessage + " (" + ex.Message + ")";

                MessageBox.Show(this,
                    errorMessage,
                    WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

            }

            // This is reached after both branches, because the catch handles every exception type.
            ChangeControlState(true);


        } // WebAccessConnectionCheck

        #endregion

        #region Code for SSL
        /// <summary>
        /// ServerCertificateValidationCallback is a static, process-wide setting. Resetting it
        /// affects every later request in the application, not just this check.
        /// </summary>
        public void InitiateSSLTrust()
        {
            try
            {
                //Use the default SSL certificate checks of the platform
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
            catch (Exception ex)
            {
                WAConfigWizard.Log.TraceException(ex);
            }
        }
        #endregion

        #region Event handler
        private void MemForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!WAConfigWizard.CloseApp())
                e.Cancel = true;
        }

        private void MemForm_VisibleChanged(object sender, EventArgs e)
        {
            // Reloading each time the form is shown picks up a website changed on the IIS page.
            // Hiding the form does nothing.
            if (Visible)
            {
                LoadWebAccessURIs() ;
            }
        }
        private void cmdCancel_Click(object sender, EventArgs e)
        {
            WAConfigWizard.CloseApp();
        }
        private void cmdNext_Click(object sender, EventArgs e)
        {
            // if SHIFT is pressed then disable topmost
            if (Control.ModifierKeys == Keys.Shift)
                WAConfigWizard.DisableTopMost();
            
            // Text is read rather than the selected item, so a URL typed by hand is accepted.
            WAConfigWizard.ConfigData.SelectedWebAccessUrl = cbxWebAccessUrl.Text;
            WAConfigWizard.Log.TraceInfo("cmdNext", "Selected WebAccess URL: {0}", cbxWebAccessUrl.Text);

            WAConfigWizard.ShowNextForm();
        }

        private void cmdBack_Click(object sender, EventArgs e)
        {
            // Back also stores the URL, so when the form is shown again LoadWebAccessURIs restores
            // it as the Text.
            WAConfigWizard.ConfigData.SelectedWebAccessUrl = cbxWebAccessUrl.Text;
            WAConfigWizard.Log.TraceInfo("cmdNext", "Selected WebAccess URL: {0}", cbxWebAccessUrl.Text);

            WAConfigWizard.ShowLastForm();
        }

        private void cmdCheck_Click(object sender, EventArgs e)
        {
            WebAccessConnectionCheck();
        }

        /// <summary>
        /// A Shift-click only ever makes the Check button visible; nothing here hides it again.
        /// </summary>
        private void lblNoticeText_Click(object sender, EventArgs e)
        {
            // if SHIFT is pressed then show recheck button
            if (Control.ModifierKeys == Keys.Shift)
                cmdCheck.Visible = true;
        }
        #endregion
        #endregion
    }
}

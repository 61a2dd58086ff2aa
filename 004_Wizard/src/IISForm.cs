/*
 * Lets the user decide whether an IIS website should be configured and, if so, pick it from a
 * drop-down list. When Next is clicked, the choice is stored in
 * WAConfigWizard.ConfigData.SelectedIISWebsite. The constructor builds the controls and then
 * overwrites their texts with localized strings. On load, the form checks whether IIS is already
 * configured and sets the checkbox from that. From then on the checkbox handler and LoadWebSites
 * keep the website controls enabled and filled, or disabled and empty. If IISManager reports no
 * sites, the whole section is switched off, including the checkbox.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Wizard
{
    /// <summary>
    /// Wizard Form to select the IIS website to configure
    /// </summary>
    public partial class IISForm : Form
    {

        #region Private Members
        /// <summary>
        /// Holds the sites from the last successful LoadWebSites call. Only each entry's SiteName
        /// is shown in the combo box.
        /// </summary>
        private List<IpPbx.WebAccess.Tools.IIS.WebSiteEntry> webSiteList = null;

        #endregion

        #region Public
        public IISForm()
        {
            // TranslateForm must run after InitializeComponent, because it replaces the texts the
            // designer loaded from the resource file.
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
            cbxModifyIISConfig.Text = WAConfigWizard.GetLanguageString("FRMIIS_CBX_MODIFIY_IIS");
            lblNoticeText.Text = WAConfigWizard.GetLanguageString("FRMIIS_LBL_DESC");
            lblWebsite.Text = WAConfigWizard.GetLanguageString("FRMIIS_LBL_WEBSITE");
            cmdRefreshWebsites.Text = WAConfigWizard.GetLanguageString("FRMIIS_CMD_REFRESH");

            cmdNext.Text = WAConfigWizard.GetLanguageString("CMD_NEXT");
            cmdBack.Text = WAConfigWizard.GetLanguageString("CMD_BACK");
            cmdCancel.Text = WAConfigWizard.GetLanguageString("CMD_CANCEL");

            lblHeader.Text = WAConfigWizard.GetLanguageString("FRMIIS_HEADER");
            lblSubHeader.Text = WAConfigWizard.GetLanguageString("FRMIIS_SUBHEADER");

            Text = WAConfigWizard.GetLanguageString("FORM_TITLE");
        }
        #endregion

        #region Event handler
        private void IISForm_Load(object sender, EventArgs e)
        {
            // The designer starts the checkbox checked, so setting Checked to true here raises no
            // CheckedChanged and LoadWebSites has to be called directly. In the else branch, the
            // change to false does raise CheckedChanged, which disables and clears the website
            // controls.
            if (!WAConfigWizard.ConfigData.IsIISConfigured)
            {
                // It's anew installation, so the checkbox to change the iis should allready be checked
                cbxModifyIISConfig.Text = WAConfigWizard.GetLanguageString("FRMIIS_CBX_CONFIGURE_IIS");
                cbxModifyIISConfig.Checked = true;
                LoadWebSites();
            }
            else
            {
                cbxModifyIISConfig.Checked = false;
            }
        }
        private void IISForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!WAConfigWizard.CloseApp())
                e.Cancel = true;
        }
        private void cmdCancel_Click(object sender, EventArgs e)
        {
            WAConfigWizard.CloseApp();
        }
        /// <summary>
        /// The test compares ModifierKeys for equality, so only Shift on its own counts; Shift with
        /// Ctrl or Alt does not disable topmost.
        /// </summary>
        private void cmdNext_Click(object sender, EventArgs e)
        {
            // if SHIFT is pressed then disable topmost
            if (Control.ModifierKeys == Keys.Shift)
                WAConfigWizard.DisableTopMost();
            
            if(cbxModifyIISConfig.Checked)
            {
                // cbxWebsite is a drop-down list of site names, so Text is the selected SiteName.
                // It is empty if no site was loaded.
                WAConfigWizard.ConfigData.SelectedIISWebsite = cbxWebsite.Text;            
            }
            else
            {
                // Unset website to configure
                WAConfigWizard.ConfigData.SelectedIISWebsite = String.Empty;
            }
            WAConfigWizard.ShowNextForm();
        }

        private void cmdBack_Click(object sender, EventArgs e)
        {
            WAConfigWizard.ShowLastForm();
        }

        private void cmdRefreshWebsites_Click(object sender, EventArgs e)
        {
            LoadWebSites();
        }

        private void cbxModifyIISConfig_CheckedChanged(object sender, EventArgs e)
        {
            // Checking reloads the site list on every toggle. Unchecking clears both Items and
            // Text before disabling the list.
            if ((sender as CheckBox).Checked)
            {
                cbxWebsite.Enabled = true;
                LoadWebSites();
                cmdRefreshWebsites.Enabled = true;
                lblNoticeText.Enabled = true;
                lblWebsite.Enabled = true;
            }
            else
            {
                lblNoticeText.Enabled = false;
                lblWebsite.Enabled = false;
                cmdRefreshWebsites.Enabled = false;
                cbxWebsite.Text = String.Empty;
                cbxWebsite.Items.Clear();
                cbxWebsite.Enabled = false;
            }
        }
        
        /// <summary>
        /// Asks IISManager for the sites and lists their names in list order, then selects the
        /// first. For example, sites A and B give items A, B with A selected.
        /// </summary>
        private void LoadWebSites()
        {
            try
            {
                webSiteList = WAConfigWizard.IISManager.GetWebSites();
                
                // With no sites, unchecking first raises CheckedChanged, whose false branch does
                // not call LoadWebSites again, so there is no recursion. The checkbox is then
                // disabled so the user cannot turn it back on.
                if(webSiteList.Count<1)
	            {
                    cbxModifyIISConfig.Checked = false;
                    cbxModifyIISConfig.Enabled = false;
                    lblNoticeText.Enabled = false;
                    lblWebsite.Enabled = false;
                    cmdRefreshWebsites.Enabled = false;
                    cbxWebsite.Text = String.Empty;
                    cbxWebsite.Items.Clear();
                    cbxWebsite.Enabled = false;
                    return ;
	            }

                // Items are cleared only after GetWebSites returns. If that call throws, the
                // previous list stays as it was.
                cbxWebsite.Items.Clear();
                foreach (IpPbx.WebAccess.Tools.IIS.WebSiteEntry entry in webSiteList)
                {
                    cbxWebsite.Items.Add(entry.SiteName);
                }

                cbxWebsite.SelectedIndex = 0;
                
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the form stays usable with whatever list it had
                // before.
                WAConfigWizard.Log.TraceException(ex);
            }
        }
        #endregion
        #endregion
    }
}

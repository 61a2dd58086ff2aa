/*
 * A wizard page that asks whether IIS should be configured and, if so, which website to use. It
 * fills the drop-down from the website list that WAConfigWizard.IISManager returns. The checkbox
 * either enables that choice or clears it and disables it. Next writes the chosen site name, or an
 * empty string, into WAConfigWizard.ConfigData and hands over to the next page, which is created
 * once and reused. Back reveals f_CCM. Every page reads and writes
 * WAConfigWizard.CurrentWindowPosition, so the page being shown appears where the previous one
 * was.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using SWConfigDataSharedLib.Tracing;

using IpPbx.WebAccess.Tools.IISConfiguration;

namespace Wizard
{
    public class frmIIS : Form
    {
        #region Fields
        /// <summary>
        /// Previous page, assigned from outside this class; Back dereferences it, so it must be set
        /// before the user can click Back.
        /// </summary>
        public frmCCM f_CCM;
        /// <summary>
        /// Next page, created on the first Next and reused afterwards, so its state survives moving
        /// back and forth.
        /// </summary>
        private frmMEM f_MEM;
        /// <summary>
        /// Result of the last GetWebSites call; only each entry's SiteName reaches the combo box.
        /// </summary>
        private List<WebSiteEntry> webSiteList;

        private static STraceInfo log = new STraceInfo(new TraceSwitch("IIS", "IIS", "2"), typeof(frmIIS), true);

        private IContainer components;
        private PictureBox pbxBanner;
        private Button cmdNext;
        private Button cmdCancel;
        private Button cmdBack;
        private Panel pnlMain;
        private Label lblSubHeader;
        private Label lblHeader;
        private GroupBox gbxIIS;
        private Label lblNoticeText;
        private CheckBox cbxModifyIISConfig;
        private Label lblWebsite;
        private ComboBox cbxWebsite;
        private Button cmdRefreshWebsites;
        #endregion Fields

        #region Constructor
        public frmIIS()
        {
            InitializeComponent();

            // A failed resource or language lookup is only traced, so the form still opens with
            // its designer texts.
            try
            {
                // Header Banner
                pbxBanner.Image = ((Image)(WAConfigWizard.ResManager.GetObject("banner")));

                //Controls
                cbxModifyIISConfig.Text = Common.GetLanguageString("FRMIIS_CBX_MODIFIY_IIS");
                lblNoticeText.Text = Common.GetLanguageString("FRMIIS_LBL_DESC");
                lblWebsite.Text = Common.GetLanguageString("FRMIIS_LBL_WEBSITE");
                cmdRefreshWebsites.Text = Common.GetLanguageString("FRMIIS_CMD_REFRESH");
                cmdNext.Text = Common.GetLanguageString("CMD_NEXT");
                cmdBack.Text = Common.GetLanguageString("CMD_BACK");
                cmdCancel.Text = Common.GetLanguageString("CMD_CANCEL");
                lblHeader.Text = Common.GetLanguageString("FRMIIS_HEADER");
                lblSubHeader.Text = Common.GetLanguageString("FRMIIS_SUBHEADER");
                Text = Common.GetLanguageString("FORM_TITLE");
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
            }
        }
        #endregion Constructor

        #region Events

        #region Form Events
        // Form is loaded
        private void frmIIS_Load(object sender, EventArgs e)
        {
            // The designer already sets Checked to true, so setting it again raises no
            // CheckedChanged and the list must be loaded explicitly. In the else branch,
            // unchecking does raise CheckedChanged, which clears and disables the website
            // controls.
            if (!WAConfigWizard.ConfigData.IsIISConfigured)
            {
                cbxModifyIISConfig.Text = Common.GetLanguageString("FRMIIS_CBX_CONFIGURE_IIS");
                cbxModifyIISConfig.Checked = true;
                LoadWebSites();

            }
            else
            {
                cbxModifyIISConfig.Checked = false;
            }
        }
        #endregion Form Events

        #region Button Click Events
        // Button is clicked
        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // Close application
            if (!WAConfigWizard.ShutdownInProgress)
            {
                WAConfigWizard.CloseApp();
            }
        }

        private void cmdNext_Click(object sender, EventArgs e)
        {
            // Stored before hiding so the page shown next moves to this spot in its VisibleChanged
            // handler.
            WAConfigWizard.CurrentWindowPosition = Location;

            //set the selected mode
            if (cbxModifyIISConfig.Checked)
            {
                // The combo box is a DropDownList, so Text is the selected site name, or empty
                // when nothing is selected.
                WAConfigWizard.ConfigData.SelectedIISWebsite = cbxWebsite.Text;
            }
            else
            {
                WAConfigWizard.ConfigData.SelectedIISWebsite = string.Empty;
            }

            if (f_MEM == null)
            {
                // MEM
                f_MEM = new frmMEM();
                f_MEM.f_IIS = this;
                f_MEM.Show();
                Visible = false;
            }
            else
            {
                f_MEM.Visible = true;
                Visible = false;
            }            
        }

        private void cmdBack_Click(object sender, EventArgs e)
        {
            WAConfigWizard.CurrentWindowPosition = Location;
            f_CCM.Visible = true;
            Visible = false;
        }
        #endregion Button Click Events

        private void frmIIS_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!WAConfigWizard.ShutdownInProgress)
            {
                // A false result from CloseApp cancels the close and the form stays open; once
                // shutdown is under way, the close goes through unchanged.
                if (WAConfigWizard.CloseApp() == false)
                {
                    e.Cancel = true;
                }
            }
        }

        private void cbxModifyIISConfig_CheckedChanged(object sender, EventArgs e)
        {
            // The list is reloaded on every check. If no sites are found, LoadWebSites unchecks
            // the box, which re-enters this handler and runs the else branch.
            if ((sender as CheckBox).Checked == true)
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
                cbxWebsite.Text = string.Empty;
                cbxWebsite.Items.Clear();
                cbxWebsite.Enabled = false;


            }
 
        }

        private void cmdRefreshWebsites_Click(object sender, EventArgs e)
        {
            LoadWebSites();
        }
        #endregion Events

        private void frmIIS_VisibleChanged(object sender, EventArgs e)
        {
            // Point.IsEmpty is true for (0,0), so a stored position of exactly (0,0) is ignored
            // and the form keeps its own location.
            if (!WAConfigWizard.CurrentWindowPosition.IsEmpty)
            {
                this.Location = WAConfigWizard.CurrentWindowPosition;
            }
        }

        /// <summary>
        /// Loads all websites and fills the combo box selection
        /// </summary>
        private void LoadWebSites()
        {
            try
            {
                webSiteList = WAConfigWizard.IISManager.GetWebSites();
                // With zero sites the checkbox itself is also disabled, so the user cannot turn
                // IIS configuration back on until the list has entries. Setting Checked to false
                // raises CheckedChanged as well.
                if (webSiteList.Count < 1)
                {

                     cbxModifyIISConfig.Checked = false;
                     cbxModifyIISConfig.Enabled = false;
                    lblNoticeText.Enabled = false;
                    lblWebsite.Enabled = false;
                    cmdRefreshWebsites.Enabled = false;
                    cbxWebsite.Text = string.Empty;
                    cbxWebsite.Items.Clear();
                    cbxWebsite.Enabled = false;

                }
                else
                {
                    cbxWebsite.Items.Clear();
                    foreach (WebSiteEntry wse in webSiteList)
                    {
                        cbxWebsite.Items.Add(wse.SiteName);
                    }
                    // Selecting the first entry means Next always records a site name whenever at
                    // least one site exists.
                    cbxWebsite.SelectedIndex = 0;
                }               

            }
            catch (Exception ex)
            {
                // Any failure, including a null list, is only traced; the combo box keeps whatever
                // it held before.
                log.TraceException(ex, true);
            }
       }

        #region Designer
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmIIS));
            this.pbxBanner = new PictureBox();
            this.cmdNext = new Button();
            this.cmdCancel = new Button();
            this.cmdBack = new Button();
            this.pnlMain = new Panel();
            this.gbxIIS = new GroupBox();
            this.cmdRefreshWebsites = new Button();
            this.cbxModifyIISConfig = new CheckBox();
            this.lblWebsite = new Label();
            this.cbxWebsite = new ComboBox();
            this.lblNoticeText = new Label();
            this.lblSubHeader = new Label();
            this.lblHeader = new Label();
            ((ISupportInitialize)(this.pbxBanner)).BeginInit();
            this.pnlMain.SuspendLayout();
            this.gbxIIS.SuspendLayout();
            this.SuspendLayout();
            // pbxBanner
            resources.ApplyResources(this.pbxBanner, "pbxBanner");
            this.pbxBanner.Name = "pbxBanner";
            this.pbxBanner.TabStop = false;
            // cmdNext
            resources.ApplyResources(this.cmdNext, "cmdNext");
            this.cmdNext.Name = "cmdNext";
            this.cmdNext.UseVisualStyleBackColor = true;
            this.cmdNext.Click += new EventHandler(this.cmdNext_Click);
            // cmdCancel
            this.cmdCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(this.cmdCancel, "cmdCancel");
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new EventHandler(this.cmdCancel_Click);
            // cmdBack
            resources.ApplyResources(this.cmdBack, "cmdBack");
            this.cmdBack.Name = "cmdBack";
            this.cmdBack.UseVisualStyleBackColor = true;
            this.cmdBack.Click += new EventHandler(this.cmdBack_Click);
            // pnlMain
            this.pnlMain.BorderStyle = BorderStyle.FixedSingle;
            this.pnlMain.Controls.Add(this.gbxIIS);
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Name = "pnlMain";
            // gbxIIS
            this.gbxIIS.Controls.Add(this.cmdRefreshWebsites);
            this.gbxIIS.Controls.Add(this.cbxModifyIISConfig);
            this.gbxIIS.Controls.Add(this.lblWebsite);
            this.gbxIIS.Controls.Add(this.cbxWebsite);
            this.gbxIIS.Controls.Add(this.lblNoticeText);
            this.gbxIIS.ForeColor = Color.Black;
            resources.ApplyResources(this.gbxIIS, "gbxIIS");
            this.gbxIIS.Name = "gbxIIS";
            this.gbxIIS.TabStop = false;
            // cmdRefreshWebsites
            resources.ApplyResources(this.cmdRefreshWebsites, "cmdRefreshWebsites");
            this.cmdRefreshWebsites.Name = "cmdRefreshWebsites";
            this.cmdRefreshWebsites.UseVisualStyleBackColor = true;
            this.cmdRefreshWebsites.Click += new EventHandler(this.cmdRefreshWebsites_Click);
            // cbxModifyIISConfig
            resources.ApplyResources(this.cbxModifyIISConfig, "cbxModifyIISConfig");
            this.cbxModifyIISConfig.Checked = true;
            this.cbxModifyIISConfig.CheckState = CheckState.Checked;
            this.cbxModifyIISConfig.Name = "cbxModifyIISConfig";
            this.cbxModifyIISConfig.UseVisualStyleBackColor = true;
            this.cbxModifyIISConfig.CheckedChanged += new EventHandler(this.cbxModifyIISConfig_CheckedChanged);
            // lblWebsite
            resources.ApplyResources(this.lblWebsite, "lblWebsite");
            this.lblWebsite.Name = "lblWebsite";
            // cbxWebsite
            this.cbxWebsite.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbxWebsite.FormattingEnabled = true;
            resources.ApplyResources(this.cbxWebsite, "cbxWebsite");
            this.cbxWebsite.Name = "cbxWebsite";
            // lblNoticeText
            resources.ApplyResources(this.lblNoticeText, "lblNoticeText");
            this.lblNoticeText.Name = "lblNoticeText";
            // lblSubHeader
            this.lblSubHeader.BackColor = Color.White;
            resources.ApplyResources(this.lblSubHeader, "lblSubHeader");
            this.lblSubHeader.ForeColor = Color.Black;
            this.lblSubHeader.Name = "lblSubHeader";
            // lblHeader
            this.lblHeader.BackColor = Color.White;
            resources.ApplyResources(this.lblHeader, "lblHeader");
            this.lblHeader.ForeColor = Color.Black;
            this.lblHeader.Name = "lblHeader";
            // frmIIS
            this.AcceptButton = this.cmdNext;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cmdCancel;
            this.Controls.Add(this.lblSubHeader);
            this.Controls.Add(this.lblHeader);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.cmdBack);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdNext);
            this.Controls.Add(this.pbxBanner);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmIIS";
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.FormClosing += new FormClosingEventHandler(this.frmIIS_FormClosing);
            this.Load += new EventHandler(this.frmIIS_Load);
            this.VisibleChanged += new EventHandler(this.frmIIS_VisibleChanged);
            ((ISupportInitialize)(this.pbxBanner)).EndInit();
            this.pnlMain.ResumeLayout(false);
            this.gbxIIS.ResumeLayout(false);
            this.gbxIIS.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion Designer
    }
}

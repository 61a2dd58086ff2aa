/*
 * A wizard page that loads the mobile-app defaults from the first entry of
 * WAConfigWizard.ConfigData.DCSettings.AppDefault into four autostart check boxes, a fast-dialup
 * check box and a digit-count drop-down, then writes them back when the user moves forward.
 * loadConfig runs on Load, and saveConfig runs from cmdNext_Click before the next page appears.
 * Pages are hidden and shown rather than closed: Back reveals f_DataCollector, and Next creates
 * one frmIIS, links it back through f_CCM and reuses it. Every page reads and writes
 * WAConfigWizard.CurrentWindowPosition, so each one reappears where the last stood.
 */
namespace Wizard
{
    using IpPbx.WebAccess.Shared.Configuration;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Text;
    using System.Windows.Forms;

    public class frmCCM : Form
    {
        private Button cmdBack;
        private Button cmdCancel;
        private Button cmdNext;
        private IContainer components;
        /// <summary>
        /// Previous wizard page; it must be assigned before Back is clicked, because cmdBack_Click
        /// uses it without a null check.
        /// </summary>
        public frmDataCollector f_DataCollector;
        /// <summary>
        /// Next page, created on the first Next click and reused afterwards, so its state survives
        /// moving back and forth.
        /// </summary>
        private frmIIS f_IIS;
        private GroupBox gbxAutostart;
        private GroupBox gbxOptions;
        private CheckBox cbxFastDialup;
        private CheckBox cbxGlobal;
        private CheckBox cbxCallJournal;
        private CheckBox cbxPersonal;
        private CheckBox cbxPhone;
        private Label lblHeader;
        private ComboBox cbxMemDigits;
        private Label lblMemDigits;
        private Label lblSubHeader;
        private static SWConfigDataSharedLib.Tracing.STraceInfo log = new SWConfigDataSharedLib.Tracing.STraceInfo(new TraceSwitch("MobileApp", "MobileApp", "2"), typeof(frmCCM), true);
        private PictureBox pbxBanner;
        private Panel pnlMain;

        public frmCCM()
        {
            // The controls exist only after InitializeComponent, and the localized strings set
            // below replace the texts it applied from resources.
            this.InitializeComponent();
            this.pbxBanner.Image = (Image) WAConfigWizard.ResManager.GetObject("banner");
            this.cbxGlobal.Text = Common.GetLanguageString("FRMCCM_CBX_GLOBAL");
            this.cbxPersonal.Text = Common.GetLanguageString("FRMCCM_CBX_PERSONAL");
            this.cbxPhone.Text = Common.GetLanguageString("FRMCCM_CBX_PHONE");
            this.cbxCallJournal.Text = Common.GetLanguageString("FRMCCM_CBX_JOURNAL");
            this.cbxFastDialup.Text = Common.GetLanguageString("FRMCCM_CBX_FASTDIALUP");
            this.gbxAutostart.Text = Common.GetLanguageString("FRMCCM_GBX_AUTOSTART");
            this.gbxOptions.Text = Common.GetLanguageString("FRMCCM_GBX_OPTIONS");
            this.lblMemDigits.Text = Common.GetLanguageString("FRMCCM_LBL_MEMDIGITS");
            this.cmdNext.Text = Common.GetLanguageString("CMD_NEXT");
            this.cmdBack.Text = Common.GetLanguageString("CMD_BACK");
            this.cmdCancel.Text = Common.GetLanguageString("CMD_CANCEL");
            this.lblHeader.Text = Common.GetLanguageString("FRMCCM_HEADER");
            this.lblSubHeader.Text = Common.GetLanguageString("FRMCCM_SUBHEADER");
            this.Text = Common.GetLanguageString("FORM_TITLE");
        }

        private void cmdBack_Click(object sender, EventArgs e)
        {
            // Stored before hiding, so the VisibleChanged handler of the page being shown moves
            // that page to this spot.
            WAConfigWizard.CurrentWindowPosition = base.Location;
            this.f_DataCollector.Visible = true;
            base.Visible = false;
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // The result of CloseApp is not checked here, unlike in frmCCM_FormClosing, where a
            // false result keeps the form open.
            if (!WAConfigWizard.ShutdownInProgress)
            {
                WAConfigWizard.CloseApp();
            }
        }

        private void cmdNext_Click(object sender, EventArgs e)
        {
            WAConfigWizard.CurrentWindowPosition = base.Location;
            // Saving comes first, so the values reach the config even when the next page already
            // exists and is only made visible.
            this.saveConfig();
            if (this.f_IIS == null)
            {
                this.f_IIS = new frmIIS();
                this.f_IIS.f_CCM = this;
                this.f_IIS.Show();
                base.Visible = false;
            }
            else
            {
                this.f_IIS.Visible = true;
                base.Visible = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void frmCCM_FormClosing(object sender, FormClosingEventArgs e)
        {
            // During a shutdown the close goes ahead; otherwise CloseApp decides, and a false
            // return cancels it.
            if (!WAConfigWizard.ShutdownInProgress && !WAConfigWizard.CloseApp())
            {
                e.Cancel = true;
            }
        }

        private void frmCCM_Load(object sender, EventArgs e)
        {
            // Load fires only once, before the first display, so showing this page again with
            // Visible = true does not reload it; loadConfig is public so that callers can refresh
            // it.
            this.loadConfig();
        }

        private void frmCCM_VisibleChanged(object sender, EventArgs e)
        {
            // An empty Point means no page has stored a position yet, so the form keeps its
            // current location; this handler also runs when the form is hidden.
            if (!WAConfigWizard.CurrentWindowPosition.IsEmpty)
            {
                base.Location = WAConfigWizard.CurrentWindowPosition;
            }
        }

        /// <summary>
        /// Builds the controls from the form's resource file; cbxMemDigits is a DropDownList filled
        /// with sixteen resource strings, so only listed entries can be picked.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmCCM));
            this.pbxBanner = new PictureBox();
            this.cmdNext = new Button();
            this.cmdCancel = new Button();
            this.cmdBack = new Button();
            this.pnlMain = new Panel();
            this.gbxAutostart = new GroupBox();
            this.cbxGlobal = new CheckBox();
            this.cbxCallJournal = new CheckBox();
            this.cbxPersonal = new CheckBox();
            this.cbxPhone = new CheckBox();
            this.gbxOptions = new GroupBox();
            this.cbxFastDialup = new CheckBox();
            this.cbxMemDigits = new ComboBox();
            this.lblMemDigits = new Label();
            this.lblSubHeader = new Label();
            this.lblHeader = new Label();
            ((ISupportInitialize) this.pbxBanner).BeginInit();
            this.pnlMain.SuspendLayout();
            this.gbxAutostart.SuspendLayout();
            this.gbxOptions.SuspendLayout();
            base.SuspendLayout();
            resources.ApplyResources(this.pbxBanner, "pbxBanner");
            this.pbxBanner.Name = "pbxBanner";
            this.pbxBanner.TabStop = false;
            resources.ApplyResources(this.cmdNext, "cmdNext");
            this.cmdNext.Name = "cmdNext";
            this.cmdNext.UseVisualStyleBackColor = true;
            this.cmdNext.Click += new EventHandler(this.cmdNext_Click);
            this.cmdCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(this.cmdCancel, "cmdCancel");
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new EventHandler(this.cmdCancel_Click);
            resources.ApplyResources(this.cmdBack, "cmdBack");
            this.cmdBack.Name = "cmdBack";
            this.cmdBack.UseVisualStyleBackColor = true;
            this.cmdBack.Click += new EventHandler(this.cmdBack_Click);
            this.pnlMain.BorderStyle = BorderStyle.FixedSingle;
            this.pnlMain.Controls.Add(this.gbxAutostart);
            this.pnlMain.Controls.Add(this.gbxOptions);
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Name = "pnlMain";
            this.gbxAutostart.Controls.Add(this.cbxGlobal);
            this.gbxAutostart.Controls.Add(this.cbxCallJournal);
            this.gbxAutostart.Controls.Add(this.cbxPersonal);
            this.gbxAutostart.Controls.Add(this.cbxPhone);
            this.gbxAutostart.ForeColor = Color.Black;
            resources.ApplyResources(this.gbxAutostart, "gbxAutostart");
            this.gbxAutostart.Name = "gbxAutostart";
            this.gbxAutostart.TabStop = false;
            resources.ApplyResources(this.cbxGlobal, "cbxGlobal");
            this.cbxGlobal.Name = "cbxGlobal";
            this.cbxGlobal.UseVisualStyleBackColor = true;
            resources.ApplyResources(this.cbxCallJournal, "cbxCallJournal");
            this.cbxCallJournal.Name = "cbxCallJournal";
            this.cbxCallJournal.UseVisualStyleBackColor = true;
            resources.ApplyResources(this.cbxPersonal, "cbxPersonal");
            this.cbxPersonal.Name = "cbxPersonal";
            this.cbxPersonal.UseVisualStyleBackColor = true;
            resources.ApplyResources(this.cbxPhone, "cbxPhone");
            this.cbxPhone.Name = "cbxPhone";
            this.cbxPhone.UseVisualStyleBackColor = true;
            this.gbxOptions.Controls.Add(this.cbxFastDialup);
            this.gbxOptions.Controls.Add(this.cbxMemDigits);
            this.gbxOptions.Controls.Add(this.lblMemDigits);
            this.gbxOptions.ForeColor = Color.Black;
            resources.ApplyResources(this.gbxOptions, "gbxOptions");
            this.gbxOptions.Name = "gbxOptions";
            this.gbxOptions.TabStop = false;
            resources.ApplyResources(this.cbxFastDialup, "cbxFastDialup");
            this.cbxFastDialup.Name = "cbxFastDialup";
            this.cbxFastDialup.UseVisualStyleBackColor = true;
            this.cbxMemDigits.DropDownStyle = ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cbxMemDigits, "cbxMemDigits");
            this.cbxMemDigits.FormattingEnabled = true;
            this.cbxMemDigits.Items.AddRange(new object[] { resources.GetString("cbxMemDigits.Items"), resources.GetString("cbxMemDigits.Items1"), resources.GetString("cbxMemDigits.Items2"), resources.GetString("cbxMemDigits.Items3"), resources.GetString("cbxMemDigits.Items4"), resources.GetString("cbxMemDigits.Items5"), resources.GetString("cbxMemDigits.Items6"), resources.GetString("cbxMemDigits.Items7"), resources.GetString("cbxMemDigits.Items8"), resources.GetString("cbxMemDigits.Items9"), resources.GetString("cbxMemDigits.Items10"), resources.GetString("cbxMemDigits.Items11"), resources.GetString("cbxMemDigits.Items12"), resources.GetString("cbxMemDigits.Items13"), resources.GetString("cbxMemDigits.Items14"), resources.GetString("cbxMemDigits.Items15") });
            this.cbxMemDigits.Name = "cbxMemDigits";
            resources.ApplyResources(this.lblMemDigits, "lblMemDigits");
            this.lblMemDigits.Name = "lblMemDigits";
            this.lblSubHeader.BackColor = Color.White;
            resources.ApplyResources(this.lblSubHeader, "lblSubHeader");
            this.lblSubHeader.ForeColor = Color.Black;
            this.lblSubHeader.Name = "lblSubHeader";
            this.lblHeader.BackColor = Color.White;
            resources.ApplyResources(this.lblHeader, "lblHeader");
            this.lblHeader.ForeColor = Color.Black;
            this.lblHeader.Name = "lblHeader";
            base.AcceptButton = this.cmdNext;
            resources.ApplyResources(this, "$this");
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.cmdCancel;
            base.Controls.Add(this.lblSubHeader);
            base.Controls.Add(this.lblHeader);
            base.Controls.Add(this.pnlMain);
            base.Controls.Add(this.cmdBack);
            base.Controls.Add(this.cmdCancel);
            base.Controls.Add(this.cmdNext);
            base.Controls.Add(this.pbxBanner);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "frmCCM";
            base.ShowInTaskbar = false;
            base.TopMost = true;
            base.FormClosing += new FormClosingEventHandler(this.frmCCM_FormClosing);
            base.Load += new EventHandler(this.frmCCM_Load);
            base.VisibleChanged += new EventHandler(this.frmCCM_VisibleChanged);
            ((ISupportInitialize) this.pbxBanner).EndInit();
            this.pnlMain.ResumeLayout(false);
            this.gbxAutostart.ResumeLayout(false);
            this.gbxAutostart.PerformLayout();
            this.gbxOptions.ResumeLayout(false);
            this.gbxOptions.PerformLayout();
            base.ResumeLayout(false);
        }

        public void loadConfig()
        {
            try
            {
                // Every value comes from AppDefault[0]; if reading fails, the exception is logged
                // and any boxes already set keep their new state.
                this.cbxGlobal.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadGlobalContacts;
                this.cbxPersonal.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LocalPersonalContacts;
                this.cbxPhone.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadPhoneContacts;
                this.cbxCallJournal.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadCallJournal;
                this.cbxFastDialup.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].UseFastDialup;
                // The number is assigned as text, so the drop-down can select only an entry whose
                // text equals its decimal form.
                this.cbxMemDigits.Text = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].PostDialableDigits.ToString();
            }
            catch (Exception exception)
            {
                log.TraceException(exception, true);
                log.TraceError("loadData", "MobileApp configuration could not be loaded", new object[0]);
            }
        }

        private void saveConfig()
        {
            try
            {
                WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadGlobalContacts = this.cbxGlobal.Checked;
                WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LocalPersonalContacts = this.cbxPersonal.Checked;
                WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadPhoneContacts = this.cbxPhone.Checked;
                WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadCallJournal = this.cbxCallJournal.Checked;
                WAConfigWizard.ConfigData.DCSettings.AppDefault[0].UseFastDialup = this.cbxFastDialup.Checked;
                WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadGlobalContacts = this.cbxGlobal.Checked;
                WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadGlobalContacts = this.cbxGlobal.Checked;
                WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadGlobalContacts = this.cbxGlobal.Checked;
                // Parsed last: an empty or non-numeric selection makes int.Parse throw, so the
                // check-box values above are already stored while PostDialableDigits keeps its old
                // value.
                WAConfigWizard.ConfigData.DCSettings.AppDefault[0].PostDialableDigits = int.Parse(this.cbxMemDigits.Text);
            }
            catch (Exception exception)
            {
                log.TraceException(exception, true);
                log.TraceError("saveConfig", "MobileApp configuration could not be saved", new object[0]);
            }
        }
    }
}

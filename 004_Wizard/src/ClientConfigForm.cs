/*
 * A wizard page that lets the user edit the client start, phonebook-content and dialling options.
 * These options live in the first AppDefault entry of WAConfigWizard.ConfigData.DCSettings. On
 * Load, LoadDialogData copies that entry into the controls. Next copies them back with
 * SaveDialogData before asking WAConfigWizard to advance. Two CheckedChanged handlers keep the
 * office-phonebook box and its four content boxes consistent with each other. The other wizard
 * actions are delegated to WAConfigWizard: closing, going back and dropping the topmost flag.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Wizard;

namespace Wizard
{
	public class ClientConfigForm : Form
	{
		private IContainer components;

		private PictureBox pbxBanner;

		private Button cmdNext;

		private Button cmdCancel;

		private Button cmdBack;

		private Panel pnlMain;

		private GroupBox gbxStartOptions;

		private CheckBox cbxCallJournal;

		private CheckBox cbxDevice;

		private GroupBox gbxCallOptions;

		private Label lblSubHeader;

		private Label lblHeader;

		private CheckBox cbxOffice;

		private CheckBox cbxFastDialup;

		private GroupBox gbxMemDigits;

		/// <summary>
		/// Drop-down-only list of sixteen resource-supplied entries; its Text is written to and
		/// parsed from the PostDialableDigits integer.
		/// </summary>
		private ComboBox cbxMemDigits;

		private GroupBox gbxOfficePbContent;

		private CheckBox cbxAddPersonal;

		private CheckBox cbxAddGlobal;

		private CheckBox cbxAddUsers;

		private CheckBox cbxAddGroups;

		public ClientConfigForm()
		{
			this.InitializeComponent();
			// Runs after InitializeComponent so the localized strings and banner replace the
			// designer resource values.
			this.TranslateForm();
		}

		private void TranslateForm()
		{
			WAConfigWizard.Log.TraceVerbose("TranslateForm", "()", new object[0]);
			this.pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("banner");
			this.gbxStartOptions.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_GBX_STARTOPTIONS");
			this.gbxOfficePbContent.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_GBX_OFFICEPBCONTENT");
			this.gbxCallOptions.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_GBX_CALLOPTIONS");
			this.gbxMemDigits.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_GBX_MEMDIGITS");
			this.cbxOffice.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_CBX_OFFICE");
			this.cbxDevice.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_CBX_DEVICE");
			this.cbxCallJournal.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_CBX_JOURNAL");
			this.cbxAddUsers.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_CBX_USERS");
			this.cbxAddGroups.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_CBX_GROUPS");
			this.cbxAddGlobal.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_CBX_GLOBAL");
			this.cbxAddPersonal.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_CBX_PERSONAL");
			this.cbxFastDialup.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_CBX_FASTDIALUP");
			this.cmdNext.Text = WAConfigWizard.GetLanguageString("CMD_NEXT");
			this.cmdBack.Text = WAConfigWizard.GetLanguageString("CMD_BACK");
			this.cmdCancel.Text = WAConfigWizard.GetLanguageString("CMD_CANCEL");
			this.lblHeader.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_HEADER");
			this.lblSubHeader.Text = WAConfigWizard.GetLanguageString("FRMCLIENTCONFIG_SUBHEADER");
			this.Text = WAConfigWizard.GetLanguageString("FORM_TITLE");
		}

		private void ClientConfigForm_Load(object sender, EventArgs e)
		{
			this.LoadDialogData();
		}

		private void ClientConfigForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// CloseApp decides whether the application really ends; a false result cancels the
			// close and leaves this page open.
			if (!WAConfigWizard.CloseApp())
			{
				e.Cancel = true;
			}
		}

		private void cmdCancel_Click(object sender, EventArgs e)
		{
			WAConfigWizard.CloseApp();
		}

		private void cmdNext_Click(object sender, EventArgs e)
		{
			// Only a bare Shift matches; Ctrl+Shift or other combinations leave TopMost as it is.
			if (ModifierKeys == Keys.Shift)
			{
				WAConfigWizard.DisableTopMost();
			}
			// Saving comes first so the next page sees this page's choices in ConfigData; Back
			// does not save, so ConfigData keeps its earlier values.
			this.SaveDialogData();
			WAConfigWizard.ShowNextForm();
		}

		private void cmdBack_Click(object sender, EventArgs e)
		{
			WAConfigWizard.ShowLastForm();
		}

		/// <summary>
		/// Checking the office box selects all four content boxes and enables their group;
		/// unchecking clears and disables them.
		/// </summary>
		private void cbxOffice_CheckedChanged(object sender, EventArgs e)
		{
			if (this.cbxOffice.Checked)
			{
				this.cbxAddGroups.Checked = true;
				this.cbxAddUsers.Checked = true;
				this.cbxAddGlobal.Checked = true;
				this.cbxAddPersonal.Checked = true;
				this.gbxOfficePbContent.Enabled = true;
			}
			else
			{
				this.cbxAddGroups.Checked = false;
				this.cbxAddUsers.Checked = false;
				this.cbxAddGlobal.Checked = false;
				this.cbxAddPersonal.Checked = false;
				this.gbxOfficePbContent.Enabled = false;
			}
		}

		/// <summary>
		/// Shared by all four content boxes: clearing the last checked one unchecks the office box,
		/// which in turn disables the group through cbxOffice_CheckedChanged.
		/// </summary>
		private void cbxOfficePbContent_CheckedChanged(object sender, EventArgs e)
		{
			if (!this.cbxAddGlobal.Checked && !this.cbxAddGroups.Checked && !this.cbxAddPersonal.Checked && !this.cbxAddUsers.Checked)
			{
				this.cbxOffice.Checked = false;
			}
		}

		private void LoadDialogData()
		{
			WAConfigWizard.Log.TraceVerbose("LoadDialogData", "()", new object[0]);
			try
			{
				// The office box is set before its content boxes, so its handler first forces all
				// four on or off and the stored values then override them. For example, if the
				// office flag is true and all four stored values are false, the fourth assignment
				// leaves every box off and unchecks the office box again.
				this.cbxOffice.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadOfficePhonebook;
				this.cbxDevice.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadDevicePhonebook;
				this.cbxCallJournal.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadCallJournal;
				this.cbxAddUsers.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].AddUsers;
				this.cbxAddGroups.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].AddGroups;
				this.cbxAddPersonal.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].AddPersonalPhonebook;
				this.cbxAddGlobal.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].AddGlobalPhonebook;
				this.cbxFastDialup.Checked = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].UseFastDialup;
				this.cbxMemDigits.Text = WAConfigWizard.ConfigData.DCSettings.AppDefault[0].PostDialableDigits.ToString();
			}
			catch (Exception exception)
			{
				// Any failure, such as an empty AppDefault, is only logged; the boxes already set
				// keep their values and the page still opens.
				WAConfigWizard.Log.TraceException(exception, true);
				WAConfigWizard.Log.TraceError("LoadDialogData", "Client configuration could not be loaded", new object[0]);
			}
		}

		private void SaveDialogData()
		{
			WAConfigWizard.Log.TraceVerbose("SaveDialogData", "()", new object[0]);
			try
			{
				WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadOfficePhonebook = this.cbxOffice.Checked;
				WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadDevicePhonebook = this.cbxDevice.Checked;
				WAConfigWizard.ConfigData.DCSettings.AppDefault[0].LoadCallJournal = this.cbxCallJournal.Checked;
				WAConfigWizard.ConfigData.DCSettings.AppDefault[0].AddUsers = this.cbxAddUsers.Checked;
				WAConfigWizard.ConfigData.DCSettings.AppDefault[0].AddGroups = this.cbxAddGroups.Checked;
				WAConfigWizard.ConfigData.DCSettings.AppDefault[0].AddGlobalPhonebook = this.cbxAddGlobal.Checked;
				WAConfigWizard.ConfigData.DCSettings.AppDefault[0].AddPersonalPhonebook = this.cbxAddPersonal.Checked;
				// Steps run in order, so if the combo text is empty or not an integer, int.Parse
				// throws: the earlier fields keep their new values, UseFastDialup is not updated,
				// and Next still moves on after logging.
				WAConfigWizard.ConfigData.DCSettings.AppDefault[0].PostDialableDigits = int.Parse(this.cbxMemDigits.Text);
				WAConfigWizard.ConfigData.DCSettings.AppDefault[0].UseFastDialup = this.cbxFastDialup.Checked;
			}
			catch (Exception exception)
			{
				WAConfigWizard.Log.TraceException(exception, true);
				WAConfigWizard.Log.TraceError("SaveDialogData", "Client configuration could not be saved", new object[0]);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(ClientConfigForm));
			this.pbxBanner = new PictureBox();
			this.cmdNext = new Button();
			this.cmdCancel = new Button();
			this.cmdBack = new Button();
			this.pnlMain = new Panel();
			this.gbxMemDigits = new GroupBox();
			this.cbxMemDigits = new ComboBox();
			this.gbxOfficePbContent = new GroupBox();
			this.cbxAddPersonal = new CheckBox();
			this.cbxAddGlobal = new CheckBox();
			this.cbxAddUsers = new CheckBox();
			this.cbxAddGroups = new CheckBox();
			this.gbxStartOptions = new GroupBox();
			this.cbxOffice = new CheckBox();
			this.cbxCallJournal = new CheckBox();
			this.cbxDevice = new CheckBox();
			this.gbxCallOptions = new GroupBox();
			this.cbxFastDialup = new CheckBox();
			this.lblSubHeader = new Label();
			this.lblHeader = new Label();
			((ISupportInitialize)this.pbxBanner).BeginInit();
			this.pnlMain.SuspendLayout();
			this.gbxMemDigits.SuspendLayout();
			this.gbxOfficePbContent.SuspendLayout();
			this.gbxStartOptions.SuspendLayout();
			this.gbxCallOptions.SuspendLayout();
			this.SuspendLayout();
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
			this.pnlMain.Controls.Add(this.gbxMemDigits);
			this.pnlMain.Controls.Add(this.gbxOfficePbContent);
			this.pnlMain.Controls.Add(this.gbxStartOptions);
			this.pnlMain.Controls.Add(this.gbxCallOptions);
			resources.ApplyResources(this.pnlMain, "pnlMain");
			this.pnlMain.Name = "pnlMain";
			this.gbxMemDigits.Controls.Add(this.cbxMemDigits);
			this.gbxMemDigits.ForeColor = Color.Black;
			resources.ApplyResources(this.gbxMemDigits, "gbxMemDigits");
			this.gbxMemDigits.Name = "gbxMemDigits";
			this.gbxMemDigits.TabStop = false;
			this.gbxMemDigits.Tag = "";
			this.cbxMemDigits.DropDownStyle = ComboBoxStyle.DropDownList;
			resources.ApplyResources(this.cbxMemDigits, "cbxMemDigits");
			this.cbxMemDigits.FormattingEnabled = true;
			this.cbxMemDigits.Items.AddRange(new object[]
			{
				resources.GetString("cbxMemDigits.Items"),
				resources.GetString("cbxMemDigits.Items1"),
				resources.GetString("cbxMemDigits.Items2"),
				resources.GetString("cbxMemDigits.Items3"),
				resources.GetString("cbxMemDigits.Items4"),
				resources.GetString("cbxMemDigits.Items5"),
				resources.GetString("cbxMemDigits.Items6"),
				resources.GetString("cbxMemDigits.Items7"),
				resources.GetString("cbxMemDigits.Items8"),
				resources.GetString("cbxMemDigits.Items9"),
				resources.GetString("cbxMemDigits.Items10"),
				resources.GetString("cbxMemDigits.Items11"),
				resources.GetString("cbxMemDigits.Items12"),
				resources.GetString("cbxMemDigits.Items13"),
				resources.GetString("cbxMemDigits.Items14"),
				resources.GetString("cbxMemDigits.Items15")
			});
			this.cbxMemDigits.Name = "cbxMemDigits";
			this.gbxOfficePbContent.Controls.Add(this.cbxAddPersonal);
			this.gbxOfficePbContent.Controls.Add(this.cbxAddGlobal);
			this.gbxOfficePbContent.Controls.Add(this.cbxAddUsers);
			this.gbxOfficePbContent.Controls.Add(this.cbxAddGroups);
			this.gbxOfficePbContent.ForeColor = Color.Black;
			resources.ApplyResources(this.gbxOfficePbContent, "gbxOfficePbContent");
			this.gbxOfficePbContent.Name = "gbxOfficePbContent";
			this.gbxOfficePbContent.TabStop = false;
			resources.ApplyResources(this.cbxAddPersonal, "cbxAddPersonal");
			this.cbxAddPersonal.Name = "cbxAddPersonal";
			this.cbxAddPersonal.UseVisualStyleBackColor = true;
			this.cbxAddPersonal.CheckedChanged += new EventHandler(this.cbxOfficePbContent_CheckedChanged);
			resources.ApplyResources(this.cbxAddGlobal, "cbxAddGlobal");
			this.cbxAddGlobal.Name = "cbxAddGlobal";
			this.cbxAddGlobal.UseVisualStyleBackColor = true;
			this.cbxAddGlobal.CheckedChanged += new EventHandler(this.cbxOfficePbContent_CheckedChanged);
			resources.ApplyResources(this.cbxAddUsers, "cbxAddUsers");
			this.cbxAddUsers.Name = "cbxAddUsers";
			this.cbxAddUsers.UseVisualStyleBackColor = true;
			this.cbxAddUsers.CheckedChanged += new EventHandler(this.cbxOfficePbContent_CheckedChanged);
			resources.ApplyResources(this.cbxAddGroups, "cbxAddGroups");
			this.cbxAddGroups.Name = "cbxAddGroups";
			this.cbxAddGroups.UseVisualStyleBackColor = true;
			this.cbxAddGroups.CheckedChanged += new EventHandler(this.cbxOfficePbContent_CheckedChanged);
			this.gbxStartOptions.Controls.Add(this.cbxOffice);
			this.gbxStartOptions.Controls.Add(this.cbxCallJournal);
			this.gbxStartOptions.Controls.Add(this.cbxDevice);
			this.gbxStartOptions.ForeColor = Color.Black;
			resources.ApplyResources(this.gbxStartOptions, "gbxStartOptions");
			this.gbxStartOptions.Name = "gbxStartOptions";
			this.gbxStartOptions.TabStop = false;
			resources.ApplyResources(this.cbxOffice, "cbxOffice");
			this.cbxOffice.Name = "cbxOffice";
			this.cbxOffice.UseVisualStyleBackColor = true;
			this.cbxOffice.CheckedChanged += new EventHandler(this.cbxOffice_CheckedChanged);
			resources.ApplyResources(this.cbxCallJournal, "cbxCallJournal");
			this.cbxCallJournal.Name = "cbxCallJournal";
			this.cbxCallJournal.UseVisualStyleBackColor = true;
			resources.ApplyResources(this.cbxDevice, "cbxDevice");
			this.cbxDevice.Name = "cbxDevice";
			this.cbxDevice.UseVisualStyleBackColor = true;
			this.gbxCallOptions.Controls.Add(this.cbxFastDialup);
			this.gbxCallOptions.ForeColor = Color.Black;
			resources.ApplyResources(this.gbxCallOptions, "gbxCallOptions");
			this.gbxCallOptions.Name = "gbxCallOptions";
			this.gbxCallOptions.TabStop = false;
			this.gbxCallOptions.Tag = "";
			resources.ApplyResources(this.cbxFastDialup, "cbxFastDialup");
			this.cbxFastDialup.Name = "cbxFastDialup";
			this.cbxFastDialup.UseVisualStyleBackColor = true;
			this.lblSubHeader.BackColor = Color.White;
			resources.ApplyResources(this.lblSubHeader, "lblSubHeader");
			this.lblSubHeader.ForeColor = Color.Black;
			this.lblSubHeader.Name = "lblSubHeader";
			this.lblHeader.BackColor = Color.White;
			resources.ApplyResources(this.lblHeader, "lblHeader");
			this.lblHeader.ForeColor = Color.Black;
			this.lblHeader.Name = "lblHeader";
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
			this.Name = "ClientConfigForm";
			this.ShowInTaskbar = false;
			this.TopMost = true;
			this.FormClosing += new FormClosingEventHandler(this.ClientConfigForm_FormClosing);
			this.Load += new EventHandler(this.ClientConfigForm_Load);
			((ISupportInitialize)this.pbxBanner).EndInit();
			this.pnlMain.ResumeLayout(false);
			this.gbxMemDigits.ResumeLayout(false);
			this.gbxOfficePbContent.ResumeLayout(false);
			this.gbxOfficePbContent.PerformLayout();
			this.gbxStartOptions.ResumeLayout(false);
			this.gbxStartOptions.PerformLayout();
			this.gbxCallOptions.ResumeLayout(false);
			this.gbxCallOptions.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}

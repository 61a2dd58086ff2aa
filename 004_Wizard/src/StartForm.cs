/*
 * The wizard's opening page: it shows a localized banner and three texts and offers only Next and
 * Cancel. Next may drop the topmost flag when Shift alone is held, then calls
 * WAConfigWizard.ShowNextForm without saving any data. Closing the window goes through
 * WAConfigWizard.CloseApp, which can veto it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Wizard;

namespace Wizard
{
	public class StartForm : Form
	{
		private IContainer components;

		private PictureBox pbxBanner;

		private Button cmdNext;

		private Button cmdCancel;

		private Label lblHeader;

		private Label lblBottom;

		private Label lblMiddle;

		public StartForm()
		{
			this.InitializeComponent();
			this.TranslateForm();
		}

		private void TranslateForm()
		{
			WAConfigWizard.Log.TraceVerbose("TranslateForm", "()", new object[0]);
			this.pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("start");
			this.cmdNext.Text = WAConfigWizard.GetLanguageString("CMD_NEXT");
			this.cmdCancel.Text = WAConfigWizard.GetLanguageString("CMD_CANCEL");
			this.lblHeader.Text = WAConfigWizard.GetLanguageString("FRMSTART_HEADER");
			this.lblMiddle.Text = WAConfigWizard.GetLanguageString("FRMSTART_MIDDLE");
			this.lblBottom.Text = WAConfigWizard.GetLanguageString("FRMSTART_BOTTOM");
			this.Text = WAConfigWizard.GetLanguageString("FORM_TITLE");
		}

		private void frmStart_FormClosing(object sender, FormClosingEventArgs e)
		{
			// A false result from CloseApp cancels the close and keeps the start page open.
			if (!WAConfigWizard.CloseApp())
			{
				e.Cancel = true;
			}
		}

		private void cmdCancel_Click(object sender, EventArgs e)
		{
			// Esc also lands here, because the form's CancelButton is cmdCancel; the return value
			// is ignored.
			WAConfigWizard.CloseApp();
		}

		private void cmdNext_Click(object sender, EventArgs e)
		{
			if (ModifierKeys == Keys.Shift)
			{
				WAConfigWizard.DisableTopMost();
			}
			WAConfigWizard.ShowNextForm();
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
			ComponentResourceManager resources = new ComponentResourceManager(typeof(StartForm));
			this.pbxBanner = new PictureBox();
			this.cmdNext = new Button();
			this.cmdCancel = new Button();
			this.lblHeader = new Label();
			this.lblBottom = new Label();
			this.lblMiddle = new Label();
			((ISupportInitialize)this.pbxBanner).BeginInit();
			this.SuspendLayout();
			this.pbxBanner.BorderStyle = BorderStyle.FixedSingle;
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
			this.lblHeader.BackColor = Color.White;
			resources.ApplyResources(this.lblHeader, "lblHeader");
			this.lblHeader.ForeColor = Color.Black;
			this.lblHeader.Name = "lblHeader";
			this.lblBottom.BackColor = Color.White;
			resources.ApplyResources(this.lblBottom, "lblBottom");
			this.lblBottom.ForeColor = Color.Black;
			this.lblBottom.Name = "lblBottom";
			this.lblMiddle.BackColor = Color.White;
			resources.ApplyResources(this.lblMiddle, "lblMiddle");
			this.lblMiddle.Name = "lblMiddle";
			this.AcceptButton = this.cmdNext;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this.cmdCancel;
			this.Controls.Add(this.lblMiddle);
			this.Controls.Add(this.lblBottom);
			this.Controls.Add(this.lblHeader);
			this.Controls.Add(this.cmdCancel);
			this.Controls.Add(this.cmdNext);
			this.Controls.Add(this.pbxBanner);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmStart";
			this.ShowInTaskbar = false;
			this.TopMost = true;
			this.FormClosing += new FormClosingEventHandler(this.frmStart_FormClosing);
			((ISupportInitialize)this.pbxBanner).EndInit();
			this.ResumeLayout(false);
		}
	}
}

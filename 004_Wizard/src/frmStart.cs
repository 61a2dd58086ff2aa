/*
 * First wizard page: it shows a banner and three localized text labels and offers only Next and
 * Cancel. Next creates the frmDataCollector page once, gives it a back-reference through f_Start,
 * and after that only switches visibility. It shares WAConfigWizard.CurrentWindowPosition with the
 * other pages so the window stays in place.
 */
namespace Wizard
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class frmStart : Form
    {
        private Button cmdCancel;
        private Button cmdNext;
        private IContainer components;
        private Label lblBottom;
        private Label lblHeader;
        private Label lblMiddle;
        /// <summary>
        /// Created on the first Next click and kept, so pressing Next again shows the same page
        /// with its entries intact.
        /// </summary>
        private frmDataCollector f_DataCollector;
        private PictureBox pbxBanner;

        public frmStart()
        {
            // InitializeComponent must run first; the texts set afterwards replace the texts it
            // loaded from resources.
            this.InitializeComponent();
            this.pbxBanner.Image = (Image) WAConfigWizard.ResManager.GetObject("start");
            this.cmdNext.Text = Common.GetLanguageString("CMD_NEXT");
            this.cmdCancel.Text = Common.GetLanguageString("CMD_CANCEL");
            this.Text = Common.GetLanguageString("FORM_TITLE");
            this.lblHeader.Text = Common.GetLanguageString("FRMSTART_HEADER");
            this.lblMiddle.Text = Common.GetLanguageString("FRMSTART_MIDDLE");
            this.lblBottom.Text = Common.GetLanguageString("FRMSTART_BOTTOM");
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // Unlike frmStart_FormClosing, this ignores whether CloseApp agreed to close.
            if (!WAConfigWizard.ShutdownInProgress)
            {
                WAConfigWizard.CloseApp();
            }
        }

        private void cmdNext_Click(object sender, EventArgs e)
        {
            // Saved before hiding, so the VisibleChanged handler of the next page can move that
            // page to this spot.
            WAConfigWizard.CurrentWindowPosition = base.Location;
            if (this.f_DataCollector == null)
            {
                this.f_DataCollector = new frmDataCollector();
                this.f_DataCollector.f_Start = this;
                this.f_DataCollector.Show();
                base.Visible = false;
            }
            else
            {
                this.f_DataCollector.Visible = true;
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

        private void frmStart_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A false result from CloseApp cancels the close and keeps the wizard open.
            if (!WAConfigWizard.ShutdownInProgress && !WAConfigWizard.CloseApp())
            {
                e.Cancel = true;
            }
        }

        private void frmStart_VisibleChanged(object sender, EventArgs e)
        {
            // Skipped while the shared position is still an empty Point.
            if (!WAConfigWizard.CurrentWindowPosition.IsEmpty)
            {
                base.Location = WAConfigWizard.CurrentWindowPosition;
            }
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmStart));
            this.pbxBanner = new PictureBox();
            this.cmdNext = new Button();
            this.cmdCancel = new Button();
            this.lblHeader = new Label();
            this.lblBottom = new Label();
            this.lblMiddle = new Label();
            ((ISupportInitialize) this.pbxBanner).BeginInit();
            base.SuspendLayout();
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
            base.AcceptButton = this.cmdNext;
            resources.ApplyResources(this, "$this");
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.cmdCancel;
            base.Controls.Add(this.lblMiddle);
            base.Controls.Add(this.lblBottom);
            base.Controls.Add(this.lblHeader);
            base.Controls.Add(this.cmdCancel);
            base.Controls.Add(this.cmdNext);
            base.Controls.Add(this.pbxBanner);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "frmStart";
            base.ShowInTaskbar = false;
            base.TopMost = true;
            base.FormClosing += new FormClosingEventHandler(this.frmStart_FormClosing);
            base.VisibleChanged += new EventHandler(this.frmStart_VisibleChanged);
            ((ISupportInitialize) this.pbxBanner).EndInit();
            base.ResumeLayout(false);
        }
    }
}

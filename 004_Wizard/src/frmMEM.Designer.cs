namespace Wizard
{
    partial class frmMEM
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMEM));
            this.pbxBanner = new System.Windows.Forms.PictureBox();
            this.cmdNext = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdBack = new System.Windows.Forms.Button();
            this.pnlMain = new System.Windows.Forms.Panel();
            this.gbxMEM = new System.Windows.Forms.GroupBox();
            this.cmdCheck = new System.Windows.Forms.Button();
            this.cbxWebAccessUrl = new System.Windows.Forms.ComboBox();
            this.lblNoticeText = new System.Windows.Forms.Label();
            this.lblSubHeader = new System.Windows.Forms.Label();
            this.lblHeader = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbxBanner)).BeginInit();
            this.pnlMain.SuspendLayout();
            this.gbxMEM.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbxBanner
            // 
            resources.ApplyResources(this.pbxBanner, "pbxBanner");
            this.pbxBanner.Name = "pbxBanner";
            this.pbxBanner.TabStop = false;
            // 
            // cmdNext
            // 
            resources.ApplyResources(this.cmdNext, "cmdNext");
            this.cmdNext.Name = "cmdNext";
            this.cmdNext.UseVisualStyleBackColor = true;
            this.cmdNext.Click += new System.EventHandler(this.cmdNext_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.cmdCancel, "cmdCancel");
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // cmdBack
            // 
            resources.ApplyResources(this.cmdBack, "cmdBack");
            this.cmdBack.Name = "cmdBack";
            this.cmdBack.UseVisualStyleBackColor = true;
            this.cmdBack.Click += new System.EventHandler(this.cmdBack_Click);
            // 
            // pnlMain
            // 
            this.pnlMain.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlMain.Controls.Add(this.gbxMEM);
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Name = "pnlMain";
            // 
            // gbxMEM
            // 
            this.gbxMEM.Controls.Add(this.cmdCheck);
            this.gbxMEM.Controls.Add(this.cbxWebAccessUrl);
            this.gbxMEM.Controls.Add(this.lblNoticeText);
            this.gbxMEM.ForeColor = System.Drawing.Color.Black;
            resources.ApplyResources(this.gbxMEM, "gbxMEM");
            this.gbxMEM.Name = "gbxMEM";
            this.gbxMEM.TabStop = false;
            // 
            // cmdCheck
            // 
            resources.ApplyResources(this.cmdCheck, "cmdCheck");
            this.cmdCheck.Name = "cmdCheck";
            this.cmdCheck.UseVisualStyleBackColor = true;
            this.cmdCheck.Click += new System.EventHandler(this.cmdCheck_Click);
            // 
            // cbxWebAccessUrl
            // 
            this.cbxWebAccessUrl.FormattingEnabled = true;
            resources.ApplyResources(this.cbxWebAccessUrl, "cbxWebAccessUrl");
            this.cbxWebAccessUrl.Name = "cbxWebAccessUrl";
            // 
            // lblNoticeText
            // 
            resources.ApplyResources(this.lblNoticeText, "lblNoticeText");
            this.lblNoticeText.Name = "lblNoticeText";
            this.lblNoticeText.Click += new System.EventHandler(this.lblNoticeText_Click);
            // 
            // lblSubHeader
            // 
            this.lblSubHeader.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.lblSubHeader, "lblSubHeader");
            this.lblSubHeader.ForeColor = System.Drawing.Color.Black;
            this.lblSubHeader.Name = "lblSubHeader";
            // 
            // lblHeader
            // 
            this.lblHeader.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.lblHeader, "lblHeader");
            this.lblHeader.ForeColor = System.Drawing.Color.Black;
            this.lblHeader.Name = "lblHeader";
            // 
            // frmMEM
            // 
            this.AcceptButton = this.cmdNext;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cmdCancel;
            this.Controls.Add(this.lblSubHeader);
            this.Controls.Add(this.lblHeader);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.cmdBack);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdNext);
            this.Controls.Add(this.pbxBanner);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMEM";
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMEM_FormClosing);
            this.VisibleChanged += new System.EventHandler(this.frmMEM_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.pbxBanner)).EndInit();
            this.pnlMain.ResumeLayout(false);
            this.gbxMEM.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.PictureBox pbxBanner;
        private System.Windows.Forms.Button cmdNext;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdBack;
        private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.Label lblSubHeader;
        private System.Windows.Forms.Label lblHeader;
        private System.Windows.Forms.GroupBox gbxMEM;
        private System.Windows.Forms.Label lblNoticeText;
        private System.Windows.Forms.ComboBox cbxWebAccessUrl;
        private System.Windows.Forms.Button cmdCheck;
    }
}

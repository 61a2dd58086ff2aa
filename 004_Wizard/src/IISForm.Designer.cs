namespace Wizard
{
    partial class IISForm
    {
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IISForm));
            this.pbxBanner = new System.Windows.Forms.PictureBox();
            this.cmdNext = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdBack = new System.Windows.Forms.Button();
            this.pnlMain = new System.Windows.Forms.Panel();
            this.gbxIIS = new System.Windows.Forms.GroupBox();
            this.cmdRefreshWebsites = new System.Windows.Forms.Button();
            this.cbxModifyIISConfig = new System.Windows.Forms.CheckBox();
            this.lblWebsite = new System.Windows.Forms.Label();
            this.cbxWebsite = new System.Windows.Forms.ComboBox();
            this.lblNoticeText = new System.Windows.Forms.Label();
            this.lblSubHeader = new System.Windows.Forms.Label();
            this.lblHeader = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbxBanner)).BeginInit();
            this.pnlMain.SuspendLayout();
            this.gbxIIS.SuspendLayout();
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
            this.pnlMain.Controls.Add(this.gbxIIS);
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Name = "pnlMain";
            // 
            // gbxIIS
            // 
            this.gbxIIS.Controls.Add(this.cmdRefreshWebsites);
            this.gbxIIS.Controls.Add(this.cbxModifyIISConfig);
            this.gbxIIS.Controls.Add(this.lblWebsite);
            this.gbxIIS.Controls.Add(this.cbxWebsite);
            this.gbxIIS.Controls.Add(this.lblNoticeText);
            this.gbxIIS.ForeColor = System.Drawing.Color.Black;
            resources.ApplyResources(this.gbxIIS, "gbxIIS");
            this.gbxIIS.Name = "gbxIIS";
            this.gbxIIS.TabStop = false;
            // 
            // cmdRefreshWebsites
            // 
            resources.ApplyResources(this.cmdRefreshWebsites, "cmdRefreshWebsites");
            this.cmdRefreshWebsites.Name = "cmdRefreshWebsites";
            this.cmdRefreshWebsites.UseVisualStyleBackColor = true;
            this.cmdRefreshWebsites.Click += new System.EventHandler(this.cmdRefreshWebsites_Click);
            // 
            // cbxModifyIISConfig
            // 
            resources.ApplyResources(this.cbxModifyIISConfig, "cbxModifyIISConfig");
            this.cbxModifyIISConfig.Checked = true;
            this.cbxModifyIISConfig.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbxModifyIISConfig.Name = "cbxModifyIISConfig";
            this.cbxModifyIISConfig.UseVisualStyleBackColor = true;
            this.cbxModifyIISConfig.CheckedChanged += new System.EventHandler(this.cbxModifyIISConfig_CheckedChanged);
            // 
            // lblWebsite
            // 
            resources.ApplyResources(this.lblWebsite, "lblWebsite");
            this.lblWebsite.Name = "lblWebsite";
            // 
            // cbxWebsite
            // 
            this.cbxWebsite.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxWebsite.FormattingEnabled = true;
            resources.ApplyResources(this.cbxWebsite, "cbxWebsite");
            this.cbxWebsite.Name = "cbxWebsite";
            // 
            // lblNoticeText
            // 
            resources.ApplyResources(this.lblNoticeText, "lblNoticeText");
            this.lblNoticeText.Name = "lblNoticeText";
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
            // IISForm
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
            this.Name = "IISForm";
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.IISForm_FormClosing);
            this.Load += new System.EventHandler(this.IISForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pbxBanner)).EndInit();
            this.pnlMain.ResumeLayout(false);
            this.gbxIIS.ResumeLayout(false);
            this.gbxIIS.PerformLayout();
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
        private System.Windows.Forms.GroupBox gbxIIS;
        private System.Windows.Forms.Label lblNoticeText;
        private System.Windows.Forms.CheckBox cbxModifyIISConfig;
        private System.Windows.Forms.Label lblWebsite;
        private System.Windows.Forms.ComboBox cbxWebsite;
        private System.Windows.Forms.Button cmdRefreshWebsites;
    }
}

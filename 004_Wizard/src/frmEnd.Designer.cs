namespace Wizard
{
    partial class frmEnd
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmEnd));
            this.cmdFinish = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdBack = new System.Windows.Forms.Button();
            this.lblBottom = new System.Windows.Forms.Label();
            this.lblHeader = new System.Windows.Forms.Label();
            this.pbxBanner = new System.Windows.Forms.PictureBox();
            this.lblFailureDetails = new System.Windows.Forms.Label();
            this.cmdShowLogFile = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pbxBanner)).BeginInit();
            this.SuspendLayout();
            // 
            // cmdFinish
            // 
            resources.ApplyResources(this.cmdFinish, "cmdFinish");
            this.cmdFinish.Name = "cmdFinish";
            this.cmdFinish.UseVisualStyleBackColor = true;
            this.cmdFinish.Click += new System.EventHandler(this.cmdFinish_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.cmdCancel, "cmdCancel");
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            // 
            // cmdBack
            // 
            resources.ApplyResources(this.cmdBack, "cmdBack");
            this.cmdBack.Name = "cmdBack";
            this.cmdBack.UseVisualStyleBackColor = true;
            this.cmdBack.Click += new System.EventHandler(this.cmdBack_Click);
            // 
            // lblBottom
            // 
            this.lblBottom.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.lblBottom, "lblBottom");
            this.lblBottom.ForeColor = System.Drawing.Color.Black;
            this.lblBottom.Name = "lblBottom";
            // 
            // lblHeader
            // 
            this.lblHeader.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.lblHeader, "lblHeader");
            this.lblHeader.ForeColor = System.Drawing.Color.Black;
            this.lblHeader.Name = "lblHeader";
            // 
            // pbxBanner
            // 
            this.pbxBanner.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this.pbxBanner, "pbxBanner");
            this.pbxBanner.Name = "pbxBanner";
            this.pbxBanner.TabStop = false;
            // 
            // lblFailureDetails
            // 
            this.lblFailureDetails.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.lblFailureDetails, "lblFailureDetails");
            this.lblFailureDetails.ForeColor = System.Drawing.Color.Black;
            this.lblFailureDetails.Name = "lblFailureDetails";
            // 
            // cmdShowLogFile
            // 
            resources.ApplyResources(this.cmdShowLogFile, "cmdShowLogFile");
            this.cmdShowLogFile.Name = "cmdShowLogFile";
            this.cmdShowLogFile.UseVisualStyleBackColor = true;
            this.cmdShowLogFile.Click += new System.EventHandler(this.cmdShowLogFile_Click);
            // 
            // frmEnd
            // 
            this.AcceptButton = this.cmdFinish;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cmdCancel;
            this.Controls.Add(this.cmdShowLogFile);
            this.Controls.Add(this.lblFailureDetails);
            this.Controls.Add(this.lblBottom);
            this.Controls.Add(this.lblHeader);
            this.Controls.Add(this.pbxBanner);
            this.Controls.Add(this.cmdBack);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdFinish);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmEnd";
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmEnd_FormClosing);
            this.VisibleChanged += new System.EventHandler(this.frmEnd_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.pbxBanner)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button cmdFinish;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdBack;
        private System.Windows.Forms.Label lblBottom;
        private System.Windows.Forms.Label lblHeader;
        private System.Windows.Forms.PictureBox pbxBanner;
        private System.Windows.Forms.Label lblFailureDetails;
        private System.Windows.Forms.Button cmdShowLogFile;
    }
}

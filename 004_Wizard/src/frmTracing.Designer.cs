using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
namespace Wizard
{
    partial class frmTracing
    {
        #region Variablendeklarationen
        //Erforderlich für den Designer.
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.Button cmdClose;
        private System.Windows.Forms.Button cmdSave;
        private System.Windows.Forms.PictureBox pbxBanner;
        private System.Windows.Forms.GroupBox gbxWizard;
        private System.Windows.Forms.GroupBox gbxDC;
        private System.Windows.Forms.Button cmdWizardLogs;
        private System.Windows.Forms.Button cmdDCLogs;
        private System.Windows.Forms.Button cmdInstallLog;
        private System.Windows.Forms.Label lblSubHeader;
        private System.Windows.Forms.Label lblHeader;
        private System.Windows.Forms.DataGridView dgvConfig;
        private System.Windows.Forms.DataGridView dgvDC;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_ConfigName;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_ConfigLevel;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_DcName;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_DcLevel;
        private System.Windows.Forms.Button cmdWizardLogFile;
        private System.Windows.Forms.Button cmdDCLogFile;
        #endregion
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        //Für Windows Form-Designer erforderlich
        //Das Bearbeiten ist mit dem Windows Form-Designer möglich.  
        //Das Bearbeiten mit dem Code-Editor ist nicht möglich.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmTracing));
            this.pnlMain = new System.Windows.Forms.Panel();
            this.gbxWizard = new System.Windows.Forms.GroupBox();
            this.cmdWizardLogFile = new System.Windows.Forms.Button();
            this.dgvConfig = new System.Windows.Forms.DataGridView();
            this.col_ConfigName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_ConfigLevel = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cmdWizardLogs = new System.Windows.Forms.Button();
            this.gbxDC = new System.Windows.Forms.GroupBox();
            this.cmdDCLogFile = new System.Windows.Forms.Button();
            this.dgvDC = new System.Windows.Forms.DataGridView();
            this.col_DcName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_DcLevel = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cmdDCLogs = new System.Windows.Forms.Button();
            this.cmdClose = new System.Windows.Forms.Button();
            this.cmdSave = new System.Windows.Forms.Button();
            this.pbxBanner = new System.Windows.Forms.PictureBox();
            this.cmdInstallLog = new System.Windows.Forms.Button();
            this.lblSubHeader = new System.Windows.Forms.Label();
            this.lblHeader = new System.Windows.Forms.Label();
            this.pnlMain.SuspendLayout();
            this.gbxWizard.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvConfig)).BeginInit();
            this.gbxDC.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDC)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxBanner)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlMain.Controls.Add(this.gbxWizard);
            this.pnlMain.Controls.Add(this.gbxDC);
            this.pnlMain.Name = "pnlMain";
            // 
            // gbxWizard
            // 
            resources.ApplyResources(this.gbxWizard, "gbxWizard");
            this.gbxWizard.Controls.Add(this.cmdWizardLogFile);
            this.gbxWizard.Controls.Add(this.dgvConfig);
            this.gbxWizard.Controls.Add(this.cmdWizardLogs);
            this.gbxWizard.ForeColor = System.Drawing.Color.Black;
            this.gbxWizard.Name = "gbxWizard";
            this.gbxWizard.TabStop = false;
            // 
            // cmdWizardLogFile
            // 
            resources.ApplyResources(this.cmdWizardLogFile, "cmdWizardLogFile");
            this.cmdWizardLogFile.Name = "cmdWizardLogFile";
            this.cmdWizardLogFile.UseVisualStyleBackColor = true;
            this.cmdWizardLogFile.Click += new System.EventHandler(this.cmdWizardLogFile_Click);
            // 
            // dgvConfig
            // 
            this.dgvConfig.AllowUserToAddRows = false;
            this.dgvConfig.AllowUserToDeleteRows = false;
            this.dgvConfig.AllowUserToResizeColumns = false;
            this.dgvConfig.AllowUserToResizeRows = false;
            this.dgvConfig.BackgroundColor = System.Drawing.Color.White;
            this.dgvConfig.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvConfig.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.col_ConfigName,
            this.col_ConfigLevel});
            resources.ApplyResources(this.dgvConfig, "dgvConfig");
            this.dgvConfig.MultiSelect = false;
            this.dgvConfig.Name = "dgvConfig";
            this.dgvConfig.RowHeadersVisible = false;
            this.dgvConfig.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dgvConfig.CellBeginEdit += new System.Windows.Forms.DataGridViewCellCancelEventHandler(this.dgvConfig_CellBeginEdit);
            this.dgvConfig.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvConfig_CellEndEdit);
            // 
            // col_ConfigName
            // 
            this.col_ConfigName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            resources.ApplyResources(this.col_ConfigName, "col_ConfigName");
            this.col_ConfigName.Name = "col_ConfigName";
            this.col_ConfigName.ReadOnly = true;
            // 
            // col_ConfigLevel
            // 
            resources.ApplyResources(this.col_ConfigLevel, "col_ConfigLevel");
            this.col_ConfigLevel.Name = "col_ConfigLevel";
            // 
            // cmdWizardLogs
            // 
            resources.ApplyResources(this.cmdWizardLogs, "cmdWizardLogs");
            this.cmdWizardLogs.Name = "cmdWizardLogs";
            this.cmdWizardLogs.UseVisualStyleBackColor = true;
            this.cmdWizardLogs.Click += new System.EventHandler(this.cmdWizardLogs_Click);
            // 
            // gbxDC
            // 
            this.gbxDC.Controls.Add(this.cmdDCLogFile);
            this.gbxDC.Controls.Add(this.dgvDC);
            this.gbxDC.Controls.Add(this.cmdDCLogs);
            resources.ApplyResources(this.gbxDC, "gbxDC");
            this.gbxDC.ForeColor = System.Drawing.Color.Black;
            this.gbxDC.Name = "gbxDC";
            this.gbxDC.TabStop = false;
            // 
            // cmdDCLogFile
            // 
            resources.ApplyResources(this.cmdDCLogFile, "cmdDCLogFile");
            this.cmdDCLogFile.Name = "cmdDCLogFile";
            this.cmdDCLogFile.UseVisualStyleBackColor = true;
            this.cmdDCLogFile.Click += new System.EventHandler(this.cmdDCLogFile_Click);
            // 
            // dgvDC
            // 
            this.dgvDC.AllowUserToAddRows = false;
            this.dgvDC.AllowUserToDeleteRows = false;
            this.dgvDC.AllowUserToResizeColumns = false;
            this.dgvDC.AllowUserToResizeRows = false;
            this.dgvDC.BackgroundColor = System.Drawing.Color.White;
            this.dgvDC.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvDC.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.col_DcName,
            this.col_DcLevel});
            resources.ApplyResources(this.dgvDC, "dgvDC");
            this.dgvDC.MultiSelect = false;
            this.dgvDC.Name = "dgvDC";
            this.dgvDC.RowHeadersVisible = false;
            this.dgvDC.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dgvDC.CellBeginEdit += new System.Windows.Forms.DataGridViewCellCancelEventHandler(this.dgvDC_CellBeginEdit);
            this.dgvDC.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvDC_CellEndEdit);
            // 
            // col_DcName
            // 
            this.col_DcName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            resources.ApplyResources(this.col_DcName, "col_DcName");
            this.col_DcName.Name = "col_DcName";
            this.col_DcName.ReadOnly = true;
            // 
            // col_DcLevel
            // 
            resources.ApplyResources(this.col_DcLevel, "col_DcLevel");
            this.col_DcLevel.Name = "col_DcLevel";
            // 
            // cmdDCLogs
            // 
            resources.ApplyResources(this.cmdDCLogs, "cmdDCLogs");
            this.cmdDCLogs.Name = "cmdDCLogs";
            this.cmdDCLogs.UseVisualStyleBackColor = true;
            this.cmdDCLogs.Click += new System.EventHandler(this.cmdDCLogs_Click);
            // 
            // cmdClose
            // 
            resources.ApplyResources(this.cmdClose, "cmdClose");
            this.cmdClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdClose.Name = "cmdClose";
            this.cmdClose.UseVisualStyleBackColor = true;
            this.cmdClose.Click += new System.EventHandler(this.cmdClose_Click);
            // 
            // cmdSave
            // 
            resources.ApplyResources(this.cmdSave, "cmdSave");
            this.cmdSave.Name = "cmdSave";
            this.cmdSave.UseVisualStyleBackColor = true;
            this.cmdSave.Click += new System.EventHandler(this.cmdSave_Click);
            // 
            // pbxBanner
            // 
            resources.ApplyResources(this.pbxBanner, "pbxBanner");
            this.pbxBanner.Name = "pbxBanner";
            this.pbxBanner.TabStop = false;
            // 
            // cmdInstallLog
            // 
            resources.ApplyResources(this.cmdInstallLog, "cmdInstallLog");
            this.cmdInstallLog.Name = "cmdInstallLog";
            this.cmdInstallLog.UseVisualStyleBackColor = true;
            this.cmdInstallLog.Click += new System.EventHandler(this.cmdInstallLog_Click);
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
            // frmTracing
            // 
            resources.ApplyResources(this, "$this");
            this.AcceptButton = this.cmdSave;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cmdClose;
            this.Controls.Add(this.lblSubHeader);
            this.Controls.Add(this.lblHeader);
            this.Controls.Add(this.cmdInstallLog);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.cmdClose);
            this.Controls.Add(this.cmdSave);
            this.Controls.Add(this.pbxBanner);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "frmTracing";
            this.Load += new System.EventHandler(this.frmTracing_Load);
            this.pnlMain.ResumeLayout(false);
            this.gbxWizard.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvConfig)).EndInit();
            this.gbxDC.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvDC)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxBanner)).EndInit();
            this.ResumeLayout(false);
        }
    }
}

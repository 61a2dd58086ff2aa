/*
 * Shows two sets of trace flags from WAConfigWizard.ConfigData.TraceSettings in two grids, lets
 * the user edit their levels, and opens log folders and log files. Load fills one grid row per
 * flag. Each level edit stores the cell's old text in _oldCellValue at CellBeginEdit, and
 * CellEditCheck writes that text back at CellEndEdit if the new value is rejected. Save rebuilds
 * both flag lists from the grid rows in order, then writes the two settings sets. The log buttons
 * each check that a path exists and show one shared missing-log message when it does not.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using IpPbx.WebAccess.Tools.Common;

namespace Wizard
{
    public partial class TracingForm : Form
    {
        /// <summary>
        /// Shared by both grids. It holds the level text from the start of the current edit so
        /// CellEditCheck can restore it, which works because only one cell is edited at a time.
        /// </summary>
        private string _oldCellValue = string.Empty;

        #region Construction

        public TracingForm()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it sets text on the controls that
            // InitializeComponent creates; the reverse order would reach null fields.
            TranslateForm();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Replaces the designer's resource texts with strings looked up by key. The name and level
        /// columns of both grids share keys, and so do the two show-logs buttons and the two
        /// show-log-file buttons.
        /// </summary>
        private void TranslateForm()
        {
            this.pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("tracetool");

            this.cmdClose.Text = WAConfigWizard.GetLanguageString("CMD_CLOSE");
            this.cmdSave.Text = WAConfigWizard.GetLanguageString("CMD_SAVE");
            this.cmdDCLogs.Text = WAConfigWizard.GetLanguageString("CMD_SHOW_LOGS");
            this.cmdDCLogFile.Text = WAConfigWizard.GetLanguageString("CMD_SHOW_LOG_FILE");
            this.cmdWizardLogs.Text = WAConfigWizard.GetLanguageString("CMD_SHOW_LOGS");
            this.cmdWizardLogFile.Text = WAConfigWizard.GetLanguageString("CMD_SHOW_LOG_FILE");
            this.cmdInstallLog.Text = WAConfigWizard.GetLanguageString("CMD_OPEN_INSTALL_LOG");

            this.col_DcName.HeaderText = WAConfigWizard.GetLanguageString("FRMTRACING_COL_NAME");
            this.col_DcLevel.HeaderText = WAConfigWizard.GetLanguageString("FRMTRACING_COL_LEVEL");
            this.col_ConfigName.HeaderText = WAConfigWizard.GetLanguageString("FRMTRACING_COL_NAME");
            this.col_ConfigLevel.HeaderText = WAConfigWizard.GetLanguageString("FRMTRACING_COL_LEVEL");

            this.gbxDC.Text = WAConfigWizard.GetLanguageString("FRMTRACING_GBXDC");
            this.gbxWizard.Text = WAConfigWizard.GetLanguageString("FRMTRACING_GBXWIZARD");
            this.lblHeader.Text = WAConfigWizard.GetLanguageString("FRMTRACING_HEADER");
            this.lblSubHeader.Text = WAConfigWizard.GetLanguageString("FRMTRACING_SUBHEADER");
            this.Text = WAConfigWizard.GetLanguageString("FRMTRACING_TITLE");
        }
        #endregion

        #region Event Handlers

        private void TracingForm_Load(object sender, EventArgs e)
        {
            // Rows.Add returns the index of the new row, which is then used to fill column 0 with
            // the flag name and column 1 with its value.
            int i = 0;
            foreach(TraceFlag tFlag in WAConfigWizard.ConfigData.TraceSettings.DataCollectorFlags)
            {
                i = this.dgvDC.Rows.Add();
                dgvDC.Rows[i].Cells[0].Value = (object)tFlag.Name;
                dgvDC.Rows[i].Cells[1].Value = (object)tFlag.Value;
            }

            foreach(TraceFlag tFlag in WAConfigWizard.ConfigData.TraceSettings.ConfigWizardFlags)
            {
                i = this.dgvConfig.Rows.Add();
                dgvConfig.Rows[i].Cells[0].Value = (object)tFlag.Name;
                dgvConfig.Rows[i].Cells[1].Value = (object)tFlag.Value;
            }
        }

        private void cmdSave_Click(object sender, EventArgs e)
        {
            // Each list is cleared and refilled from the grid rows in row order. Column 1 is
            // parsed with int.Parse, and values that got past CellEditCheck are within 1 to 4.
            WAConfigWizard.ConfigData.TraceSettings.DataCollectorFlags.Clear();
            for(int i = 0; i < dgvDC.Rows.Count; i++)
            {
                WAConfigWizard.ConfigData.TraceSettings.DataCollectorFlags.Add(
                    new TraceFlag(dgvDC.Rows[i].Cells[0].Value.ToString(),
                    int.Parse(dgvDC.Rows[i].Cells[1].Value.ToString())
                ));
            }

            WAConfigWizard.ConfigData.TraceSettings.ConfigWizardFlags.Clear();
            for(int i = 0; i < dgvConfig.Rows.Count; i++)
            {
                WAConfigWizard.ConfigData.TraceSettings.ConfigWizardFlags.Add(
                    new TraceFlag(dgvConfig.Rows[i].Cells[0].Value.ToString(),
                    int.Parse(dgvConfig.Rows[i].Cells[1].Value.ToString())
                ));
            }

            // Because of &&, the second write is skipped when the first returns false, and the
            // failure message is shown in either case.
            if(WAConfigWizard.ConfigData.writeDataCollectorTraceSettings() && 
               WAConfigWizard.ConfigData.writeConfigWizardTraceSettings())
            {
                MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_TRACECONFIG_SAVED"),
                    WAConfigWizard.GetLanguageString("MSG_TITLE_INFO"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_TRACECONFIG_SAVE_FAILED"),
                    WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

         
        }

        private void cmdDCLogs_Click(object sender, EventArgs e)
        {
            // Both show-logs buttons open the same Logs directory.
            OpenLogFileDirectory();
        }


        private void cmdWizardLogs_Click(object sender, EventArgs e)
        {
            OpenLogFileDirectory();
        }

        private void cmdInstallLog_Click(object sender, EventArgs e)
        {
            OpenInstallLogFile();
        }

        private void cmdDCLogFile_Click(object sender, EventArgs e)
        {
            // The * matches any text, so every .log file in the Logs directory whose name starts
            // with this prefix is a candidate.
            OpenLogFile(WAConfigWizard.ConfigData.Directories.Logs, "IpPbxDataCollector*.log");
        }

        private void cmdWizardLogFile_Click(object sender, EventArgs e)
        {
            OpenLogFile(WAConfigWizard.ConfigData.Directories.Logs, "WAConfigWizard*.log");
        }

        private void cmdClose_Click(object sender, EventArgs e)
        {
            // Ends the whole application, not just this form. Escape runs this same handler,
            // because the designer sets this button as the form's CancelButton.
            Application.Exit();
        }
        #endregion

        #region Private methods
        private void OpenLogFileDirectory()
        {

            // A missing directory shows the missing-log message and returns before explorer.exe is
            // started.
            if(Directory.Exists(WAConfigWizard.ConfigData.Directories.Logs) == false)
            {
              
                MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_LOG_FILE_MISSING"),
                    WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Process.Start("explorer.exe", WAConfigWizard.ConfigData.Directories.Logs);
        }

        private void OpenInstallLogFile()
        {
            const string installLogFileName = "install.log";
            // install.log is looked for directly under Directories.Root, not under Logs, and is
            // opened in Notepad.
            string installLogFilePath = Path.Combine(WAConfigWizard.ConfigData.Directories.Root, installLogFileName);

            if(File.Exists(installLogFilePath) == false)
            {

                MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_LOG_FILE_MISSING"),
                    WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Process.Start("notepad.exe", installLogFilePath);
        }

        private void OpenLogFile(string logDirectoryPath, string logFileFilterString)
        {

            // The existence check uses logDirectoryPath, but the listing is read from
            // Directories.Logs. Both callers pass that same path.
            if(Directory.Exists(logDirectoryPath) == false)
            {

                MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_LOG_FILE_MISSING"),
                    WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DirectoryInfo di = new DirectoryInfo(WAConfigWizard.ConfigData.Directories.Logs);
            FileInfo[] logFiles = di.GetFiles(logFileFilterString, SearchOption.TopDirectoryOnly);

            // No matching file shows the same missing-log message as a missing directory.
            if(logFiles.Length <= 0)
            {
                MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_LOG_FILE_MISSING"),
                    WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The comparison uses f2 before f1, so the sort is newest first. For example, files
            // created at 10:00 and 12:00 end up with the 12:00 file at index 0.
            Array.Sort<FileInfo>(logFiles, delegate(FileInfo f1, FileInfo f2)
                {
                    return f2.CreationTimeUtc.CompareTo(f1.CreationTimeUtc);
                });

            // Passes the full path of the newest match to explorer.exe.
            Process.Start("explorer.exe", logFiles[0].FullName);           
        }

        #endregion

        #region Events

        private void dgvDC_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            // The name columns are ReadOnly, so edits, and this capture, happen only on the level
            // column.
            _oldCellValue = dgvDC.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
        }

        private void dgvConfig_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            _oldCellValue = dgvConfig.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
        }

        private void dgvDC_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            CellEditCheck(sender, e);
        }

        private void dgvConfig_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            CellEditCheck(sender, e);
        }

        /// <summary>
        /// Accepts only whole numbers from 1 to 4. Anything else restores _oldCellValue and shows
        /// the invalid-value message. For example, 3 is kept, while 0 or 5 is reverted by the range
        /// branch.
        /// </summary>
        private void CellEditCheck(object sender, DataGridViewCellEventArgs e)
        {
            string retString = "";
            DataGridView dgv = (DataGridView)sender;

            try
            {                 
                // A null value, for example from a cleared cell, leaves retString empty, and it is
                // then judged by IsNumeric.
                if(dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value != null)
                {
                    retString = dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();                
                }

                if(IpPbxUtilities.IsNumeric(retString) == false)
                {
                    // Non-numeric text is sent to the catch block by throwing, so it shares the
                    // same revert-and-message path as any exception from int.Parse.
                    throw new ArgumentException();
                }
                else if(int.Parse(retString) <= 0 || int.Parse(retString) > 4)
                {
                    // reset to old cell value
                    dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = _oldCellValue;
                    MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_TRACECONFIG_INVALID_VALUE"), 
                        WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch(Exception)
            {
                // The cell text is put back before the message box opens, so the grid never keeps
                // an invalid level that Save's int.Parse would later read.
                dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = _oldCellValue;
                MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_TRACECONFIG_INVALID_VALUE"),
                    WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion
    }
}

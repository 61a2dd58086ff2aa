/*
 * Shows and edits the trace levels of two flag lists held in
 * WAConfigWizard.ConfigData.TraceSettings, and opens the log folder, the install log or the newest
 * matching log file. On load each TraceFlag becomes a grid row with its name in the first cell and
 * its level in the second. Before an edit, the cell's old text is stored in oldCellValue, and
 * CellEditCheck puts it back if the new text is not a whole number from 1 to 4. Save rebuilds both
 * lists from the grid rows and then calls the two write methods.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Wizard
{
    public partial class frmTracing : Form
    {
        /// <summary>
        /// The texts are set after InitializeComponent because ApplyResources there sets control
        /// texts too, and the localized strings must overwrite them.
        /// </summary>
        public frmTracing()
        {
            InitializeComponent();

            pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("tracetool");
            cmdClose.Text = Common.GetLanguageString("CMD_CLOSE");
            cmdSave.Text = Common.GetLanguageString("CMD_SAVE");
            cmdDCLogs.Text = Common.GetLanguageString("CMD_SHOW_LOGS");
            cmdDCLogFile.Text = Common.GetLanguageString("CMD_SHOW_LOG_FILE");
            cmdWizardLogs.Text = Common.GetLanguageString("CMD_SHOW_LOGS");
            cmdWizardLogFile.Text = Common.GetLanguageString("CMD_SHOW_LOG_FILE");
            cmdInstallLog.Text = Common.GetLanguageString("CMD_OPEN_INSTALL_LOG");
            col_DcName.HeaderText = Common.GetLanguageString("FRMTRACING_COL_NAME");
            col_DcLevel.HeaderText = Common.GetLanguageString("FRMTRACING_COL_LEVEL");
            col_ConfigName.HeaderText = Common.GetLanguageString("FRMTRACING_COL_NAME");
            col_ConfigLevel.HeaderText = Common.GetLanguageString("FRMTRACING_COL_LEVEL");
            gbxDC.Text = Common.GetLanguageString("FRMTRACING_GBXDC");
            gbxWizard.Text = Common.GetLanguageString("FRMTRACING_GBXWIZARD");
            lblHeader.Text = Common.GetLanguageString("FRMTRACING_HEADER");
            lblSubHeader.Text = Common.GetLanguageString("FRMTRACING_SUBHEADER");
            Text = Common.GetLanguageString("FRMTRACING_TITLE");
        }

        /// <summary>
        /// Shared by both grids: either CellBeginEdit handler sets it, and CellEditCheck reads it
        /// to roll back a rejected edit.
        /// </summary>
        private string oldCellValue = "";

        private void frmTracing_Load(object sender, EventArgs e)
        {
            int index = 0;
            foreach (TraceFlag tf in WAConfigWizard.ConfigData.TraceSettings.DataCollectorFlags)
            {
                // Rows.Add returns the new row's index; cells 0 and 1 follow the column order the
                // designer added, name then level.
                index = dgvDC.Rows.Add();
                dgvDC.Rows[index].Cells[0].Value = tf.Name;
                dgvDC.Rows[index].Cells[1].Value = tf.Value;
            }
            foreach (TraceFlag tf in WAConfigWizard.ConfigData.TraceSettings.ConfigWizardFlags)
            {
                index = dgvConfig.Rows.Add();
                dgvConfig.Rows[index].Cells[0].Value = tf.Name;
                dgvConfig.Rows[index].Cells[1].Value = tf.Value;
            }
        }

        private void cmdSave_Click(object sender, EventArgs e)
        {
            // The list is emptied and refilled from every grid row in display order, so the grid
            // alone decides its contents; int.Parse throws if a level cell does not hold an
            // integer.
            WAConfigWizard.ConfigData.TraceSettings.DataCollectorFlags.Clear();
            for(int i = 0; i < dgvDC.Rows.Count; i++)
            {
                WAConfigWizard.ConfigData.TraceSettings.DataCollectorFlags.Add(
                    new TraceFlag(dgvDC.Rows[i].Cells[0].Value.ToString(),
                    int.Parse(dgvDC.Rows[i].Cells[1].Value.ToString())));
            }
            WAConfigWizard.ConfigData.TraceSettings.ConfigWizardFlags.Clear();
            for (int i = 0; i < dgvConfig.Rows.Count; i++)
            {
                WAConfigWizard.ConfigData.TraceSettings.ConfigWizardFlags.Add(
                    new TraceFlag(dgvConfig.Rows[i].Cells[0].Value.ToString(),
                    int.Parse(dgvConfig.Rows[i].Cells[1].Value.ToString())));
            }

            // The && stops early: if the data collector write returns false, the config wizard
            // settings are not written and the error message is shown.
            if (WAConfigWizard.ConfigData.writeDataCollectorTraceSettings() && WAConfigWizard.ConfigData.writeConfigWizardTraceSettings())
            {
                MessageBox.Show(Common.GetLanguageString("MSG_TRACECONFIG_SAVED"), Common.GetLanguageString("MSG_TITLE_INFO"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(Common.GetLanguageString("MSG_TRACECONFIG_SAVE_FAILED"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void cmdDCLogs_Click(object sender, EventArgs e)
        {
            // Both grids' log buttons open the same Logs folder.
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
            // The pattern picks data collector logs, and OpenLogFile opens the newest one.
            OpenLogFile(WAConfigWizard.ConfigData.Directories.Logs, "IpPbxDataCollector*.log");
        }

        private void cmdWizardLogFile_Click(object sender, EventArgs e)
        {
            OpenLogFile(WAConfigWizard.ConfigData.Directories.Logs, "WAConfigWizard*.log");
        }

        private void cmdClose_Click(object sender, EventArgs e)
        {
            // This ends the whole application, not just this form; because cmdClose is also the
            // CancelButton, pressing Escape leads here as well.
            Application.Exit();
        }

        private void dgvDC_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            // Stores the text the cell had before editing so a rejected value can be restored.
            oldCellValue = dgvDC.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
        }

        private void dgvConfig_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            oldCellValue = dgvConfig.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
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
        /// Used by both grids; sender tells which grid to check. A null value leaves newCellValue
        /// empty, which is then checked like any other text.
        /// </summary>
        private void CellEditCheck(object sender, DataGridViewCellEventArgs e)
        {
            string newCellValue = "";
            DataGridView dgv = (DataGridView)sender;
            try
            {
                if (dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value != null)
                {
                    newCellValue = dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
                }
                if (!Common.IsNumeric(newCellValue, true))
                {
                    // Non-numeric text is sent into the catch block so it gets the same rollback
                    // and message as an out-of-range value.
                    throw new ArgumentException();
                }

                //Check if value is 1 to 4
                if (int.Parse(newCellValue) <= 0 || int.Parse(newCellValue) > 4)
                {
                    // The range is 1 to 4 inclusive: 3 is kept, while 0 or 5 puts back
                    // oldCellValue.
                    dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = oldCellValue;
                    MessageBox.Show(Common.GetLanguageString("MSG_TRACECONFIG_INVALID_VALUE"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception)
            {
                // Also reached when int.Parse fails, for example on a number too large for int.
                dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = oldCellValue;
                MessageBox.Show(Common.GetLanguageString("MSG_TRACECONFIG_INVALID_VALUE"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenLogFileDirectory()
        {
            if (!Directory.Exists(WAConfigWizard.ConfigData.Directories.Logs))
            {
                MessageBox.Show(Common.GetLanguageString("MSG_LOG_FILE_MISSING"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Opens Explorer on the Logs folder, but only after confirming the folder exists.
            Process.Start("explorer.exe", WAConfigWizard.ConfigData.Directories.Logs);
        }

        private void OpenInstallLogFile()
        {
            // install.log is looked up in the Root directory, not in Logs, and is opened in
            // Notepad.
            string installLogFilePath = Path.Combine(WAConfigWizard.ConfigData.Directories.Root, "install.log");
            if (!File.Exists(installLogFilePath))
            {
                MessageBox.Show(Common.GetLanguageString("MSG_LOG_FILE_MISSING"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Process.Start("notepad.exe", installLogFilePath);
        }

        private void OpenLogFile(string logDirectoryPath, string logFileFilterString)
        {
            if (!Directory.Exists(logDirectoryPath))
            {
                MessageBox.Show(Common.GetLanguageString("MSG_LOG_FILE_MISSING"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Both callers pass Directories.Logs, so the folder that was checked and the folder
            // that is listed are the same.
            DirectoryInfo dir = new DirectoryInfo(WAConfigWizard.ConfigData.Directories.Logs);
            FileInfo[] fileList = dir.GetFiles(logFileFilterString, SearchOption.TopDirectoryOnly);

            // An existing folder with no file matching the pattern gets the same missing-file
            // message.
            if (fileList.Length <= 0)
            {
                MessageBox.Show(Common.GetLanguageString("MSG_LOG_FILE_MISSING"), Common.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The comparison takes f2 before f1, which sorts newest first: of files created at
            // 09:00 and 10:00, the 10:00 one ends up at index 0.
            Array.Sort(fileList, delegate(FileInfo f1, FileInfo f2) { return f2.CreationTimeUtc.CompareTo(f1.CreationTimeUtc); });

            // Hands the newest file's full path to explorer.exe.
            Process.Start("explorer.exe", fileList[0].FullName);
        }
    }
}

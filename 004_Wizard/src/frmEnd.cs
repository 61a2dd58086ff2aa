/*
 * Final wizard page that applies the collected configuration and then ends the application. The
 * first Finish click runs ApplyConfiguration, which writes the DataCollector settings, the global
 * config items and the IIS configuration in that order, stopping at the first failure and showing
 * its own failure text. The changesApplied flag then makes the next Finish click exit the
 * application. The window position is shared with the other pages through
 * WAConfigWizard.CurrentWindowPosition, and the shared ShutdownInProgress flag stops FormClosing
 * from asking CloseApp again once the exit has started.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using IpPbxCDSSharedLib.Config;
using SWConfigDataSharedLib.Configuration;
using SWConfigDataSharedLib.Tracing;

namespace Wizard
{
    public partial class frmEnd : Form
    {
            private static STraceInfo log = new STraceInfo(new TraceSwitch("End", "End", "3"), 
                                                   typeof(frmEnd), true);
            public frmIIS      f_IIS;
            /// <summary>
            /// Must be assigned before Back is clicked, because cmdBack_Click shows this page
            /// without a null check.
            /// </summary>
            public frmMEM      f_MEM;
            /// <summary>
            /// Set before the writes start, so even a failed apply turns Finish into an exit button
            /// and the writes are never repeated.
            /// </summary>
            private bool changesApplied;
            
        public frmEnd()
        {
            InitializeComponent();
            pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("start");
            cmdFinish.Text = Common.GetLanguageString("CMD_FINISH");
            cmdBack.Text = Common.GetLanguageString("CMD_BACK");
            cmdCancel.Text = Common.GetLanguageString("CMD_CANCEL");
            cmdShowLogFile.Text = Common.GetLanguageString("CMD_SHOW_LOG_FILE");
            lblHeader.Text = Common.GetLanguageString("FRMEND_FINISH_HEADER");
            lblBottom.Text = Common.GetLanguageString("FRMEND_FINISH_BOTTOM");
            this.Text = Common.GetLanguageString("FORM_TITLE");
        }
        
        /// <summary>
        /// Saving the location lets the page shown next move itself to the same spot.
        /// </summary>
        private void cmdBack_Click(object sender, EventArgs e)
        {
            WAConfigWizard.CurrentWindowPosition = this.Location;
            f_MEM.Visible = true;
            this.Visible = false;
        }

        private void cmdFinish_Click(object sender, EventArgs e)
        {
            WAConfigWizard.CurrentWindowPosition = this.Location;
            // The button works in two steps: first click applies the configuration, second click
            // exits.
            if (this.changesApplied) {
                // The flag is set before Application.Exit so that frmEnd_FormClosing skips the
                // CloseApp prompt during this shutdown.
                if (!WAConfigWizard.ShutdownInProgress) {
                    log.TraceInfo("Finish", "Configuration completed. Good Bye and have a nice day :-)");
                    WAConfigWizard.ShutdownInProgress = true;
                    Application.Exit();
                }
            } else {
                this.ApplyConfiguration();
            }
        }

        private void cmdShowLogFile_Click(object sender, EventArgs e)
        {
            if (!Directory.Exists(WAConfigWizard.ConfigData.Directories.Logs)) {
                MessageBox.Show(Common.GetLanguageString("MSG_LOG_FILE_MISSING"), 
                                        Common.GetLanguageString("MSG_TITLE_ERROR"),
                                        MessageBoxButtons.OK, 
                                        MessageBoxIcon.Hand);

                return;
            }
            DirectoryInfo logDir = new DirectoryInfo(WAConfigWizard.ConfigData.Directories.Logs);
            FileInfo[] logfiles = logDir.GetFiles("WAConfigWizard*.log", SearchOption.TopDirectoryOnly);
            if (logfiles.Length <= 0) {
                MessageBox.Show(Common.GetLanguageString("MSG_LOG_FILE_MISSING"), 
                                        Common.GetLanguageString("MSG_TITLE_ERROR"),
                                        MessageBoxButtons.OK, 
                                        MessageBoxIcon.Hand);
                return;
            }
            // Comparing f2 to f1 sorts by creation time, newest first, so logfiles[0] is the most
            // recently created log.
            Array.Sort<FileInfo>(logfiles, new Comparison<FileInfo>(
                delegate(FileInfo f1, FileInfo f2)
                {
                    return f2.CreationTimeUtc.CompareTo(f1.CreationTimeUtc);
                }));
            System.Diagnostics.Process.Start("explorer.exe", logfiles[0].FullName);
        }

        /// <summary>
        /// Closing by the title bar or Cancel asks CloseApp, and a false result keeps the form
        /// open.
        /// </summary>
        private void frmEnd_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!WAConfigWizard.ShutdownInProgress) {
                if (!WAConfigWizard.CloseApp()) {
                    e.Cancel = true;
                }
            }
        }

        private void frmEnd_VisibleChanged(object sender, EventArgs e)
        {
            // An empty point means no page has saved a position yet, so the designer location is
            // kept.
            if (!WAConfigWizard.CurrentWindowPosition.IsEmpty) {
                this.Location = WAConfigWizard.CurrentWindowPosition;
            }
        }
        
        private void ApplyConfiguration()
        {
            log.TraceInfo("ApplyConfiguration", "()");
            // Back, Cancel and Finish are disabled so the user cannot start another action while
            // the writes block the UI thread.
            cmdBack.Enabled   = false;
            cmdCancel.Enabled = false;
            cmdFinish.Enabled = false;
            this.changesApplied = true;
            this.lblBottom.Text = Common.GetLanguageString("FRMEND_LBL_SAVING");
            // Lets the form repaint the saving text before the writes block the UI thread.
            Application.DoEvents();
            try {
                // Each failed step sets its own failure text and then throws, so the later steps
                // are skipped.
                if (!WAConfigWizard.ConfigData.writeDCSettings()) {
                    this.lblFailureDetails.Text = Common.GetLanguageString("FRMEND_FAILURE_DCCONFIG");
                    throw new Exception("Configuration failed. DataCollector settings could not be saved.");
                }
                if (!WAConfigWizard.WriteWebAccessGlobalConfigItems()) {
                    this.lblFailureDetails.Text = Common.GetLanguageString("FRMEND_FAILURE_GLOBALCONFIG");
                    throw new Exception("Configuration failed. Global Config Items could not be added.");
                }
                if (!WAConfigWizard.ConfigureIIS()) {
                    this.lblFailureDetails.Text = Common.GetLanguageString("FRMEND_FAILURE_IIS");
                    throw new Exception("IIS Configuration failed.");
                }
                this.lblHeader.Text = Common.GetLanguageString("FRMEND_EXIT_HEADER_SUCCESS");
            } catch (Exception ex) {
                log.TraceException(ex);
                this.lblHeader.Text = Common.GetLanguageString("FRMEND_EXIT_HEADER_FAILURE");
                // Appends the hint to the step-specific text that was set just before the throw.
                this.lblFailureDetails.Text += " " + Common.GetLanguageString("FRMEND_FAILURE_HINT"); 
                this.lblFailureDetails.Visible = true;
                this.cmdShowLogFile.Visible = true;
            }
            // Runs after success and after failure alike. Only Finish is enabled again, now as the
            // exit button, and Back and Cancel stay disabled.
            this.cmdFinish.Text = Common.GetLanguageString("CMD_EXIT");
            this.lblBottom.Text = Common.GetLanguageString("FRMEND_EXIT_BOTTOM");
            cmdFinish.Enabled   = true;
        }
        
    }
}

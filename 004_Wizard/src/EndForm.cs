/*
 * The wizard's last page shows localized texts, and the first Finish click writes the collected
 * settings in three steps: data collector settings, global config items, then IIS. The
 * changesApplied flag separates that first click from the second one, which exits the application.
 * ApplyConfiguration disables every button before the work and re-enables only Finish, relabelled
 * Exit, afterwards. On failure it shows the failing step's text plus a hint, and a button that
 * opens the newest wizard log. Closing the window goes through CloseApp, whose result can cancel
 * the close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace Wizard
{
    /// <summary>
    /// Summary description for EndForm.
    /// </summary>
    public class EndForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Becomes true as soon as ApplyConfiguration starts, before any write. Even a failed apply
        /// therefore makes the next Finish click exit instead of retrying.
        /// </summary>
        private bool changesApplied = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button cmdFinish;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdBack;
        private System.Windows.Forms.Label lblBottom;
        private System.Windows.Forms.Label lblHeader;
        private System.Windows.Forms.PictureBox pbxBanner;
        private System.Windows.Forms.Label lblFailureDetails;
        private System.Windows.Forms.Button cmdShowLogFile;

        /// <summary>
        /// Constructor
        /// </summary>
        public EndForm()
        {
            InitializeComponent();

            // Must follow InitializeComponent, because it sets texts and the banner on controls
            // created there.
            TranslateForm();

        }

        /// <summary>
        /// Renders form text in the specified languge
        /// </summary>
        private void TranslateForm()
        {                        

            WAConfigWizard.Log.TraceVerbose("TranslateForm", "()");
            pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("start");

            cmdFinish.Text  = WAConfigWizard.GetLanguageString("CMD_FINISH");
            cmdBack.Text    = WAConfigWizard.GetLanguageString("CMD_BACK");           
            cmdCancel.Text = WAConfigWizard.GetLanguageString("CMD_CANCEL");

            cmdShowLogFile.Text = WAConfigWizard.GetLanguageString("CMD_SHOW_LOG_FILE");
                    
            lblHeader.Text  = WAConfigWizard.GetLanguageString("FRMEND_FINISH_HEADER");
            lblBottom.Text  = WAConfigWizard.GetLanguageString("FRMEND_FINISH_BOTTOM");

            this.Text = WAConfigWizard.GetLanguageString("FORM_TITLE");            

        }


        /// <summary>
        /// Switches back to the last form
        /// </summary>
        private void cmdBack_Click(object sender, System.EventArgs e)
        {            
            WAConfigWizard.ShowLastForm();
        }

        /// <summary>
        /// Finishes the wizard and applied the new configuration changes
        /// </summary>
        private void cmdFinish_Click(object sender, System.EventArgs e)
        {
            // First click applies, second click exits. The button's label is switched to Exit in
            // between.
            if (changesApplied)
            {
                // The flag is set before Application.Exit, so a repeated click after shutdown has
                // begun does nothing.
                if (!WAConfigWizard.ShutdownInProgress)
                {
                    WAConfigWizard.Log.TraceInfo("Finish", "Configuration completed");
                    WAConfigWizard.ShutdownInProgress = true;
                    Application.Exit();
                }
            }
            else
            {
                WAConfigWizard.Log.TraceInfo("Finish", "Applying configuration...");
                ApplyConfiguration();
            }
        }

        /// <summary>
        /// Closes the Wizard
        /// </summary>
        private void cmdCancel_Click(object sender, System.EventArgs e)
        {
            WAConfigWizard.CloseApp();
        }

        private void cmdShowLogFile_Click(object sender, System.EventArgs e)
        {
            ShowLogFile();
        }

        /// <summary>
        /// Closes the form
        /// </summary>
        private void EndForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When CloseApp returns false, the close is cancelled and the form stays open.
            if (!WAConfigWizard.CloseApp())
            {
                e.Cancel = true;
            }
        }


        /// <summary>
        /// Applies the configuration written in the UserSettings
        /// </summary>
        private void ApplyConfiguration()
        {
            WAConfigWizard.Log.TraceVerbose("ApplyConfiguration", "()");

            // Buttons are disabled and the flag is set before the slow work, so no second click
            // can start another apply.
            this.cmdBack.Enabled = false;
            this.cmdCancel.Enabled = false;
            this.cmdFinish.Enabled = false;
            changesApplied = true;

            this.lblBottom.Text = WAConfigWizard.GetLanguageString("FRMEND_LBL_SAVING");
            // Processes pending messages so the "saving" text is painted before the blocking calls
            // run on the UI thread.
            Application.DoEvents();

            // Steps run in order and stop at the first failure. Each failed step sets its own
            // detail text and then throws, so the catch block appends the hint to that text. If a
            // step throws by itself, the hint is appended to whatever the label already held.
            try
            {

                //Configuration via DotNET-Configuration                
                if (! WAConfigWizard.ConfigData.writeDCSettings())
                {

                    lblFailureDetails.Text = WAConfigWizard.GetLanguageString("FRMEND_FAILURE_DCCONFIG");
                    throw new Exception("Configuration failed. DataCollector settings could not be saved.");
                }

                //Configure Database and SessionStore parameters
                if (!WAConfigWizard.WriteWebAccessGlobalConfigItems())
                {
                    lblFailureDetails.Text = WAConfigWizard.GetLanguageString("FRMEND_FAILURE_GLOBALCONFIG");
                    throw new Exception("Configuration failed. Global Config Items could not be added.");
                }

                //IIS 
                if (! WAConfigWizard.ConfigureIIS())
                {
                    lblFailureDetails.Text = WAConfigWizard.GetLanguageString("FRMEND_FAILURE_IIS");
                    throw new Exception("IIS Configuration failed.");
                }

                // Ok (hopefully) so let's go one
                lblHeader.Text = WAConfigWizard.GetLanguageString("FRMEND_EXIT_HEADER_SUCCESS");
            }
            catch (Exception exc)
            {
                WAConfigWizard.Log.TraceException(exc);
                // Sorry dude, we failed
                lblHeader.Text = WAConfigWizard.GetLanguageString("FRMEND_EXIT_HEADER_FAILURE");
                // Appends rather than replaces: the step's failure text is followed by a space and
                // then the hint.
                lblFailureDetails.Text += " " + WAConfigWizard.GetLanguageString("FRMEND_FAILURE_HINT");
                lblFailureDetails.Visible = true;
                cmdShowLogFile.Visible = true;
            }

            // Runs after success and failure alike. Finish becomes Exit and is re-enabled, while
            // Back and Cancel stay disabled.
            this.cmdFinish.Text = WAConfigWizard.GetLanguageString("CMD_EXIT");
            lblBottom.Text = WAConfigWizard.GetLanguageString("FRMEND_EXIT_BOTTOM");
            this.cmdFinish.Enabled = true;
            this.cmdCancel.Enabled = false;
        }


        /// <summary>
        /// Shows the newest wizard log file
        /// </summary>
        private void ShowLogFile()
        {
            WAConfigWizard.Log.TraceVerbose("ShowLogFile", "()");
            FileInfo[] glob;
            DirectoryInfo LogFilePath;

            // A missing directory and a directory with no matching log file both show the same
            // error box.
            if (!Directory.Exists(WAConfigWizard.ConfigData.Directories.Logs))
            {
                MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_LOG_FILE_MISSING"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"),
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            
            LogFilePath = new DirectoryInfo(WAConfigWizard.ConfigData.Directories.Logs);
            glob = LogFilePath.GetFiles("WAConfigWizard*.log", SearchOption.TopDirectoryOnly);
           if (glob.Length<=0)
            {
                MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_LOG_FILE_MISSING"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"),
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Comparing f2 to f1 sorts by creation time with the newest first. For logs created at
            // 10:00 and 11:00, the 11:00 file lands in glob[0].
            Array.Sort(glob, ((System.IO.FileInfo f1, System.IO.FileInfo f2) => f2.CreationTimeUtc.CompareTo(f1.CreationTimeUtc) ));
            // Hands the newest log's full path to explorer.exe, which opens it with the program
            // associated with .log files.
            System.Diagnostics.Process.Start("explorer.exe",  glob[0].FullName);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit dispose, not when called from a
            // finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and sets Finish as AcceptButton and Cancel as CancelButton, so Enter
        /// and Escape trigger them. The failure label and log button stay hidden until the catch
        /// block in ApplyConfiguration makes them visible.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EndForm));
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
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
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
            // EndForm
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
            this.Name = "EndForm";
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EndForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pbxBanner)).EndInit();
            this.ResumeLayout(false);
        }
    }
}

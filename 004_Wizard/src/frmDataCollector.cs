using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using IpPbxCDSSharedLib;
using IpPbxCDSSharedLib.Config;
using SWConfigDataSharedLib.Configuration;
using SWConfigDataSharedLib.Tracing;

namespace Wizard
{
    public partial class frmDataCollector : Form
    {
        /// <summary>
        /// This form and the edit and advanced forms are created lazily, then hidden and shown
        /// again instead of being rebuilt.
        /// </summary>
        private frmCCM               f_frmCCM;
        private frmServerEdit        f_frmServerEdit;
        private frmServerAdvanced    f_ServerAdvanced;
        public frmStart              f_Start;

        /// <summary>
        /// Page that lists the data collector's server logins. Its grid rows mirror
        /// DCSettings.Logins by index.
        /// </summary>
        public frmDataCollector()
        {
            InitializeComponent();
            pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("banner");

            colName.HeaderText    = Common.GetLanguageString("FRMDATACOLLECTOR_COL_NAME");
            colAddress.HeaderText = Common.GetLanguageString("FRMDATACOLLECTOR_COL_ADDRESS");

            cmdAdd.Text = Common.GetLanguageString("CMD_ADD");

            cmdEdit.Text = Common.GetLanguageString("CMD_EDIT");

            cmdRemove.Text = Common.GetLanguageString("CMD_REMOVE");

            cmdNext.Text = Common.GetLanguageString("CMD_NEXT");

            cmdBack.Text = Common.GetLanguageString("CMD_BACK");

            cmdCancel.Text = Common.GetLanguageString("CMD_CANCEL");

            cmdAdvanced.Text = Common.GetLanguageString("CMD_ADVANCED");

            lblHeader.Text = Common.GetLanguageString("FRMDATACOLLECTOR_HEADER");

            lblSubHeader.Text = Common.GetLanguageString("FRMDATACOLLECTOR_SUBHEADER");

            this.Text = Common.GetLanguageString("FORM_TITLE");
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            if (!WAConfigWizard.ShutdownInProgress) {
                WAConfigWizard.CloseApp();
            }
        }

        private void cmdNext_Click(object sender, EventArgs e)
        {
            // Update window position
            WAConfigWizard.CurrentWindowPosition = this.Location;
            // Holding Shift skips the check that requires the PBX phonebook load to be enabled.
            if (ModifierKeys != Keys.Shift && !WAConfigWizard.ConfigData.IsLoadPBXPhonebookEnabled()) {
                    MessageBox.Show(this,
                                            Common.GetLanguageString("MSG_LOAD_PBXPHONEBOOK_MISSING"), 
                                            Common.GetLanguageString("MSG_TITLE_ERROR"),
                                            MessageBoxButtons.OK, 
                                            MessageBoxIcon.Hand);
                return;
            }

            // Fetches the web access URL off the UI thread while the next page is shown. The lock
            // is taken on the URL object that the worker then replaces, so a later locker locks on
            // the new value.
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += new DoWorkEventHandler(bgWorker_DoWork);
            bgWorker.RunWorkerAsync();

            if (f_frmCCM == null) {
                f_frmCCM = new frmCCM();
                f_frmCCM.f_DataCollector = this;
                f_frmCCM.Show();
                this.Visible = false;
            } else {
                f_frmCCM.Visible = true;
                this.Visible = false;
            }
        }

        private void cmdBack_Click(object sender, EventArgs e)
        {
            // Update window position
            WAConfigWizard.CurrentWindowPosition = this.Location;
            this.f_Start.Visible = true;
            this.Visible = false;
        }

        private void frmDataCollector_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!WAConfigWizard.ShutdownInProgress) {
                if (!WAConfigWizard.CloseApp()) {
                    e.Cancel = true;
                }
            }
        }
        
        private void cmdAdd_Click(object sender, EventArgs e)
        {
            // The edit form is recreated if it was closed. resetForm(true) is passed only when the
            // list is empty, otherwise false.
            if (this.f_frmServerEdit == null || this.f_frmServerEdit.IsDisposed) {
                this.f_frmServerEdit = new frmServerEdit();
                this.f_frmServerEdit.f_DataCollector = this;
                if (dgvServer.RowCount == 0) {
                    this.f_frmServerEdit.resetForm(true);
                } else {
                    this.f_frmServerEdit.resetForm(false);
                }
                this.f_frmServerEdit.Show();
                this.Visible = false;
            } else {
                if (this.dgvServer.RowCount == 0) {
                    this.f_frmServerEdit.resetForm(true);
                } else {
                    this.f_frmServerEdit.resetForm(false);
                }
                this.f_frmServerEdit.Visible = true;
                this.Visible = false;
            }
        }

        /// <summary>
        /// Removes the grid row and the login at the same index. This relies on both lists staying
        /// in the same order. Delete only marks the DataRow, and the grid row is gone immediately.
        /// When the last row goes, Edit, Next and Remove are disabled.
        /// </summary>
        private void cmdRemove_Click(object sender, EventArgs e)
        {
            int selRowIdx = this.dgvServer.CurrentCellAddress.Y;
            
            this.dgvServer.Rows.RemoveAt(selRowIdx);
            
            WAConfigWizard.ConfigData.DCSettings.Logins.Rows[selRowIdx].Delete();
            
            if (this.dgvServer.Rows.Count == 0) {
                this.cmdEdit.Enabled   = false;
                this.cmdNext.Enabled   = false;
                this.cmdRemove.Enabled = false;
            }
        }

        private void cmdEdit_Click(object sender, EventArgs e)
        {
            editServer();
        }
        
        private void dgvServer_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (this.dgvServer.Rows.Count > 0) {
                editServer();
            }
        }        

        private void frmDataCollector_Load(object sender, EventArgs e)
        {
            loadServers();
        }

        /// <summary>
        /// Rebuilds the grid from DCSettings.Logins, with column 0 holding the name and column 1
        /// the address. Buttons are only enabled here, never disabled, so an empty list leaves
        /// their state unchanged.
        /// </summary>
        public void loadServers()
        {
            int row = 0;

            this.dgvServer.Rows.Clear();

            if (WAConfigWizard.ConfigData.DCSettings.Logins.Count != 0) {
                foreach (Settings.LoginsRow login in WAConfigWizard.ConfigData.DCSettings.Logins) {
                    row = this.dgvServer.Rows.Add();
                    this.dgvServer.Rows[row].Cells[0].Value = login.Name;
                    this.dgvServer.Rows[row].Cells[1].Value = login.ServerAddress;
                }

                this.cmdEdit.Enabled = true;
                this.cmdRemove.Enabled = true;
                this.cmdNext.Enabled = true;
            }
        }
   
        /// <summary>
        /// The current cell's row index is passed to fillForm as the login index. This assumes the
        /// grid and Logins keep the same order.
        /// </summary>
        private void editServer()
        {
            if (this.f_frmServerEdit == null || this.f_frmServerEdit.IsDisposed) {
                this.f_frmServerEdit = new frmServerEdit();
                this.f_frmServerEdit.f_DataCollector = this;
                this.f_frmServerEdit.resetForm(false);
                this.f_frmServerEdit.fillForm(this.dgvServer.CurrentCellAddress.Y);
                this.f_frmServerEdit.Show();
                this.Visible = false;
            } else {
                this.f_frmServerEdit.resetForm(false);
                this.f_frmServerEdit.fillForm(this.dgvServer.CurrentCellAddress.Y);
                this.f_frmServerEdit.Visible = true;
                this.Visible = false;
            }
        }

        private void cmdAdvanced_Click(object sender, EventArgs e)
        {
            // Shift+Advanced acts as Next, including the phonebook check.
            if(ModifierKeys == Keys.Shift) {
                    cmdNext_Click(null, null);
                    return;
            }
                
            if (this.f_ServerAdvanced == null) {
                this.Visible = false;
                this.f_ServerAdvanced = new frmServerAdvanced();
                this.f_ServerAdvanced.f_DataCollector = this;
                this.f_ServerAdvanced.resetForm();
                this.f_ServerAdvanced.fillForm();
                this.f_ServerAdvanced.Show();
            } else {
                this.Visible = false;
                this.f_ServerAdvanced.resetForm();
                this.f_ServerAdvanced.fillForm();
                this.f_ServerAdvanced.Visible = true;
            }
        }

        private void frmDataCollector_VisibleChanged(object sender, EventArgs e)
        {
            if (!WAConfigWizard.CurrentWindowPosition.IsEmpty) {
                this.Location = WAConfigWizard.CurrentWindowPosition;
            }
        }

        /// <summary>
        /// Runs on a BackgroundWorker thread.
        /// </summary>
        private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            lock (WAConfigWizard.ConfigData.IpPbxWebAccessUrl) {
                WAConfigWizard.ConfigData.IpPbxWebAccessUrl = WAConfigWizard.GetWebAccessUrl();
            }
        }
    }
}

/*
 * Shows the wizard page that lists the configured PBX servers; on load the grid is rebuilt from
 * ConfigData.DCSettings.Logins, and each grid row is tied to a login by position. Add and Edit
 * hand an index to WAConfigWizard.ShowIpPbxServerForm, Remove deletes the grid row and the login
 * at the same index, and Advanced opens the advanced form. Next refuses to continue when
 * IsLoadPBXPhonebookEnabled returns false, unless Shift is held. Otherwise it starts a background
 * worker that stores GetWebAccessUrl's result in ConfigData, then shows the next form without
 * waiting. Cancel and closing the window both go through CloseApp, which is skipped once
 * ShutdownInProgress is set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using IpPbx.WebAccess.Tools.Common;
using SWConfigDataSharedLib.Tracing;

namespace Wizard
{
    public partial class ServiceConfigForm : Form
    {
        public ServiceConfigForm()
        {
            // TranslateForm sets text on controls that InitializeComponent creates, so it must run
            // after it.
            InitializeComponent();
            TranslateForm();
        }

        private void TranslateForm()
        {
            // The banner image and every caption come from WAConfigWizard's resources by key.
            pbxBanner.Image = (Image)WAConfigWizard.ResManager.GetObject("banner");

            colName.HeaderText    = WAConfigWizard.GetLanguageString("FRMSERVICECONFIG_COL_NAME");
            colAddress.HeaderText = WAConfigWizard.GetLanguageString("FRMSERVICECONFIG_COL_ADDRESS");

            cmdAdd.Text = WAConfigWizard.GetLanguageString("CMD_ADD");

            cmdEdit.Text = WAConfigWizard.GetLanguageString("CMD_EDIT");

            cmdRemove.Text = WAConfigWizard.GetLanguageString("CMD_REMOVE");

            cmdNext.Text = WAConfigWizard.GetLanguageString("CMD_NEXT");

            cmdBack.Text = WAConfigWizard.GetLanguageString("CMD_BACK");

            cmdCancel.Text = WAConfigWizard.GetLanguageString("CMD_CANCEL");

            cmdAdvanced.Text = WAConfigWizard.GetLanguageString("CMD_ADVANCED");

            lblHeader.Text = WAConfigWizard.GetLanguageString("FRMSERVICECONFIG_HEADER");

            lblSubHeader.Text = WAConfigWizard.GetLanguageString("FRMSERVICECONFIG_SUBHEADER");

            this.Text = WAConfigWizard.GetLanguageString("FORM_TITLE");
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // While ShutdownInProgress is set, Cancel does nothing, so CloseApp is not entered a
            // second time.
            if (!WAConfigWizard.ShutdownInProgress) {
                WAConfigWizard.CloseApp();
            }
        }

        private void cmdNext_Click(object sender, EventArgs e)
        {
            // Only Shift alone bypasses the check; Shift together with Ctrl or Alt does not equal
            // Keys.Shift, so the check still runs.
            if (ModifierKeys != Keys.Shift && !WAConfigWizard.ConfigData.IsLoadPBXPhonebookEnabled()) {
                    MessageBox.Show(this,
                                            WAConfigWizard.GetLanguageString("MSG_LOAD_PBXPHONEBOOK_MISSING"), 
                                            WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"),
                                            MessageBoxButtons.OK, 
                                            MessageBoxIcon.Hand);
                return;
            }

            // A fresh worker is made on each click, with no completion handler; ShowNextForm below
            // runs at once and does not wait for the URL.
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += new DoWorkEventHandler(bgWorker_DoWork);
            bgWorker.RunWorkerAsync();

            WAConfigWizard.ShowNextForm();
        }

        private void cmdBack_Click(object sender, EventArgs e)
        {
            WAConfigWizard.ShowLastForm();
        }

        private void ServiceConfigForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!WAConfigWizard.ShutdownInProgress) {
                // When CloseApp returns false the close is cancelled and the window stays open;
                // during shutdown the close goes through untouched.
                if (!WAConfigWizard.CloseApp()) {
                    e.Cancel = true;
                }
            }
        }
        
        private void cmdAdd_Click(object sender, EventArgs e)
        {
            // Phonebook loading is preset only when the list is empty.
            WAConfigWizard.ShowIpPbxServerForm(-1, this.dgvServer.RowCount == 0);
        }

        /// <summary>
        /// Removes the grid row and the login at the same index. This relies on both lists staying
        /// in the same order. Both the DataRow and the grid row are gone immediately.
        /// When the last row goes, Edit, Next and Remove are disabled.
        /// </summary>
        private void cmdRemove_Click(object sender, EventArgs e)
        {
            // CurrentCellAddress.Y is the row of the current cell, and it also serves as the index
            // into Logins.
            int selRowIdx = this.dgvServer.CurrentCellAddress.Y;
            
            this.dgvServer.Rows.RemoveAt(selRowIdx);
            
            WAConfigWizard.ConfigData.DCSettings.Logins.Rows.RemoveAt(selRowIdx);
            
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

        private void ServiceConfigForm_Load(object sender, EventArgs e)
        {
            LoadDialogData();
        }

        public void LoadDialogData()
        {
            int row = 0;

            this.dgvServer.Rows.Clear();

            // Buttons are only ever enabled here, never disabled, so with no logins they keep
            // whatever state they had before.
            if (WAConfigWizard.ConfigData.DCSettings.Logins.Count != 0) {
                foreach (Settings.LoginsRow login in WAConfigWizard.ConfigData.DCSettings.Logins) {
                    // Rows.Add() returns the new row's index; with two logins it yields 0 and then
                    // 1, matching their positions in Logins, which editServer and cmdRemove_Click
                    // rely on.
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
        /// The current cell's row index is passed to the server form as the login index. This
        /// assumes the grid and Logins keep the same order.
        /// </summary>
        private void editServer()
        {
            // Passes false as the second argument, where cmdAdd_Click passes whether the grid is
            // empty.
            WAConfigWizard.ShowIpPbxServerForm(this.dgvServer.CurrentCellAddress.Y, false);
        }

        private void cmdAdvanced_Click(object sender, EventArgs e)
        {
            // Shift+Advanced acts as Next; because Shift is still held inside cmdNext_Click, the
            // phonebook check is skipped as well.
            if(ModifierKeys == Keys.Shift) {
                    cmdNext_Click(null, null);
                    return;
            }
                
            WAConfigWizard.ShowServiceAdvancedForm();
        }

        private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker's thread rather than the UI thread; the stored URL is replaced by
            // the result of GetWebAccessUrl.
            lock (WAConfigWizard.ConfigData.IpPbxWebAccessUrl) {
                WAConfigWizard.ConfigData.IpPbxWebAccessUrl = WAConfigWizard.GetWebAccessUrl();
            }
        }
    }
}

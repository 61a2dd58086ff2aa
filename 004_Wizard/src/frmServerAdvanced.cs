/*
 * An editor for two single-column lists, filters and exclusions, kept in
 * WAConfigWizard.ConfigData.DCSettings. fillForm copies the table rows into the two grids and
 * resetForm empties them; because fillForm only appends, calling it twice without resetForm
 * duplicates rows. Grid edits reach the settings only through OK. OK drops blank, "#" and
 * duplicate rows, rewrites both tables, derives the usage flags in General[0] and shows
 * f_DataCollector again. Cancel and closing the window return to that page without saving.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Wizard
{
    public class frmServerAdvanced : Form
    {
        #region Fields
        /// <summary>
        /// The page to return to; OK, Cancel and closing all dereference it, so it must be assigned
        /// before this form is shown.
        /// </summary>
        public frmDataCollector f_DataCollector;

        private IContainer components;
        private GroupBox gbxExclusions;
        private DataGridView dgvExclusions;
        private Panel pnlMain;
        private Button cmdCancel;
        private Button cmdOK;
        private ContextMenuStrip ctmFilter;
        private ToolStripMenuItem ctiFilterRemove;
        private ContextMenuStrip ctmExclusions;
        private ToolStripMenuItem ctiExclusionRemove;
        private GroupBox groupBox1;
        private Label lblHelp;
        private GroupBox gbxFilter;
        private DataGridView dgvFilter;
        private DataGridViewTextBoxColumn colExclusionsValue;
        private DataGridViewTextBoxColumn colFiltersValue;
        #endregion Fields

        #region Constructor
        public frmServerAdvanced()
        {
            InitializeComponent();

            cmdOK.Text = Common.GetLanguageString("CMD_OK");
            cmdCancel.Text = Common.GetLanguageString("CMD_CANCEL");
            gbxFilter.Text = Common.GetLanguageString("FRMSRVADV_GBX_FILTERS");
            gbxExclusions.Text = Common.GetLanguageString("FRMSRVADV_GBX_EXCLUSIONS");
            colFiltersValue.HeaderText = Common.GetLanguageString("FRMSRVADV_DGV_VALUES");
            ctiFilterRemove.Text = Common.GetLanguageString("CMD_REMOVE");
            colExclusionsValue.HeaderText = Common.GetLanguageString("FRMSRVADV_DGV_VALUES");
            ctiExclusionRemove.Text = Common.GetLanguageString("CMD_REMOVE");
            lblHelp.Text = Common.GetLanguageString("FRMSRVADV_HELP");
            Text = Common.GetLanguageString("FRMSRVADV_TITLE");
        }
        #endregion Constructor

        #region Events
        private void cmdOK_Click(object sender, EventArgs e)
        {
            // The loops start at RowCount - 2 because the grid's last row is the empty new-row
            // placeholder. A row is removed if it is empty or "#", or if an earlier row holds the
            // same text, so the first occurrence wins. Example: a, b, a plus the placeholder gives
            // RowCount 4; i starts at 2, and the "a" at row 2 matches row 0 and is removed,
            // leaving a, b.
            WAConfigWizard.CurrentWindowPosition = Location;
            // remove invalid rows and remove duplications
            for (int i = dgvExclusions.RowCount - 2; i >= 0; i--)
            {
                if ((dgvExclusions.Rows[i].Cells[0].Value == null) || (dgvExclusions.Rows[i].Cells[0].Value.ToString() == "#"))
                {
                    dgvExclusions.Rows.RemoveAt(i);
                }
                else
                {
                    for (int j = i - 1; j >= 0; j--)
                    {
                        if ((dgvExclusions.Rows[j].Cells[0].Value != null) && (dgvExclusions.Rows[i].Cells[0].Value != null) && (dgvExclusions.Rows[i].Cells[0].Value.ToString() == dgvExclusions.Rows[j].Cells[0].Value.ToString()))
                        {
                            dgvExclusions.Rows.RemoveAt(i);
                        }
                    }
                }
            }
            for (int i = dgvFilter.RowCount - 2; i >= 0; i--)
            {
                if ((dgvFilter.Rows[i].Cells[0].Value == null) || (dgvFilter.Rows[i].Cells[0].Value.ToString() == "#"))
                {
                    dgvFilter.Rows.RemoveAt(i);
                }
                else
                {
                    for (int j = i - 1; j >= 0; j--)
                    {
                        if ((dgvFilter.Rows[j].Cells[0].Value != null) && (dgvFilter.Rows[i].Cells[0].Value != null) && (dgvFilter.Rows[i].Cells[0].Value.ToString() == dgvFilter.Rows[j].Cells[0].Value.ToString()))
                        {
                            dgvFilter.Rows.RemoveAt(i);
                        }
                    }
                }
            }

            // first clear the tables (filters and exclusions)
            WAConfigWizard.ConfigData.DCSettings.Filters.Clear();
            // Rows.Count - 1 leaves out the new-row placeholder, so only real entries are written
            // to the table.
            for (int i = 0; i < dgvFilter.Rows.Count - 1; i++)
            {
                WAConfigWizard.ConfigData.DCSettings.Filters.Rows.Add(new Object[] { dgvFilter.Rows[i].Cells[0].Value.ToString() });
            }
            WAConfigWizard.ConfigData.DCSettings.Exclusions.Clear();
            for (int i = 0; i < dgvExclusions.Rows.Count - 1; i++)
            {
                WAConfigWizard.ConfigData.DCSettings.Exclusions.Rows.Add(new Object[] { dgvExclusions.Rows[i].Cells[0].Value.ToString() });
            }
            // then set correct flags, if that's necessary
            if (WAConfigWizard.ConfigData.DCSettings.Filters.Rows.Count == 0)
            {
                WAConfigWizard.ConfigData.DCSettings.General[0].UseFiltersForCallerLists = false;
                WAConfigWizard.ConfigData.DCSettings.General[0].UseFiltersForPBXPhonebook = false;
                WAConfigWizard.ConfigData.DCSettings.General[0].UseFiltersForRedialLists = false;
            }
            else
            {
                WAConfigWizard.ConfigData.DCSettings.General[0].UseFiltersForCallerLists = true;
                WAConfigWizard.ConfigData.DCSettings.General[0].UseFiltersForPBXPhonebook = true;
                WAConfigWizard.ConfigData.DCSettings.General[0].UseFiltersForRedialLists = true;
            }

            // UseExclusions is derived the same way, from whether any exclusion remains after the
            // cleanup.
            if (WAConfigWizard.ConfigData.DCSettings.Exclusions.Rows.Count == 0)
            {
                WAConfigWizard.ConfigData.DCSettings.General[0].UseExclusions = false;
            }
            else
            {
                WAConfigWizard.ConfigData.DCSettings.General[0].UseExclusions = true;
            }

            f_DataCollector.Visible = true;
            Visible = false;
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // Go back
            WAConfigWizard.CurrentWindowPosition = Location;
            f_DataCollector.Visible = true;
            Visible = false;
        }
        #endregion Events
        /// <summary>
        /// Outside shutdown, closing the window acts like Cancel: the close is cancelled, this form
        /// is hidden and the data collector page is shown again. During shutdown the close
        /// proceeds.
        /// </summary>
        private void frmServerAdvanced_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!WAConfigWizard.ShutdownInProgress)
            {
                e.Cancel = true;
                f_DataCollector.Visible = true;
                Visible = false;
            }
        }

        #region DataGridView ContextMenu Events
        /// <summary>
        /// Rows.Count &gt; 1 requires at least one real row besides the placeholder, and the
        /// placeholder is skipped if selected. Indexes are removed highest first so that earlier
        /// removals do not shift later ones; selected rows 1 and 3 are removed as 3, then 1. With
        /// one column and FullRowSelect, each selected row contributes one cell.
        /// </summary>
        private void ctiFilterRemove_Click(object sender, EventArgs e)
        {
            System.Collections.Generic.List<int> rows = new System.Collections.Generic.List<int>();
            int selCount = dgvFilter.SelectedCells.Count;
            if (dgvFilter.Rows.Count > 1 && selCount > 0)
            {
                // fetch the selected rows
                for (int i = 0; i < selCount; i++)
                {
                    if (dgvFilter.SelectedCells[i].RowIndex != dgvFilter.Rows.Count - 1)
                    {
                        rows.Add(dgvFilter.SelectedCells[i].RowIndex);
                    }
                }
                // delete the selected rows (starting with the higehst index)
                rows.Sort(sortDesc);
                foreach (int selRow in rows)
                {
                    dgvFilter.Rows.RemoveAt(selRow);
                }
            }
        }

        /// <summary>
        /// Same removal as for filters, applied to the exclusions grid.
        /// </summary>
        private void ctiExclusionRemove_Click(object sender, EventArgs e)
        {
            System.Collections.Generic.List<int> rows = new System.Collections.Generic.List<int>();
            int selCount = dgvExclusions.SelectedCells.Count;
            if (dgvExclusions.Rows.Count > 1 && selCount > 0)
            {
                // fetch the selected rows
                for (int i = 0; i < selCount; i++)
                {
                    if (dgvExclusions.SelectedCells[i].RowIndex != dgvExclusions.Rows.Count - 1)
                    {
                        rows.Add(dgvExclusions.SelectedCells[i].RowIndex);
                    }
                }
                // delete the selected rows (starting with the higehst index)
                rows.Sort(sortDesc);
                foreach (int selRow in rows)
                {
                    dgvExclusions.Rows.RemoveAt(selRow);
                }
            }
        }
        #endregion DataGridView ContextMenu Events

        /// <summary>
        /// The arguments are swapped to give a descending order: sortDesc(1, 3) is positive, so 3
        /// sorts before 1.
        /// </summary>
        public int sortDesc(int i_Value1, int i_Value2)
        {
            return i_Value2.CompareTo(i_Value1);
        }

        /// <summary>
        /// Rows.Clear leaves the new-row placeholder, so each grid ends up with just that row.
        /// </summary>
        public void resetForm()
        {
            dgvFilter.Rows.Clear();
            dgvExclusions.Rows.Clear();
        }

        /// <summary>
        /// Rows.Add() returns the index of the row it inserts before the placeholder, and that
        /// index is used to set the row's single cell.
        /// </summary>
        public void fillForm()
        {
            int rowIndex = 0;
            // Fill the filter grid data
            foreach (Settings.FiltersRow row in WAConfigWizard.ConfigData.DCSettings.Filters.Rows)
            {
                rowIndex = dgvFilter.Rows.Add();
                dgvFilter.Rows[rowIndex].Cells[0].Value = row.Value;
            }
            // Fill the exclusions grid data
            foreach (Settings.ExclusionsRow row in WAConfigWizard.ConfigData.DCSettings.Exclusions.Rows)
            {
                rowIndex = dgvExclusions.Rows.Add();
                dgvExclusions.Rows[rowIndex].Cells[0].Value = row.Value;
            }
        }

        /// <summary>
        /// Moves to the position stored by the page hidden last, unless that position is (0,0).
        /// </summary>
        private void frmServerAdvanced_VisibleChanged(object sender, EventArgs e)
        {
            if (!WAConfigWizard.CurrentWindowPosition.IsEmpty)
            {
                this.Location = WAConfigWizard.CurrentWindowPosition;
            }
        }

        #region Designer
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each grid is given its own context menu, so right-clicking in a grid offers that grid's
        /// remove item. Both grids use FullRowSelect, which the remove handlers rely on to collect
        /// whole rows.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmServerAdvanced));
            this.ctmFilter = new ContextMenuStrip(this.components);
            this.ctiFilterRemove = new ToolStripMenuItem();
            this.gbxExclusions = new GroupBox();
            this.dgvExclusions = new DataGridView();
            this.colExclusionsValue = new DataGridViewTextBoxColumn();
            this.ctmExclusions = new ContextMenuStrip(this.components);
            this.ctiExclusionRemove = new ToolStripMenuItem();
            this.pnlMain = new Panel();
            this.cmdCancel = new Button();
            this.cmdOK = new Button();
            this.groupBox1 = new GroupBox();
            this.lblHelp = new Label();
            this.gbxFilter = new GroupBox();
            this.dgvFilter = new DataGridView();
            this.colFiltersValue = new DataGridViewTextBoxColumn();
            this.ctmFilter.SuspendLayout();
            this.gbxExclusions.SuspendLayout();
            ((ISupportInitialize)(this.dgvExclusions)).BeginInit();
            this.ctmExclusions.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.gbxFilter.SuspendLayout();
            ((ISupportInitialize)(this.dgvFilter)).BeginInit();
            this.SuspendLayout();
            // ctmFilter
            this.ctmFilter.Items.AddRange(new ToolStripItem[] { this.ctiFilterRemove });
            this.ctmFilter.Name = "ctmFilter";
            resources.ApplyResources(this.ctmFilter, "ctmFilter");
            // ctiFilterRemove
            this.ctiFilterRemove.Name = "ctiFilterRemove";
            resources.ApplyResources(this.ctiFilterRemove, "ctiFilterRemove");
            this.ctiFilterRemove.Click += new EventHandler(this.ctiFilterRemove_Click);
            // gbxExclusions
            this.gbxExclusions.Controls.Add(this.dgvExclusions);
            resources.ApplyResources(this.gbxExclusions, "gbxExclusions");
            this.gbxExclusions.ForeColor = Color.Black;
            this.gbxExclusions.Name = "gbxExclusions";
            this.gbxExclusions.TabStop = false;
            // dgvExclusions
            this.dgvExclusions.AllowUserToResizeColumns = false;
            this.dgvExclusions.AllowUserToResizeRows = false;
            this.dgvExclusions.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvExclusions.BackgroundColor = Color.White;
            this.dgvExclusions.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dgvExclusions.Columns.AddRange(new DataGridViewColumn[] { this.colExclusionsValue });
            this.dgvExclusions.ContextMenuStrip = this.ctmExclusions;
            resources.ApplyResources(this.dgvExclusions, "dgvExclusions");
            this.dgvExclusions.Name = "dgvExclusions";
            this.dgvExclusions.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dgvExclusions.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvExclusions.ShowCellErrors = false;
            this.dgvExclusions.ShowCellToolTips = false;
            this.dgvExclusions.ShowEditingIcon = false;
            this.dgvExclusions.ShowRowErrors = false;
            // colExclusionsValue
            resources.ApplyResources(this.colExclusionsValue, "colExclusionsValue");
            this.colExclusionsValue.Name = "colExclusionsValue";
            // ctmExclusions
            this.ctmExclusions.Items.AddRange(new ToolStripItem[] { this.ctiExclusionRemove });
            this.ctmExclusions.Name = "ctmExclusions";
            resources.ApplyResources(this.ctmExclusions, "ctmExclusions");
            // ctiExclusionRemove
            this.ctiExclusionRemove.Name = "ctiExclusionRemove";
            resources.ApplyResources(this.ctiExclusionRemove, "ctiExclusionRemove");
            this.ctiExclusionRemove.Click += new EventHandler(this.ctiExclusionRemove_Click);
            // pnlMain
            this.pnlMain.BorderStyle = BorderStyle.FixedSingle;
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Name = "pnlMain";
            // cmdCancel
            this.cmdCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(this.cmdCancel, "cmdCancel");
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new EventHandler(this.cmdCancel_Click);
            // cmdOK
            resources.ApplyResources(this.cmdOK, "cmdOK");
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.UseVisualStyleBackColor = true;
            this.cmdOK.Click += new EventHandler(this.cmdOK_Click);
            // groupBox1
            this.groupBox1.Controls.Add(this.lblHelp);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // lblHelp
            resources.ApplyResources(this.lblHelp, "lblHelp");
            this.lblHelp.Name = "lblHelp";
            // gbxFilter
            this.gbxFilter.Controls.Add(this.dgvFilter);
            resources.ApplyResources(this.gbxFilter, "gbxFilter");
            this.gbxFilter.ForeColor = Color.Black;
            this.gbxFilter.Name = "gbxFilter";
            this.gbxFilter.TabStop = false;
            // dgvFilter
            this.dgvFilter.AllowUserToResizeColumns = false;
            this.dgvFilter.AllowUserToResizeRows = false;
            this.dgvFilter.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvFilter.BackgroundColor = Color.White;
            resources.ApplyResources(this.dgvFilter, "dgvFilter");
            this.dgvFilter.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dgvFilter.Columns.AddRange(new DataGridViewColumn[] { this.colFiltersValue });
            this.dgvFilter.ContextMenuStrip = this.ctmFilter;
            this.dgvFilter.Name = "dgvFilter";
            this.dgvFilter.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dgvFilter.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvFilter.ShowCellErrors = false;
            this.dgvFilter.ShowCellToolTips = false;
            this.dgvFilter.ShowEditingIcon = false;
            this.dgvFilter.ShowRowErrors = false;
            // colFiltersValue
            resources.ApplyResources(this.colFiltersValue, "colFiltersValue");
            this.colFiltersValue.Name = "colFiltersValue";
            // frmServerAdvanced
            this.AcceptButton = this.cmdOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cmdCancel;
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.gbxFilter);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.gbxExclusions);
            this.Controls.Add(this.cmdOK);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmServerAdvanced";
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.FormClosing += new FormClosingEventHandler(this.frmServerAdvanced_FormClosing);
            this.VisibleChanged += new EventHandler(this.frmServerAdvanced_VisibleChanged);
            this.ctmFilter.ResumeLayout(false);
            this.gbxExclusions.ResumeLayout(false);
            ((ISupportInitialize)(this.dgvExclusions)).EndInit();
            this.ctmExclusions.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.gbxFilter.ResumeLayout(false);
            ((ISupportInitialize)(this.dgvFilter)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion Designer
    }
}

/*
 * Lets the user edit two single-column lists of values, filters and exclusions, in two grids that
 * stand for the `Filters` and `Exclusions` tables of `WAConfigWizard.ConfigData.DCSettings`.
 * `LoadDialogData` copies both tables into the grids. OK cleans the grids by dropping empty, "#"
 * and repeated values, writes them back into the tables and sets the matching `General[0]` use
 * flags from whether each list is empty. Cancel, OK and the window's close button all end in
 * `WAConfigWizard.ShowLastForm`. Closing is cancelled unless the wizard is shutting down.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IpPbx.WebAccess.Tools.Common;

namespace Wizard
{
    public class ServiceAdvancedForm : Form
    {
        #region Constructor

        /// <summary>
        /// `InitializeComponent` must run before `TranslateForm`, because `TranslateForm` sets text
        /// on controls that exist only after the designer code has created them.
        /// </summary>
        public ServiceAdvancedForm()
        {
            InitializeComponent();

            TranslateForm();
        }

        #endregion

        #region Events

        /// <summary>
        /// Form closing event handler
        /// </summary>
        private void ServiceAdvancedForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Outside shutdown the close is cancelled, so the form instance stays alive, and the
            // close button acts like Cancel: the grid edits are not written to ConfigData.
            if (!WAConfigWizard.ShutdownInProgress)
            {
                e.Cancel = true;
                WAConfigWizard.ShowLastForm();
            }
        }

        /// <summary>
        /// OK button event handler
        /// </summary>
        private void cmdOK_Click(object sender, EventArgs e)
        {
            int nCounter1;
            int nCounter2;

            // The loop starts at RowCount - 2 to skip the grid's trailing new-row placeholder. It
            // runs backwards so that a `RemoveAt` only shifts rows that have already been visited.
            for (nCounter1 = this.dgvExclusions.RowCount - 2; nCounter1 >= 0; nCounter1--)
            {
                // Rows with no value, or whose value is exactly "#", are dropped before the
                // duplicate check.
                if ((this.dgvExclusions.Rows[nCounter1].Cells[0].Value == null) || (this.dgvExclusions.Rows[nCounter1].Cells[0].Value.ToString() == "#"))
                {
                    this.dgvExclusions.Rows.RemoveAt(nCounter1);
                }
                else
                {
                    // The current row is compared with every row above it, so the first occurrence
                    // is kept. For example, with "a","b","a" the outer loop at index 2 matches row
                    // 0 and removes row 2. The null checks guard both cells on every comparison.
                    for (nCounter2 = nCounter1 - 1; nCounter2 >= 0; nCounter2--)
                    {
                        if ((this.dgvExclusions.Rows[nCounter2].Cells[0].Value != null) && (this.dgvExclusions.Rows[nCounter1].Cells[0].Value != null) && (this.dgvExclusions.Rows[nCounter1].Cells[0].Value.ToString() == this.dgvExclusions.Rows[nCounter2].Cells[0].Value.ToString()))
                        {
                            this.dgvExclusions.Rows.RemoveAt(nCounter1);
                        }
                    }
                }
            }

            // Same cleanup as for the exclusions grid: it skips the new-row placeholder, drops
            // empty and "#" rows, and keeps only the first of any repeated value.
            for (nCounter1 = this.dgvFilter.RowCount - 2; nCounter1 >= 0; nCounter1--)
            {
                if ((this.dgvFilter.Rows[nCounter1].Cells[0].Value == null) || (this.dgvFilter.Rows[nCounter1].Cells[0].Value.ToString() == "#"))
                {
                    this.dgvFilter.Rows.RemoveAt(nCounter1);
                }
                else
                {
                    for (nCounter2 = nCounter1 - 1; nCounter2 >= 0; nCounter2--)
                    {
                        if ((this.dgvFilter.Rows[nCounter2].Cells[0].Value != null) && (this.dgvFilter.Rows[nCounter1].Cells[0].Value != null) && (this.dgvFilter.Rows[nCounter1].Cells[0].Value.ToString() == this.dgvFilter.Rows[nCounter2].Cells[0].Value.ToString()))
                        {
                            this.dgvFilter.Rows.RemoveAt(nCounter1);
                        }
                    }
                }
            }

            // The table is rebuilt from scratch rather than merged. The bound Count - 1 leaves out
            // the new-row placeholder, and the cleanup pass left no null values among the rows
            // above it.
            WAConfigWizard.ConfigData.DCSettings.Filters.Clear();

            for (nCounter1 = 0; nCounter1 < this.dgvFilter.Rows.Count - 1; nCounter1++)
            {
                WAConfigWizard.ConfigData.DCSettings.Filters.Rows.Add(new object[] { this.dgvFilter.Rows[nCounter1].Cells[0].Value.ToString() });
            }

            WAConfigWizard.ConfigData.DCSettings.Exclusions.Clear();

            for (nCounter1 = 0; nCounter1 < this.dgvExclusions.Rows.Count - 1; nCounter1++)
            {
                WAConfigWizard.ConfigData.DCSettings.Exclusions.Rows.Add(new object[] { this.dgvExclusions.Rows[nCounter1].Cells[0].Value.ToString() });
            }

            // The three filter flags always move together. With zero filter rows all three become
            // false, and with one or more they all become true.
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

            // `UseExclusions` follows only whether any exclusion row survived the cleanup.
            if (WAConfigWizard.ConfigData.DCSettings.Exclusions.Rows.Count == 0)
            {
                WAConfigWizard.ConfigData.DCSettings.General[0].UseExclusions = false;
            }
            else
            {
                WAConfigWizard.ConfigData.DCSettings.General[0].UseExclusions = true;
            }

            WAConfigWizard.ShowLastForm();
        }

        /// <summary>
        /// Cancel button event handler
        /// </summary>
        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // Cancel leaves ConfigData untouched. The next `LoadDialogData` call replaces whatever
            // the grids still hold.
            WAConfigWizard.ShowLastForm();
        }

        /// <summary>
        /// Click event for filter's context menu 'Remove'
        /// </summary>
        private void ctiFilterRemove_Click(object sender, EventArgs e)
        {
            // Collects the indices of the rows under the selected cells, leaving out the last row,
            // which is the new-row placeholder.
            List<int> oRowsToDelete = new List<int>();

            int nNumberOfSelectedCells = dgvFilter.SelectedCells.Count;

            // Rows.Count > 1 means at least one real row exists besides the placeholder.
            if ((dgvFilter.Rows.Count > 1) && (nNumberOfSelectedCells > 0))
            {
                for (int i = 0; i < nNumberOfSelectedCells; i++)
                {
                    if (dgvFilter.SelectedCells[i].RowIndex != dgvFilter.Rows.Count - 1)
                    {
                        oRowsToDelete.Add(dgvFilter.SelectedCells[i].RowIndex);
                    }
                }

                // The indices are sorted in descending order so that removing a higher index never
                // shifts a lower one still waiting. For example, selected rows 1 and 3 become
                // [3,1]: row 3 is removed first, then row 1.
                oRowsToDelete.Sort(SortDesc);

                foreach (int i in oRowsToDelete)
                {
                    dgvFilter.Rows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Click event for exclusions's context menu 'Remove'
        /// </summary>
        private void ctiExclusionRemove_Click(object sender, EventArgs e)
        {
            // Mirrors the filter grid's removal: it gathers the selected row indices except the
            // placeholder row, sorts them highest first, then removes them.
            List<int> oRowsToDelete = new List<int>();

            int nNumberOfSelectedCells = dgvExclusions.SelectedCells.Count;

            if ((dgvExclusions.Rows.Count > 1) && (nNumberOfSelectedCells > 0))
            {
                for (int i = 0; i < nNumberOfSelectedCells; i++)
                {
                    if (dgvExclusions.SelectedCells[i].RowIndex != dgvExclusions.Rows.Count - 1)
                    {
                        oRowsToDelete.Add(dgvExclusions.SelectedCells[i].RowIndex);
                    }
                }

                oRowsToDelete.Sort(SortDesc);

                foreach (int i in oRowsToDelete)
                {
                    dgvExclusions.Rows.RemoveAt(i);
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// A `Comparison&lt;int&gt;` that reverses the natural order, so `List.Sort` yields
        /// descending indices, as used by both removal handlers.
        /// </summary>
        private int SortDesc(int i_Value1, int i_Value2)
        {
            return i_Value2.CompareTo(i_Value1);
        }

        /// <summary>
        /// This method translates form controls
        /// </summary>
        private void TranslateForm()
        {
            // Each caption comes from `WAConfigWizard.GetLanguageString` by key. Both grid columns
            // share the FRMSRVADV_DGV_VALUES key, and both context menu items share CMD_REMOVE.
            this.cmdOK.Text = WAConfigWizard.GetLanguageString("CMD_OK");
            this.cmdCancel.Text = WAConfigWizard.GetLanguageString("CMD_CANCEL");
            this.gbxFilter.Text = WAConfigWizard.GetLanguageString("FRMSRVADV_GBX_FILTERS");
            this.gbxExclusions.Text = WAConfigWizard.GetLanguageString("FRMSRVADV_GBX_EXCLUSIONS");
            this.colFiltersValue.HeaderText = WAConfigWizard.GetLanguageString("FRMSRVADV_DGV_VALUES");
            this.ctiFilterRemove.Text = WAConfigWizard.GetLanguageString("CMD_REMOVE");
            this.colExclusionsValue.HeaderText = WAConfigWizard.GetLanguageString("FRMSRVADV_DGV_VALUES");
            this.ctiExclusionRemove.Text = WAConfigWizard.GetLanguageString("CMD_REMOVE");
            this.lblHelp.Text = WAConfigWizard.GetLanguageString("FRMSRVADV_HELP");
            this.Text = WAConfigWizard.GetLanguageString("FRMSRVADV_TITLE");
        }

        /// <summary>
        /// This method loads the settings into the form controls
        /// </summary>
        public void LoadDialogData()
        {
            // The grids are cleared first so that repeated calls do not append to earlier
            // contents. After that, each table row becomes one grid row, at the index returned by
            // `Rows.Add()`.
            this.dgvFilter.Rows.Clear();
            this.dgvExclusions.Rows.Clear();

            int nRowIndex = 0;

            foreach (Settings.FiltersRow oRow in WAConfigWizard.ConfigData.DCSettings.Filters)
            {
                nRowIndex = this.dgvFilter.Rows.Add();
                this.dgvFilter.Rows[nRowIndex].Cells[0].Value = oRow.Value;
            }

            foreach (Settings.ExclusionsRow oRow in WAConfigWizard.ConfigData.DCSettings.Exclusions)
            {
                nRowIndex = this.dgvExclusions.Rows.Add();
                this.dgvExclusions.Rows[nRowIndex].Cells[0].Value = oRow.Value;
            }
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// `components` owns the two context menus created with it in `InitializeComponent`, so
        /// they are disposed here together with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls, applies their resource values, and wires the click and closing
        /// handlers to the methods above. `AcceptButton` and `CancelButton` make Enter and Escape
        /// trigger OK and Cancel. Both grids use full-row selection and have a one-column layout,
        /// which the `Cells[0]` accesses elsewhere rely on.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServiceAdvancedForm));
            ctmFilter = new ContextMenuStrip(components);
            ctiFilterRemove = new ToolStripMenuItem();
            gbxExclusions = new GroupBox();
            dgvExclusions = new DataGridView();
            colExclusionsValue = new DataGridViewTextBoxColumn();
            ctmExclusions = new ContextMenuStrip(components);
            ctiExclusionRemove = new ToolStripMenuItem();
            pnlMain = new Panel();
            cmdCancel = new Button();
            cmdOK = new Button();
            groupBox1 = new GroupBox();
            lblHelp = new Label();
            gbxFilter = new GroupBox();
            dgvFilter = new DataGridView();
            colFiltersValue = new DataGridViewTextBoxColumn();
            ctmFilter.SuspendLayout();
            gbxExclusions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(dgvExclusions)).BeginInit();
            ctmExclusions.SuspendLayout();
            groupBox1.SuspendLayout();
            gbxFilter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(dgvFilter)).BeginInit();
            SuspendLayout();
            // 
            // ctmFilter
            // 
            ctmFilter.Items.AddRange(new ToolStripItem[] { ctiFilterRemove });
            resources.ApplyResources(ctmFilter, "ctmFilter");
            ctmFilter.Name = "ctmFilter";
            // 
            // ctiFilterRemove
            // 
            resources.ApplyResources(ctiFilterRemove, "ctiFilterRemove");
            ctiFilterRemove.Name = "ctiFilterRemove";
            ctiFilterRemove.Click += ctiFilterRemove_Click;
            // 
            // gbxExclusions
            // 
            gbxExclusions.Controls.Add(dgvExclusions);
            resources.ApplyResources(gbxExclusions, "gbxExclusions");
            gbxExclusions.ForeColor = System.Drawing.Color.Black;
            gbxExclusions.Name = "gbxExclusions";
            gbxExclusions.TabStop = false;
            // 
            // dgvExclusions
            // 
            dgvExclusions.AllowUserToResizeColumns = false;
            dgvExclusions.AllowUserToResizeRows = false;
            dgvExclusions.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvExclusions.BackgroundColor = System.Drawing.Color.White;
            dgvExclusions.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgvExclusions.Columns.AddRange(new DataGridViewColumn[] { colExclusionsValue });
            dgvExclusions.ContextMenuStrip = ctmExclusions;
            resources.ApplyResources(dgvExclusions, "dgvExclusions");
            dgvExclusions.Name = "dgvExclusions";
            dgvExclusions.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            dgvExclusions.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvExclusions.ShowCellErrors = false;
            dgvExclusions.ShowCellToolTips = false;
            dgvExclusions.ShowEditingIcon = false;
            dgvExclusions.ShowRowErrors = false;
            // 
            // colExclusionsValue
            // 
            resources.ApplyResources(colExclusionsValue, "colExclusionsValue");
            colExclusionsValue.Name = "colExclusionsValue";
            // 
            // ctmExclusions
            // 
            ctmExclusions.Items.AddRange(new ToolStripItem[] { ctiExclusionRemove });
            resources.ApplyResources(ctmExclusions, "ctmExclusions");
            ctmExclusions.Name = "ctmExclusions";
            // 
            // ctiExclusionRemove
            // 
            resources.ApplyResources(ctiExclusionRemove, "ctiExclusionRemove");
            ctiExclusionRemove.Name = "ctiExclusionRemove";
            ctiExclusionRemove.Click += ctiExclusionRemove_Click;
            // 
            // pnlMain
            // 
            pnlMain.BorderStyle = BorderStyle.FixedSingle;
            resources.ApplyResources(pnlMain, "pnlMain");
            pnlMain.Name = "pnlMain";
            // 
            // cmdCancel
            // 
            cmdCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(cmdCancel, "cmdCancel");
            cmdCancel.Name = "cmdCancel";
            cmdCancel.UseVisualStyleBackColor = true;
            cmdCancel.Click += cmdCancel_Click;
            // 
            // cmdOK
            // 
            resources.ApplyResources(cmdOK, "cmdOK");
            cmdOK.Name = "cmdOK";
            cmdOK.UseVisualStyleBackColor = true;
            cmdOK.Click += cmdOK_Click;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(lblHelp);
            resources.ApplyResources(groupBox1, "groupBox1");
            groupBox1.Name = "groupBox1";
            groupBox1.TabStop = false;
            // 
            // lblHelp
            // 
            resources.ApplyResources(lblHelp, "lblHelp");
            lblHelp.Name = "lblHelp";
            // 
            // gbxFilter
            // 
            gbxFilter.Controls.Add(dgvFilter);
            resources.ApplyResources(gbxFilter, "gbxFilter");
            gbxFilter.ForeColor = System.Drawing.Color.Black;
            gbxFilter.Name = "gbxFilter";
            gbxFilter.TabStop = false;
            // 
            // dgvFilter
            // 
            dgvFilter.AllowUserToResizeColumns = false;
            dgvFilter.AllowUserToResizeRows = false;
            dgvFilter.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvFilter.BackgroundColor = System.Drawing.Color.White;
            resources.ApplyResources(dgvFilter, "dgvFilter");
            dgvFilter.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgvFilter.Columns.AddRange(new DataGridViewColumn[] { colFiltersValue });
            dgvFilter.ContextMenuStrip = ctmFilter;
            dgvFilter.Name = "dgvFilter";
            dgvFilter.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            dgvFilter.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvFilter.ShowCellErrors = false;
            dgvFilter.ShowCellToolTips = false;
            dgvFilter.ShowEditingIcon = false;
            dgvFilter.ShowRowErrors = false;
            // 
            // colFiltersValue
            // 
            resources.ApplyResources(colFiltersValue, "colFiltersValue");
            colFiltersValue.Name = "colFiltersValue";
            // 
            // ServiceAdvancedForm
            // 
            AcceptButton = cmdOK;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cmdCancel;
            Controls.Add(groupBox1);
            Controls.Add(gbxFilter);
            Controls.Add(pnlMain);
            Controls.Add(cmdCancel);
            Controls.Add(gbxExclusions);
            Controls.Add(cmdOK);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ServiceAdvancedForm";
            ShowInTaskbar = false;
            TopMost = true;
            FormClosing += ServiceAdvancedForm_FormClosing;
            ctmFilter.ResumeLayout(false);
            gbxExclusions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(dgvExclusions)).EndInit();
            ctmExclusions.ResumeLayout(false);
            groupBox1.ResumeLayout(false);
            gbxFilter.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(dgvFilter)).EndInit();
            ResumeLayout(false);
        }
        /// <summary>
        /// Container created in `InitializeComponent` that holds the context menus for disposal.
        /// </summary>
        private System.ComponentModel.IContainer components;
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
        /// <summary>
        /// Filter grid: its first cell per row holds one filter value, and its last row is the
        /// placeholder for new entries.
        /// </summary>
        private DataGridView dgvFilter;
        private DataGridViewTextBoxColumn colExclusionsValue;
        private DataGridViewTextBoxColumn colFiltersValue;

        #endregion

    }
}

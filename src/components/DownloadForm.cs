/*
 * Builds the download window and wires three loaders to it. DatasetListManager fills the list,
 * DatasetPreviewManager shows the chosen data set, and DatasetManager fetches its rows. A
 * DatasetFilterManager is created for each completed preview. Every loader raises loadingEvent and
 * a completion event, and these are paired through a counter, so one blurred cover stays up until
 * the overlapping loads finish. A pick in the list goes straight to the preview manager. Its
 * completion builds the conditions and asks for the filtered counts. The downloaded event writes
 * the rows to a worksheet and closes the window.
 */
using RalraLio.core;
using RalraLio.core.filter;
using RalraLio.core.resource;
using RalraLio.Properties;
using RalraLio.worksheet;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace RalraLio.components
{
    /// <summary>
    /// The download window: search and display type at the top, the data set list at the left,
    /// the preview in the middle, the filter conditions and their row count at the right, and the
    /// download button. While anything loads, a blurred snapshot of the window covers it.
    /// </summary>
    class DownloadForm : Form
    {
        public TextBox mSearchInput;
        public ComboBox mTypeBox;
        public Label mStatsLabel;
        public Button mDownloadButton;
        public TableLayoutPanel mFilterLayout;

        internal DatasetListManager listManager;
        internal DatasetPreviewManager previewManager;
        /// <summary>
        /// Null until a preview completes, then replaced on each later preview.
        /// </summary>
        internal DatasetFilterManager filterManager;
        internal DatasetManager datasetManager = new DatasetManager();

        /// <summary>
        /// Server types in the order they were appended to mTypeBox after its fixed first entry, so
        /// combo index i maps to mDatasetTypes[i - 1].
        /// </summary>
        private List<DatasetTypeIdentity> mDatasetTypes = new List<DatasetTypeIdentity>();
        private PictureBox mLoadingCover;
        /// <summary>
        /// Number of loads under way. Only the step from 0 to 1 builds the cover, and only the step
        /// back to 0 removes it.
        /// </summary>
        private int mLoadingCount = 0;
        /// <summary>
        /// Grows by one with each stats request, so a reply that no longer carries the latest
        /// number is dropped.
        /// </summary>
        private int mStatsRequest = 0;

        public DownloadForm()
        {
            this.Text = "下载数据集";
            this.ClientSize = new Size(1300, 640);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;

            // search box and display type
            this.mSearchInput = new TextBox { Location = new Point(10, 12), Size = new Size(200, 24) };
            // SuppressKeyPress keeps the Enter key from also reaching the text box once the search
            // has started.
            this.mSearchInput.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(); } };
            this.Controls.Add(this.mSearchInput);
            this.Controls.Add(IconButton("搜索", Resources.search, new Point(214, 10), (sender, e) => Search()));
            this.Controls.Add(IconButton("清除", Resources.search_clear, new Point(284, 10), (sender, e) => { this.mSearchInput.Text = ""; Search(); }));
            this.mTypeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(360, 12), Size = new Size(130, 24) };
            this.mTypeBox.Items.Add("全部类型");
            // The index is set before the SelectedIndexChanged handler is attached, so building
            // the form starts no search.
            this.mTypeBox.SelectedIndex = 0;
            this.mTypeBox.SelectedIndexChanged += (sender, e) => Search();
            this.Controls.Add(this.mTypeBox);

            // list, preview, filters
            TableLayoutPanel listLayout = NewPanel(new Point(10, 50), new Size(280, 580));
            TableLayoutPanel previewLayout = NewPanel(new Point(300, 50), new Size(390, 580));
            // Starts 40 pixels lower than the list and preview, leaving the row above it for the
            // add-condition button and the stats label.
            this.mFilterLayout = NewPanel(new Point(700, 90), new Size(590, 480));

            Button addConditionButton = new Button
            {
                Text = "添加条件",
                Image = Resources.tab_filter,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Location = new Point(700, 50),
                Size = new Size(110, 30),
                FlatStyle = FlatStyle.Flat,
            };
            // Before the first preview completes there is no filter manager, so the button does
            // nothing.
            addConditionButton.Click += (sender, e) => { if (this.filterManager != null) this.filterManager.AddCondition(); };
            this.Controls.Add(addConditionButton);
            this.mStatsLabel = TelsavanUIFactory.Label("", new Size(460, 30), new Point(820, 50));
            this.mStatsLabel.TextAlign = ContentAlignment.MiddleLeft;
            this.Controls.Add(this.mStatsLabel);

            this.mDownloadButton = new Button
            {
                Text = "下载",
                Location = new Point(1170, 585),
                Size = new Size(120, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(66, 133, 244),
                ForeColor = Color.White,
            };
            this.mDownloadButton.Click += (sender, e) => Download();
            this.Controls.Add(this.mDownloadButton);

            this.listManager = new DatasetListManager(listLayout);
            this.listManager.BelongTo(this);
            this.listManager.loadingEvent += ShowLoading;
            this.listManager.completedEvent += HideLoading;
            this.previewManager = new DatasetPreviewManager(previewLayout);
            this.previewManager.BelongTo(this);
            this.previewManager.loadingEvent += ShowLoading;
            // Preview completion goes through PreviewManager_completed, which calls HideLoading
            // itself before it builds the conditions.
            this.previewManager.completedEvent += PreviewManager_completed;
            // A list pick is handed directly to the preview manager. The form sees the result only
            // through the preview manager's events.
            this.listManager.previewEvent += this.previewManager.UpdateDataset;
            this.datasetManager.loadingEvent += ShowLoading;
            this.datasetManager.completedEvent += HideLoading;
            this.datasetManager.downloadedEvent += DatasetManager_downloaded;

            this.Shown += new EventHandler(DownloadForm_Shown);
        }

        private Button IconButton(string text, Image image, Point location, EventHandler onClick)
        {
            Button button = new Button
            {
                Text = text,
                Image = image,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Location = location,
                Size = new Size(66, 28),
                FlatStyle = FlatStyle.Flat,
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += onClick;
            return button;
        }

        private TableLayoutPanel NewPanel(Point location, Size size)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Location = location, Size = size, AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(panel);
            return panel;
        }

        private async void DownloadForm_Shown(object sender, EventArgs e)
        {
            // Painted first, so the loading cover is a snapshot of this window.
            this.Update();
            // The list load is started without waiting, and the types are fetched meanwhile.
            // Appending them to mTypeBox leaves its selection unchanged, so no search starts. A
            // null result leaves only the first entry and an empty mDatasetTypes.
            this.listManager.fetchDatasetList();
            List<DatasetTypeIdentity> types = await TelsavanExcelAPI.GetDatasetTypesAsync(Globals.ThisAddIn.currentUser.GetToken());
            if (types != null)
            {
                this.mDatasetTypes = types;
                foreach (DatasetTypeIdentity type in types)
                {
                    this.mTypeBox.Items.Add(type.text);
                }
            }
        }

        private void Search()
        {
            // The first entry means any type: index 0 gives -1 and an empty display type, and
            // index 3 picks mDatasetTypes[2]. The range check also turns -1 (nothing selected)
            // into the empty string.
            int typeIndex = this.mTypeBox.SelectedIndex - 1;
            this.listManager.searchKeyword = this.mSearchInput.Text.Trim();
            this.listManager.searchDisplayType = typeIndex >= 0 && typeIndex < this.mDatasetTypes.Count ? this.mDatasetTypes[typeIndex].value : "";
            this.listManager.fetchDatasetList();
        }

        /// <summary>
        /// The preview is in: a fresh set of conditions for this data set, and its row count.
        /// </summary>
        private void PreviewManager_completed()
        {
            HideLoading();
            DatasetIdentity dataset = this.previewManager.dataset;
            if (dataset == null || dataset.columns == null)
            {
                return;
            }
            // The conditions are built from this data set's own columns, so each preview starts
            // from its own set.
            this.filterManager = new DatasetFilterManager(dataset, this.mFilterLayout);
            // A removed row notifies before it leaves the manager: count once the event is over.
            this.filterManager.filterUpdateEvent += (sender, e) => this.BeginInvoke(new Action(RefreshStats));
            this.filterManager.loadingEvent += ShowLoading;
            this.filterManager.completedEvent += HideLoading;
            RefreshStats();
        }

        /// <summary>
        /// Shows how many rows and columns the current conditions leave; only the latest request
        /// is shown when several are under way.
        /// </summary>
        private async void RefreshStats()
        {
            // The number is taken before the await. If requests 1 and 2 are both waiting and reply
            // 1 arrives last, it sees mStatsRequest equal to 2 and returns without touching the
            // label.
            int request = ++this.mStatsRequest;
            DatasetIdentity dataset = this.filterManager.GetDatasetIdentity();
            DatasetStats stats = await TelsavanExcelAPI.GetDatasetStatsAsync(Globals.ThisAddIn.currentUser.GetToken(), dataset.dsId, this.filterManager.ResolveFilter());
            if (request != this.mStatsRequest)
            {
                return;
            }
            if (stats.IsValid())
            {
                // The counts are stored on the data set identity returned by the filter manager,
                // as well as shown in the label.
                dataset.filteredRowCount = stats.rowCount;
                dataset.filteredColCount = stats.colCount;
                this.mStatsLabel.Text = string.Format("筛选后：{0} 行，{1} 列", stats.rowCount, stats.colCount);
            }
            else if (stats.IsTokenDirty)
            {
                // An expired login opens the sign-in dialog over this window, and the label keeps
                // its earlier text.
                Globals.ThisAddIn.handleTokenExpireEvent(this);
            }
            else
            {
                this.mStatsLabel.Text = stats.ErrorDesc;
            }
        }

        private void Download()
        {
            // A data set must have been previewed; the download goes by previewManager.dataset.
            if (this.previewManager.dataset == null)
            {
                MessageBox.Show("请先选择一个数据集", "下载", MessageBoxButtons.OK);
                return;
            }
            // With no filter manager, the rows are requested with a null filter, that is, with no
            // conditions.
            DatasetFilter filter = this.filterManager != null ? this.filterManager.ResolveFilter() : null;
            this.datasetManager.fetchDatasetData(this.previewManager.dataset.dsId, filter);
        }

        /// <summary>
        /// Puts the downloaded rows into the data set's linked sheet, or into a new sheet linked to
        /// it, then closes the window.
        /// </summary>
        private void DatasetManager_downloaded(DatasetFilter filter)
        {
            HideLoading();
            // The filter received here is the one resolved when Download ran, and it is the one
            // stored with the sheet's link.
            Dataset data = this.datasetManager.datasetData;
            DatasetIdentity dataset = data.GetIdentity();
            WorksheetDataset wsDataset = new WorksheetDataset
            {
                dsName = data.GetName(),
                dsId = data.GetId(),
                displayType = data.GetDisplayType(),
                columns = data.GetColumnsDefinition(),
                datasetFilter = filter,
            };
            Excel.Worksheet sheet;
            // A data set already linked to a sheet reuses that sheet: the sheet is activated, and
            // its link is rewritten under the sheet's current name.
            if (WorksheetExtension.DatasetHasRelatedWorksheet(dataset))
            {
                WorksheetExtension.ActivateDatasetWorksheet(dataset);
                sheet = WorksheetExtension.currentWorkSheet();
                // The link takes this download's conditions, so an upload replaces the same rows.
                wsDataset.name = sheet.Name;
                WorksheetExtension.SetWorksheetDataset(sheet, wsDataset);
            }
            else
            {
                // A new sheet's name is built from both the data set's name and its id.
                wsDataset.name = WorksheetExtension.WorksheetNameForDataset(wsDataset.dsName, wsDataset.dsId);
                sheet = WorksheetExtension.CreateNewWorksheet(wsDataset);
            }
            // The rows are written only once the sheet exists and carries its link. Closing with
            // OK then ends the dialog.
            new WorkSheetManager().PopulateData(data, sheet);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void ShowLoading()
        {
            // The load is counted even when the window is hidden or already covered, so the
            // matching HideLoading still balances. No cover is built while the window is not
            // visible.
            if (this.mLoadingCount++ > 0 || !this.Visible)
            {
                return;
            }
            // The snapshot is blurred in place and becomes the cover's background, with the
            // loading image centred over it; Fill plus BringToFront puts it over every control.
            Bitmap snapshot = Utils.TakeSnapshot(this);
            Utils.GaussianBlur(snapshot, 4);
            this.mLoadingCover = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackgroundImage = snapshot,
                Image = Resources.form_loading,
                SizeMode = PictureBoxSizeMode.CenterImage,
            };
            this.Controls.Add(this.mLoadingCover);
            this.mLoadingCover.BringToFront();
        }

        private void HideLoading()
        {
            // The count drops only while it is above zero, so an extra completion cannot take it
            // below zero. At 2 it becomes 1 and returns; at 1 or 0 the cover comes off.
            if (this.mLoadingCount > 0 && --this.mLoadingCount > 0)
            {
                return;
            }
            if (this.mLoadingCover != null)
            {
                this.Controls.Remove(this.mLoadingCover);
                this.mLoadingCover.Dispose();
                this.mLoadingCover = null;
            }
        }
    }
}

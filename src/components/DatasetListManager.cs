/*
 * Fills a TableLayoutPanel with one button per data set, led by a row for the current user's last
 * downloaded data set when there is one, and reports which data set the user picks.
 * fetchDatasetList asks the service for the list with the current keyword and display type and
 * rebuilds the panel on success. It brackets that work with loadingEvent and completedEvent.
 * Clicking a row highlights it and raises previewEvent with its data set. The last-download row
 * forwards the click of its inner button, so both kinds of row reach the same handler. BelongTo
 * sets the form used when the token has expired.
 */
using RalraLio.core;
using RalraLio.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    class DatasetListManager
    {

        /// <summary>
        /// Row heights in pixels. They set the row styles and the total height used to decide
        /// whether to show a vertical scroll bar.
        /// </summary>
        private static int DatasetItemHeight = 40;
        private static int DownloadItemHeight = 70;

        /// <summary>
        /// Flat, borderless button showing the data set's icon and name. It keeps the data set for
        /// the click handler.
        /// </summary>
        private class DatasetItemButton : Button
        {
            public DatasetIdentity dataset;
            public DatasetItemButton(DatasetIdentity dataset, Size buttonSize)
            {
                this.dataset = dataset;
                // The button's Name is the data set id.
                this.Name = dataset.id;
                this.Text = " " + dataset.name;
                this.Image = GetDatasetImage(dataset.displayType);
                this.Size = buttonSize;
                this.ImageAlign = ContentAlignment.MiddleLeft;
                // Text alignment depends on whether the name contains Chinese characters.
                this.TextAlign = RalraLio.core.Utils.HasChinese(dataset.name) ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
                this.TextImageRelation = TextImageRelation.ImageBeforeText;
                this.FlatStyle = FlatStyle.Flat;
                this.FlatAppearance.BorderSize = 0;
                this.AutoEllipsis = true;
                this.Cursor = Cursors.Arrow;
                this.UseCompatibleTextRendering = true;
            }

            /// <summary>
            /// Maps the display type string to its list icon. Unknown or null types fall to the
            /// default icon.
            /// </summary>
            private Image GetDatasetImage(string displayType)
            {
                switch (displayType)
                {
                    case "EXCEL":
                        return Resources.dataset_excel;
                    case "CSV":
                        return Resources.dataset_csv;
                    case "MYSQL":
                        return Resources.dataset_mysql;
                    case "POSTGRESQL":
                        return Resources.dataset_postgresql;
                    case "GREENPLUM":
                        return Resources.dataset_greenplum;
                    case "SQLSERVER":
                        return Resources.dataset_sqlserver;
                    case "ORACLE":
                        return Resources.dataset_oracle;
                    case "PRESTO":
                        return Resources.dataset_presto;
                    case "REDSHIFT":
                        return Resources.dataset_redshift;
                    case "KR3000":
                        return Resources.dataset_kr3000;
                    case "WEIXIN":
                        return Resources.dataset_weixin;
                    case "XIAOSHOUYI":
                        return Resources.dataset_xiaoshouyi;
                    case "ERWEIHUO":
                        return Resources.dataset_erweihuo;
                    case "WENJUANWANG":
                        return Resources.dataset_wenjuanwang;
                    case "JINSHUJU_PERSONAL":
                        return Resources.dataset_jinshuju;
                    default:
                        return Resources.dataset_default;
                }
            }
        }

        /// <summary>
        /// Panel 70 pixels tall, holding a small grey caption at the top, a DatasetItemButton 40
        /// pixels high at y 20, and a grey line at y 63.
        /// </summary>
        private class DownloadItemButton : PictureBox
        {
            public DatasetIdentity dataset;

            public DownloadItemButton(DatasetIdentity dataset, Size buttonSize)
            {
                this.dataset = dataset;
                this.Size = buttonSize;
                this.BackColor = Color.White;

                Label label = new Label();
                label.Text = "最近一次下载";
                label.Font = new Font(label.Font.Name, 8, FontStyle.Regular);
                label.BackColor = Color.Transparent;
                label.ForeColor = Color.FromArgb(0x66, 0x66, 0x66);
                label.Location = new Point(5, 3);
                label.AutoSize = true;
                this.Controls.Add(label);

                var button = new DatasetItemButton(dataset, new Size(buttonSize.Width, DatasetItemHeight));
                button.Location = new Point(0, 20);
                button.BackColor = Color.Transparent;
                // The inner button's click is forwarded with the inner button as sender, which
                // lets the list's handler cast the sender to DatasetItemButton.
                button.Click += new EventHandler(DownloadItem_Clicked);
                this.Controls.Add(button);
                button.BringToFront();

                var line = new PictureBox();
                line.BackColor = Color.Gray;
                line.Size = new Size(buttonSize.Width, 1);
                line.Location = new Point(5, 63);
                this.Controls.Add(line);

            }

            public event EventHandler<EventArgs> ClickEvent;

            public void DownloadItem_Clicked(object sender, EventArgs e)
            {
                if (ClickEvent != null)
                {
                    ClickEvent(sender, e);
                }
            }
        }

        public TableLayoutPanel datasetTableLayout;
        protected Form host;
        /// <summary>
        /// The currently highlighted button; null until the first click.
        /// </summary>
        private DatasetItemButton selectedDatasetButton;

        public List<DatasetIdentity> datasetList;
        public DatasetIdentity lastDownloadDataset;

        public delegate void NetRequestEvent();
        public event NetRequestEvent loadingEvent;
        public event NetRequestEvent completedEvent;

        public delegate void ChooseDataset(DatasetIdentity dataset);
        public event ChooseDataset previewEvent;

        /// <summary>
        /// Keyword and display type sent with the next fetch; both are empty by default.
        /// </summary>
        public string searchKeyword = "";
        public string searchDisplayType = "";

        /// <summary>
        /// Reads the last download from the current user at construction, so the user must already
        /// be set. The host form stays null until BelongTo is called.
        /// </summary>
        public DatasetListManager(TableLayoutPanel tableLayoutPanel)
        {
            tableLayoutPanel.HorizontalScroll.Visible = false;
            datasetTableLayout = tableLayoutPanel;
            host = null;

            lastDownloadDataset = Globals.ThisAddIn.currentUser.GetLastDownload();
        }

        public void BelongTo(Form host)
        {
            this.host = host;
        }

        /// <summary>
        /// As an async void method it cannot be awaited. Callers follow progress through
        /// loadingEvent and through completedEvent, which is raised after every reply, good or bad.
        /// </summary>
        public async void fetchDatasetList()
        {
            if (loadingEvent != null)
            {
                loadingEvent();
            }
            core.filter.DatasetListFilter filter = new core.filter.DatasetListFilter();
            filter.keyword = searchKeyword;
            filter.type = searchDisplayType;
            var datasetListWrapper = await core.resource.TelsavanExcelAPI.GetDatasetListAsync(Globals.ThisAddIn.currentUser.GetToken(), filter);

            if (datasetListWrapper.IsValid())
            {
                datasetList = datasetListWrapper.GetList();
                buildDatasetList();
            }
            else
            {
                // An expired token goes to the add-in's handler along with the host form. Any
                // other error shows the service's message in a box titled in Chinese.
                if (datasetListWrapper.IsTokenDirty)
                {
                    Globals.ThisAddIn.handleTokenExpireEvent(host);
                }
                else
                {
                    MessageBox.Show(datasetListWrapper.ErrorDesc, "获取数据集列表失败", MessageBoxButtons.OK);
                }

            }
            if (completedEvent != null)
            {
                completedEvent();
            }

        }

        private void buildDatasetList()
        {
            // Disposing a button also takes it out of the layout.
            while (datasetTableLayout.Controls.Count > 0)
            {
                datasetTableLayout.Controls[0].Dispose();
            }
            datasetTableLayout.Controls.Clear();
            datasetTableLayout.RowStyles.Clear();
            datasetTableLayout.RowCount = 0;
            datasetTableLayout.ColumnStyles.Clear();
            datasetTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            int i = 0;
            int height = 0;

            if (lastDownloadDataset != null)
            {
                // With a last download, the first row holds it and the list rows start at index 1,
                // so one extra row is counted.
                datasetTableLayout.RowCount = datasetList.Count + 1;
                datasetTableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, DownloadItemHeight));
                var downloadBtn = new DownloadItemButton(lastDownloadDataset, new Size(datasetTableLayout.Width, DownloadItemHeight));
                // Attached to the panel's ClickEvent, which carries the inner DatasetItemButton as
                // sender.
                downloadBtn.ClickEvent += this.datasetItem_Clicked;
                datasetTableLayout.Controls.Add(downloadBtn, 0, i++);

                height += DownloadItemHeight;
            }
            else
            {
                datasetTableLayout.RowCount = datasetList.Count;
            }

            foreach (DatasetIdentity dataset in datasetList)
            {
                datasetTableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, DatasetItemHeight));
                var button = new DatasetItemButton(dataset, new Size(datasetTableLayout.Width, DatasetItemHeight));
                datasetTableLayout.Controls.Add(button, 0, i++);
                button.Click += new EventHandler(this.datasetItem_Clicked);
            }
            // The total content height decides the scroll bar. With a last download and 10 data
            // sets it is 70 + 10 * 40 = 470 pixels, and the bar shows only if the panel is shorter
            // than that.
            height += datasetList.Count * DatasetItemHeight;
            datasetTableLayout.VerticalScroll.Visible = height > datasetTableLayout.Size.Height;
        }

        /// <summary>
        /// Clicking the highlighted button again does nothing. Otherwise the old button goes back
        /// to white, the new one turns blue and previewEvent gets its data set. The last-download
        /// row and a list row for the same data set are different buttons, so each can be selected
        /// in turn.
        /// </summary>
        private void datasetItem_Clicked(object sender, EventArgs e)
        {
            var button = (DatasetItemButton)sender;

            if (selectedDatasetButton != button)
            {
                if (selectedDatasetButton != null)
                {
                    selectedDatasetButton.BackColor = Color.White;
                }
                selectedDatasetButton = button;
                selectedDatasetButton.BackColor = Color.FromArgb(66, 133, 244);

                if (previewEvent != null)
                {
                    previewEvent(selectedDatasetButton.dataset);
                }
            }
        }
    }
}

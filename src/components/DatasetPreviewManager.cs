/*
 * Shows a preview of the chosen data set in a TableLayoutPanel: a header, a row of counts and a
 * list of its columns. UpdateDataset starts a fetch only when the id changes. fetchColumns loads
 * the full identity with its columns from the service, and BuildPreview rebuilds the three rows
 * from it. loadingEvent and completedEvent bracket each fetch, and BelongTo sets the form used
 * when the token has expired. GetDisplayTypeImage also supplies the header's large icon.
 */
using RalraLio.core;
using RalraLio.core.resource;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    class DatasetPreviewManager
    {
        /// <summary>
        /// Fixed heights of the header and count rows. The column row takes whatever height its
        /// control reports.
        /// </summary>
        private static int PreviewHeaderHeight = 80;
        private static int PreviewInfoHeight = 80;

        public DatasetIdentity dataset;
        private List<ColumnIdentity> columns;
        protected Form host;
        public TableLayoutPanel previewTableLayout;
        public DatasetList listWrapper = new DatasetList();

        public delegate void NetRequestEvent();
        public event NetRequestEvent loadingEvent;
        public event NetRequestEvent completedEvent;

        public DatasetPreviewManager(TableLayoutPanel previewLayout)
        {
            previewLayout.HorizontalScroll.Visible = false;
            this.previewTableLayout = previewLayout;
            this.host = null;
        }

        public void BelongTo(Form host)
        {
            this.host = host;
        }

        /// <summary>
        /// Async void, started by UpdateDataset without waiting. The data set being asked for is
        /// captured before the await so that a newer choice can be told apart.
        /// </summary>
        private async void fetchColumns()
        {
            if (loadingEvent != null)
            {
                loadingEvent();
            }

            DatasetIdentity requested = this.dataset;
            var datasetWrapper = await TelsavanExcelAPI.GetDatasetPreviewAsync(Globals.ThisAddIn.currentUser.GetToken(), requested.id);
            // A late reply for a data set that is no longer chosen only ends its loading.
            if (requested != this.dataset)
            {
                if (completedEvent != null)
                {
                    completedEvent();
                }
                return;
            }

            if (datasetWrapper.IsValid())
            {
                // On success, the identity from the reply replaces the one passed to
                // UpdateDataset, and later id checks compare against it.
                this.dataset = datasetWrapper.GetIdentity();
            }else{
                if (datasetWrapper.IsTokenDirty)
                {
                    Globals.ThisAddIn.handleTokenExpireEvent(host);
                }
                else
                {
                    MessageBox.Show(datasetWrapper.ErrorDesc, "获取数据集表头失败", MessageBoxButtons.OK);
                }
            }

            // On failure the preview is still built, from the identity given to UpdateDataset and
            // its columns.
            columns = this.dataset.columns;
            BuildPreview();
            if (completedEvent != null)
            {
                completedEvent();
            }
        }

        /// <summary>
        /// The argument's id is read, so the argument must not be null. Picking the data set
        /// already shown does not fetch again.
        /// </summary>
        public void UpdateDataset(DatasetIdentity dataset)
        {
            if(this.dataset == null || this.dataset.id != dataset.id)
            {
                this.dataset = dataset;
                fetchColumns();
            }
        }

        /// <summary>
        /// Old controls are disposed first. The panel is then reset to one full-width column before
        /// the three rows are added.
        /// </summary>
        private void BuildPreview()
        {
            while (previewTableLayout.Controls.Count > 0)
            {
                previewTableLayout.Controls[0].Dispose();
            }
            previewTableLayout.Controls.Clear();
            previewTableLayout.RowStyles.Clear();
            previewTableLayout.RowCount = 0;
            previewTableLayout.ColumnStyles.Clear();
            previewTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            previewTableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, PreviewHeaderHeight));
            var header = new DatasetPreviewHeader(this.dataset, new Size(previewTableLayout.Width, PreviewHeaderHeight));
            previewTableLayout.Controls.Add(header, 0, 0);

            previewTableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, PreviewInfoHeight));
            var infos = new DatasetInfoPreview(this.dataset, new Size(previewTableLayout.Width, PreviewInfoHeight));
            previewTableLayout.Controls.Add(infos, 0, 1);

            var columns = new DatasetColumnsPreview(this.columns, previewTableLayout.Width);
            previewTableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, columns.Size.Height));
            previewTableLayout.Controls.Add(columns, 0, 2);

            previewTableLayout.RowCount = 3;

            // The scroll bar shows when the three rows together are taller than the panel. A
            // 300-pixel column list gives 300 + 80 + 80 = 460.
            previewTableLayout.VerticalScroll.Visible = columns.Size.Height + PreviewHeaderHeight + PreviewInfoHeight > previewTableLayout.Size.Height;
        }

        /// <summary>
        /// Covers the same display types as the list icons but returns the larger variants. Unknown
        /// or null types fall to the default.
        /// </summary>
        public static Image GetDisplayTypeImage(string displayType)
        {
            switch (displayType)
            {
                case "EXCEL":
                    return Properties.Resources.dataset_excel2;
                case "CSV":
                    return Properties.Resources.dataset_csv2;
                case "MYSQL":
                    return Properties.Resources.dataset_mysql2;
                case "POSTGRESQL":
                    return Properties.Resources.dataset_postgresql2;
                case "GREENPLUM":
                    return Properties.Resources.dataset_greenplum2;
                case "SQLSERVER":
                    return Properties.Resources.dataset_sqlserver2;
                case "ORACLE":
                    return Properties.Resources.dataset_oracle2;
                case "PRESTO":
                    return Properties.Resources.dataset_presto2;
                case "REDSHIFT":
                    return Properties.Resources.dataset_redshift2;
                case "KR3000":
                    return Properties.Resources.dataset_kr30002;
                case "WEIXIN":
                    return Properties.Resources.dataset_weixin2;
                case "XIAOSHOUYI":
                    return Properties.Resources.dataset_xiaoshouyi2;
                case "ERWEIHUO":
                    return Properties.Resources.dataset_erweihuo2;
                case "WENJUANWANG":
                    return Properties.Resources.dataset_wenjuanwang2;
                case "JINSHUJU_PERSONAL":
                    return Properties.Resources.dataset_jinshuju2;
                default:
                    return Properties.Resources.dataset_default2;
            }
        }
    }
}

/*
 * Downloads a data set's contents, optionally filtered, using the current user's token. On success
 * it records the data set as the user's last download, keeps the result in datasetData and raises
 * downloadedEvent with the same filter. On failure it raises completedEvent and shows the
 * service's error.
 */
using RalraLio.core;
using RalraLio.core.filter;
using RalraLio.core.resource;
using System.Windows.Forms;

namespace RalraLio.components
{
    class DatasetManager
    {
        private string datasetId;
        public Dataset datasetData;

        public delegate void ProcessingEvent();
        public event ProcessingEvent loadingEvent;
        public event ProcessingEvent completedEvent;

        /// <summary>
        /// Handlers get the filter used for the request, or null when none was given.
        /// </summary>
        public delegate void DownloadProcessingEvent(DatasetFilter filter=null);
        public event DownloadProcessingEvent downloadedEvent;

        public DatasetManager()
        {
        }

        /// <summary>
        /// Async void, so it cannot be awaited. On success only downloadedEvent is raised here;
        /// completedEvent is raised only on failure.
        /// </summary>
        public async void fetchDatasetData(string datasetId, DatasetFilter filter = null) {
            this.datasetId = datasetId;
            if (loadingEvent != null)
            {
                loadingEvent();
            }

            var resultWrapper = await TelsavanExcelAPI.GetDatasetAsync(Globals.ThisAddIn.currentUser.GetToken(), datasetId, filter);
            if (resultWrapper.IsValid())
            {
                Globals.ThisAddIn.currentUser.SaveLastDownload(resultWrapper.GetId(), resultWrapper.GetName(), resultWrapper.GetDisplayType());
                this.datasetData = resultWrapper;
                if (downloadedEvent != null)
                {
                    downloadedEvent(filter);
                }
            }
            else
            {
                if (completedEvent != null)
                {
                    completedEvent();
                }
                MessageBox.Show(resultWrapper.ErrorDesc, "获取数据集内容失败", MessageBoxButtons.OK);
            }
           
        }
    }
}

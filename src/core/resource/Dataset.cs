/*
 * Loads a dataset from a remote service as JSON and sends worksheet rows back to it.
 * CreateInstance builds an empty Dataset and, when given an id, awaits FetchAsync. FetchAsync
 * posts an optional filter and limit to the download endpoint and stores the returned object in
 * mData. The accessors then read keys such as "preview", "columns" and "name" from that object.
 * UploadData turns a header list and rows of CellValue into a JSON body using
 * AssembleUploadedHeader and AssembleUploadedData, compresses it and posts it. Both paths record
 * request failures in ErrorDesc and token state in IsTokenDirty, and mIsLoaded or mIsUploaded
 * decide what IsValid reports.
 */
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RalraLio.core.filter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace RalraLio.core.resource
{
    class Dataset : interfaces.IResource
    {
        /// <summary>
        /// Holds the inner exception's message when there is one, otherwise the server's error
        /// message or a text built from the HTTP status code.
        /// </summary>
        public string ErrorDesc { get; set; }
        /// <summary>
        /// Set when the token is empty or the response handling reports it, so callers can tell an
        /// auth problem from other failures.
        /// </summary>
        public bool IsTokenDirty { get; set; }

        protected bool mIsLoaded;
        protected bool mIsUploaded;
        protected JObject mData;

        #region Member
        public bool IsValid()
        {
            // True after either a successful fetch or a successful upload; Reset clears both flags
            // along with the data.
            return mIsLoaded || mIsUploaded;
        }

        public void Reset()
        {
            mData = null;
            mIsLoaded = false;
            mIsUploaded = false;
        }
        #endregion

        #region 创建
        /// <summary>
        /// 强制执回异步加载，完成后返回
        /// 网络操作完成前，不要创建新的实例
        /// </summary>
        public static async Task<Dataset> CreateInstance(string userToken = "",
            string datasetId = "",
            DatasetFilter filter = null,
            int limit = -1)
        {
            // An empty id returns a blank dataset without any request, so IsValid is false and
            // ErrorDesc stays null.
            if (datasetId.Length <= 0) return new Dataset();

            Dataset dataset = new Dataset();
            try
            {
                await FetchAsync(userToken, datasetId, dataset, filter, limit);
            }
            catch (Exception e)
            {
                // Exceptions from the request are caught here, so the caller always gets a Dataset
                // back and must check IsValid or ErrorDesc instead of catching.
                dataset.ErrorDesc = (null != e.InnerException) ? e.InnerException.Message : e.Message;
                dataset.mIsLoaded = false;
            }

            return dataset;
        }

        protected static async Task FetchAsync(string userToken, string datasetId, Dataset dataset, DatasetFilter filter,
            int limit)
        {
            // With no token no request is made; the dataset is only marked dirty, and ErrorDesc
            // remains null.
            if (userToken.Length == 0)
            {
                dataset.IsTokenDirty = true;
                return;
            }

            dataset.IsTokenDirty = false;

            HttpClient client = TelsavanExcelFetch.GetFetcher();
            HttpRequestMessage request = TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Post,
                ApiConfig.GetEndPoint(EndPoints.DOWNLOAD_DATA, datasetId), userToken);
            // A body is sent only when a filter or a limit is given. For example, a null filter
            // with limit 50 sends {"limit":50}. A limit of -1 means none, and other negatives such
            // as -5 pass the outer check but fail limit >= 0, so only the filter JSON or {} is
            // sent.
            if (null != filter || -1 != limit)
            {
                JObject filterData = (null != filter) ? filter.ToJson() : new JObject();
                if (-1 != limit && limit >= 0) filterData["limit"] = limit;

                request.Content = new StringContent(
                    filterData.ToString(),
                    Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response = await client.SendAsync(request);

            string errorMessage = "";
            if (response.IsSuccessStatusCode)
            {
                PossibleObjectResponse result = await TelsavanExcelFetch.HandlePossibleObjectResponse(response);
                dataset.IsTokenDirty = result.isTokenDirty;
                errorMessage = result.errorMessage;
                // Only a valid parsed result is stored; otherwise execution falls through to the
                // error path below with the handler's message.
                if (result.IsValid())
                {
                    dataset.mData = result.jsonObj;
                    dataset.mIsLoaded = true;
                    return;
                }
            }

            // Reached on a non-success status or an invalid result. A dirty flag already set by
            // the handler is kept, and the response is checked as well.
            dataset.IsTokenDirty = dataset.IsTokenDirty || TelsavanExcelFetch.IsTokenDirty(response);
            dataset.ErrorDesc = (errorMessage.Length > 0)
                                    ? errorMessage
                                    : string.Format("网络错误，错误码为：{0}", response.StatusCode.ToString());
        }
        #endregion

        #region 属性
        public Dataset()
        {
            mIsLoaded = false;
            mData = null;
            IsTokenDirty = false;
            ErrorDesc = null;
        }

        public JObject GetTable()
        {
            return mData;
        }

        public int CountRows()
        {
            // Returns -1 when "preview" is absent; like the other accessors, this needs mData to
            // have been loaded.
            JArray rows = (JArray)mData["preview"];
            return (null != rows) ? rows.Count : -1;
        }
        public int CountColumns()
        {
            JArray columns = (JArray)mData["columns"];
            return (null != columns) ? columns.Count : -1;
        }

        public List<string> GetHeaders()
        {
            JArray cols = (JArray)mData["columns"];
            List<string> headers = new List<string>();
            // Collects each column's "name" in array order, so headers line up with the row cells.
            foreach (dynamic col in cols) headers.Add((string)col["name"]);

            return headers;
        }

        public Object[,] GetRows()
        {
            // Converts the preview rows into a rectangular array, or a 0×0 array when the key is
            // missing.
            return (mData["preview"] is null) ? new object[0, 0] : (Object[,])((JArray)mData["preview"]).ToObject(typeof(Object[,]));
        }
        public List<string> GetRow(int rowIndex)
        {
            JArray rows = (JArray)mData["preview"];
            // An out-of-range index returns null rather than throwing.
            if (rowIndex < 0 || rowIndex >= rows.Count)
                return null;

            JArray originRow = (JArray)rows[rowIndex];
            List<string> row = new List<string>();
            foreach (dynamic col in originRow)
            {
                // Null cells become empty strings, so the list keeps one entry per cell.
                if (col == null)
                    row.Add("");
                else
                    row.Add((string)col);
            }
            return row;
        }

        public string GetName()
        {
            return (string)mData["name"];
        }

        public string GetId()
        {
            return (string)mData["dsId"];
        }

        public string GetDisplayType()
        {
            return (string)mData["displayType"];
        }

        public List<ColumnIdentity> GetColumnsDefinition()
        {
            // Deserializes the column objects into ColumnIdentity; GetIdentity does the same for
            // the whole object.
            return ((JArray)mData["columns"]).ToObject<List<ColumnIdentity>>();
        }

        public DatasetIdentity GetIdentity()
        {
            return mData.ToObject<DatasetIdentity>();
        }
        #endregion

        #region 上传

        public async Task<bool> UploadData(WorksheetDataset wsDataset,
            string userToken, List<string> headerpart, List<List<CellValue>> datapart)
        {
            // A null header list fails immediately, without setting ErrorDesc.
            if (null == headerpart)
                return false;

            JObject dataJson = new JObject();
            HttpClient client = TelsavanExcelFetch.GetFetcher();
            HttpRequestMessage request = TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Post,
                ApiConfig.GetEndPoint(EndPoints.UPLOAD_DATA), userToken);
            bool needCompression = true;

            dataJson["dsId"] = new JValue(wsDataset.dsId);
            dataJson["displayType"] = new JValue(wsDataset.displayType);
            dataJson["batchFinish"] = new JValue(true);
            // When a filter is present, its "filters" part is sent with the data. Without a
            // filter, the request asks the server to overwrite the existing data instead.
            if (wsDataset.datasetFilter != null)
            {
                dataJson["columns"] = AssembleUploadedHeader(headerpart);
                dataJson["filters"] = wsDataset.datasetFilter.ToJson()["filters"];
            }
            else
            {
                dataJson["columns"] = AssembleUploadedHeader(headerpart);
                dataJson["overwriteExistingData"] = new JValue(true);
            }
            // Large payloads are assembled on the thread pool. For example, 20 headers × 2000 rows
            // = 40000 cells, which is over 30000, so the Task.Run path is taken.
            if ((headerpart.Count * datapart.Count) > 30000)
            {
                dataJson["data"] = await Task.Run(() => { return AssembleUploadedData(headerpart, datapart); });
            }
            else
            {
                dataJson["data"] = AssembleUploadedData(headerpart, datapart);
            }

            if (needCompression)
            {
                // The JSON text is compressed into bytes, and the custom header names the deflate
                // encoding for the server.
                request.Headers.Add("Obbevio-Content-Encoding", "deflate");
                request.Content = new ByteArrayContent(Utils.CompressString(dataJson.ToString()));
            }
            else
            {
                request.Content = new StringContent(dataJson.ToString(), Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response;
            try
            {
                response = await client.SendAsync(request);
            }
            catch (Exception e)
            {
                mIsUploaded = false;
                ErrorDesc = (e.InnerException != null) ? e.InnerException.Message : e.Message;
                return false;
            }

            string errorMessage = "";
            // The status-based token check is taken first and then replaced by the handler's flag
            // when the status is a success.
            IsTokenDirty = TelsavanExcelFetch.IsTokenDirty(response);
            if (response.IsSuccessStatusCode)
            {
                PossibleObjectResponse result =
                    await TelsavanExcelFetch.HandlePossibleObjectResponse(response, "", "Finished");
                IsTokenDirty = result.isTokenDirty;
                errorMessage = result.errorMessage;
                if (result.IsValid())
                {
                    mIsUploaded = true;
                    return true;
                }
            }

            ErrorDesc = (errorMessage.Length > 0)
                            ? errorMessage
                            : string.Format("网络错误，错误码为：{0}", response.StatusCode.ToString());
            return false;
        }

        protected static JArray AssembleUploadedHeader(List<string> headerpart)
        {
            JArray header = new JArray();
            foreach (dynamic item in headerpart)
            {
                JObject dataHead = new JObject();
                // Each header becomes an object {"name": header}, in list order.
                dataHead["name"] = item;
                header.Add(dataHead);
            }
            return header;
        }

        protected static JArray AssembleUploadedData(List<string> headerpart, List<List<CellValue>> datapart)
        {
            JArray dataContent = new JArray();
            if (null != datapart)
            {
                foreach (dynamic items in datapart)
                {
                    // Each row becomes an object keyed by header name. Cells beyond the header
                    // count are dropped, and missing cells are omitted. For example, 3 headers and
                    // a 2-cell row give an object with only the first two keys. With duplicate
                    // header names, the later cell overwrites the earlier one.
                    int cellCount = Math.Min(headerpart.Count, items.Count);
                    JObject rowObj = new JObject();
                    for (int i = 0; i < cellCount; i++)
                    {
                        rowObj[headerpart[i]]
                            = (items[i].isNull) ? null : items[i].strVal;
                    }
                    dataContent.Add(rowObj);
                }
            }

            return dataContent;
        }
        #endregion
    }
}

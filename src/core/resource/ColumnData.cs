/*
 * Fetches one page of a single column's values from a dataset over an authenticated HTTP request
 * and exposes them either as the raw row lists or as one value per row. CreateInstance is the
 * entry point: it returns an unloaded object at once when no dataset id is given, and otherwise
 * turns any exception from FetchAsync into an unloaded object that carries the exception's
 * message. FetchAsync either returns a freshly deserialized instance marked loaded, or the
 * instance it first created, carrying a token-expiry flag and an error description.
 */
using RalraLio.core.interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace RalraLio.core.resource
{
    class ColumnData : IResource
    {
        /// <summary>
        /// Set to true only on the object produced from a valid server reply; IsValid reports this
        /// flag and nothing else.
        /// </summary>
        protected bool mIsLoaded;
        public string ErrorDesc { get; set; }
        public bool IsTokenDirty { get; set; }

        public bool IsValid()
        {
            return this.mIsLoaded;
        }

        public void Reset()
        {
        }

        public int count { get; set; }
        public int limit { get; set; }
        public int offset { get; set; }
        public bool exceedLimit { get; set; }
        public List<List<string>> result { get; set; }

        /// <summary>
        /// An empty datasetId sends no request and yields an object that is not valid and has
        /// neither an error description nor a token flag.
        /// </summary>
        public static async Task<ColumnData> CreateInstance(string userToken = "", string datasetId = "", string fdId = "", int offset = 0, int limit = 200)
        {
            if (datasetId.Length <= 0)
            {
                return new ColumnData();
            }
            ColumnData data = null;
            try
            {
                data = await FetchAsync(userToken, datasetId, fdId, offset, limit);
            }
            catch (Exception e)
            {
                data = new ColumnData();
                // The inner exception's message is preferred when present, so a wrapped network
                // failure reports its underlying cause.
                data.ErrorDesc = e.InnerException != null ? e.InnerException.Message : e.Message;
                data.mIsLoaded = false;
            }


            return data;
        }

        protected static async Task<ColumnData> FetchAsync(string userToken, string datasetId, string fdId, int offset, int limit)
        {
            ColumnData columnData = new ColumnData();
            // With an empty token no request is sent; the caller sees IsTokenDirty true and
            // ErrorDesc still null.
            if (userToken.Length == 0)
            {
                columnData.IsTokenDirty = true;
                return columnData;
            }
            columnData.IsTokenDirty = false;

            //Make new request
            HttpClient client = TelsavanExcelFetch.GetFetcher();
            HttpRequestMessage request = TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Put, ApiConfig.GetEndPoint(EndPoints.GET_COLUMN_DATA), userToken);

            // The body nests paging and field selection under fieldQuery, e.g. offset 200 and
            // limit 200 with dsId at the top level.
            JObject fieldQuery = new JObject();
            JObject body = new JObject();
            body["dsId"] = datasetId;
            fieldQuery["maxCount"] = -1;
            fieldQuery["limit"] = limit;
            fieldQuery["offset"] = offset;
            fieldQuery["fdId"] = fdId;
            body["fieldQuery"] = fieldQuery;

            request.Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");

            //Send request
            HttpResponseMessage response = await client.SendAsync(request);


            string errorDesc = "";
            if (response.IsSuccessStatusCode)
            {
                PossibleObjectResponse msg = await TelsavanExcelFetch.HandlePossibleObjectResponse(response);
                if (msg.IsValid())
                {
                    // Transform returns a different object, so the loaded flag must be set on it
                    // rather than on the placeholder created above.
                    columnData = msg.Transform<ColumnData>();
                    columnData.mIsLoaded = true;
                    return columnData;
                }

                columnData.IsTokenDirty = msg.isTokenDirty;
                errorDesc = msg.errorMessage;
            }

            // A stale token is reported if either the parsed message or the response itself says
            // so.
            columnData.IsTokenDirty = columnData.IsTokenDirty || TelsavanExcelFetch.IsTokenDirty(response);
            // When the server gave no message, the text falls back to the status code name, e.g.
            // Unauthorized for a 401 with no body.
            columnData.ErrorDesc = errorDesc.Length > 0 ? errorDesc : String.Format("网络错误，错误码为：{0}", response.StatusCode.ToString());
            return columnData;
        }

        private ColumnData() { }


        //One column in a table
        public List<string> GetFlatData()
        {
            List<string> storage = new List<string>();
            if (result == null)
            {
                return storage;
            }
            // For result [["a","b"], [], null] the output is ["a", ""]: null rows are skipped and
            // empty rows give an empty string.
            foreach (List<string> row in result)
            {
                if (row == null) continue;
                //So far, we are only interested in the first value
                string value = row.Count > 0 ? row[0] : "";
                storage.Add(value);
            }
            return storage;
        }

        /// <summary>
        /// Returns the stored list itself, which stays null when nothing was loaded.
        /// </summary>
        public List<List<string>> GetData()
        {
            return result;
        }
    }
}

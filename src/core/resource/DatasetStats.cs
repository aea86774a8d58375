/*
 * Retrieves the row and column counts of a dataset, optionally narrowed by a filter, through an
 * authenticated POST. CreateInstance skips the request for an empty dataset id and converts any
 * exception into an unloaded object carrying the message. FetchAsync returns either a newly
 * deserialized, loaded instance or the placeholder with the token-expiry flag and an error
 * description set.
 */
using RalraLio.core.filter;
using RalraLio.core.interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace RalraLio.core.resource
{
    class DatasetStats : IResource
    {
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

        /// <summary>
        /// Counts are 64-bit, so very large datasets do not overflow.
        /// </summary>
        public long rowCount { get; set; }
        public long colCount { get; set; }

        /// <summary>
        /// With no filter the request is sent with no body at all.
        /// </summary>
        public static async Task<DatasetStats> CreateInstance(string userToken = "", string datasetId = "", DatasetFilter filter = null)
        {
            if (datasetId.Length <= 0)
            {
                return new DatasetStats();
            }
            DatasetStats data = null;
            try
            {
                data = await FetchAsync(userToken, datasetId, filter);
            }
            catch (Exception e)
            {
                // Failure leaves both counts at 0, so callers must check IsValid rather than
                // trusting a zero count.
                data = new DatasetStats();
                data.ErrorDesc = e.InnerException != null ? e.InnerException.Message : e.Message;
                data.mIsLoaded = false;
            }

            return data;
        }

        private DatasetStats()
        {
            mIsLoaded = false;
        }

        private static async Task<DatasetStats> FetchAsync(string userToken, string datasetId, DatasetFilter filter)
        {
            DatasetStats datasetStats = new DatasetStats();
            // An empty token returns at once with IsTokenDirty true and no request sent.
            if (userToken.Length == 0)
            {
                datasetStats.IsTokenDirty = true;
                return datasetStats;
            }
            datasetStats.IsTokenDirty = false;
            //Make new request
            HttpClient client = TelsavanExcelFetch.GetFetcher();
            // The dataset id goes into the endpoint address here rather than into a request body.
            HttpRequestMessage request= TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Post, ApiConfig.GetEndPoint(EndPoints.GET_DATASET_STATS, datasetId), userToken);

            if (filter != null)
            {
                JObject body = filter.ToJson();
                request.Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");
            }

            //Send request
            HttpResponseMessage response = await client.SendAsync(request);


            string errorDesc = "";
            if (response.IsSuccessStatusCode)
            {
                PossibleObjectResponse msg = await TelsavanExcelFetch.HandlePossibleObjectResponse(response);
                if (msg.IsValid())
                {
                    // The new instance replaces the placeholder, so loaded is set on it
                    // afterwards.
                    datasetStats = msg.Transform<DatasetStats>();
                    datasetStats.mIsLoaded = true;
                    return datasetStats;
                }

                datasetStats.IsTokenDirty = msg.isTokenDirty;
                errorDesc = msg.errorMessage;
            }

            // Either an expired-token message or the response itself marks the token dirty.
            datasetStats.IsTokenDirty = datasetStats.IsTokenDirty || TelsavanExcelFetch.IsTokenDirty(response);
            // The fallback description uses the status code name when the server gave no message.
            datasetStats.ErrorDesc = errorDesc.Length > 0 ? errorDesc : String.Format("网络错误，错误码为：{0}", response.StatusCode.ToString());
            return datasetStats;
        }
    }
}

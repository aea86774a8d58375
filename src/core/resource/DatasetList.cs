using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net.Http;
using RalraLio.core.filter;
using RalraLio.core.interfaces;

namespace RalraLio.core.resource
{
    class DatasetList : IResource
    {
        protected JArray mList;
        protected bool mIsReady;

        /// <summary>
        /// The error message, if any, when attempting to obtain this object instance.
        /// </summary>
        public string ErrorDesc { get; set; }

        /// <summary>
        /// True if the accessToken is expired and required refreshing.
        /// </summary>
        public bool IsTokenDirty { get; set; }

        /// <summary>
        /// Indicate whether or not this object instance is ready for operation.
        /// </summary>
        /// <returns>true it is; false otherwise.
        /// </returns>
        public bool IsValid()
        {
            return mIsReady;
        }

        /// <summary>
        /// Reset this object instance to its initial state.
        /// </summary>
        public void Reset()
        {
            mIsReady = false;
            mList = null;
        }

        /// <summary>
        /// Construct an instance of DatasetList object.
        /// </summary>
        public DatasetList()
        {
            mIsReady = false;
        }

        /// <summary>
        /// Fetch the dataset list asynchronously.
        /// </summary>
        /// <param name="userToken">The user access token.</param>
        /// <param name="tableList">The target object instance to be populated.</param>
        /// <param name="filter">The filter to apply to the list fetching.</param>
        /// <returns></returns>
        protected static async Task FetchAsync(string userToken, DatasetList tableList, DatasetListFilter filter)
        {
            // Cleared first so a reused instance does not report a stale expiry from an earlier
            // fetch.
            tableList.IsTokenDirty = false;

            var client = TelsavanExcelFetch.GetFetcher("", false, true);

            var request = TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Get,
                                                        ApiConfig.GetEndPoint(EndPoints.LIST_DATASETS, "", filter.ToQueryParam()),
                                                        userToken);

            var response = await client.SendAsync(request);

            string errorMessage = "";

            if (response.IsSuccessStatusCode)
            {
                var possibleResp = await TelsavanExcelFetch.HandlePossibleArrayResponse(response, "数据列表");

                tableList.IsTokenDirty = possibleResp.isTokenDirty;
                
                // Only a valid parsed array makes the instance ready; every other path leaves
                // mIsReady false and falls through to record an error.
                if (possibleResp.IsValid())
                {
                    tableList.mList = possibleResp.jsonArrObj;
                    tableList.mIsReady = true;
                    return;
                }
                else if (possibleResp.errorMessage != null)
                {
                    errorMessage = possibleResp.errorMessage;
                }
            }
       
            // A successful status can still carry a dirty-token flag from the parsed body; OR-ing
            // keeps that flag while also checking the raw response, so either source marks the
            // token for refresh.
            tableList.IsTokenDirty = tableList.IsTokenDirty || TelsavanExcelFetch.IsTokenDirty(response);                
            // A parsed server message takes precedence; only when none was found does the
            // description fall back to the HTTP status code.
            tableList.ErrorDesc = (errorMessage.Length > 0) ? errorMessage : $"网络错误，错误码为：{ response.StatusCode.ToString() }";
        }

        /// <summary>
        /// Create an instance object of the DatasetList.
        /// </summary>
        /// <param name="userToken">The user token for permission check.</param>
        /// <param name="filter">The list result filter.</param>
        /// <returns>An instance of Task <DatasetList> that represents the task.This object maybe be populated in the middle of the process.
        /// Please examine IsValid() before operation.
        /// </returns>
        public static async Task<DatasetList> CreateInstance(string userToken = "", DatasetListFilter filter = null)
        {
            DatasetList tableList = new DatasetList();

            // An empty token is treated as expired without any network call; callers must check
            // IsTokenDirty before IsValid. A null token throws here, since this check runs before
            // the try block.
            if (userToken.Length <= 0)
            {
                tableList.IsTokenDirty = true;
                return tableList;
            }

            // Without a filter, a default DatasetListFilter still supplies the query parameters
            // for the endpoint.
            var workFilter = filter == null ? new DatasetListFilter() : filter;

            try
            {                
                await FetchAsync(userToken, tableList, workFilter);
            }
            catch (Exception e)
            {
                tableList.mIsReady = false;
                // Async failures often wrap the real cause, so the inner message is preferred when
                // one exists.
                tableList.ErrorDesc = (e.InnerException != null) ? e.InnerException.Message : e.Message;
            }

            return tableList;
        }

        /// <summary>
        /// The inner structure to carry the minimum id return from the fetch operation.
        /// </summary>
        private struct InnerDatasetId
        {
            public string dsId { get; set; }
        }

        /// <summary>
        /// Obtain the resultant list. 
        /// </summary>
        /// <returns>A list of DatasetIdentity, or null if any error has occurred.</returns>
        public List<DatasetIdentity> GetList()
        {
            List<DatasetIdentity> container = null;

            // mList is set only on success, so a failed or reset instance yields null rather than
            // an empty list.
            if (this.mList != null)
            {
                // Missing keys cast to null fields instead of throwing, so records may be
                // partially filled.
                container = mList.Select(x => new DatasetIdentity() { dsId = (string)x["dsId"], name = (string)x["name"], displayType = (string)x["displayType"]}).ToList();
            }

            return container;
        }
    }
}

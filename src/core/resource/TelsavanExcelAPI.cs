/*
 * Gives the add-in one static entry point per server job. Most methods pass their arguments to the
 * resource type's CreateInstance and return the awaited result. An upload builds an empty Dataset
 * and has it send the rows. Only the data set types are fetched here directly, with a request that
 * carries the token, and that call reports failure as null rather than as an invalid resource.
 */
using RalraLio.core.filter;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace RalraLio.core.resource
{
    /// <summary>
    /// The add-in's calls to the server, one per job. Each returns its resource, whose IsValid,
    /// ErrorDesc and IsTokenDirty tell how the call went.
    /// </summary>
    class TelsavanExcelAPI
    {
        public static async Task<DatasetList> GetDatasetListAsync(string userToken, DatasetListFilter filter)
        {
            return await DatasetList.CreateInstance(userToken, filter);
        }

        public static async Task<Dataset> GetDatasetAsync(string userToken, string datasetId, DatasetFilter filter = null, int limit = -1)
        {
            // A null filter and a limit of -1 reach Dataset.CreateInstance unchanged, and that
            // method decides what they mean.
            return await Dataset.CreateInstance(userToken, datasetId, filter, limit);
        }

        /// <summary>
        /// The data set without its rows (limit 0): name, counts and columns, read with GetIdentity.
        /// </summary>
        public static async Task<Dataset> GetDatasetPreviewAsync(string userToken, string datasetId)
        {
            return await GetDatasetAsync(userToken, datasetId, null, 0);
        }

        public static async Task<ColumnData> GetColumnDataAsync(string userToken, string datasetId, string fdId, int offset, int limit)
        {
            return await ColumnData.CreateInstance(userToken, datasetId, fdId, offset, limit);
        }

        public static async Task<ColumnStats> GetColumnStatsAsync(string userToken, string datasetId, string fdId, string name)
        {
            return await ColumnStats.CreateInstance(userToken, datasetId, fdId, name);
        }

        public static async Task<DatasetStats> GetDatasetStatsAsync(string userToken, string datasetId, DatasetFilter filter = null)
        {
            return await DatasetStats.CreateInstance(userToken, datasetId, filter);
        }

        public static async Task<Dataset> UploadDataset(WorksheetDataset wsDataset, string userToken, List<string> header, List<List<CellValue>> body)
        {
            // The Dataset is returned whatever UploadData did, so the caller learns the outcome
            // from IsValid and ErrorDesc on the returned object.
            Dataset dataset = new Dataset();
            await dataset.UploadData(wsDataset, userToken, header, body);
            return dataset;
        }

        /// <summary>
        /// The display types the server has, or null when they cannot be had.
        /// </summary>
        public static async Task<List<DatasetTypeIdentity>> GetDatasetTypesAsync(string userToken)
        {
            // An exception while sending or reading, a non-success status and an invalid body all
            // end in the same null return. IsTokenDirty is not reported from here.
            try
            {
                HttpClient client = TelsavanExcelFetch.GetFetcher();
                HttpRequestMessage request = TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Get, ApiConfig.GetEndPoint(EndPoints.GET_DATASET_TYPES), userToken);
                HttpResponseMessage response = await client.SendAsync(request);
                // Only a success status is parsed; for any other status the method falls through
                // to the null return.
                if (response.IsSuccessStatusCode)
                {
                    PossibleArrayResponse result = await TelsavanExcelFetch.HandlePossibleArrayResponse(response, "数据集类型");
                    if (result.IsValid())
                    {
                        // TransformTo turns the parsed array into the list of type identities.
                        return result.TransformTo<List<DatasetTypeIdentity>>();
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}

/*
 * Requests the maximum, minimum and average of one dataset column from the server and offers them
 * as numbers parsed on demand. CreateInstance guards against an empty dataset id and converts
 * exceptions from FetchAsync into an unloaded object with an error message. FetchAsync sends the
 * column query, and on a valid reply returns a new deserialized instance marked loaded; otherwise
 * it returns an unloaded object carrying the token-expiry flag and an error text. Callers check
 * IsValid before reading the statistics, then call the Get methods, each of which reports whether
 * its string could be read as a number.
 */
using RalraLio.core.interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace RalraLio.core.resource
{
    class ColumnStats : IResource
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
        /// Kept as the server's strings, so an absent or non-numeric statistic only surfaces as
        /// false from the matching getter.
        /// </summary>
        public string max { get; set; }
        public string min { get; set; }
        public string avg { get; set; }

        /// <summary>
        /// Returns false when max is null or not a number as the server writes it, with a decimal
        /// point in every culture, leaving outResult at 0.
        /// </summary>
        public bool GetMax(out double outResult)
        {
            return Double.TryParse(max, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out outResult);
        }
        /// <summary>
        /// Parses the same way as GetMax, e.g. "1,234.5" gives 1234.5 because thousands separators
        /// are accepted under the invariant culture.
        /// </summary>
        public bool GetMin(out double outResult)
        {
            return Double.TryParse(min, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out outResult);
        }

        /// <summary>
        /// Also returns false for null or text such as an empty string, leaving outResult at 0.
        /// </summary>
        public bool GetAvg(out double outResult)
        {
            return Double.TryParse(avg, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out outResult);
        }

        /// <summary>
        /// An empty datasetId returns an unloaded object without contacting the server; the field
        /// is identified both by fdId and by name in the request.
        /// </summary>
        public static async Task<ColumnStats> CreateInstance(string userToken = "", string datasetId = "", string fdId = "", string name = "")
        {
            if (datasetId.Length <= 0)
            {
                return new ColumnStats();
            }
            ColumnStats data = null;

            try
            {
                data = await FetchAsync(userToken, datasetId, fdId, name);
            }
            catch (Exception e)
            {
                data = new ColumnStats();
                // Prefers the inner exception's message so the root cause of a wrapped failure is
                // what the caller sees.
                data.ErrorDesc = e.InnerException != null ? e.InnerException.Message : e.Message;
                data.mIsLoaded = false;
            }
            return data;
        }

        private ColumnStats() { mIsLoaded = false; }

        private static async Task<ColumnStats> FetchAsync(string userToken, string datasetId, string fdId, string name)
        {
            ColumnStats columnStats = new ColumnStats();
            if (userToken.Length == 0)
            {
                columnStats.IsTokenDirty = true;
                return columnStats;
            }
            columnStats.IsTokenDirty = false;

            //Make new request
            HttpClient client = TelsavanExcelFetch.GetFetcher();
            HttpRequestMessage request = TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Put, ApiConfig.GetEndPoint(EndPoints.GET_COLUMN_STATS), userToken);

            // Unlike the column data query, this body carries no offset or limit, only the field's
            // id and name under fieldQuery.
            JObject fieldQuery = new JObject();
            JObject body = new JObject();
            body["dsId"] = datasetId;
            fieldQuery["maxCount"] = -1;
            fieldQuery["fdId"] = fdId;
            fieldQuery["name"] = name;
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
                    // The deserialized object replaces the placeholder, so the loaded flag is
                    // applied to the new instance.
                    columnStats = msg.Transform<ColumnStats>();
                    columnStats.mIsLoaded = true;
                    return columnStats;
                }

                columnStats.IsTokenDirty = msg.isTokenDirty;
                errorDesc = msg.errorMessage;
            }

            // The token is treated as expired if either the parsed message or the response status
            // indicates it.
            columnStats.IsTokenDirty = columnStats.IsTokenDirty || TelsavanExcelFetch.IsTokenDirty(response);
            // Without a server message, the description is built from the status code name.
            columnStats.ErrorDesc = errorDesc.Length > 0 ? errorDesc : String.Format("网络错误，错误码为：{0}", response.StatusCode.ToString());
            return columnStats;
        }
    }
}

/*
 * Builds API request paths and holds the base URL they are resolved against, kept in the static
 * field msHost that every caller shares. GetEndPoint maps an EndPoints value to a relative path,
 * putting id into the path and suffix into a query string. AssignRootURL normalizes a root URL so
 * the stored host ends in "/api/", and GetRootURL strips that ending back off.
 */
namespace RalraLio.core {
    using System;

    public struct ApiConfig {
        public static String msHost = "https://app.dataportal.example/api/";
        /// <summary>
        /// Only LIST_DATASETS uses suffix, any value not listed returns "", and an empty id yields
        /// paths such as "data-source//data".
        /// </summary>
        public static string GetEndPoint(EndPoints endPoint, string id = "", string suffix = "") {
            switch(endPoint) {
                case EndPoints.SIGN_IN: return "user/sign-in";
                case EndPoints.SIGN_OUT: return "user/sign-out";
                case EndPoints.LIST_DATASETS: {
                        if (suffix.Length == 0) return "excel/updatable-table-list";
                        return String.Format("excel/updatable-table-list?{0}", suffix);
                    }
                case EndPoints.GET_DATASET_INFO: return String.Format("data-source/{0}", id);
                case EndPoints.DOWNLOAD_DATA: return String.Format("data-source/{0}/data", id);
                case EndPoints.GET_DATASET_TYPES: return "excel/supported-display-type";
                case EndPoints.GET_APP_VERSION: return "excel/windows-plugin-info";
                case EndPoints.UPLOAD_DATA: return "public-api/upload-dataset";
                case EndPoints.GET_COLUMN_DATA: return "ds-info/column/values-v2";
                case EndPoints.GET_COLUMN_STATS: return "ds-info/column/stats";
                case EndPoints.GET_DATASET_STATS: return String.Format("data-source/{0}/stats ", id);
            }
            return "";
        }
        public static bool AssignRootURL(String newRootURL) {
            if (newRootURL.StartsWith("http")) {
                if (newRootURL.EndsWith("/api/")) msHost = newRootURL;
                else if (newRootURL.EndsWith("/")) msHost = newRootURL + "api/";
                else msHost = newRootURL + "/api/";
                return true;
            }
            return false;
        }

        public static String GetRootURL()
        {
            String actualHost = msHost;
            if (actualHost.EndsWith("/api/"))
            {
                int lastIndex = actualHost.LastIndexOf("/api/");
                return actualHost.Substring(0, lastIndex);
            }
            return actualHost;
        }
    }
}

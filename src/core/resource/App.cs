/*
 * Holds the add-in's version and server address, and asks the server for version information.
 * Persist writes the version through Storage. LoadFromStore and SetServerAddress keep ApiConfig's
 * root URL in line with the stored address. GetServerVersionAsync fetches version details, which
 * also feed GetDownloadSiteURL. ErrorDesc and IsTokenDirty report the outcome of the last version
 * request.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RalraLio.core.interfaces;
using RalraLio.core;

namespace RalraLio.core.resource
{
    public class App : IPersistable, IResource
    {
        /// <summary>
        /// Starts at 2.0.0. Reset empties it, after which IsValid is false and Persist refuses to
        /// save.
        /// </summary>
        String mVersion = "2.0.0";
        public string ErrorDesc { get; set; }
        public bool IsTokenDirty { get; set; }
        public bool IsValid()
        {
            return (mVersion != "");
        }
        public void Reset()
        {
            mVersion = "";
        }
        /// <summary>
        /// If the save throws, Reload discards all uncommitted in-memory changes, not only the
        /// version.
        /// </summary>
        public bool Persist()
        {
            if (!IsValid()) { return false; }
            try
            {
                Storage.Save(StorageKey.ApplicationVersion, mVersion);
                Storage.Persist();
                return true;
            }
            catch
            {
                Storage.Reload();
                return false;
            }
        }
        /// <summary>
        /// Returns whether the read succeeded, even when the stored address is empty. Only a
        /// non-empty address is applied, through SetServerAddress, which also writes it back and
        /// commits.
        /// </summary>
        public bool LoadFromStore()
        {
            string retrievedValue = "";
            bool succeeded = Storage.Get(StorageKey.ServerAddress, ref retrievedValue);
            if (succeeded && retrievedValue.Length > 0)
            {
                SetServerAddress(retrievedValue);
            }
            return succeeded;
        }
        public void DetachStore()
        {
            Storage.RestoreItem(StorageKey.ApplicationVersion);
            Storage.Persist();
        }

        /// <summary>
        /// Set by GetVersionAsync. It is replaced with an invalid instance at the start of each
        /// call, so after a failed fetch GetDownloadSiteURL uses its fallback.
        /// </summary>
        AppInfo appInfo;

        /// <summary>
        /// There are three outcomes. If the send throws, ErrorDesc gets the inner exception's
        /// message when there is one. A success status is parsed as an object reply whose fields
        /// map onto AppInfo, and its "version" is returned. Any other status sets ErrorDesc to a
        /// network error with the status code and marks the token dirty on 401. Failures return an
        /// empty string.
        /// </summary>
        private async Task<string> GetVersionAsync(string userToken)
        {
            HttpClient client = TelsavanExcelFetch.GetFetcher();
            HttpRequestMessage msg = TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Get, ApiConfig.GetEndPoint(EndPoints.GET_APP_VERSION), userToken);
            appInfo = new AppInfo();
            appInfo.isValid = false;
            HttpResponseMessage response;
            try
            {
                 response = await client.SendAsync(msg);
            }
            catch (Exception ex)
            {
                ErrorDesc = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return "";
            }
            if (response.IsSuccessStatusCode)
            {
                // On a valid reply errorMessage is null, so ErrorDesc is cleared.
                var res = await TelsavanExcelFetch.HandlePossibleObjectResponse(response, "");
                IsTokenDirty = res.isTokenDirty;
                ErrorDesc = res.errorMessage;
                if (res.IsValid())
                {
                    appInfo = res.jsonObj.ToObject<AppInfo>();
                    appInfo.isValid = true;
                    return res.jsonObj["version"].ToString();
                }
                return "";
            }
            else
            {
                IsTokenDirty = TelsavanExcelFetch.IsTokenDirty(response);
                ErrorDesc = string.Format("网络错误，错误码为：{0}", response.StatusCode.ToString());
                return "";
            }
        }
        public string GetCurrentVersion()
        {
            return this.mVersion;
        }
        public void SetCurrentVersion(string version)
        {
            this.mVersion = version;
        }
        public async Task<string> GetServerVersionAsync(string userToken)
        {
            return await this.GetVersionAsync(userToken);
        }
        public string GetHelperCenterURL()
        {
            return "https://obbevio-helpcenter.oss-cn-hangzhou.aliyuncs.com/0.0.2/cha_jian/Excel_cha_jian.html";
        }
        /// <summary>
        /// Avoids a doubled or missing slash: an address ending in "/" gets "auth/forget-password"
        /// appended directly, and any other address gets "/auth/forget-password".
        /// </summary>
        public string GetURLForPasswordReclaim()
        {
            string serverAddress = this.GetServerAddress();
            if (serverAddress.EndsWith("/"))
            {
                return string.Format("{0}auth/forget-password", serverAddress);
            }
            else
            {
                return string.Format("{0}/auth/forget-password", serverAddress);
            }
        }
        public string GetAppIntroduction()
        {
            return "https://www.obbevio.com/home/about-us";
        }
        /// <summary>
        /// Uses linkUrl from the last successful version fetch, and otherwise a fixed download
        /// page.
        /// </summary>
        public string GetDownloadSiteURL()
        {
            if (appInfo != null && appInfo.isValid)
            {
                return appInfo.linkUrl;
            }

            return "https://app.obbevio.com/admin/toolDownloads";
        }
        /// <summary>
        /// Falls back to ApiConfig's root URL when nothing or an empty address is stored, or the
        /// machine check fails.
        /// </summary>
        public string GetServerAddress()
        {
            String retrievedAddress = "";

            if (Storage.Get(StorageKey.ServerAddress, ref retrievedAddress) && retrievedAddress.Length > 0)
            {
                return retrievedAddress;
            }
            return ApiConfig.GetRootURL();
        }
        /// <summary>
        /// ApiConfig is updated before the store, so requests use the new address even if saving
        /// then throws.
        /// </summary>
        public void SetServerAddress(string serverAddress)
        {
            ApiConfig.AssignRootURL(serverAddress);
            Storage.Save(StorageKey.ServerAddress, serverAddress);
            Storage.Persist();
        }
    }
}

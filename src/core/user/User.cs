/*
 * Holds the signed-in user's token and login details, and moves them between the server and
 * Storage. SignIn posts the login as JSON and keeps the token that comes back. Every other request
 * takes that token from GetToken, and IsValid only checks whether a token is held. Persist writes
 * the login to Storage and LoadFromStore reads it back on a later run. SignOut clears the token
 * and the remembered login before it tells the server. The last download is recorded through
 * Utils, apart from the rest.
 */
using RalraLio.core.interfaces;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RalraLio.core.user
{
    /// <summary>
    /// The signed-in user: the token every request carries, and what is kept between runs. Name
    /// and domain are always kept; with RememberLogin the password and token are kept too, so the
    /// login survives a restart.
    /// </summary>
    public class User : IPersistable, IResource
    {
        UserInfo mUserInfo;
        /// <summary>
        /// An empty token, never null, means signed out; IsValid and SignOut both test its length.
        /// </summary>
        string mToken = "";
        public string ErrorDesc { get; set; }
        public bool IsTokenDirty { get; set; }
        public bool RememberLogin { get; set; }

        public bool IsValid()
        {
            return mToken.Length > 0;
        }

        /// <summary>
        /// Forgets the token only; name and domain stay for the next sign-in.
        /// </summary>
        public void Reset()
        {
            mToken = "";
        }

        public string GetToken()
        {
            return mToken;
        }

        public UserInfo GetUserInfo()
        {
            return mUserInfo;
        }

        /// <summary>
        /// Returns false with ErrorDesc set when the server refuses or cannot be reached.
        /// </summary>
        public async Task<bool> SignIn(UserInfo userInfo)
        {
            // These are cleared first so that a value left by an earlier call is not read as this
            // call's outcome.
            ErrorDesc = null;
            IsTokenDirty = false;
            try
            {
                HttpClient client = TelsavanExcelFetch.GetFetcher();
                // No token is passed, because this is the request that obtains one.
                HttpRequestMessage request = TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Post, ApiConfig.GetEndPoint(EndPoints.SIGN_IN));
                request.Content = new StringContent(userInfo.ToJsonObject().ToString(), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.SendAsync(request);
                string errorMessage = "";
                if (response.IsSuccessStatusCode)
                {
                    PossibleObjectResponse result = await TelsavanExcelFetch.HandlePossibleObjectResponse(response, "登录信息");
                    // A valid response without a token field counts as a failure, and the server's
                    // own message, if there is one, becomes ErrorDesc.
                    if (result.IsValid() && result.jsonObj["token"] != null)
                    {
                        // mUserInfo is replaced only on success, so a failed attempt leaves the
                        // previous login in place for Persist.
                        mToken = result.jsonObj["token"].ToString();
                        mUserInfo = userInfo;
                        return true;
                    }
                    errorMessage = result.errorMessage ?? "";
                }
                // With no server message, the HTTP status is used instead; a 500 reply, for
                // example, gives the network error text ending in InternalServerError.
                ErrorDesc = errorMessage.Length > 0 ? errorMessage : string.Format("网络错误，错误码为：{0}", response.StatusCode.ToString());
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred because HttpClient wraps the
                // underlying network failure, such as a refused connection, inside an
                // HttpRequestException.
                ErrorDesc = e.InnerException != null ? e.InnerException.Message : e.Message;
            }
            return false;
        }

        /// <summary>
        /// Tells the server, then forgets the token and the remembered login whatever it answers.
        /// </summary>
        public async Task<bool> SignOut()
        {
            // The token is copied before Reset empties mToken, because the sign-out request still
            // has to carry it.
            string token = mToken;
            Reset();
            // Because local state is cleared first, the user ends up signed out even if the
            // request below fails or throws.
            DetachStore();
            // With no token there is nothing to tell the server, so the sign-out counts as done.
            if (token.Length == 0) return true;
            try
            {
                HttpClient client = TelsavanExcelFetch.GetFetcher();
                HttpRequestMessage request = TelsavanExcelFetch.NewTokenizedRequestMessage(HttpMethod.Post, ApiConfig.GetEndPoint(EndPoints.SIGN_OUT), token);
                HttpResponseMessage response = await client.SendAsync(request);
                // Unlike SignIn, this does not check the status code first; the response handler
                // alone decides whether the result is valid.
                PossibleObjectResponse result = await TelsavanExcelFetch.HandlePossibleObjectResponse(response);
                ErrorDesc = result.errorMessage;
                return result.IsValid();
            }
            catch (Exception e)
            {
                ErrorDesc = e.InnerException != null ? e.InnerException.Message : e.Message;
                return false;
            }
        }

        public void SaveLastDownload(string datasetId, string datasetName, string displayType)
        {
            // Utils takes the name before the id, the reverse of this method's own parameter
            // order.
            Utils.RecordLastDownload(datasetName, datasetId, displayType);
        }

        public DatasetIdentity GetLastDownload()
        {
            string name = "", id = "", displayType = "";
            if (!Utils.GetLastDownload(ref name, ref id, ref displayType)) return null;
            return new DatasetIdentity() { dsId = id, name = name, displayType = displayType };
        }

        public bool Persist()
        {
            try
            {
                // mUserInfo must already be set by SignIn or LoadFromStore; otherwise this access
                // throws and the catch returns false.
                Storage.Save(StorageKey.UserName, mUserInfo.email ?? "");
                Storage.Save(StorageKey.UserDomain, mUserInfo.domain ?? "");
                // This is written as bool.ToString(), so "True" or "False", which is the text
                // LoadFromStore compares against.
                Storage.Save(StorageKey.RememberLogin, RememberLogin.ToString());
                if (RememberLogin)
                {
                    Storage.Save(StorageKey.UserPWD, mUserInfo.password ?? "");
                    Storage.Save(StorageKey.UserToken, mToken);
                }
                else
                {
                    // When the login is not remembered, the password and token are dropped with
                    // the same RestoreItem calls that DetachStore uses to forget them.
                    Storage.RestoreItem(StorageKey.UserPWD);
                    Storage.RestoreItem(StorageKey.UserToken);
                }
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
        /// Returns false when no name is stored (or the machine check fails).
        /// </summary>
        public bool LoadFromStore()
        {
            string name = "", domain = "", remember = "", password = "", token = "";
            // The user name decides whether anything counts as stored. Domain and the flag are
            // read even when they are missing, and then stay empty.
            if (!Storage.Get(StorageKey.UserName, ref name)) return false;
            Storage.Get(StorageKey.UserDomain, ref domain);
            Storage.Get(StorageKey.RememberLogin, ref remember);
            // Only the "True" that Persist writes turns this on; a missing or different value
            // means the login is not remembered.
            RememberLogin = remember == true.ToString();
            if (RememberLogin)
            {
                Storage.Get(StorageKey.UserPWD, ref password);
                Storage.Get(StorageKey.UserToken, ref token);
                // The token comes back without asking the server, so IsValid can be true for a
                // token the server no longer accepts. Later calls report that through
                // IsTokenDirty.
                mToken = token;
            }
            // Without RememberLogin the password stays empty, so the user has to enter it again to
            // sign in.
            mUserInfo = new UserInfo(name, domain, password);
            return true;
        }

        public void DetachStore()
        {
            // Name and domain are left in Storage, so a later LoadFromStore still finds a name and
            // returns true, but with no token.
            Storage.RestoreItem(StorageKey.UserPWD);
            Storage.RestoreItem(StorageKey.UserToken);
            Storage.RestoreItem(StorageKey.RememberLogin);
            Storage.Persist();
        }
    }
}

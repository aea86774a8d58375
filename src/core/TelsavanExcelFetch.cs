/*
 * Sends the plugin's JSON API calls and interprets the replies. One shared HttpClient is set up
 * once by the static constructor with a JSON Accept header, a raw-backend-response header and a
 * five-minute timeout, and GetFetcher hands it out unless a fresh client is asked for.
 * NewTokenizedRequestMessage builds each request: it prefixes ApiConfig's host to relative paths
 * and adds the user agent, and one overload also adds the user token. Replies go through
 * HandlePossibleArrayResponse or HandlePossibleObjectResponse. These parse the body, run
 * CheckResponseWithErrorCode to turn either error shape into a message and a token-expired flag,
 * and otherwise unwrap the "response" field.
 */
using RalraLio.core.resource;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace RalraLio.core
{

    public class TelsavanExcelFetch
    {
        /// <summary>
        /// Field names looked up in server replies. error_code and error_message form the flat
        /// error shape, error holds a nested object with message and status, and result and
        /// response carry the success marker "ok" and the payload.
        /// </summary>
        static readonly string msErrorMsgKey = "error_message";
        static readonly string msErrorCodeKey = "error_code";
        static readonly string msErrorEntryKey = "error";
        static readonly string msMessageEntryKey = "message";
        static readonly string msStatusEntryKey = "status";
        static readonly string msResultEntryKey = "result";
        static readonly string msResponseEntryKey = "response";

        /// <summary>
        /// Using the Singleton pattern because I only want a single
        /// instance of this class. (There could be other ways to allow multiple
        /// threads to access the same object without using singleton pattern.)
        /// </summary>
        private readonly static HttpClient client;

        /// <summary>
        /// The static constructor initializes the shared client object.  
        /// It is only ever called once.
        /// </summary>
        static TelsavanExcelFetch()
        {
            client = new HttpClient();
            ApplyDefaults(client);
        }
        /// <summary>
        /// Shared by the singleton and by renewed clients. Only JSON is accepted, every request
        /// carries raw-backend-response: TRUE, and a call may run up to five minutes before
        /// HttpClient cancels it.
        /// </summary>
        static void ApplyDefaults(HttpClient theClient)
        {
            // Clearing first leaves JSON as the only accepted type, even on a client that already
            // had Accept entries.
            theClient.DefaultRequestHeaders.Accept.Clear();
            theClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            theClient.DefaultRequestHeaders.Add("raw-backend-response", "TRUE");
            theClient.Timeout = new TimeSpan(0, 5, 0);
        }

        public static string GetUserAgent()
        {
            return "LanvaVioExcel";
        }


        /// <summary>
        /// With isRenew false the shared client is returned, so any change to its
        /// DefaultRequestHeaders is seen by every later caller. With isRenew true a new client is
        /// built on each call and belongs to the caller, and it gets the defaults only when
        /// applyDefaults is true.
        /// </summary>
        public static HttpClient GetFetcher(string token = "", bool isRenew = false, bool applyDefaults = true)
        {
            if (isRenew)
            {
                HttpClient theClient = new HttpClient();
                if (applyDefaults) { ApplyDefaults(theClient); }
                return theClient;
            }
            else
            {
                return client;
            }
        }
        /// <summary>
        /// Sets the token default header on the given client and replaces any existing one, because
        /// Add on a header that is already present would append a second value instead of
        /// overwriting it. An empty token leaves the headers as they are. The client is changed in
        /// place and returned for chaining.
        /// </summary>
        static HttpClient WithToken(string token, HttpClient client)
        {
            if (token.Length > 0)
            {
                if (client.DefaultRequestHeaders.Contains("token"))
                {
                    client.DefaultRequestHeaders.Remove("token");
                    client.DefaultRequestHeaders.Add("token", token);
                }
                else
                {
                    client.DefaultRequestHeaders.Add("token", token);
                }
            }
            return client;
        }
        /// <summary>
        /// Any URI that does not start with "https:" is treated as a path under ApiConfig.msHost.
        /// String.Format joins the two with no separator, so "/x" becomes msHost immediately
        /// followed by "/x".
        /// </summary>
        public static HttpRequestMessage NewTokenizedRequestMessage(HttpMethod method, String URIString)
        {
            String fullURIString = URIString;
            if (!fullURIString.StartsWith("https:"))
            {
                fullURIString = String.Format("{0}{1}", ApiConfig.msHost, URIString);
            }
            HttpRequestMessage msg = new HttpRequestMessage(method, fullURIString);
            // The User-Agent is set on each message rather than on a client, so renewed clients
            // without defaults still send it.
            msg.Headers.UserAgent.ParseAdd(TelsavanExcelFetch.GetUserAgent());
            return msg;
        }
        /// <summary>
        /// The same token goes into both the X-Auth-Token and token headers of this one message,
        /// leaving the shared client's headers untouched.
        /// </summary>
        public static HttpRequestMessage NewTokenizedRequestMessage(HttpMethod method, String URIString, string userToken)
        {
            HttpRequestMessage msg = NewTokenizedRequestMessage(method, URIString);
            msg.Headers.Add("X-Auth-Token", userToken);
            msg.Headers.Add("token", userToken);
            return msg;
        }
        /// <summary>
        /// Returns true when the reply carries no recognized error. Two shapes are checked in
        /// order: first a nested "error" object, where status 1004 marks an expired login, then
        /// top-level error_code and error_message, where code 401 does the same. On an error
        /// refErrorMessage receives the message or the re-login text and the method returns false.
        /// isTokenDirty is cleared first, so a stale true from the caller never survives a clean
        /// reply.
        /// </summary>
        public static bool CheckResponseWithErrorCode(JObject jsonObject, ref String refErrorMessage, ref bool isTokenDirty)
        {
            isTokenDirty = false;
            // Property only tests that the key is present. A null or non-object value still
            // counts, and the lookups below then throw into their catches.
            bool jsonErrorObjectExists = jsonObject.Property(msErrorEntryKey) != null;

            if (jsonErrorObjectExists)
            {
                bool extractStatusCodeSucceeded = true;
                bool extractMessageSucceeded = true;
                String theErrorMessage = "";
                String theErrorStatus = "";
                // If "error" has no "message", the indexer yields null and ToString throws. If
                // "error" is not an object, indexing it throws. Either way only this field is
                // marked as unread.
                try
                {
                    theErrorMessage = jsonObject[msErrorEntryKey][msMessageEntryKey].ToString();
                }
                catch (Exception)
                {
                    extractMessageSucceeded = false;
                    theErrorMessage = "";
                }
                try
                {
                    theErrorStatus = jsonObject[msErrorEntryKey][msStatusEntryKey].ToString();
                }
                catch (Exception)
                {
                    extractStatusCodeSucceeded = false;
                    theErrorStatus = "";
                }

                // When "error" exists but neither field could be read, the nested shape is ignored
                // and the flat check below still runs. For example, {"error":"x","error_code":401}
                // is handled as a 401.
                if (extractStatusCodeSucceeded || extractMessageSucceeded)
                {
                    // The status is compared as text, so both a number 1004 and a string "1004"
                    // match.
                    if (theErrorStatus == "1004")
                    {
                        isTokenDirty = true;
                        theErrorMessage = "用户暂未登录或账户已过期，请尝试重新登录。";
                    }
                    // A status without a usable message yields the generic "unknown error" text.
                    // Status 1004 keeps the re-login text even without a message field.
                    refErrorMessage = theErrorMessage.Length > 0 ? theErrorMessage : "未知错误";
                    return false;
                }
            }

            bool jsonErrorCodeExists = jsonObject.Property(msErrorCodeKey) != null;
            bool jsonErrorMsgExists = jsonObject.Property(msErrorMsgKey) != null;

            if (jsonErrorCodeExists || jsonErrorMsgExists)
            {
                // error_message is taken as text. A number or object there becomes its text form
                // rather than being rejected.
                String theErrorMessage = jsonErrorMsgExists ? jsonObject[msErrorMsgKey].ToString() : "";
                if (jsonErrorCodeExists && jsonObject[msErrorCodeKey].ToString() == "401")
                {
                    isTokenDirty = true;
                    theErrorMessage = "用户暂未登录或账户已过期，请尝试重新登录。";
                }
                // When only error_code is present, the message becomes "unknown error", except for
                // 401.
                refErrorMessage = theErrorMessage.Length > 0 ? theErrorMessage : "未知错误";
                return false;
            }
            return true;
        }
        /// <summary>
        /// The HTTP-level counterpart of the JSON checks: only a 401 status marks the token dirty,
        /// and other failure codes do not.
        /// </summary>
        public static bool IsTokenDirty(HttpResponseMessage response)
        {
            return response.StatusCode == System.Net.HttpStatusCode.Unauthorized;
        }
        /// <summary>
        /// The result carries either jsonArrObj with a null errorMessage, or an error text. Invalid
        /// JSON, a missing "result", or a "response" that is not an array all end in the generic
        /// "bad server data" message, worded with infoEntity when it is non-empty.
        /// </summary>
        public async static Task<PossibleArrayResponse> HandlePossibleArrayResponse(HttpResponseMessage httpResponse, string infoEntity)
        {
            // The result starts with an empty message and a null array, and every return path
            // below overwrites at least the message.
            var result = new PossibleArrayResponse();
            result.errorMessage = "";
            result.jsonArrObj = null;
            String errorMessage = "";
            var content = await httpResponse.Content.ReadAsStringAsync();
            JObject jsonObj = null;
            JArray jsonArrObj = null;
            bool isTokenDirty = false;
            //Lanvavio can't handle long response unless we give it more time
            bool isLargeResponse = content.Length > 30 * 1000;
            try
            {
                // Bodies over 30,000 characters are parsed on a thread-pool thread via Task.Run,
                // so the awaiting caller's thread is not held while parsing. Smaller bodies are
                // parsed inline.
                if (isLargeResponse)
                {
                    jsonObj = await Task.Run(() => JObject.Parse(content));
                }
                else
                {
                    jsonObj = JObject.Parse(content);
                }
                if (jsonObj != null)
                {
                    // A missing "result" makes the indexer return null and ToString throw, and a
                    // "response" that is not an array makes the cast throw. Both land in the empty
                    // catch, leaving jsonArrObj null while jsonObj may already hold the parsed
                    // body.
                    if (jsonObj[msResultEntryKey].ToString() == "ok")
                    {
                        jsonArrObj = (JArray)jsonObj[msResponseEntryKey];
                    }
                }
            }
            catch
            {

            }
            isTokenDirty = false;
            // Error fields are checked before the payload, so a reply that carries both an error
            // and an "ok" array reports the error. If parsing failed, jsonObj is null, this check
            // is skipped and the generic message follows.
            if (jsonObj != null && !TelsavanExcelFetch.CheckResponseWithErrorCode(jsonObj, ref errorMessage, ref isTokenDirty))
            {
                result.errorMessage = errorMessage;
                result.isTokenDirty = isTokenDirty;
                return result;
            }

            result.isTokenDirty = isTokenDirty;
            if (jsonArrObj != null)
            {
                result.jsonArrObj = jsonArrObj;
                result.errorMessage = null;
            }
            else
            {
                result.errorMessage = infoEntity.Length == 0 ? "服务器返回了错误的信息" : string.Format("服务器返回的{0}不正确", infoEntity);
            }
            return result;
        }
        /// <summary>
        /// Follows the same flow as the array variant, but "response" must be a JSON object, and
        /// that object becomes result.jsonObj. targetString adds one early exit: when result is
        /// "ok" and the text of "response" equals targetString, the whole top-level reply is
        /// returned at once. That exit skips the error check and leaves isTokenDirty at its
        /// default.
        /// </summary>
        public async static Task<PossibleObjectResponse> HandlePossibleObjectResponse(HttpResponseMessage httpResponse, string infoEntity = "", string targetString = "")
        {
            var result = new PossibleObjectResponse();
            result.errorMessage = "";
            result.jsonObj = null;
            String errorMessage = "";
            var content = await httpResponse.Content.ReadAsStringAsync();
            JObject jsonObj = null;
            JObject resultjsonObj = null;
            bool isTokenDirty = false;
            bool isLargeResponse = content.Length > 30 * 1000;
            try
            {
                if (isLargeResponse)
                {
                    jsonObj = await Task.Run(() => JObject.Parse(content));
                }
                else
                {
                    jsonObj = JObject.Parse(content);
                }
                if (jsonObj != null)
                {
                    if (jsonObj[msResultEntryKey].ToString() == "ok")
                    {
                        if (targetString.Length != 0)
                        {   //是否开启灰度发布
                            // A string "response" gives its plain text here, and an object gives
                            // its indented JSON text. When there is no match the code falls
                            // through, and the cast below throws for a non-object, which ends in
                            // the generic message.
                            String grayActivitystring = jsonObj[msResponseEntryKey].ToString();
                            if (targetString == grayActivitystring)
                            {
                                result.jsonObj = jsonObj;
                                result.errorMessage = null;
                                return result;
                            }
                        }

                        resultjsonObj = (JObject)jsonObj[msResponseEntryKey];
                    }
                }
            }
            catch
            {

            }
            isTokenDirty = false;
            // As in the array variant, error fields take precedence over the payload.
            if (jsonObj != null && !TelsavanExcelFetch.CheckResponseWithErrorCode(jsonObj, ref errorMessage, ref isTokenDirty))
            {
                result.errorMessage = errorMessage;
                result.isTokenDirty = isTokenDirty;
                return result;
            }

            result.isTokenDirty = isTokenDirty;
            if (resultjsonObj != null)
            {
                result.jsonObj = resultjsonObj;
                result.errorMessage = null;
            }
            else
            {
                result.errorMessage = infoEntity.Length == 0 ? "服务器返回了错误的信息" : string.Format("服务器返回的{0}不正确", infoEntity);
            }
            return result;
        }
    }
}

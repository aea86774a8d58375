/*
 * These xUnit tests check the add-in's core code through its public members. They cover how
 * ApiConfig builds addresses, how TelsavanExcelFetch turns server replies into valid results or
 * messages, and Utils encryption and compression round trips. They also check that Storage keeps
 * values tied to the machine, and how the filter types appear as a query string, as JSON and
 * inside a worksheet's dataset link. Some tests write static or stored state (ApiConfig.msHost,
 * Storage entries, LanvaVio.Default["lastVisit"]), so what one test leaves behind is visible to
 * the next.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using RalraLio.core;
using RalraLio.core.filter;
using Xunit;

namespace RalraLio.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The message the tests expect whenever a reply marks the session expired, whatever
        /// message the server itself sent.
        /// </summary>
        const string Relogin = "用户暂未登录或账户已过期，请尝试重新登录。";

        [Fact]
        public void ApiConfig_takes_only_http_addresses_and_always_ends_in_api()
        {
            // An address with no http scheme is refused.
            Assert.False(ApiConfig.AssignRootURL("app.dataportal.example"));
            Assert.True(ApiConfig.AssignRootURL("http://127.0.0.1:1"));
            // Adding the add-in's settings does not change this string; the assert below reads the
            // reference back from the shared static ApiConfig.msHost.
            Assert.Equal("http://127.0.0.1:1/api/", ApiConfig.msHost);
            Assert.True(ApiConfig.AssignRootURL("http://127.0.0.1:2/"));
            Assert.Equal("http://127.0.0.1:2/api/", ApiConfig.msHost);
            Assert.True(ApiConfig.AssignRootURL("http://127.0.0.1:3/api/"));
            Assert.Equal("http://127.0.0.1:3/api/", ApiConfig.msHost);
            Assert.Equal("http://127.0.0.1:3", ApiConfig.GetRootURL());
            Assert.Equal("excel/updatable-table-list", ApiConfig.GetEndPoint(EndPoints.LIST_DATASETS));
            // The empty second argument adds no id, and the third is appended after "?".
            Assert.Equal("excel/updatable-table-list?type=CSV", ApiConfig.GetEndPoint(EndPoints.LIST_DATASETS, "", "type=CSV"));
            // A dataset id is put into the path.
            Assert.Equal("data-source/ds1/data", ApiConfig.GetEndPoint(EndPoints.DOWNLOAD_DATA, "ds1"));
        }

        [Theory]
        [InlineData("{\"result\":\"fail\",\"error\":{\"status\":\"1004\",\"message\":\"expired\"}}", false, Relogin, true)]
        [InlineData("{\"error\":{\"status\":\"1004\"}}", false, Relogin, true)]
        [InlineData("{\"error\":{\"message\":\"数据集不存在\"}}", false, "数据集不存在", false)]
        [InlineData("{\"error\":{},\"error_message\":\"flat\"}", false, "flat", false)]
        [InlineData("{\"error_code\":\"401\",\"error_message\":\"x\"}", false, Relogin, true)]
        [InlineData("{\"error_code\":\"401\"}", false, Relogin, true)]
        [InlineData("{\"result\":\"ok\",\"response\":{}}", true, "untouched", false)]
        public void CheckResponseWithErrorCode_reads_every_error_shape(string json, bool ok, string message, bool dirty)
        {
            // isTokenDirty starts as the opposite of the expected value, so each row proves the
            // method writes the flag in both directions instead of leaving it as it was.
            string errorMessage = "untouched";
            bool isTokenDirty = !dirty;
            Assert.Equal(ok, TelsavanExcelFetch.CheckResponseWithErrorCode(JObject.Parse(json), ref errorMessage, ref isTokenDirty));
            Assert.Equal(message, errorMessage);
            Assert.Equal(dirty, isTokenDirty);
        }

        [Theory]
        [InlineData("{\"result\":\"fail\",\"error\":{\"status\":\"2001\",\"message\":\"数据集不存在\"}}", "数据集不存在", false)]
        [InlineData("{\"result\":\"fail\",\"error\":{\"status\":\"1004\",\"message\":\"用户未登录\"}}", Relogin, true)]
        [InlineData("<h1>Bad Gateway</h1>", "服务器返回的数据列表不正确", false)]
        [InlineData("{\"result\":\"ok\",\"response\":{\"a\":1}}", "服务器返回的数据列表不正确", false)]
        public void Response_handlers_turn_bad_replies_into_messages(string body, string message, bool dirty)
        {
            PossibleArrayResponse array = TestHost.Wait(TelsavanExcelFetch.HandlePossibleArrayResponse(Reply(body), "数据列表"));
            Assert.False(array.IsValid());
            Assert.Equal(message, array.errorMessage);
            Assert.Equal(dirty, array.isTokenDirty);

            // The object handler gets the same body with the response changed to an array, the
            // wrong shape for it, so its last row fails on shape too. Its expected text is the
            // array handler's text with the object handler's own wording swapped in.
            PossibleObjectResponse obj = TestHost.Wait(TelsavanExcelFetch.HandlePossibleObjectResponse(Reply(body.Replace("{\"a\":1}", "[1]"))));
            Assert.False(obj.IsValid());
            Assert.Equal(message.Replace("服务器返回的数据列表不正确", "服务器返回了错误的信息"), obj.errorMessage);
            Assert.Equal(dirty, obj.isTokenDirty);
        }

        [Fact]
        public void Object_handler_returns_the_whole_reply_for_the_target_string()
        {
            // With a target string as the third argument, a reply whose response is just that
            // string counts as valid. jsonObj then holds the whole reply, which is why "response"
            // is read from it.
            PossibleObjectResponse result = TestHost.Wait(TelsavanExcelFetch.HandlePossibleObjectResponse(Reply("{\"result\":\"ok\",\"response\":\"Finished\"}"), "", "Finished"));
            Assert.True(result.IsValid());
            Assert.Null(result.errorMessage);
            Assert.Equal("Finished", (string)result.jsonObj["response"]);
        }

        static HttpResponseMessage Reply(string body)
        {
            // The status is always 200, so these tests check the handlers on the body alone.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }

        [Fact]
        public void Encryption_and_compression_round_trip()
        {
            // The empty string is included so that encrypting nothing still gives a non-empty
            // secret that decrypts back to "".
            foreach (string text in new[] { "", "Ralra#2026", "销售订单 ✓" })
            {
                string secret = Utils.Encrypt(text);
                Assert.NotEqual(text, secret);
                // Two encryptions of the same text differ, so a test may compare only decrypted
                // values, never secrets.
                Assert.NotEqual(secret, Utils.Encrypt(text));
                Assert.Equal(text, Utils.Decrypt(secret));
            }
            // 5000 copies of one character compress to far fewer bytes, so packed beats
            // json.Length even though Length counts characters, not UTF-8 bytes.
            string json = new JObject { ["data"] = new JArray(new string('数', 5000)) }.ToString();
            byte[] packed = Utils.CompressString(json);
            Assert.True(packed.Length < json.Length);
            Assert.Equal(0x78, packed[0]); // a zlib stream, as the server expects
            Assert.Equal(json, Utils.DecompressString(packed));
        }

        [Fact]
        public void Storage_gives_values_back_only_on_the_machine_that_stored_them()
        {
            ThisAddIn addIn = TestHost.NewAddIn();
            Assert.True(Storage.Save(StorageKey.UserDomain, "demo"));
            string value = "";
            Assert.True(Storage.Get(StorageKey.UserDomain, ref value));
            Assert.Equal("demo", value);

            addIn.currentUser.SaveLastDownload("ds10001", "销售订单", "EXCEL");
            DatasetIdentity last = addIn.currentUser.GetLastDownload();
            Assert.Equal("ds10001", last.dsId);
            Assert.Equal("销售订单", last.name);
            Assert.Equal("EXCEL", last.displayType);

            // Restoring only LastDownloadTableId is enough for GetLastDownload to give null.
            Storage.RestoreItem(StorageKey.LastDownloadTableId);
            Assert.Null(addIn.currentUser.GetLastDownload());

            // settings copied from another machine read as empty
            RalraLio.Properties.LanvaVio.Default["lastVisit"] = Utils.Encrypt("Other Vendor:0000");
            Assert.False(Storage.Get(StorageKey.UserDomain, ref value));
            // A failed Get overwrites value with "" instead of leaving "demo" in it.
            Assert.Equal("", value);
            RalraLio.Properties.LanvaVio.Default["lastVisit"] = "";
            Storage.PersistMachineId();
            // Clearing lastVisit and persisting the machine id again still does not bring back the
            // value saved before the foreign entry was written.
            Assert.False(Storage.Get(StorageKey.UserDomain, ref value));
        }

        [Fact]
        public void DatasetListFilter_sends_only_the_parts_that_are_set()
        {
            Assert.Equal("", new DatasetListFilter().ToQueryParam());
            Assert.Equal("type=CSV", new DatasetListFilter { type = "CSV" }.ToQueryParam());
            // The keyword is percent-encoded from UTF-8, a space as %20 and & as %26, and it comes
            // before type; parts left unset are not sent.
            Assert.Equal("keyword=%E9%94%80%E5%94%AE%20a%26b&type=EXCEL", new DatasetListFilter { keyword = "销售 a&b", type = "EXCEL" }.ToQueryParam());
        }

        [Fact]
        public void DatasetFilter_travels_as_json_and_survives_the_sheet_link()
        {
            DatasetFilter filter = new DatasetFilter();
            Assert.True(filter.IsEmpty());
            filter.AddFilter(new SimpleFilter { fdId = "f_region", fdType = "STRING", name = "区域", metaType = "DIM", filterType = "IN", filterValue = new List<string> { "华东", "华北" } });
            filter.AddFilter(new SimpleFilter { fdId = "f_date", fdType = "DATE", name = "下单日期", metaType = "DIM", filterType = "CUSTOM", advFilter = "THIS_YEAR" });
            filter.description.Add("包含: 华东,华北");
            Assert.False(filter.IsEmpty());

            JObject json = filter.ToJson();
            Assert.Equal(new[] { "filters" }, json.Properties().Select(p => p.Name));
            Assert.Equal("IN", (string)json["filters"][0]["filterType"]);
            Assert.Equal("华北", (string)json["filters"][0]["filterValue"][1]);
            Assert.Equal("THIS_YEAR", (string)json["filters"][1]["advFilter"]);

            WorksheetDataset link = new WorksheetDataset { dsName = "销售订单", name = "销售订单", dsId = "ds10001", displayType = "EXCEL", datasetFilter = filter,
                columns = new List<ColumnIdentity> { new ColumnIdentity { fdId = "f_region", name = "区域", fdType = "STRING" } } };
            WorksheetDataset back = WorksheetDataset.Parse(link.ToString());
            Assert.Equal("ds10001", back.dsId);
            // The column is built with fdType and read back through type; after Parse both give
            // the same value.
            Assert.Equal("STRING", back.columns[0].type);
            Assert.Equal(2, back.datasetFilter.filters.Count);
            Assert.Equal(new[] { "华东", "华北" }, back.datasetFilter.filters[0].filterValue);
            Assert.Equal(new[] { "包含: 华东,华北" }, back.datasetFilter.description);
            // After the round trip the filter serializes exactly as before, with order and values
            // intact.
            Assert.Equal(json.ToString(), back.datasetFilter.ToJson().ToString());
        }
    }
}

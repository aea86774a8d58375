/*
 * Tests TelsavanExcelAPI, the resource objects it returns and WorkSheetManager against a local
 * server, with no forms involved. Each Portal loads its server from data.json, so uploads in one
 * test don't carry over to the next. Each test signs in for a token and passes it to every call.
 * Failures come back in the returned objects through IsValid, ErrorDesc and IsTokenDirty rather
 * than as exceptions, and the tests check those as well as the data.
 */
using System.Collections.Generic;
using System.Linq;
using RalraLio.core;
using RalraLio.core.filter;
using RalraLio.core.resource;
using RalraLio.worksheet;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace RalraLio.Tests
{
    /// <summary>Each job of the add-in against the server stand-in, through the resources and TelsavanExcelAPI.</summary>
    public class PortalTests
    {
        /// <summary>
        /// Builds a filter with one IN condition on the region dimension. params lets a caller pass
        /// any number of regions.
        /// </summary>
        static DatasetFilter RegionIn(params string[] regions)
        {
            DatasetFilter filter = new DatasetFilter();
            filter.AddFilter(new SimpleFilter { fdId = "f_region", fdType = "STRING", metaType = "DIM", filterType = "IN", filterValue = regions.ToList() });
            return filter;
        }

        [Fact]
        public void Dataset_list_is_narrowed_by_keyword_and_type_and_needs_a_token()
        {
            using (Portal portal = new Portal())
            {
                string token = portal.SignIn();
                // An empty DatasetListFilter narrows nothing, so all five datasets are listed.
                DatasetList all = TestHost.Wait(TelsavanExcelAPI.GetDatasetListAsync(token, new DatasetListFilter()));
                Assert.Equal(5, all.GetList().Count);
                // The lower-case keyword still matches a name that starts with a capital, so
                // matching ignores case here.
                DatasetList byKeyword = TestHost.Wait(TelsavanExcelAPI.GetDatasetListAsync(token, new DatasetListFilter { keyword = "customer" }));
                Assert.Equal(new[] { "Customer List" }, byKeyword.GetList().Select(d => d.name));
                DatasetList byType = TestHost.Wait(TelsavanExcelAPI.GetDatasetListAsync(token, new DatasetListFilter { type = "MYSQL" }));
                Assert.Equal(new[] { "ds10003" }, byType.GetList().Select(d => d.dsId));

                // An invalid token with a null filter yields an invalid list flagged IsTokenDirty.
                // GetList then returns null rather than an empty list.
                DatasetList refused = TestHost.Wait(TelsavanExcelAPI.GetDatasetListAsync("not-a-session", null));
                Assert.False(refused.IsValid());
                Assert.True(refused.IsTokenDirty);
                Assert.Null(refused.GetList());
            }
        }

        [Fact]
        public void Preview_gives_the_identity_without_rows()
        {
            using (Portal portal = new Portal())
            {
                // The preview fills the identity but carries no rows. Its counts come as strings.
                Dataset preview = TestHost.Wait(TelsavanExcelAPI.GetDatasetPreviewAsync(portal.SignIn(), "ds10001"));
                Assert.True(preview.IsValid(), preview.ErrorDesc);
                DatasetIdentity identity = preview.GetIdentity();
                Assert.Equal("销售订单", identity.name);
                Assert.Equal("12", identity.rowCount);
                Assert.Equal("6", identity.colCount);
                Assert.Equal("3", identity.cardCount);
                Assert.Equal(new[] { "订单号", "区域", "产品", "下单日期", "数量", "金额" }, identity.columns.Select(c => c.name));
                // Column 3 is read as a date and column 4 as a metric, matching the types the
                // filter rows rely on.
                Assert.True(identity.columns[3].IsDateTime());
                Assert.Equal(EnumUnitTypes.METRICS, identity.columns[4].GetUnitType());
                Assert.Equal(0, preview.CountRows());
            }
        }

        [Fact]
        public void Filtered_download_is_written_sorted_under_its_header()
        {
            using (Portal portal = new Portal())
            {
                string token = portal.SignIn();
                // With the filter and the trailing 3, exactly three rows come back, all from the
                // two requested regions.
                Dataset data = TestHost.Wait(TelsavanExcelAPI.GetDatasetAsync(token, "ds10001", RegionIn("华南", "西南"), 3));
                Assert.True(data.IsValid(), data.ErrorDesc);
                Assert.Equal(3, data.CountRows());
                Assert.Equal("区域", data.GetHeaders()[1]);
                Assert.True(Enumerable.Range(0, 3).All(i => data.GetRow(i)[1] == "华南" || data.GetRow(i)[1] == "西南"));

                Excel.Worksheet sheet = Globals.ThisAddIn.Application.ActiveSheet;
                // A stray value at I9 lies outside the area the data will cover. The used range
                // after PopulateData, 3 rows plus the header by 6 columns, shows that old content
                // is cleared.
                sheet.Cells[9, 9].Value = "old";
                new WorkSheetManager().PopulateData(data, sheet);
                Assert.Equal(4, sheet.UsedRange.Rows.Count);
                Assert.Equal(6, sheet.UsedRange.Columns.Count);
                Assert.Equal("订单号", sheet.Cells[1, 1].Value);
                // Header cells get a fill of RGB(66, 133, 244). Column 6 is the last header cell.
                Assert.Equal(System.Drawing.Color.FromArgb(66, 133, 244), sheet.Cells[1, 6].Interior.Color);
                List<string> orders = Enumerable.Range(2, 3).Select(r => (string)sheet.Cells[r, 1].Value).ToList();
                // Rows are written in order-number order.
                Assert.Equal(orders.OrderBy(o => o), orders);
                Assert.Equal(new[] { "SO-1003", "SO-1004", "SO-1007" }, orders);
            }
        }

        [Fact]
        public void Column_values_come_in_pages_and_stats_read_as_numbers_and_dates()
        {
            using (Portal portal = new Portal())
            {
                string token = portal.SignIn();
                // Two pages at offsets 0 and 3, each of size 3. count reports the total of 5 while
                // the first page holds 3, so the second holds the remaining 2, and together they
                // give all values in ordinal order.
                ColumnData first = TestHost.Wait(TelsavanExcelAPI.GetColumnDataAsync(token, "ds10001", "f_region", 0, 3));
                ColumnData second = TestHost.Wait(TelsavanExcelAPI.GetColumnDataAsync(token, "ds10001", "f_region", 3, 3));
                Assert.True(first.IsValid() && second.IsValid());
                Assert.Equal(5, first.count);
                Assert.Equal(3, first.GetFlatData().Count);
                Assert.Equal(new[] { "华东", "华北", "华南", "西北", "西南" }.OrderBy(v => v, System.StringComparer.Ordinal), first.GetFlatData().Concat(second.GetFlatData()));

                ColumnStats quantity = TestHost.Wait(TelsavanExcelAPI.GetColumnStatsAsync(token, "ds10001", "f_qty", "数量"));
                double max = 0, min = 0, avg = 0;
                Assert.True(quantity.GetMax(out max));
                Assert.True(quantity.GetMin(out min));
                Assert.True(quantity.GetAvg(out avg));
                Assert.Equal(90, max);
                Assert.Equal(3, min);
                // The quantities sum to 295 over 12 rows, so the average is about 24.583333,
                // compared to 6 decimal places.
                Assert.Equal(295 / 12.0, avg, 6);
                avg = 0;
                // The stored average parses to the same number even under a culture whose decimal
                // separator is a comma.
                TestHost.InCulture("de-DE", () => Assert.True(quantity.GetAvg(out avg)));
                Assert.Equal(295 / 12.0, avg, 6);

                ColumnStats date = TestHost.Wait(TelsavanExcelAPI.GetColumnStatsAsync(token, "ds10001", "f_date", "下单日期"));
                // A date column reports its max and min as text and has no average.
                Assert.Equal("2026-08-19 12:00:00", date.max);
                Assert.Equal("2026-01-05 09:30:00", date.min);
                Assert.Null(date.avg);

                // An unknown field gives an invalid result carrying the server's message.
                ColumnStats missing = TestHost.Wait(TelsavanExcelAPI.GetColumnStatsAsync(token, "ds10001", "nope", "nope"));
                Assert.False(missing.IsValid());
                Assert.Equal("字段不存在", missing.ErrorDesc);
            }
        }

        [Fact]
        public void Dataset_stats_count_the_rows_that_pass_the_filter()
        {
            using (Portal portal = new Portal())
            {
                string token = portal.SignIn();
                DatasetStats all = TestHost.Wait(TelsavanExcelAPI.GetDatasetStatsAsync(token, "ds10001"));
                Assert.Equal(12, all.rowCount);
                DatasetFilter filter = RegionIn("华东");
                // Together, the region condition and the quantity-over-10 condition leave 3 of the
                // 12 rows.
                filter.AddFilter(new SimpleFilter { fdId = "f_qty", fdType = "INT", filterType = "GT", filterValue = new List<string> { "10" } });
                DatasetStats some = TestHost.Wait(TelsavanExcelAPI.GetDatasetStatsAsync(token, "ds10001", filter));
                Assert.True(some.IsValid(), some.ErrorDesc);
                Assert.Equal(3, some.rowCount);
                Assert.Equal(6, some.colCount);
            }
        }

        [Fact]
        public void Upload_replaces_the_filtered_rows_and_refuses_a_changed_header()
        {
            using (Portal portal = new Portal())
            {
                string token = portal.SignIn();
                Dataset customers = TestHost.Wait(TelsavanExcelAPI.GetDatasetAsync(token, "ds10002"));
                // With no filter in the link, the upload replaces the whole dataset, which
                // afterwards holds exactly the two rows sent.
                WorksheetDataset link = new WorksheetDataset { dsId = "ds10002", displayType = "CSV", columns = customers.GetColumnsDefinition(), datasetFilter = null };
                List<string> header = customers.GetHeaders();
                List<List<CellValue>> body = new List<List<CellValue>>
                {
                    new List<CellValue> { Cell("Erin Sun"), Cell("Hangzhou"), Cell("5") },
                    new List<CellValue> { Cell("Frank Ma"), new CellValue { isNull = true }, Cell("1") },
                };
                Dataset uploaded = TestHost.Wait(TelsavanExcelAPI.UploadDataset(link, token, header, body));
                Assert.True(uploaded.IsValid(), uploaded.ErrorDesc);
                Dataset after = TestHost.Wait(TelsavanExcelAPI.GetDatasetAsync(token, "ds10002"));
                Assert.Equal(2, after.CountRows());
                Assert.Equal(new List<string> { "Erin Sun", "Hangzhou", "5" }, after.GetRow(0));
                Assert.Equal("", after.GetRow(1)[1]);

                // With a region filter in the link, only the filtered rows are replaced. The
                // dataset keeps all 12 rows, with the edited quantity in the row whose order
                // number matches.
                link = new WorksheetDataset { dsId = "ds10001", displayType = "EXCEL", datasetFilter = RegionIn("华东") };
                Dataset orders = TestHost.Wait(TelsavanExcelAPI.GetDatasetAsync(token, "ds10001", link.datasetFilter));
                List<List<CellValue>> rows = Enumerable.Range(0, orders.CountRows()).Select(i => orders.GetRow(i).Select(Cell).ToList()).ToList();
                // Column 4 is the quantity column.
                rows[0][4] = Cell("99");
                Assert.True(TestHost.Wait(TelsavanExcelAPI.UploadDataset(link, token, orders.GetHeaders(), rows)).IsValid());
                Dataset reread = TestHost.Wait(TelsavanExcelAPI.GetDatasetAsync(token, "ds10001"));
                Assert.Equal(12, reread.CountRows());
                Assert.Contains(Enumerable.Range(0, 12).Select(reread.GetRow), r => r[0] == rows[0][0].strVal && r[4] == "99");

                List<string> renamed = orders.GetHeaders();
                // Renaming one header makes the server refuse the upload with its header-mismatch
                // message.
                renamed[1] = "地区";
                Dataset refused = TestHost.Wait(TelsavanExcelAPI.UploadDataset(link, token, renamed, rows));
                Assert.False(refused.IsValid());
                Assert.Equal("上传的表头与数据集不一致", refused.ErrorDesc);
            }
        }

        /// <summary>
        /// A non-null cell holding the given text.
        /// </summary>
        static CellValue Cell(string text)
        {
            return new CellValue { isNull = false, strVal = text };
        }

        [Fact]
        public void Display_types_and_server_version_come_from_the_server()
        {
            using (Portal portal = new Portal())
            {
                string token = portal.SignIn();
                // Types come back in server order. An invalid token gives null rather than an
                // empty list.
                List<DatasetTypeIdentity> types = TestHost.Wait(TelsavanExcelAPI.GetDatasetTypesAsync(token));
                Assert.Equal(new[] { "EXCEL", "CSV", "MYSQL", "SHENCE", "POSTGRESQL" }, types.Select(t => t.value));
                Assert.Equal("Excel 文件", types[0].text);
                Assert.Null(TestHost.Wait(TelsavanExcelAPI.GetDatasetTypesAsync("not-a-session")));

                // currentApp belongs to the add-in created by the latest SignIn. With an invalid
                // token, GetServerVersionAsync returns an empty string and sets IsTokenDirty.
                App app = Globals.ThisAddIn.currentApp;
                Assert.Equal("2.1.0", TestHost.Wait(app.GetServerVersionAsync(token)));
                Assert.Equal("http://127.0.0.1:8765/downloads", app.GetDownloadSiteURL());
                Assert.Equal("", TestHost.Wait(app.GetServerVersionAsync("not-a-session")));
                Assert.True(app.IsTokenDirty);
            }
        }
    }
}

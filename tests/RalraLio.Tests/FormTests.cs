/*
 * Drives the add-in's forms against a local server started by Portal. The download form writes a
 * dataset into a linked worksheet, the filter rows build a DatasetFilter, and the command pane
 * uploads an edited sheet. Each test first installs a forms synchronization context so the
 * add-in's async continuations run on the test thread. It then signs in, which also creates a new
 * ThisAddIn with its own Excel application. Download starts a fetch and pumps messages until the
 * active sheet holds the result, and later steps rely on that sheet staying active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RalraLio.components;
using RalraLio.core;
using RalraLio.core.filter;
using RalraLio.core.resource;
using RalraLio.worksheet;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace RalraLio.Tests
{
    /// <summary>The download form, the filter rows and the command pane, joined as the add-in joins them.</summary>
    public class FormTests
    {
        /// <summary>
        /// Starts the fetch through the form's dataset manager and polls instead of awaiting,
        /// because completion shows only as a change to the active sheet. The wait ends when the
        /// active sheet carries a WorksheetDataset link for dsId and its used range has
        /// expectedRows + 1 rows, the extra row being the header. For example, 4 data rows give a
        /// used range of 5 rows. The sheet returned is read again after the wait.
        /// </summary>
        static Excel.Worksheet Download(string dsId, DatasetFilter filter, int expectedRows)
        {
            DownloadForm form = new DownloadForm();
            form.datasetManager.fetchDatasetData(dsId, filter);
            TestHost.WaitFor(() =>
            {
                Excel.Worksheet active = Globals.ThisAddIn.Application.ActiveSheet;
                WorksheetDataset link = WorksheetExtension.GetWorksheetDataset(active);
                return link != null && link.dsId == dsId && active.UsedRange.Rows.Count == expectedRows + 1;
            });
            // Checked only after the wait, so the dialog result reflects the finished download.
            Assert.Equal(DialogResult.OK, form.DialogResult);
            return Globals.ThisAddIn.Application.ActiveSheet;
        }

        [Fact]
        public void Download_fills_a_new_linked_sheet_and_a_second_download_reuses_it()
        {
            TestHost.UseFormsContext();
            using (Portal portal = new Portal())
            {
                portal.SignIn();
                DatasetFilter filter = new DatasetFilter();
                filter.AddFilter(new SimpleFilter { fdId = "f_region", fdType = "STRING", metaType = "DIM", filterType = "IN", filterValue = new List<string> { "华东" } });
                // The region filter leaves 4 rows. The new sheet takes the dataset's name, and its
                // link records the name, the display type, the six columns and the filter that was
                // used.
                Excel.Worksheet sheet = Download("ds10001", filter, 4);
                Assert.Equal("销售订单", sheet.Name);
                WorksheetDataset link = WorksheetExtension.GetWorksheetDataset(sheet);
                Assert.Equal("销售订单", link.dsName);
                Assert.Equal("EXCEL", link.displayType);
                Assert.Equal(6, link.columns.Count);
                Assert.Equal(new[] { "华东" }, link.datasetFilter.filters[0].filterValue);
                // Row 2 is the first data row under the header and column 2 holds the region, so
                // the filtered value shows there.
                Assert.Equal("华东", sheet.Cells[2, 2].Value);
                // The signed-in user records the dataset of the latest download.
                Assert.Equal("ds10001", Globals.ThisAddIn.currentUser.GetLastDownload().dsId);

                // Moves to the workbook's original sheet, which has no dataset link. The second
                // download therefore starts from an unlinked sheet, and the asserts show that the
                // linked sheet is found and refilled instead of a new one being added.
                Excel.Worksheet first = null;
                foreach (Excel.Worksheet each in Globals.ThisAddIn.Application.ActiveWorkbook.Worksheets)
                {
                    if (each.Name == "Sheet1") first = each;
                }
                first.Activate();
                // With no filter all 12 rows come back, the workbook still has two sheets, and the
                // link's stored filter becomes null.
                Excel.Worksheet again = Download("ds10001", null, 12);
                Assert.Same(sheet, again);
                Assert.Equal(2, Globals.ThisAddIn.Application.ActiveWorkbook.Worksheets.Cast<object>().Count());
                Assert.Null(WorksheetExtension.GetWorksheetDataset(again).datasetFilter);
            }
        }

        [Fact]
        public void Filter_rows_resolve_to_the_conditions_the_server_filters_on()
        {
            TestHost.UseFormsContext();
            using (Portal portal = new Portal())
            {
                string token = portal.SignIn();
                // The preview supplies the column identity that the manager uses to list fields
                // and operands. The manager builds its condition rows inside the given panel.
                DatasetIdentity identity = TestHost.Wait(TelsavanExcelAPI.GetDatasetPreviewAsync(token, "ds10001")).GetIdentity();
                TableLayoutPanel panel = new TableLayoutPanel { Size = new Size(590, 400) };
                DatasetFilterManager manager = new DatasetFilterManager(identity, panel);
                DatasetFilter seen = null;
                // Captures the resolved filter each time the manager raises filterUpdateEvent.
                // This shows whether a single check in a row already changes the filter, without
                // an explicit ResolveFilter call.
                manager.filterUpdateEvent += (sender, e) => seen = manager.ResolveFilter();
                manager.AddCondition();
                manager.AddCondition();
                // Each AddCondition call appends one FilterCondition control in order, so
                // Controls[0] and Controls[1] are the first and second rows.
                FilterCondition listRow = (FilterCondition)panel.Controls[0], rangeRow = (FilterCondition)panel.Controls[1];
                // Only four of the preview's six columns are offered as filter fields.
                Assert.Equal(new[] { "订单号", "区域", "产品", "下单日期" }, listRow.mFieldBox.Items.Cast<string>());

                // a row changed while its values or stats still load keeps only its new inputs
                int loading = 0;
                // Each load raises loadingEvent and then completedEvent, so the counter returns to
                // zero once every started load has ended.
                manager.loadingEvent += () => loading++;
                manager.completedEvent += () => loading--;
                listRow.mFieldBox.SelectedIndex = 1;
                listRow.mOperandsBox.SelectedIndex = 0;
                rangeRow.mFieldBox.SelectedIndex = 3;
                rangeRow.mOperandsBox.SelectedIndex = 3;
                // Both rows go back to field 0 before their earlier loads finish. After all loads
                // settle, listRow has no item box, so results for the abandoned selections are not
                // applied.
                listRow.mFieldBox.SelectedIndex = 0;
                rangeRow.mFieldBox.SelectedIndex = 0;
                TestHost.WaitFor(() => loading == 0);
                Assert.Null(listRow.mItemsBox);

                // 区域 包含 华东, 华南: the values load from the server, and a check is seen as it is made
                listRow.mFieldBox.SelectedIndex = 1;
                // A text field offers only the two list operands.
                Assert.Equal(new[] { "包含", "不包含" }, listRow.mOperandsBox.Items.Cast<string>());
                listRow.mOperandsBox.SelectedIndex = 0;
                TestHost.WaitFor(() => listRow.mItemsBox != null);
                List<string> values = listRow.mItemsBox.Items.Cast<CCBoxItem>().Select(i => i.Name).ToList();
                // Values arrive in ordinal order. All five fit in one load, so the box offers no
                // further page.
                Assert.Equal(new[] { "华东", "华北", "华南", "西北", "西南" }.OrderBy(v => v, StringComparer.Ordinal), values);
                Assert.False(listRow.mItemsBox.HasLoadMore());
                listRow.mItemsBox.mList.SetItemChecked(values.IndexOf("华东"), true);
                listRow.mItemsBox.mList.SetItemChecked(values.IndexOf("华南"), true);
                // seen already holds both checked values in check order, taken from the event
                // alone.
                Assert.Equal(new[] { "华东", "华南" }, seen.filters[0].filterValue);

                // 下单日期 介于 two dates
                rangeRow.mFieldBox.SelectedIndex = 3;
                // A date field offers eleven operands. Index 3 is the range operand used next, and
                // index 10 is the last preset period.
                Assert.Equal(new[] { "等于", "大于", "小于", "介于", "包含", "不包含", "今天", "昨天", "最近7天", "本月", "今年" }, rangeRow.mOperandsBox.Items.Cast<string>());
                rangeRow.mOperandsBox.SelectedIndex = 3;
                rangeRow.mDateTimePickerInput1.Value = new DateTime(2026, 2, 1);
                rangeRow.mDateTimePickerInput2.Value = new DateTime(2026, 4, 30, 23, 59, 59);

                DatasetFilter filter = manager.ResolveFilter();
                SimpleFilter inRegions = filter.filters[0], between = filter.filters[1];
                Assert.Equal("IN", inRegions.filterType);
                Assert.Equal("f_region", inRegions.fdId);
                Assert.Equal("DIM", inRegions.metaType);
                Assert.Equal(new[] { "华东", "华南" }, inRegions.filterValue);
                Assert.Equal("BETWEEN", between.filterType);
                Assert.Equal("DATE", between.fdType);
                // Each picker value is sent as date and time to the second. The start date, set
                // without a time, goes as midnight.
                Assert.Equal(new[] { "2026-02-01 00:00:00", "2026-04-30 23:59:59" }, between.filterValue);
                // description holds readable text for each condition: the operand, a colon, then
                // the values joined by commas.
                Assert.Equal("包含: 华东,华南", filter.description[0]);
                // The server applies both conditions of the resolved filter and counts 4 matching
                // rows.
                Assert.Equal(4, TestHost.Wait(TelsavanExcelAPI.GetDatasetStatsAsync(token, "ds10001", filter)).rowCount);

                // an advanced date operand goes as CUSTOM, and a removed row no longer counts
                rangeRow.mOperandsBox.SelectedIndex = 10;
                // A preset period goes out with filterType CUSTOM and the period name in
                // advFilter, in place of explicit values.
                Assert.Equal("THIS_YEAR", manager.ResolveFilter().filters[1].advFilter);
                Assert.Equal("CUSTOM", manager.ResolveFilter().filters[1].filterType);
                // Revoke removes the row's control from the panel, and its condition no longer
                // appears in the resolved filter.
                rangeRow.mRevokeButton.PerformClick();
                Assert.Single(manager.ResolveFilter().filters);
                Assert.Single(panel.Controls.Cast<Control>());
            }
        }

        [Fact]
        public void Upload_from_the_pane_sends_the_edited_sheet_and_refuses_what_it_cannot_send()
        {
            TestHost.UseFormsContext();
            using (Portal portal = new Portal())
            {
                string token = portal.SignIn();
                CommandPane pane = new CommandPane();
                // A signed-in pane labels its sign button for signing out.
                Assert.Equal("退出", pane.mSignButton.Text);
                // UploadActiveSheet reports its outcome as text. The active sheet has no dataset
                // link yet, so nothing is sent and the refusal message comes back.
                Assert.Equal("当前工作表不是从数据集下载的，无法上传", TestHost.Wait(pane.UploadActiveSheet()));

                Excel.Worksheet sheet = Download("ds10002", null, 4);
                // Sheet row 3 is the second data row, and columns 2 and 3 are the dataset's second
                // and third fields.
                sheet.Cells[3, 2].Value = "Suzhou";
                sheet.Cells[3, 3].Value = 7.0;
                Assert.Equal("上传成功", TestHost.Wait(pane.UploadActiveSheet()));
                Dataset after = TestHost.Wait(TelsavanExcelAPI.GetDatasetAsync(token, "ds10002"));
                // The number 7.0 reaches the server as the text "7", and the row count stays at 4,
                // so the upload replaces rows instead of adding them.
                Assert.Contains(Enumerable.Range(0, after.CountRows()).Select(after.GetRow), row => row[1] == "Suzhou" && row[2] == "7");
                Assert.Equal(4, after.CountRows());

                // a decimal comma in the user's culture still goes to the server as a point
                sheet.Cells[3, 3].Value = 2.5;
                // Under de-DE the local form of 2.5 uses a comma, yet the server reads back "2.5".
                TestHost.InCulture("de-DE", () => Assert.Equal("上传成功", TestHost.Wait(pane.UploadActiveSheet())));
                after = TestHost.Wait(TelsavanExcelAPI.GetDatasetAsync(token, "ds10002"));
                Assert.Contains(Enumerable.Range(0, after.CountRows()).Select(after.GetRow), row => row[1] == "Suzhou" && row[2] == "2.5");

                sheet.Cells[1, 2].Value = "town";
                // A changed header is refused before anything is sent. The header is then restored
                // so that the next check reaches the empty-data rule.
                Assert.Equal("为避免对原有数据集产生影响，禁止修改表头", TestHost.Wait(pane.UploadActiveSheet()));
                sheet.Cells[1, 2].Value = "city";
                // Clears 4 rows by 3 columns from A2, which is every data cell of this 4-row,
                // 3-column dataset, leaving only the header.
                sheet.Cells[2, 1].Resize(4, 3).Clear();
                Assert.Equal("数据为空，无法上传。请填写数据后再上传", TestHost.Wait(pane.UploadActiveSheet()));
            }
        }
    }
}

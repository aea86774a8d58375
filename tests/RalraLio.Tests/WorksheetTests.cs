/*
 * Checks that WorksheetNameForDataset keeps a usable name as given and otherwise appends "ds100",
 * the first five characters of the dataset id, to the name.
 */
using RalraLio.worksheet;
using Xunit;

namespace RalraLio.Tests
{
    public class WorksheetTests
    {
        [Fact]
        public void Sheet_names_stay_unique_and_within_31_characters()
        {
            ThisAddIn addIn = TestHost.NewAddIn();
            Assert.Equal("销售订单", WorksheetExtension.WorksheetNameForDataset("销售订单", "ds10001"));
            Assert.Equal("Sheet1ds100", WorksheetExtension.WorksheetNameForDataset("Sheet1", "ds10001"));
            // The expected result keeps the input's casing, so "SHEET1" gets the suffix just like
            // "Sheet1".
            Assert.Equal("SHEET1ds100", WorksheetExtension.WorksheetNameForDataset("SHEET1", "ds10001"));

            string longName = "2026年第四季度全国用户满意度问卷调查结果汇总表（含各省市分项）";
            string shortened = WorksheetExtension.WorksheetNameForDataset(longName, "ds10004");
            Assert.Equal(31, shortened.Length);
            // 26 name characters plus the 5-character "ds100" give the 31-character cap.
            Assert.Equal(longName.Substring(0, 26) + "ds100", shortened);

            string name29 = new string('x', 29);
            // Adding this sheet makes the 29-character name taken; 29 + 5 = 34 exceeds 31, so the
            // name is cut to 26.
            addIn.Application.ActiveWorkbook.Worksheets.Add().Name = name29;
            Assert.Equal(new string('x', 26) + "ds100", WorksheetExtension.WorksheetNameForDataset(name29, "ds10001"));
        }
    }
}

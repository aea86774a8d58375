/*
 * Moves data in both directions between a Dataset and an Excel worksheet. PopulateData clears the
 * sheet, writes the headers in row 1 and shades them, writes the rows from row 2, then sorts and
 * autofits. UploadWorksheetData reads the target column types from the WorksheetDataset, reads the
 * header row and checks it against the dataset's column names, then reads and converts the body by
 * column type. It rejects an empty body and passes headers and rows with the current user's token
 * to UploadHelper.Upload. ValidateWorksheetData is a lighter public check that looks only at how
 * many rows the used range has.
 */
namespace RalraLio.worksheet
{
    using RalraLio.core;
    using RalraLio.core.resource;
    using RalraLio.core.user;
    using Microsoft.Office.Tools.Excel;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 工作表管理类
    /// </summary>
    internal class WorkSheetManager
    {
        /// <summary>
        /// Replaced on every call to PopulateData with the dataset last written to a sheet.
        /// </summary>
        public Dataset dsData;


        /// <summary>
        /// 声明一个方法，用来将数据集写入工作表
        /// </summary>
        public void PopulateData(Dataset datasetData, Excel.Worksheet targetSheet)
        {
            //给dsData赋值
            dsData = datasetData;
            // Range.Clear removes contents and formats, so cells and header shading left over from
            // a larger earlier dataset do not remain.
            targetSheet.UsedRange.Clear();

            //在工作标单第一行写上表头
            WriteArrayToWorksheet(
                datasetData.GetHeaders().ToArray(),
                targetSheet,
                1, 1);

            //表头填充为蓝色
            targetSheet.Cells[1, 1]
                .Resize(1, datasetData.CountColumns())
                .Interior.Color
                = Color.FromArgb(66, 133, 244);

            //在工作表第二行开始写下具体数据
            object[,] dataRows = datasetData.GetRows();
            // Rows go directly under the header row; an empty row array writes nothing.
            WriteMultipleDimensionArrayToWorksheet(dataRows, targetSheet, 2, 1);

            //排序
            int rowCount = dataRows.GetLength(0);
            // The sort range covers only the data rows, so the header in row 1 stays in place;
            // with 10 rows and 4 columns it is A2:D11.
            int colCount = dataRows.GetLength(1);
            if (rowCount > 0 && colCount > 0)
            {
                Excel.Range dataRange = targetSheet.Cells[2, 1].Resize(rowCount, colCount);
                SortData(dataRange, dataRows);
            }

            //更改宽度
            targetSheet.Columns.AutoFit();
        }

        /// <summary>
        /// 声明一个方法，根据规则排序数据
        /// </summary>
        private void SortData(Excel.Range dataRange, object[,] dataRows)
        {
            Excel.Range columns = dataRange.Columns;
            // With fewer than two rows there is nothing to reorder.
            if (dataRange.Rows.Count <= 1)
            {
                return;
            }
            try
            {
                // The sort keys are the first three columns at most; absent keys are passed as
                // Type.Missing, so two columns sort by column 1, then ties by column 2.
                object key1 = columns.Count >= 1 ? dataRange.Columns[1] : Type.Missing;
                object key2 = columns.Count >= 2 ? dataRange.Columns[2] : Type.Missing;
                object key3 = columns.Count >= 3 ? dataRange.Columns[3] : Type.Missing;
                // Header is xlNo because the range holds no header row; any exception from Sort is
                // swallowed and the rows are left in written order.
                dataRange.Sort(
                    key1, Excel.XlSortOrder.xlAscending,
                    key2, Type.Missing, Excel.XlSortOrder.xlAscending,
                    key3, Excel.XlSortOrder.xlAscending,
                    Excel.XlYesNoGuess.xlNo, Type.Missing, Type.Missing,
                    Excel.XlSortOrientation.xlSortColumns,
                    Excel.XlSortMethod.xlPinYin, //拼音排序
                    Excel.XlSortDataOption.xlSortNormal,
                    Excel.XlSortDataOption.xlSortNormal,
                    Excel.XlSortDataOption.xlSortNormal);
            }
            catch { /* do nothing */ }
        }

        /// <summary>
        /// 声明一个方法，用来检验工作表数据是否为空
        /// </summary>
        public ValidateResult ValidateWorksheetData(Excel.Worksheet worksheet, WorksheetDataset wsDataset)
        {
            Excel.Range usedRange = worksheet.UsedRange;
            int colCount = usedRange.Columns.Count;
            int rowCount = usedRange.Rows.Count;
            // Only the header row, or nothing at all, is treated as empty, and is not valid.
            if (rowCount <= 1)
            {
                return new ValidateResult(false, "数据为空，无法上传。请填写数据后再上传");
            }

            // Only the row count is checked, so a used range that spans blank but formatted rows
            // still passes here.
            return new ValidateResult(true, null);
        }


        /// <summary>
        /// 声明一个方法，用来检验表头是否与数据集一致
        /// </summary>
        private ValidateResult ValidateHeaders(
            WorksheetDataset wsDataset,
            List<string> headers)
        {
            // Starts as invalid so each early return reports failure with only a message set.
            ValidateResult res = new ValidateResult(false, null);

            if (headers == null || wsDataset == null)
            {
                res.message = "无效的数据集表头";
                return res;
            }

            List<string> setHeaders = null;
            try
            {
                // A null dataset column list throws here and is reported as invalid headers.
                setHeaders = wsDataset.columns.Select(s => s.name).ToList();
            }
            catch
            {
                res.message = "无效的数据集表头";
                return res;
            }

            // SequenceEqual needs the same count, the same order and exact case-sensitive text, so
            // an extra sheet column or a trailing space in a header fails.
            res.isValid = setHeaders.SequenceEqual(headers);
            if (!res.isValid)
            {
                res.message = "为避免对原有数据集产生影响，禁止修改表头";
            }
            return res;
        }

        /// <summary>
        /// 声明一个方法，用来检验数据内容是否为空
        /// </summary>
        private ValidateResult ValidateBody(
            List<List<CellValue>> body)
        {
            ValidateResult res = new ValidateResult(true, null);

            // Counts rows kept after blank rows were dropped, so a sheet whose data rows are all
            // blank fails here too.
            if(body.Count < 1)
            {
                res.isValid = false;
                res.message = "数据为空，无法上传。请填写数据后再上传";
            }

            return res;
        }

        /// <summary>
        /// 声明一个方法，用来将表头的信息装载成LIST
        /// </summary>
        private List<string> CollectHeaderData(Excel.Worksheet worksheet, int colCount)
        {
            //上传数据表头数据
            Excel.Range headerRange = worksheet.Cells[1, 1].Resize(1, colCount);
            List<string> headers = new List<string>();
            // Value of a single cell is a scalar, not an array, hence the separate branch; an
            // empty cell gives an empty string.
            if (colCount <= 1)
            {
                headers.Add(Convert.ToString(headerRange.Value));
            }
            else
            {
                //表头数组2维 有多个表头
                object[,] tmpHeaders = headerRange.Value;
                // Value of a multi-cell range is a 1-based 2D array, so the header row is index 1.
                for (int i = 1; i <= colCount; i++)
                {
                    headers.Add(Convert.ToString(tmpHeaders[1, i]));
                }
            }
            return headers;
        }

        /// <summary>
        /// 声明一个方法，用来按列类型读取并转换数据内容
        /// </summary>
        private List<List<CellValue>> CollectBodyData(
            List<string> arrayOfHeaderTypes, 
            Excel.Worksheet worksheet, 
            int rowCount, 
            int colCount)
        {
            //数据类型标志
            List<bool> isNumberType = null;
            // The flag lists run parallel to the dataset columns and are read at index j-1. Header
            // validation has already required the sheet width to equal the column count, so those
            // indexes stay in range.
            List<bool> isDateType = null;
            List<bool> isStrType = null;
            string dateFormat = Utils.GetSupportedDateTimeFormat();

            //选中的数据集类型不为空时
            if (arrayOfHeaderTypes != null)
            {
                try
                {
                    // A type name outside these three groups matches none of them and falls to the
                    // default conversion.
                    isStrType = arrayOfHeaderTypes
                        .Select(s => s == "STRING")
                        .ToList();
                    isDateType = arrayOfHeaderTypes
                        .Select(s => s == "DATE" 
                        || s == "DATETIME" 
                        || s == "TIME"
                        || s == "TIMESTAMP")
                        .ToList();
                    isNumberType = arrayOfHeaderTypes
                        .Select(s => s == "SHORT"
                        || s == "INT" 
                        || s == "LONG" 
                        || s == "FLOAT" 
                        || s == "DOUBLE"
                        || s == "DECIMAL")
                        .ToList();
                }
                catch
                {
                    // With all flags null, every column takes the default conversion.
                    isStrType = null;
                    isDateType = null;
                    isNumberType = null; 
                }
            }

            //结果数组 返回每一个具体的值
            List<List<CellValue>> bodyData = new List<List<CellValue>>();

            // Only a header row gives an empty body, which ValidateBody then rejects.
            if (rowCount < 2)
            {
                return bodyData;
            }

            //起始行
            int startRow = 2;
            bool isIncludeMerge = false;

            //是否包含文本列
            bool hasAnyStr = true;
            if (isStrType != null)
            {
                // When the types are unknown, hasAnyStr stays true.
                hasAnyStr = isStrType
                            .Any(s => s);
            }

            //数据量较小且包含文本列时，先自动调整列宽
            if (rowCount * colCount < 500000
                && hasAnyStr)
            {
                try
                {
                    worksheet.UsedRange?.Columns?.AutoFit();
                }
                catch { }
                isIncludeMerge = true;
            }

            //数据从第二行开始标数组
            Excel.Range dataRange = worksheet.Cells[startRow, 1]
                .Resize(rowCount - 1, colCount);

            //只有一个数据单元格的情况
            if (rowCount == 2 && colCount == 1)
            {
                List<CellValue> row = new List<core.CellValue>();
                object valOnly = dataRange.Value;
                object rtnVal = dataRange.Text;

                CellValue cv = new CellValue()
                {
                    strVal = "",
                    isNull = false
                };

                //单元格无内容为空
                if (valOnly == null)
                {
                    // An empty single cell returns no rows, which ValidateBody rejects.
                    return bodyData;
                }

                //数据类型转换
                if (isDateType != null && isDateType[0])
                {
                    try
                    {
                        // Date cells and strings that Convert.ToDateTime can parse are written in
                        // the supported format; anything else falls back to the displayed text.
                        cv.strVal = Convert.ToDateTime(valOnly)
                                .ToString(dateFormat);
                    }
                    catch  //Excel文本型格式的日期格式无法被解析
                    {
                        cv.strVal = Convert.ToString(rtnVal);
                    }
                }
                else if (isNumberType != null && isNumberType[0])
                {
                    // The stored value, as for several cells; the shown text may be rounded.
                    string tmpvalue = Convert.ToString(valOnly);
                    try
                    {
                        // NumberStyles.Any accepts exponents, so a stored value shown as 1E-05
                        // becomes 0.00001 in invariant form. A string that fails to parse is kept
                        // unchanged.
                        tmpvalue = decimal.Parse(tmpvalue
                            , NumberStyles.Any).ToString(CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        tmpvalue = Convert.ToString(valOnly);
                    }
                    cv.strVal = tmpvalue;
                }
                else if (isStrType != null && isStrType[0] && isIncludeMerge)
                {
                    //单元格数据长度大于255后，会被截取，需要使用text取原值
                    cv.strVal = Convert.ToString(rtnVal);
                }
                else
                {
                    cv.strVal = Convert.ToString(rtnVal);
                }
                row.Add(cv);
                bodyData.Add(row);
                return bodyData;
            }

            //数据
            object[,] tmpValues = dataRange.Value;
            for (int i = 1; i <= rowCount - 1; i++)
            {
                //全空标记
                bool isEmptyRow = true;

                List<CellValue> row = new List<core.CellValue>();
                for (int j = 1; j <= colCount; j++)
                {
                    CellValue cv = new CellValue
                    {
                        isNull = false,
                        strVal = ""
                    };
                    //单元格内容为空
                    if (tmpValues[i, j] == null)
                    {
                        //excel如果有合并单元格，读取数据时未填充的内容为空
                        cv.isNull = true;
                        // A null cell is recorded as isNull but does not mark the row as
                        // non-empty.
                        row.Add(cv);
                        continue;
                    }
                    else
                    {
                        isEmptyRow = false;
                    }

                    //数据类型转换
                    if (isDateType != null && isDateType[j - 1])
                    {
                        try
                        {
                            cv.strVal = Convert.ToDateTime(tmpValues[i, j]).ToString(dateFormat);
                        }
                        catch //Excel文本型格式的日期格式无法被解析
                        {
                            cv.strVal = Convert.ToString(tmpValues[i, j]);
                        }
                    }
                    else if (isNumberType != null && isNumberType[j - 1])
                    {
                        object value = tmpValues[i, j];
                        string tmpvalue = Convert.ToString(value);
                        try
                        {
                            tmpvalue = decimal.Parse(tmpvalue
                                , NumberStyles.Any).ToString(CultureInfo.InvariantCulture);

                        }
                        catch
                        {
                            tmpvalue = Convert.ToString(value);
                        }
                        cv.strVal = tmpvalue;
                    }
                    else if (isStrType != null 
                        && isStrType[j - 1] && isIncludeMerge)
                    {
                        // Reads the displayed text cell by cell through a separate range call; i+1
                        // maps array row 1 to sheet row 2.
                        Excel.Range range = worksheet.Cells[i + 1, j];
                        cv.strVal = range.Text;
                    }
                    else
                    {
                        // Used for unrecognized types and for every column when the types are
                        // unknown.
                        cv.strVal = Convert.ToString(tmpValues[i, j]);
                    }

                    row.Add(cv);
                }

                //跳过中间的一些空行
                if (isEmptyRow)
                {
                    // Rows where every cell is null are dropped, so body rows no longer line up
                    // with sheet rows.
                    continue;
                }
                bodyData.Add(row);
            }

            return bodyData;
        }

        /// <summary>
        /// 声明一个异步方法，来将数据集上传到服务器
        /// </summary>
        public async Task<ValidateResult> UploadWorksheetData(
            Excel.Worksheet worksheet,
            WorksheetDataset wsDataset)
        {
            List<string> dataTypes = null;
            try
            {
                // A null dataset or column list leaves the types null; ValidateHeaders then
                // rejects the upload.
                dataTypes = wsDataset.columns
                    .Select(s => s.type)
                    .ToList();
            }
            catch
            {
                dataTypes = null;
            }

            Excel.Range usedRange = worksheet.UsedRange;
            int colCount = usedRange.Columns.Count;
            int rowCount = usedRange.Rows.Count;

            //读取Header
            List<string> headers = CollectHeaderData(worksheet, colCount);

            //检验
            ValidateResult verifyH = ValidateHeaders(wsDataset, headers);
            if (!verifyH.isValid)
            {
                return verifyH;
            }

            //读取Body
            List<List<CellValue>> body = CollectBodyData(
                dataTypes, worksheet, rowCount, colCount);

            //检验
            ValidateResult verifyB = ValidateBody(body);
            if (!verifyB.isValid)
            {
                return verifyB;
            }

            //上传
            return await UploadHelper.Upload(
               wsDataset,
               Globals.ThisAddIn.currentUser.GetToken(),
               headers,
               body);
        }




        /// <summary>
        /// 声明一个方法，用来将二维数组写入工作表中
        /// </summary>
        public void WriteMultipleDimensionArrayToWorksheet(
            object[,] arr,
            Excel.Worksheet worksheet,
            int startRow, int startCol)
        {
            int rowCount = arr.GetLength(0);
            int colCount = arr.GetLength(1);
            // An empty array is skipped; otherwise the whole block is written in one Value
            // assignment.
            if (colCount > 0 && rowCount > 0)
            {
                worksheet.Cells[startRow, startCol]
                    .Resize(rowCount, colCount).Value = arr;
            }
        }

        /// <summary>
        /// 声明一个方法，用来将一维数组写入工作表的一行中
        /// </summary>
        public void WriteArrayToWorksheet(string[] arr,
            Excel.Worksheet worksheet,
            int startRow, int startCol)
        {
            int count = arr.Length;
            // Writes across one row from the start cell; three headers written at (1,1) fill
            // A1:C1.
            worksheet.Cells[startRow, startCol].Resize(1, count).Value = arr;
        }

    }
}

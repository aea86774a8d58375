// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): a plain in-memory workbook
// with only the members the add-in calls. It is not a rebuild of Excel; cells hold plain values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSortOrder { xlAscending = 1, xlDescending = 2 }
    public enum XlYesNoGuess { xlGuess = 0, xlYes = 1, xlNo = 2 }
    public enum XlSortOrientation { xlSortColumns = 1, xlSortRows = 2 }
    public enum XlSortMethod { xlPinYin = 1, xlStroke = 2 }
    public enum XlSortDataOption { xlSortNormal = 0, xlSortTextAsNumbers = 1 }

    public class Application
    {
        /// <summary>Raised whenever a cell, a colour or the set of sheets changes, so the window can redraw.</summary>
        public event EventHandler Changed;

        public Application()
        {
            ActiveWorkbook = new Workbook(this);
        }

        public Workbook ActiveWorkbook { get; private set; }
        public Worksheet ActiveSheet { get { return ActiveWorkbook.Worksheets.Active; } }

        internal void RaiseChanged()
        {
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }

    public class Workbook
    {
        internal Workbook(Application application)
        {
            Worksheets = new Sheets(application);
        }
        public Sheets Worksheets { get; private set; }
    }

    public class Sheets : IEnumerable
    {
        private readonly List<Worksheet> mSheets = new List<Worksheet>();
        private int mCreated;
        internal readonly Application application;

        internal Sheets(Application application)
        {
            this.application = application;
            mSheets.Add(new Worksheet(this, "Sheet" + (++mCreated)));
            Active = mSheets[0];
        }

        internal Worksheet Active { get; set; }

        /// <summary>As in Excel: the new sheet goes before the active one and becomes active.</summary>
        public Worksheet Add()
        {
            string name;
            do { name = "Sheet" + (++mCreated); } while (mSheets.Any(s => s.Name == name));
            Worksheet sheet = new Worksheet(this, name);
            mSheets.Insert(mSheets.IndexOf(Active), sheet);
            sheet.Activate();
            return sheet;
        }

        public IEnumerator GetEnumerator()
        {
            return mSheets.ToList().GetEnumerator();
        }
    }

    public class Worksheet
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;
        internal readonly Sheets sheets;
        internal readonly Dictionary<long, object> values = new Dictionary<long, object>();
        internal readonly Dictionary<long, object> colors = new Dictionary<long, object>();
        private string mName;

        internal Worksheet(Sheets sheets, string name)
        {
            this.sheets = sheets;
            mName = name;
            CustomProperties = new CustomProperties();
        }

        public string Name
        {
            get { return mName; }
            set
            {
                foreach (Worksheet other in sheets)
                {
                    if (other != this && string.Equals(other.Name, value, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("A sheet with this name already exists: " + value);
                }
                // This stub refuses only duplicate names; Excel also rejects names longer than 31
                // characters or containing characters such as : / \ ? * [ ].
                mName = value;
                Changed();
            }
        }

        public CustomProperties CustomProperties { get; private set; }
        public Range Cells { get { return new Range(this, 1, 1, MaxRows, MaxColumns, RangeKind.Cells); } }
        public Range Columns { get { return new Range(this, 1, 1, MaxRows, MaxColumns, RangeKind.Columns); } }

        /// <summary>From A1 to the last non-empty row and column; A1 alone when the sheet is empty.</summary>
        public Range UsedRange
        {
            get
            {
                int rows = 1, cols = 1;
                // Only cells holding values count here; in Excel a cell with only formatting, such
                // as a fill colour, also widens the used range.
                foreach (KeyValuePair<long, object> cell in values)
                {
                    rows = Math.Max(rows, (int)(cell.Key / MaxColumns) + 1);
                    cols = Math.Max(cols, (int)(cell.Key % MaxColumns) + 1);
                }
                // This stub always starts at A1, whereas Excel's used range starts at the first
                // used cell, so data placed from C3 gives a range that begins at C3.
                return new Range(this, 1, 1, rows, cols, RangeKind.Cells);
            }
        }

        public void Activate()
        {
            sheets.Active = this;
            Changed();
        }

        internal static long Key(int row, int col) { return (long)(row - 1) * MaxColumns + (col - 1); }

        internal object GetValue(int row, int col)
        {
            object value;
            return values.TryGetValue(Key(row, col), out value) ? value : null;
        }

        internal void SetValue(int row, int col, object value)
        {
            if (value == null) values.Remove(Key(row, col));
            else values[Key(row, col)] = value;
        }

        internal void Changed() { sheets.application.RaiseChanged(); }
    }

    internal enum RangeKind { Cells, Rows, Columns }

    public class Range
    {
        private readonly Worksheet mSheet;
        private readonly int mRow, mCol, mRows, mCols;
        private readonly RangeKind mKind;

        internal Range(Worksheet sheet, int row, int col, int rows, int cols, RangeKind kind)
        {
            if (rows < 1 || cols < 1 || row < 1 || col < 1) throw new ArgumentException("The range is empty or outside the sheet.");
            mSheet = sheet; mRow = row; mCol = col; mRows = rows; mCols = cols; mKind = kind;
        }

        internal int Row { get { return mRow; } }
        internal int Column { get { return mCol; } }

        public Range this[int row, int col]
        {
            get { return new Range(mSheet, mRow + row - 1, mCol + col - 1, 1, 1, RangeKind.Cells); }
        }

        /// <summary>The i-th column of Columns, the i-th row of Rows, else the i-th cell across the rows.</summary>
        public Range this[int index]
        {
            get
            {
                if (mKind == RangeKind.Columns) return new Range(mSheet, mRow, mCol + index - 1, mRows, 1, RangeKind.Cells);
                if (mKind == RangeKind.Rows) return new Range(mSheet, mRow + index - 1, mCol, 1, mCols, RangeKind.Cells);
                return new Range(mSheet, mRow + (index - 1) / mCols, mCol + (index - 1) % mCols, 1, 1, RangeKind.Cells);
            }
        }

        public Range Resize(int rows, int cols) { return new Range(mSheet, mRow, mCol, rows, cols, RangeKind.Cells); }
        public Range Rows { get { return new Range(mSheet, mRow, mCol, mRows, mCols, RangeKind.Rows); } }
        public Range Columns { get { return new Range(mSheet, mRow, mCol, mRows, mCols, RangeKind.Columns); } }
        public Interior Interior { get { return new Interior(this); } }

        public int Count
        {
            get
            {
                if (mKind == RangeKind.Rows) return mRows;
                if (mKind == RangeKind.Columns) return mCols;
                return mRows * mCols;
            }
        }

        /// <summary>One cell: its value. Several: an object[,] with lower bounds 1.</summary>
        public dynamic Value
        {
            get
            {
                if (mRows == 1 && mCols == 1) return mSheet.GetValue(mRow, mCol);
                object[,] result = (object[,])Array.CreateInstance(typeof(object), new[] { mRows, mCols }, new[] { 1, 1 });
                for (int r = 0; r < mRows; r++)
                    for (int c = 0; c < mCols; c++)
                        result[r + 1, c + 1] = mSheet.GetValue(mRow + r, mCol + c);
                return result;
            }
            set
            {
                object assigned = value;
                Array array = assigned as Array;
                for (int r = 0; r < mRows; r++)
                {
                    for (int c = 0; c < mCols; c++)
                    {
                        object cell = assigned;
                        if (array != null && array.Rank == 2)
                        {
                            int ar = array.GetLowerBound(0) + r, ac = array.GetLowerBound(1) + c;
                            // Cells beyond the array's bounds are left empty in this stub; Excel
                            // fills them with #N/A.
                            cell = ar <= array.GetUpperBound(0) && ac <= array.GetUpperBound(1) ? array.GetValue(ar, ac) : null;
                        }
                        else if (array != null)
                        {
                            int ai = array.GetLowerBound(0) + c;
                            cell = ai <= array.GetUpperBound(0) ? array.GetValue(ai) : null;
                        }
                        mSheet.SetValue(mRow + r, mCol + c, cell);
                    }
                }
                mSheet.Changed();
            }
        }

        /// <summary>The first cell's value as text.</summary>
        public dynamic Text
        {
            get { return Convert.ToString(mSheet.GetValue(mRow, mCol), CultureInfo.CurrentCulture); }
        }

        internal object GetColor(int row, int col)
        {
            object color;
            return mSheet.colors.TryGetValue(Worksheet.Key(row, col), out color) ? color : null;
        }

        internal void SetColor(object color)
        {
            for (int r = 0; r < mRows; r++)
                for (int c = 0; c < mCols; c++)
                    mSheet.colors[Worksheet.Key(mRow + r, mCol + c)] = color;
            mSheet.Changed();
        }

        public void Clear()
        {
            foreach (long key in mSheet.values.Keys.Concat(mSheet.colors.Keys).ToList())
            {
                int row = (int)(key / Worksheet.MaxColumns) + 1, col = (int)(key % Worksheet.MaxColumns) + 1;
                if (row >= mRow && row < mRow + mRows && col >= mCol && col < mCol + mCols)
                {
                    mSheet.values.Remove(key);
                    mSheet.colors.Remove(key);
                }
            }
            mSheet.Changed();
        }

        /// <summary>Column widths are the window's business; there is nothing to measure here.</summary>
        public void AutoFit() { }

        /// <summary>
        /// Reorders the rows of this range, ascending, by up to three key columns (ranges inside
        /// this one, or Type.Missing). Numbers come before text, blanks last, as in Excel.
        /// </summary>
        public void Sort(object Key1, XlSortOrder Order1, object Key2, object Type, XlSortOrder Order2,
            object Key3, XlSortOrder Order3, XlYesNoGuess Header, object OrderCustom, object MatchCase,
            XlSortOrientation Orientation, XlSortMethod SortMethod, XlSortDataOption DataOption1,
            XlSortDataOption DataOption2, XlSortDataOption DataOption3)
        {
            List<KeyValuePair<int, int>> keys = new List<KeyValuePair<int, int>>();
            object[] keyRanges = { Key1, Key2, Key3 };
            XlSortOrder[] orders = { Order1, Order2, Order3 };
            for (int i = 0; i < 3; i++)
            {
                Range key = keyRanges[i] as Range;
                if (key != null) keys.Add(new KeyValuePair<int, int>(key.mCol - mCol, orders[i] == XlSortOrder.xlDescending ? -1 : 1));
            }
            // This stub treats xlGuess as having no header, whereas Excel examines the first row
            // to decide whether it is a header.
            int first = Header == XlYesNoGuess.xlYes ? 1 : 0;
            List<object[]> rows = new List<object[]>();
            for (int r = first; r < mRows; r++)
            {
                object[] row = new object[mCols];
                for (int c = 0; c < mCols; c++) row[c] = mSheet.GetValue(mRow + r, mCol + c);
                rows.Add(row);
            }
            List<object[]> sorted = rows.OrderBy(row => row, Comparer<object[]>.Create((a, b) =>
            {
                foreach (KeyValuePair<int, int> key in keys)
                {
                    int result = CompareCells(a[key.Key], b[key.Key]);
                    // Reversing the comparison for a descending key also puts blank cells first in
                    // this stub; Excel keeps blanks last in both orders.
                    if (result != 0) return result * key.Value;
                }
                return 0;
            })).ToList();
            for (int r = 0; r < sorted.Count; r++)
                for (int c = 0; c < mCols; c++)
                    mSheet.SetValue(mRow + first + r, mCol + c, sorted[r][c]);
            mSheet.Changed();
        }

        private static int CompareCells(object a, object b)
        {
            if (a == null || b == null) return (a == null ? 1 : 0) - (b == null ? 1 : 0);
            bool aNumber = IsNumber(a), bNumber = IsNumber(b);
            if (aNumber && bNumber) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            if (aNumber != bNumber) return aNumber ? -1 : 1;
            // Text is always compared ignoring case here, because MatchCase and the other options
            // are ignored; Excel sorts case-sensitively when MatchCase is true.
            return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCultureIgnoreCase);
        }

        private static bool IsNumber(object value)
        {
            return value is sbyte || value is byte || value is short || value is int || value is long
                || value is float || value is double || value is decimal;
        }
    }

    public class Interior
    {
        private readonly Range mRange;
        internal Interior(Range range) { mRange = range; }

        public object Color
        {
            // A cell that was never coloured gives null in this stub, while Excel reports white,
            // 16777215, for a cell with no fill.
            get { return mRange.GetColor(mRange.Row, mRange.Column); }
            set { mRange.SetColor(value); }
        }
    }

    public class CustomProperties : IEnumerable
    {
        private readonly List<CustomProperty> mProperties = new List<CustomProperty>();

        public CustomProperty Add(string Name, object Value)
        {
            CustomProperty property = new CustomProperty(Name, Value);
            mProperties.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator() { return mProperties.GetEnumerator(); }
    }

    public class CustomProperty
    {
        internal CustomProperty(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; set; }
    }
}

// Stand-in for Excel as the host of a VSTO add-in: `Excel.exe <path of the add-in dll>` makes an
// application with one workbook ("Sheet1"), loads the add-in the way Excel does (the class that
// derives from AddInBase), sets its Application, raises Startup, and shows one window: the active
// sheet in an editable grid, the sheet tabs, and the add-in's visible task panes at the right.
// Closing the window raises Shutdown. It is a plain stand-in, not a rebuild of Excel.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Tools;

namespace Microsoft.Office.Interop.Excel
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Excel.exe <path of the add-in dll>");
                return 2;
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            Application application = new Application();
            Type addInType = Assembly.LoadFrom(args[0]).GetTypes().First(t => typeof(AddInBase).IsAssignableFrom(t) && !t.IsAbstract);
            HostWindow window = new HostWindow(application);
            AddInBase addIn = (AddInBase)Activator.CreateInstance(addInType);
            addIn.Application = application;
            addIn.RaiseStartup();
            window.DockTaskPanes(addIn.CustomTaskPanes);
            window.FormClosed += (sender, e) => addIn.RaiseShutdown();
            System.Windows.Forms.Application.Run(window);
            return 0;
        }
    }

    internal class HostWindow : Form
    {
        private readonly Application mApplication;
        private readonly DataGridView mGrid = new DataGridView();
        private readonly FlowLayoutPanel mTabs = new FlowLayoutPanel();
        private bool mRedrawPending;

        public HostWindow(Application application)
        {
            mApplication = application;
            Text = "Excel";
            Size = new Size(1280, 760);
            mGrid.Dock = DockStyle.Fill;
            mGrid.AllowUserToAddRows = false;
            mGrid.RowHeadersWidth = 60;
            mGrid.CellEndEdit += Grid_CellEndEdit;
            mTabs.Dock = DockStyle.Bottom;
            mTabs.Height = 30;
            Controls.Add(mGrid);
            Controls.Add(mTabs);
            mApplication.Changed += (sender, e) => ScheduleRedraw();
            Redraw();
        }

        public void DockTaskPanes(CustomTaskPaneCollection panes)
        {
            foreach (CustomTaskPane pane in panes)
            {
                // Only panes already visible when Startup returns are docked, and a later change
                // to Visible does nothing here, unlike Excel, which shows or hides a custom task
                // pane whenever its Visible property changes.
                if (!pane.Visible) continue;
                pane.Control.Dock = DockStyle.Right;
                Controls.Add(pane.Control);
            }
            mGrid.BringToFront();
        }

        private void ScheduleRedraw()
        {
            if (mRedrawPending || !IsHandleCreated) return;
            mRedrawPending = true;
            BeginInvoke((Action)Redraw);
        }

        private void Redraw()
        {
            mRedrawPending = false;
            Worksheet sheet = mApplication.ActiveSheet;
            Range used = sheet.UsedRange;
            int rows = used.Rows.Count + 30, cols = Math.Max(used.Columns.Count + 3, 12);
            mGrid.ColumnCount = cols;
            mGrid.RowCount = rows;
            for (int c = 0; c < cols; c++)
            {
                mGrid.Columns[c].HeaderText = ColumnName(c + 1);
                mGrid.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable;
                mGrid.Columns[c].MinimumWidth = 60;
            }
            for (int r = 0; r < rows; r++)
            {
                mGrid.Rows[r].HeaderCell.Value = (r + 1).ToString();
                for (int c = 0; c < cols; c++)
                {
                    DataGridViewCell cell = mGrid.Rows[r].Cells[c];
                    cell.Value = sheet.GetValue(r + 1, c + 1);
                    object color = sheet.Cells[r + 1, c + 1].Interior.Color;
                    cell.Style.BackColor = color is Color ? (Color)color : Color.Empty;
                }
            }
            mGrid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);

            mTabs.Controls.Clear();
            foreach (Worksheet each in mApplication.ActiveWorkbook.Worksheets)
            {
                Worksheet target = each;
                Button tab = new Button { Text = each.Name, AutoSize = true, FlatStyle = FlatStyle.Flat };
                tab.BackColor = each == sheet ? Color.White : Color.Gainsboro;
                tab.Click += (sender, e) => target.Activate();
                mTabs.Controls.Add(tab);
            }
        }

        /// <summary>An edit goes into the sheet's cells: a number when it reads as one, else text.</summary>
        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            string text = Convert.ToString(mGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
            double number;
            object value = text;
            // Only invariant-culture numbers become numbers and everything else stays text, unlike
            // Excel, which reads entries by the user's locale and turns dates, percentages and
            // currency into values.
            if (text.Length == 0) value = null;
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) value = number;
            mApplication.ActiveSheet.Cells[e.RowIndex + 1, e.ColumnIndex + 1].Value = value;
        }

        private static string ColumnName(int col)
        {
            string name = "";
            for (; col > 0; col = (col - 1) / 26) name = (char)('A' + (col - 1) % 26) + name;
            return name;
        }
    }
}

using RalraLio.core;
using RalraLio.Properties;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    /// <summary>
    /// One row per column: the attribute or metric icon, the name and the type. The height comes
    /// from the number of columns; a null list gives an empty control.
    /// </summary>
    class DatasetColumnsPreview : PictureBox
    {
        private static int ColumnItemHeight = 30;

        public DatasetColumnsPreview(List<ColumnIdentity> columns, int width)
        {
            int count = columns == null ? 0 : columns.Count;
            this.Size = new Size(width, count * ColumnItemHeight);
            for (int i = 0; i < count; i++)
            {
                ColumnIdentity column = columns[i];
                int y = i * ColumnItemHeight;
                PictureBox icon = new PictureBox
                {
                    BackgroundImage = column.GetUnitType() == EnumUnitTypes.ATTRIBUTES ? Resources.column_attribute : Resources.column_metric,
                    BackgroundImageLayout = ImageLayout.Stretch,
                    Size = new Size(16, 16),
                    Location = new Point(10, y + 7),
                };
                this.Controls.Add(icon);
                this.Controls.Add(TelsavanUIFactory.Label(column.name, new Size((width - 40) * 6 / 10, 20), new Point(35, y + 5)));
                this.Controls.Add(TelsavanUIFactory.Label(column.type, new Size((width - 40) * 3 / 10, 20), new Point(35 + (width - 40) * 6 / 10, y + 5)));
            }
        }
    }
}

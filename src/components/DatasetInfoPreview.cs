/*
 * Lays out four header labels with a value under each for a data set: card count, column count,
 * row count and last update time. A splitter line is added near the bottom.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    class DatasetInfoPreview : PictureBox
    {
        public DatasetInfoPreview(core.DatasetIdentity dataset, Size size)
        {
            this.Size = size;

            // Of the inner width (the total minus 20), the card and column cells get 15% each, the
            // row cell a quarter and the last update cell 35%. At a width of 320 that is 45, 45,
            // 75 and 105 pixels, 270 of the 300.
            int itemWidth = (size.Width-20) *15/100;
            Label cardCntLbl = TelsavanUIFactory.Label("卡片数", new Size(itemWidth, 15), new Point(10, 10));
            cardCntLbl.Location = new Point(10, 10);
            this.Controls.Add(cardCntLbl);

            // Each value sits under its header at the same x and at y = 10 + header height + 10.
            Label cardCntVal = TelsavanUIFactory.Label(dataset.cardCount, new Size(itemWidth, 15), new Point(cardCntLbl.Location.X, 10 + cardCntLbl.Height + 10));
            this.Controls.Add(cardCntVal);

            Label colCntLbl = TelsavanUIFactory.Label("列", new Size(itemWidth, 15), new Point(cardCntLbl.Location.X + itemWidth, 10));
            this.Controls.Add(colCntLbl);

            Label colCntVal = TelsavanUIFactory.Label(dataset.colCount, new Size(itemWidth, 15), new Point(colCntLbl.Location.X, 10+colCntLbl.Height+10));
            this.Controls.Add(colCntVal);

            int rowWidth = (size.Width-20) / 4;
            Label rowNumLbl = TelsavanUIFactory.Label("行", new Size(rowWidth, 15), new Point(colCntLbl.Location.X + itemWidth, 10));
            this.Controls.Add(rowNumLbl);

            // The row count value is 25 pixels tall; the other values are 15.
            Label rowNumVal = TelsavanUIFactory.Label(dataset.rowCount, new Size(rowWidth, 25), new Point(rowNumLbl.Location.X, 10 + rowNumLbl.Height + 10));
            this.Controls.Add(rowNumVal);

            int lastUpdateWid = (size.Width-20) * 35/100;
            Label lastUpdateLbl = TelsavanUIFactory.Label("最近更新", new Size(lastUpdateWid, 15), new Point(rowNumLbl.Location.X + rowWidth, 10));
            this.Controls.Add(lastUpdateLbl);

            Label lastUpdateVal = TelsavanUIFactory.Label(dataset.lastUpdate, new Size(lastUpdateWid, 15), new Point(lastUpdateLbl.Location.X, 10 + lastUpdateLbl.Height + 10));
            this.Controls.Add(lastUpdateVal);

            // The line spans the full width starting at x 5 and sits 10 pixels above the bottom
            // edge.
            PictureBox line = TelsavanUIFactory.SplitterLine(new Size(size.Width, 1), new Point(5, size.Height - 10));
            this.Controls.Add(line);
        }
    }
}

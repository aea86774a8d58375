using RalraLio.core;
using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    class DatasetPreviewHeader : PictureBox
    {
        public DatasetPreviewHeader(DatasetIdentity dataset, Size size)
        {
            this.Size = size;

            PictureBox display = new PictureBox();
            display.BackgroundImage = DatasetPreviewManager.GetDisplayTypeImage(dataset.displayType);
            display.BackgroundImageLayout = ImageLayout.Stretch;
            display.Size = new Size(60, 60);
            display.Location = new Point(10, 0);
            this.Controls.Add(display);

            Label name = new Label();
            name.AutoEllipsis = true;
            name.Text = dataset.name;
            name.Font = new Font(name.Font.Name, 12, FontStyle.Bold);
            name.BackColor = Color.Transparent;
            // The name starts 10 pixels right of the icon, at x 80, and its width leaves 10 pixels
            // on the right. With a width of 300 it is 210 pixels wide, and long names end in an
            // ellipsis.
            name.Location = new Point(display.Location.X + display.Size.Width + 10, display.Location.Y);
            name.Size = new Size(size.Width-name.Location.X-10, 30);
            this.Controls.Add(name);

            Label desc = new Label();
            desc.Text = dataset.displayType;
            desc.BackColor = Color.Transparent;            
            desc.Location = new Point(name.Location.X, name.Location.Y + name.Size.Height + 10);
            desc.Font = new Font(desc.Font.Name, 9, FontStyle.Regular);
            this.Controls.Add(desc);

            this.Controls.Add(TelsavanUIFactory.SplitterLine(new Size(size.Width, 1), new Point(5, size.Height - 10)));
        }
    }
}

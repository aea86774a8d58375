/*
 * Builds the two small controls the components share. One is a transparent, dark-grey label that
 * shortens long text with an ellipsis. The other is a light-grey PictureBox that serves only as a
 * flat bar for splitter lines.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    /// <summary>
    /// Small controls the components share, so they look alike.
    /// </summary>
    class TelsavanUIFactory
    {
        public static Label Label(string text, Size size, Point location)
        {
            return new Label
            {
                Text = text,
                Size = size,
                Location = location,
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(51, 51, 51),
            };
        }

        /// <summary>
        /// Nothing is drawn in the box, so its size and back colour alone make the line. A height
        /// of 1 gives a hairline.
        /// </summary>
        public static PictureBox SplitterLine(Size size, Point location)
        {
            return new PictureBox
            {
                Size = size,
                Location = location,
                BackColor = Color.FromArgb(221, 221, 221),
            };
        }
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    /// <summary>
    /// A date picker that paints its BackColor, which the plain picker ignores; the value and the
    /// drop-down calendar work as before.
    /// </summary>
    public class ColoredDateTimePicker : DateTimePicker
    {
        public ColoredDateTimePicker()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base picker paints first: under Mono that lays out the parts it hit-tests for edits.
            base.OnPaint(e);
            int buttonWidth = SystemInformation.VerticalScrollBarWidth;
            Rectangle textArea = new Rectangle(0, 0, this.Width - buttonWidth, this.Height);
            using (SolidBrush back = new SolidBrush(this.BackColor))
            {
                e.Graphics.FillRectangle(back, this.ClientRectangle);
            }
            // A long format is drawn smaller rather than cut off.
            Font font = this.Font;
            int textWidth = TextRenderer.MeasureText(this.Text, font).Width;
            if (textWidth > textArea.Width)
            {
                font = new Font(font.FontFamily, font.Size * textArea.Width / textWidth);
            }
            TextRenderer.DrawText(e.Graphics, this.Text, font, textArea, this.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine);
            ControlPaint.DrawComboButton(e.Graphics, new Rectangle(this.Width - buttonWidth, 0, buttonWidth, this.Height), this.Enabled ? ButtonState.Flat : ButtonState.Inactive);
        }

        protected override void OnValueChanged(System.EventArgs eventargs)
        {
            base.OnValueChanged(eventargs);
            this.Invalidate();
        }
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    /// <summary>
    /// A combo box in the filter rows' colour, so a condition's boxes read as one row.
    /// </summary>
    public class ColoredCombo : ComboBox
    {
        public static Color sConditionColor = Color.FromArgb(218, 232, 225);

        public ColoredCombo(bool isColored)
        {
            if (isColored)
            {
                this.BackColor = sConditionColor;
            }
        }
    }
}

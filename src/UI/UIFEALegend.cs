using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace LannoLix.UI
{
    /// <summary>
    /// Legend of a result (displacement or stress): a colour bar from 0 (blue) to the maximum
    /// (red) in ten labelled steps, titled with the result type.
    /// </summary>
    public class UIFEALegend
    {
        private const int STEPS = 10;
        private Form form;

        /// <summary>
        /// resultType titles the window; maximum is the value at the top of the bar.
        /// </summary>
        public UIFEALegend(string resultType, double maximum)
        {
            form = new Form() { Text = resultType, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen };
            var table = new TableLayoutPanel() { AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
            // Top row is the maximum; hue runs from red (0) at the top down to blue (240) at 0.
            for (int i = STEPS; i >= 0; i--)
            {
                table.Controls.Add(new Panel() { BackColor = ColorOf(240 * (STEPS - i) / STEPS), Size = new Size(40, 20), Margin = new Padding(0) });
                table.Controls.Add(new Label() { Name = "stepLabel" + i, Text = (maximum * i / STEPS).ToString("G4", CultureInfo.InvariantCulture), AutoSize = true, Anchor = AnchorStyles.Left });
            }
            var okButton = new Button() { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK };
            table.Controls.Add(okButton);
            form.AcceptButton = okButton;
            form.CancelButton = okButton;
            form.Controls.Add(table);
        }

        /// <summary>
        /// Fully saturated colour of the given hue in degrees (0 red, 120 green, 240 blue).
        /// </summary>
        private static Color ColorOf(int hue)
        {
            double f = (hue % 60) / 60.0;
            int up = (int)(255 * f), down = 255 - up;
            switch (hue / 60)
            {
                case 0: return Color.FromArgb(255, up, 0);
                case 1: return Color.FromArgb(down, 255, 0);
                case 2: return Color.FromArgb(0, 255, up);
                case 3: return Color.FromArgb(0, down, 255);
                default: return Color.FromArgb(0, 0, 255);
            }
        }

        /// <summary>
        /// Shows the legend modally; returns 1 when OK closes it.
        /// </summary>
        public int Show()
        {
            return (int)form.ShowDialog();
        }

        /// <summary>
        /// Releases the form.
        /// </summary>
        public void Dispose()
        {
            form.Dispose();
        }
    }
}

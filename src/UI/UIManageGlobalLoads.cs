/*
 * Builds a modal dialog whose fields start from app's acceleration and temperature settings. The
 * OK handler reads only the boxes of the loads that are ticked. All parsing is done before
 * anything is written, so a FormatException is shown to the user and the dialog stays open with
 * app unchanged. Once every value parses, Ok writes all of them back to app together.
 */
using System;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using static LannoLix.UI.UIManufacturingConstraints;

namespace LannoLix.UI
{
    /// <summary>
    /// Edits the loads that act on the whole model: an acceleration (magnitude, direction and a
    /// datum axis showing it) and a global temperature.
    /// </summary>
    public class UIManageGlobalLoads
    {
        /// <summary>
        /// Titles both the dialog and the message shown when an entry is refused.
        /// </summary>
        private const string title = "Acceleration";
        private FrApp app;
        private Form form;
        private CheckBox accelerationBox, globalTempBox;
        private TextBox magnitudeBox, directionBox, temperatureBox;

        /// <summary>
        /// Shows the global loads of app.
        /// </summary>
        public UIManageGlobalLoads(FrApp app)
        {
            this.app = app;
            form = Build(title, t =>
            {
                accelerationBox = Row(t, "Use acceleration", new CheckBox { Name = "accelerationBox", Checked = app.bUseAcceleration });
                magnitudeBox = Row(t, "Magnitude", NumberBox("magnitudeBox", app.acceleration.magnitude));
                directionBox = Row(t, "Direction", VectorBox("directionBox", app.acceleration.unitVector));
                globalTempBox = Row(t, "Use global temperature", new CheckBox { Name = "globalTempBox", Checked = app.bUseGlobalTemp });
                temperatureBox = Row(t, "Temperature", NumberBox("temperatureBox", app.temperature));
            }, Ok);
        }

        /// <summary>
        /// Shows the dialog modally; returns 1 for OK and 2 for Cancel.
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

        private void Ok(object sender, EventArgs e)
        {
            // Starting from the stored values means an unticked load keeps its magnitude or
            // temperature instead of reading its box.
            double magnitude = app.acceleration.magnitude, temperature = app.temperature;
            // Stays null when acceleration is unticked; the write-back below then keeps the stored
            // unit vector.
            FrVector direction = null;
            try
            {
                if (accelerationBox.Checked)
                {
                    magnitude = Number(magnitudeBox);
                    direction = Vector(directionBox, true);
                }
                if (globalTempBox.Checked)
                    temperature = Number(temperatureBox);
            }
            catch (FormatException ex)
            {
                // Returning without setting DialogResult leaves the form open and app untouched.
                Refuse(title, ex.Message);
                return;
            }
            app.bUseAcceleration = accelerationBox.Checked;
            app.acceleration.magnitude = magnitude;
            app.acceleration.unitVector = direction ?? app.acceleration.unitVector;
            // The axis name is derived from the previous name, the origin and the new direction,
            // which is null when acceleration is unticked.
            app.acceleration.name = Axis(app.acceleration.name, new FrVector(0, 0, 0), direction);
            app.bUseGlobalTemp = globalTempBox.Checked;
            app.temperature = temperature;
            // Setting DialogResult on the modal form closes it, so Show returns 1.
            form.DialogResult = DialogResult.OK;
        }
    }
}

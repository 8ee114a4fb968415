using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;

namespace LannoLix.UI
{
    /// <summary>
    /// Setup Optimization dialog: edits the current body's optimization setup, shows the info job's
    /// figures and, on Run, solves the job and imports its result meshes into the work part.
    /// </summary>
    public class UISetupOptimization
    {
        private const string TITLE = "Setup Optimization";
        private FrApp app;
        private FrAppState state;
        private SiemensNXServer server;
        private FrJob job;
        private Dictionary<int, Dictionary<string, double>> info;
        private Form form;
        private TableLayoutPanel table;
        private ComboBox typeBox;
        private TextBox massReductionBox;
        private TextBox safetyFactorBox;
        private TextBox modalFrequencyBox;
        private TextBox resolutionBox;
        private TextBox runTimeBox;
        private TextBox featureSizeBox;

        /// <summary>
        /// Runs the info job on the solver input the caller wrote and builds the form.
        /// </summary>
        public UISetupOptimization(FrApp app, FrAppState state, SiemensNXServer server, FrJob job)
        {
            this.app = app;
            this.state = state;
            this.server = server;
            this.job = job;
            app.bRunOptimization = false;
            FrOptimizationSetup os = app.OptimizationSetup;
            info = os.preprocess(job);

            form = new Form { Text = TITLE, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen };
            table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            form.Controls.Add(table);

            typeBox = new ComboBox { Name = "optimizationTypeBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            typeBox.Items.AddRange(Enum.GetNames(typeof(FrOptimizationSetup.OptimizationType)));
            typeBox.SelectedIndex = os.optimizationType;
            AddRow("Optimization type", typeBox);
            massReductionBox = AddBox("Mass reduction (volume fraction kept)", "massReductionBox", os.massReduction);
            safetyFactorBox = AddBox("Material safety factor", "materialSafetyFactorBox", os.materialSafetyFactor);
            modalFrequencyBox = AddBox("Modal frequency (Hz)", "modalFrequencyBox", os.minModalFrequency);
            resolutionBox = AddBox("Resolution", "resolutionBox", os.resolution);
            runTimeBox = AddBox("Approximate run time (min)", "approxRunTimeBox", os.approxRunTime);
            featureSizeBox = AddBox("Minimum feature size", "minFeatureSizeBox", os.minFeatureSize);
            typeBox.SelectedIndexChanged += (s, e) => ShowTypeFields();
            ShowTypeFields();

            // The info job's figures, per body index and for all bodies (GLOBAL_INFO).
            foreach (KeyValuePair<int, Dictionary<string, double>> body in info)
            {
                string who = body.Key == FrSerializer.GLOBAL_INFO ? "All bodies" : "Body " + body.Key;
                foreach (KeyValuePair<string, double> figure in body.Value)
                {
                    if (figure.Key == "designSpaceVolumeMm3")
                        AddRow(who + ": design space volume (mm³)", new Label { Text = figure.Value.ToString(CultureInfo.InvariantCulture), AutoSize = true });
                    else if (figure.Key == "minimumVolumeFraction")
                        AddRow(who + ": minimum volume fraction", new Label { Text = figure.Value.ToString(CultureInfo.InvariantCulture), AutoSize = true });
                }
            }

            Button runButton = new Button { Name = "runButton", Text = "Run" };
            Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel };
            runButton.Click += Run;
            form.AcceptButton = runButton;
            form.CancelButton = cancelButton;
            AddRow(runButton, cancelButton);
        }

        /// <summary>
        /// Shows the dialog modally; 1 after Run, 2 after Cancel.
        /// </summary>
        public int Show()
        {
            return (int)form.ShowDialog();
        }

        /// <summary>
        /// Disposes the form.
        /// </summary>
        public void Dispose()
        {
            form.Dispose();
        }

        private void AddRow(Control left, Control right)
        {
            table.Controls.Add(left);
            table.Controls.Add(right);
        }

        private void AddRow(string label, Control control)
        {
            AddRow(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, control);
        }

        private TextBox AddBox(string label, string name, double value)
        {
            TextBox box = new TextBox { Name = name, Width = 260, Text = value.ToString(CultureInfo.InvariantCulture) };
            AddRow(label, box);
            return box;
        }

        // Mass reduction serves the types that write a volume fraction, the safety factor the
        // stress type and the frequency the tuning type.
        private void ShowTypeFields()
        {
            int type = typeBox.SelectedIndex;
            massReductionBox.Enabled = type == (int)FrOptimizationSetup.OptimizationType.MASS_REDUCTION || type == (int)FrOptimizationSetup.OptimizationType.NATURAL_FREQUENCY_MAXIMIZATION;
            safetyFactorBox.Enabled = type == (int)FrOptimizationSetup.OptimizationType.STRESS_REDUCTION;
            modalFrequencyBox.Enabled = type == (int)FrOptimizationSetup.OptimizationType.NATURAL_FREQUENCY_TUNING;
        }

        private static bool Parse(TextBox box, out double value)
        {
            return double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private void Run(object sender, EventArgs e)
        {
            double massReduction, safetyFactor, modalFrequency, runTime, featureSize;
            int resolution;
            if (!Parse(massReductionBox, out massReduction) || !Parse(safetyFactorBox, out safetyFactor) || !Parse(modalFrequencyBox, out modalFrequency)
                || !Parse(runTimeBox, out runTime) || !Parse(featureSizeBox, out featureSize)
                || !int.TryParse(resolutionBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out resolution))
            {
                NXOpen.UI.GetUI().NXMessageBox.Show(TITLE, NXOpen.NXMessageBox.DialogType.Error, "Please enter valid numbers.");
                return;
            }
            FrOptimizationSetup os = app.OptimizationSetup;
            os.optimizationType = typeBox.SelectedIndex;
            os.massReduction = massReduction;
            os.materialSafetyFactor = safetyFactor;
            os.minModalFrequency = modalFrequency;
            os.resolution = resolution;
            os.approxRunTime = runTime;
            os.minFeatureSize = featureSize;

            // The solver input is written again with the chosen setup, as the callback writes it.
            if (app.isAssembly)
                app.serializer.ExportAssemblySolverJson(job.INPUT_JSON_FILE, server, app, false);
            else
                app.serializer.ExportSolverJson(job.INPUT_JSON_FILE, server, app.optimizationSetup, false);
            state.clearResults();
            FrOptimizationResult result = os.process(job);

            // One tag per result, each followed by a comma, as RetrieveResultsByTags splits them.
            result.topoID += server.ImportFrustumJTFile(result.meshPath) + ",";
            if (os.optimizationType != (int)FrOptimizationSetup.FrOptimizationType.DAMPER)
            {
                result.maxDispID += server.ImportFrustumJTFile(result.feaMaxDispPath) + ",";
                result.maxStressID += server.ImportFrustumJTFile(result.feaMaxStressPath) + ",";
            }
            result.resultCount = 1;

            // Each design body's estimated result volume: its design space volume times the kept
            // volume fraction.
            app.bodyIndexVolumeMap.Clear();
            foreach (FrDesignSpace body in app.Bodies)
            {
                if (body.bSceneryBody)
                    continue;
                int index = app.globalBodyReverseIndex[body.designSpaceName];
                result.dsList.Add(index.ToString());
                app.bodyIndexVolumeMap[index] = info[index]["designSpaceVolumeMm3"] * massReduction;
            }
            app.result = result;
            app.bRunOptimization = true;
            form.DialogResult = DialogResult.OK;
        }
    }
}

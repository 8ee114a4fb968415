using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using static LannoLix.UI.UIManufacturingConstraints;

namespace LannoLix.UI
{
    /// <summary>
    /// Setup Optimization dialog: edits the optimization setup of every body, shows the info job's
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
            // Every body takes the setup chosen here; it opens with the first design body's.
            app.CurrentBody = app.Bodies.First(b => !b.bSceneryBody).designSpaceName;
            FrOptimizationSetup os = app.OptimizationSetup;
            info = os.preprocess(job);

            form = Build(TITLE, t =>
            {
                typeBox = Row(t, "Optimization type", new ComboBox { Name = "optimizationTypeBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
                typeBox.Items.AddRange(Enum.GetNames(typeof(FrOptimizationSetup.OptimizationType)));
                typeBox.SelectedIndex = os.optimizationType;
                massReductionBox = Row(t, "Mass reduction (volume fraction kept)", NumberBox("massReductionBox", os.massReduction));
                safetyFactorBox = Row(t, "Material safety factor", NumberBox("materialSafetyFactorBox", os.materialSafetyFactor));
                modalFrequencyBox = Row(t, "Modal frequency (Hz)", NumberBox("modalFrequencyBox", os.minModalFrequency));
                resolutionBox = Row(t, "Resolution", NumberBox("resolutionBox", os.resolution));
                runTimeBox = Row(t, "Approximate run time (min)", NumberBox("approxRunTimeBox", os.approxRunTime));
                featureSizeBox = Row(t, "Minimum feature size", NumberBox("minFeatureSizeBox", os.minFeatureSize));

                // The info job's figures, per body index and for all bodies (GLOBAL_INFO).
                foreach (KeyValuePair<int, Dictionary<string, double>> body in info)
                {
                    string who = body.Key == FrSerializer.GLOBAL_INFO ? "All bodies" : "Body " + body.Key;
                    foreach (KeyValuePair<string, double> figure in body.Value)
                    {
                        if (figure.Key == "designSpaceVolumeMm3")
                            Row(t, who + ": design space volume (mm³)", new Label { Text = Text(figure.Value), AutoSize = true });
                        else if (figure.Key == "minimumVolumeFraction")
                            Row(t, who + ": minimum volume fraction", new Label { Text = Text(figure.Value), AutoSize = true });
                    }
                }
            }, Run);
            // The accept button runs the job.
            Button runButton = (Button)form.AcceptButton;
            runButton.Name = "runButton";
            runButton.Text = "Run";
            typeBox.SelectedIndexChanged += (s, e) => ShowTypeFields();
            ShowTypeFields();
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

        // Mass reduction serves the types that write a volume fraction, the safety factor the
        // stress type and the frequency the tuning type.
        private void ShowTypeFields()
        {
            int type = typeBox.SelectedIndex;
            massReductionBox.Enabled = type == (int)FrOptimizationSetup.OptimizationType.MASS_REDUCTION || type == (int)FrOptimizationSetup.OptimizationType.NATURAL_FREQUENCY_MAXIMIZATION;
            safetyFactorBox.Enabled = type == (int)FrOptimizationSetup.OptimizationType.STRESS_REDUCTION;
            modalFrequencyBox.Enabled = type == (int)FrOptimizationSetup.OptimizationType.NATURAL_FREQUENCY_TUNING;
        }

        private void Run(object sender, EventArgs e)
        {
            double massReduction, safetyFactor, modalFrequency, runTime, featureSize;
            int resolution;
            try
            {
                massReduction = Number(massReductionBox);
                safetyFactor = Number(safetyFactorBox);
                modalFrequency = Number(modalFrequencyBox);
                runTime = Number(runTimeBox);
                featureSize = Number(featureSizeBox);
                if (!int.TryParse(resolutionBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out resolution))
                    throw Invalid(resolutionBox);
            }
            catch (FormatException ex)
            {
                Refuse(TITLE, ex.Message);
                return;
            }
            foreach (FrDesignSpace body in app.Bodies)
            {
                app.CurrentBody = body.designSpaceName;
                FrOptimizationSetup setup = app.OptimizationSetup;
                setup.optimizationType = typeBox.SelectedIndex;
                setup.massReduction = massReduction;
                setup.materialSafetyFactor = safetyFactor;
                setup.minModalFrequency = modalFrequency;
                setup.resolution = resolution;
                setup.approxRunTime = runTime;
                setup.minFeatureSize = featureSize;
            }
            FrOptimizationSetup os = app.OptimizationSetup;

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

            // The one result holds every design body: its estimated volume is their design space
            // volume times the kept volume fraction, under the result's index.
            result.dsList.Add("0");
            app.bodyIndexVolumeMap.Clear();
            app.bodyIndexVolumeMap[0] = app.Bodies.Where(b => !b.bSceneryBody).Sum(b => info[app.globalBodyReverseIndex[b.designSpaceName]]["designSpaceVolumeMm3"]) * massReduction;
            app.result = result;
            app.bRunOptimization = true;
            form.DialogResult = DialogResult.OK;
        }
    }
}

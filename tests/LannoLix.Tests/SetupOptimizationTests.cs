using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using LannoLix.UI;
using Xunit;

namespace LannoLix.Tests
{
    /// <summary>
    /// Setup Optimization after the licence check: export, info job, the dialog's run and the result bodies.
    /// </summary>
    public class SetupOptimizationTests
    {
        [Fact]
        public void RunMakesResultBodiesFromTheInput()
        {
            NXOpen.Part part;
            FrAppState state;
            FrJob job;
            UISetupOptimization dlg = Prepare(out part, out state, out job);
            int rc = TestSupport.Drive(() => dlg.Show(), form =>
            {
                TestSupport.Control<TextBox>(form, "massReductionBox").Text = "0.5";
                TestSupport.Control<Button>(form, "runButton").PerformClick();
            });
            dlg.Dispose();
            Assert.Equal(1, rc);
            Assert.Equal(FrJob.FrJobStatus.eALLDONE, job.status);
            state.RetrieveResultsByTags(state.Application.result, job);
            state.HideAllResults();
            state.ShowResult(FrOptimizationResult.FR_TOPOPT_RESULT);
            job.clear();
            state.Save(part);

            // The solver stand-in keeps the body scaled to the fraction; its stress is the largest load
            // over the mean cross-section V/L, grown by f^(-2/3), and its displacement stress/E*L*f^(1/3).
            FrApp app = state.Application;
            FrDesignSpace ds = app.Bodies.First(b => !b.bSceneryBody);
            app.CurrentBody = ds.designSpaceName;
            double[] box = new double[6];
            NXOpen.UF.UFSession.GetUFSession().Modl.AskBoundingBox(state.DesignSpace.Tag, box);
            double[] ext = { box[3] - box[0], box[4] - box[1], box[5] - box[2] };
            double f = 0.5, V = ext[0] * ext[1] * ext[2], L = ext.Max();
            double F = app.FeatureHierarchy.nodeList.SelectMany(n => n.feature.loadCases.Values).Max(lc => lc.force.magnitude);
            double stress = F * L / V / Math.Pow(f, 2.0 / 3);
            string name = ds.designSpaceName;
            NXOpen.Facet.FacetedBody[] bodies = part.FacetedBodies.ToArray();
            NXOpen.Facet.FacetedBody topo = bodies.Single(b => b.Name == "TO_" + name);
            Assert.Contains(bodies, b => b.Name == "TO_DISP_" + name);
            Assert.Contains(bodies, b => b.Name == "TO_STRESS_" + name);
            AssertNear(V * f, topo, "Volume");
            AssertNear(ds.material.MASS_DENSITY * V * f * 1e-9, topo, "Mass");
            AssertNear(stress, topo, "Max Stress");
            AssertNear(stress / ds.material.MODULUS_OF_ELASTICITY * L * Math.Pow(f, 1.0 / 3) * 1000, topo, "Max Displacement");
        }

        [Fact]
        public void CancelRunsNothing()
        {
            NXOpen.Part part;
            FrAppState state;
            FrJob job;
            UISetupOptimization dlg = Prepare(out part, out state, out job);
            int rc = TestSupport.Drive(() => dlg.Show(), form => TestSupport.Control<Button>(form, "cancelButton").PerformClick());
            dlg.Dispose();
            Assert.Equal(2, rc);
            Assert.False(state.Application.bRunOptimization);
            Assert.Null(state.Application.result);
        }

        // The sample part's block as design body with a 500 N load on its first feature, saved; then
        // SetupOptimizationCB's steps after the licence check, up to the dialog it opens.
        private static UISetupOptimization Prepare(out NXOpen.Part part, out FrAppState state, out FrJob job)
        {
            part = TestSupport.OpenPart("sample.part.json");
            state = new FrAppState();
            state.Sync(part);
            state.Application.DesignSpace = new FrDesignSpace { designSpaceName = SiemensNXObjectMapper.SetFrustumFeatureId(part.Bodies.Cast<NXOpen.Body>().First()) };
            state.Save(part);
            state.Sync(part);
            FrFeatureNode loaded = state.Application.FeatureHierarchy.nodeList.First();
            loaded.bInOptimization = true;
            loaded.feature.loadCases.Add("Lift", new FrLoadCase { name = "Lift", force = new FrForce { magnitude = 500, unitVector = new FrVector(0, 0, -1) } });
            state.Application.LoadCases.Add("Lift");
            state.Save(part);

            state = new FrAppState();
            state.Sync(part);
            FrApp app = state.Application;
            foreach (FrDesignSpace body in app.Bodies.Where(b => !b.bSceneryBody))
            {
                app.CurrentBody = body.designSpaceName;
                state.SetDesignSpaceColor(false);
                state.ObjectMapper.Synchronize(app, part);
                if (app.LoadCases.Count > 0)
                    continue;
                foreach (FrFeatureNode node in app.FeatureHierarchy.nodeList.Where(n => !n.feature.loadCases.ContainsKey("Load Case 1")))
                    node.feature.loadCases.Add("Load Case 1", new FrLoadCase { name = "Load Case 1" });
                app.LoadCases.Add("Load Case 1");
            }
            var server = new SiemensNXServer(state.ObjectMapper);
            job = state.Job(new FileInfo(part.FullPath).DirectoryName + "\\FrTemp\\");
            int n = 0;
            foreach (FrDesignSpace body in app.Bodies)
            {
                app.CurrentBody = body.designSpaceName;
                body.meshPath = FrDesignSpace.DEFAULT_MODEL_NAME.Replace("model", "model-" + n++);
                for (int limit = 10000; limit >= 2000; limit -= 1000)
                {
                    if (server.ExportSTL(job.INPUT_FOLDER + body.meshPath, state.DesignSpace, 0.003, server.calculateTriangleTol(state.DesignSpace, limit)) <= 10000)
                        break;
                }
            }
            if (app.isAssembly)
                app.serializer.ExportAssemblySolverJson(job.INPUT_JSON_FILE, server, app, true);
            else
                app.serializer.ExportSolverJson(job.INPUT_JSON_FILE, server, app.optimizationSetup, true);
            app.serializer.ExportLoggerConfigs(job);
            app.serializer.ExportRecipeJson(job.INPUT_RECIPE_FILE, FrTopologySolver.RECIPE_TEMPLATE, 7001);
            return new UISetupOptimization(app, state, server, job);
        }

        private static void AssertNear(double expected, NXOpen.Facet.FacetedBody body, string title)
        {
            double actual = double.Parse(body.GetUserAttributeAsString(title, NXOpen.NXObject.AttributeType.Real, 0), CultureInfo.InvariantCulture);
            Assert.True(Math.Abs(actual - expected) <= 1e-6 * Math.Abs(expected), title + ": " + actual + " is not " + expected);
        }
    }
}

/*
 * The Setup Optimization command is covered here. Without a licence it only prints a refusal and
 * leaves the part, its folders and its stored state unchanged. Beyond the licence, Prepare repeats
 * the command's export steps to build the dialog, and a test presses Run and gathers the result
 * bodies. Their attributes are checked against values worked out from body bounds and loads. The
 * display commands are then driven with their legends, and the results are checked again after the
 * part is reopened. A last test checks that the help file names every menu button label.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using LannoLix.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LannoLix.Tests
{
    /// <summary>
    /// Setup Optimization: the licence refusal through its callback; behind the licence the export, info
    /// job, the dialog's run and the result bodies, then the result commands through their callbacks.
    /// </summary>
    public class SetupOptimizationTests
    {
        [Fact]
        public void SetupWithoutLicenceChangesNothing()
        {
            NXOpen.Part part = TestSupport.OpenDesigned();
            // A snapshot of the stored state string, so the refusal can be shown to leave it
            // unchanged.
            string stored = Program.FrustumApp.LoadFrustumAsUDO();
            Assert.Equal("TopOpt License Check: Unable to validate TopOpt License", TestSupport.Run("Setup_Optimization").Trim());
            // No FrTemp work folder and no faceted bodies, so no export or result work began.
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(part.FullPath), "FrTemp")));
            Assert.Empty(part.FacetedBodies.ToArray());
            Assert.Equal(stored, Program.FrustumApp.LoadFrustumAsUDO());
        }

        [Fact]
        public void RunMakesResultBodiesThatTheResultCommandsShow()
        {
            NXOpen.Part part = TestSupport.OpenDesigned();
            FrJob job;
            UISetupOptimization dlg = Prepare(part, out job);
            FrAppState state = Program.FrustumApp;
            // Drive returns the value of Show; 1 after Run is the value this flow expects.
            int rc = TestSupport.Drive(() => dlg.Show(), form =>
            {
                TestSupport.Control<TextBox>(form, "massReductionBox").Text = "0.5";
                TestSupport.Control<Button>(form, "runButton").PerformClick();
            });
            dlg.Dispose();
            Assert.Equal(1, rc);
            Assert.Equal(FrJob.FrJobStatus.eALLDONE, job.status);
            // Results are fetched into app.result by tag, all of them hidden and only the topology
            // body shown; after clearing the job, the state is saved.
            state.RetrieveResultsByTags(state.Application.result, job);
            state.HideAllResults();
            state.ShowResult(FrOptimizationResult.FR_TOPOPT_RESULT);
            job.clear();
            state.Save(part);

            // The solver stand-in keeps the body scaled to the fraction; its stress is the largest load
            // over the mean cross-section V/L, grown by f^(-2/3), in Pa, and its displacement
            // stress/E*L*f^(1/3), in m.
            FrApp app = state.Application;
            FrDesignSpace ds = app.Bodies.First(b => !b.bSceneryBody);
            // Setting CurrentBody makes state.DesignSpace that body, whose bounding box is read
            // next.
            app.CurrentBody = ds.designSpaceName;
            double[] box = new double[6];
            // The box holds min x, y, z followed by max x, y, z, so the extents are max minus min.
            NXOpen.UF.UFSession.GetUFSession().Modl.AskBoundingBox(state.DesignSpace.Tag, box);
            double[] ext = { box[3] - box[0], box[4] - box[1], box[5] - box[2] };
            double f = 0.5, V = ext[0] * ext[1] * ext[2], L = ext.Max();
            double F = app.FeatureHierarchy.nodeList.SelectMany(n => n.feature.loadCases.Values).Max(lc => lc.force.magnitude);
            // The 1e6 turns N/mm² into Pa. For example, F = 500, L = 100 and V = 120000 give
            // 416,667 Pa, which divided by 0.5^(2/3) ≈ 0.63 gives about 661,400 Pa.
            double stress = F * L / V * 1e6 / Math.Pow(f, 2.0 / 3);
            // The 1e-3 turns the length from mm into m.
            double displacement = stress / ds.material.MODULUS_OF_ELASTICITY * L * 1e-3 * Math.Pow(f, 1.0 / 3);
            string[] names = new[] { "TO_", "TO_DISP_", "TO_STRESS_" }.Select(n => n + ds.designSpaceName).ToArray();
            NXOpen.Facet.FacetedBody topo = part.FacetedBodies.ToArray().Single(b => b.Name == names[0]);
            AssertNear(V * f, topo, "Volume");
            AssertNear(ds.material.MASS_DENSITY * V * f * 1e-9, topo, "Mass");
            AssertNear(stress, topo, "Max Stress");
            // The attribute holds the displacement in metres multiplied by 1000.
            AssertNear(displacement * 1000, topo, "Max Displacement");

            // Each result command shows its own body, the others blanked, and its legend up to the maximum.
            Assert.Equal("Maximum Displacement: " + displacement.ToString("G4", CultureInfo.InvariantCulture), Legend("Optimization_DM"));
            Assert.Equal(new[] { names[1] }, Shown(part));
            Assert.Equal("Maximum Stress: " + stress.ToString("G4", CultureInfo.InvariantCulture), Legend("Optimization_SM"));
            Assert.Equal(new[] { names[2] }, Shown(part));
            // Straight after the stress result, the legend command shows the stress legend.
            Assert.Equal("Maximum Stress: " + stress.ToString("G4", CultureInfo.InvariantCulture), Legend("Optimization_Legend"));

            // The results survive saving: the reopened part rebuilds the state, and the result command shows them.
            string copy = Path.Combine(Path.GetDirectoryName(part.FullPath), "reopened.part.json");
            // The part is saved under a new name and reopened, so the state and result bodies must
            // come from the file.
            part.SaveStandInPart(copy);
            part = NXOpen.Session.GetSession().Parts.OpenStandInPart(copy);
            TestSupport.Run("Optimization_Result");
            Assert.Equal(new[] { names[0] }, Shown(part));
            // Sorting by name length puts TO_, TO_DISP_ and TO_STRESS_ back in the order of names.
            Assert.Equal(names, part.FacetedBodies.ToArray().Select(b => b.Name).OrderBy(n => n.Length));
            AssertNear(stress, part.FacetedBodies.ToArray().Single(b => b.Name == names[0]), "Max Stress");
            // Compared as a ratio, so the stored upper bound must match stress to about 6 decimal
            // places at any magnitude.
            Assert.Equal(1, TestSupport.Stored(part).result.stressUpper / stress, 6);
        }

        [Fact]
        public void RunWithASceneryBodyFirstAndTwoDesignBodiesGivesEveryBodyTheDesignBodysSetup()
        {
            // The scenery cylinder is listed first; the dialog opens with the first design block's setup.
            NXOpen.Part part = TestSupport.OpenDesigned("bodies.part.json", 2, 1, 1);
            FrAppState state = Program.FrustumApp;
            FrApp app = state.Application;
            // Set before the dialog opens, so the text box shows this body's fraction.
            app.bodyOptimizationSetup["BLOCK(2)"].massReduction = 0.8;
            FrJob job;
            UISetupOptimization dlg = Prepare(part, out job);
            string shown = null;
            TestSupport.Drive(() => dlg.Show(), form =>
            {
                shown = TestSupport.Control<TextBox>(form, "massReductionBox").Text;
                TestSupport.Control<Button>(form, "runButton").PerformClick();
            });
            dlg.Dispose();
            state.RetrieveResultsByTags(app.result, job);
            state.HideAllResults();
            state.ShowResult(FrOptimizationResult.FR_TOPOPT_RESULT);

            // Both design bodies went to the solver with that fraction; the one result, named after
            // body index 0, holds their kept volume, and the first design block's stress at that fraction.
            Assert.Equal("0.8", shown);
            JToken[] bodies = JObject.Parse(File.ReadAllText(job.INPUT_JSON_FILE))["bodies"].ToArray();
            // The scenery cylinder at index 0 gets no optimality criteria.
            Assert.Null(bodies[0]["optimalityCriteria"]);
            Assert.Equal(new[] { 0.8, 0.8 }, bodies.Skip(1).Select(b => (double)b["optimalityCriteria"]["fraction"]));
            double f = (double)bodies[1]["optimalityCriteria"]["fraction"];
            // The 20.0 keeps the division in doubles: 500 × 100 / 120000 = 0.4167 N/mm², or
            // 416,667 Pa, and with f = 0.8 this grows to about 483,500 Pa.
            double stress = 500 * 100 / (100 * 60 * 20.0) * 1e6 / Math.Pow(f, 2.0 / 3);
            Assert.Equal(new[] { "TO_CYLINDER(1)" }, Shown(part));
            NXOpen.Facet.FacetedBody topo = part.FacetedBodies.ToArray().Single(b => b.Name == "TO_CYLINDER(1)");
            // The volume is the sum of both blocks, 120000 + 384000 = 504000 mm³, times 0.8,
            // giving 403200.
            AssertNear((100 * 60 * 20 + 120 * 80 * 40) * f, topo, "Volume");
            AssertNear(app.bodies["BLOCK(2)"].material.MASS_DENSITY * (100 * 60 * 20 + 120 * 80 * 40) * f * 1e-9, topo, "Mass");
            AssertNear(stress, topo, "Max Stress");

            // The saved state, read back, holds the same body indices as the run.
            state.Save(part);
            FrApp stored = TestSupport.Stored(part);
            // The body index maps must come back unchanged, or later results would land on the
            // wrong bodies.
            Assert.Equal(app.globalBodyIndex, stored.globalBodyIndex);
            Assert.Equal(app.globalBodyReverseIndex, stored.globalBodyReverseIndex);
        }

        [Fact]
        public void HelpFileBesideTheAddInNamesEveryMenuButton()
        {
            // The help PDF and the startup menu file are looked for beside the test assembly.
            string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            string help = File.ReadAllText(Path.Combine(dir, "Frustum TopOpt NX Help.pdf"));
            // Matches each "BUTTON name LABEL text" line; a trailing "..." and a CR are left out
            // of group 1, so "LABEL Part Symmetry..." yields "Part Symmetry".
            MatchCollection labels = Regex.Matches(File.ReadAllText(Path.Combine(dir, "startup", "lannolix.men")), @"^\s*BUTTON \S+\s+LABEL (.+?)(\.\.\.)?\r?$", RegexOptions.Multiline);
            Assert.Equal(12, labels.Count);
            // Each label must appear in the help text as "(label:".
            Assert.All(labels.Cast<Match>(), m => Assert.Contains("(" + m.Groups[1].Value + ":", help));
        }

        // Runs a result command that opens the legend; its title and top step, then OK.
        private static string Legend(string action)
        {
            string shown = null;
            TestSupport.Drive(() => TestSupport.Run(action), form =>
            {
                // The form title and the text of stepLabel10, the top legend step, then OK closes
                // the legend.
                shown = form.Text + ": " + TestSupport.Control<Label>(form, "stepLabel10").Text;
                TestSupport.Control<Button>(form, "okButton").PerformClick();
            });
            return shown;
        }

        private static string[] Shown(NXOpen.Part part)
        {
            // The names of faceted bodies that are not blanked, in the part's order.
            return part.FacetedBodies.ToArray().Where(b => !b.IsBlanked).Select(b => b.Name).ToArray();
        }

        // The part's design bodies, made through their callback, each with a 500 N load on its first
        // feature; then SetupOptimizationCB's steps after the licence check, up to the dialog it opens.
        private static UISetupOptimization Prepare(NXOpen.Part part, out FrJob job)
        {
            FrAppState state = Program.FrustumApp;
            FrApp app = state.Application;
            // Each design body's first feature node is included and given a 500 N load along -Z,
            // under the "Lift" case.
            foreach (FrDesignSpace body in app.Bodies.Where(b => !b.bSceneryBody))
            {
                app.CurrentBody = body.designSpaceName;
                FrFeatureNode loaded = app.FeatureHierarchy.nodeList.First();
                loaded.bInOptimization = true;
                loaded.feature.loadCases.Add("Lift", new FrLoadCase { name = "Lift", force = new FrForce { magnitude = 500, unitVector = new FrVector(0, 0, -1) } });
                app.LoadCases.Add("Lift");
            }

            state.Sync(part);
            foreach (FrDesignSpace body in app.Bodies.Where(b => !b.bSceneryBody))
            {
                app.CurrentBody = body.designSpaceName;
                // The colour is set and the mapper resynced for each design body in turn, as
                // CurrentBody moves.
                state.SetDesignSpaceColor(false);
                state.ObjectMapper.Synchronize(app, part);
            }
            var server = new SiemensNXServer(state.ObjectMapper);
            // The job folder is FrTemp beside the part, the folder the licence test checks is
            // absent.
            job = state.Job(new FileInfo(part.FullPath).DirectoryName + "\\FrTemp\\");
            // n counts over every body, scenery included, so mesh names follow body order:
            // model-0, model-1 and so on.
            int n = 0;
            foreach (FrDesignSpace body in app.Bodies)
            {
                app.CurrentBody = body.designSpaceName;
                body.meshPath = FrDesignSpace.DEFAULT_MODEL_NAME.Replace("model", "model-" + n++);
                // Tries limits 10000, 9000 and so on down to 2000, stopping at the first export
                // with at most 10000 triangles; if none fits, the 2000 export is kept.
                for (int limit = 10000; limit >= 2000; limit -= 1000)
                {
                    if (server.ExportSTL(job.INPUT_FOLDER + body.meshPath, state.DesignSpace, 0.003, server.calculateTriangleTol(state.DesignSpace, limit)) <= 10000)
                        break;
                }
            }
            // Assembly parts get the multi-body solver JSON; single parts are exported from
            // optimizationSetup alone.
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
            // The attribute is read as text and parsed in the invariant culture, so a comma
            // decimal separator cannot break it.
            double actual = double.Parse(body.GetUserAttributeAsString(title, NXOpen.NXObject.AttributeType.Real, 0), CultureInfo.InvariantCulture);
            // The tolerance is relative, 1e-6 of the expected value, so an expected value of 0
            // must match exactly.
            Assert.True(Math.Abs(actual - expected) <= 1e-6 * Math.Abs(expected), title + ": " + actual + " is not " + expected);
        }
    }
}

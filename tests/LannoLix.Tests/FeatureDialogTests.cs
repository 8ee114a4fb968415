/*
 * Drives the feature and load-case dialogs on sample parts. Each test runs a menu action and fills
 * named controls inside the callback given to Drive. It then presses a button and reads back the
 * state stored in the part, and in one test the exported solver spec. Values seen in the dialog
 * are captured into locals inside the callback, because the form is gone by the time the asserts
 * run.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LannoLix.Tests
{
    /// <summary>
    /// The feature and load case dialogs on the sample part, each through the callback its menu action calls.
    /// </summary>
    public class FeatureDialogTests
    {
        /// <summary>
        /// PerformClick runs the button's handlers just as a user's click would.
        /// </summary>
        private static void Click(Form form, string name)
        {
            TestSupport.Control<Button>(form, name).PerformClick();
        }

        [Fact]
        public void OptimizationFeaturesDialogWritesNodeSettingsAndOrder()
        {
            NXOpen.Part part = TestSupport.OpenDesigned();
            string moved = null;
            TestSupport.Drive(() => TestSupport.Run("Manage_Optimization_Features"), form =>
            {
                var list = TestSupport.Control<ListBox>(form, "featureList");
                // The item at index 1, once moved up, becomes order 0, as asserted below.
                list.SelectedIndex = 1;
                moved = (string)list.SelectedItem;
                TestSupport.Control<CheckBox>(form, "inOptimizationCheck").Checked = true;
                TestSupport.Control<ComboBox>(form, "spaceTypeBox").SelectedItem = "Keep In";
                TestSupport.Control<TextBox>(form, "offsetBox").Text = "2.5";
                TestSupport.Control<CheckBox>(form, "autoFallOffCheck").Checked = false;
                TestSupport.Control<TextBox>(form, "scaleBox").Text = "1.5";
                Click(form, "upButton");
                Click(form, "okButton");
            });

            // The node is looked up by the name captured while the dialog was open.
            FrFeatureNode node = TestSupport.Stored(part).FeatureHierarchy.featureMap[moved];
            Assert.Equal(0, node.order);
            Assert.True(node.bInOptimization);
            Assert.Equal(FrFeatureProperty.SpaceType.KEEP_IN, node.feature.geometry.spaceType);
            Assert.Equal(2.5, node.feature.geometry.offsetDistance);
            Assert.False(node.feature.geometry.falloff.bAuto);
            Assert.Equal(1.5, node.feature.geometry.falloff.scale);
        }

        [Fact]
        public void OptimizationFeaturesOfThePickedBodyOfferItsOwnInterfaceRegionsAfterReopening()
        {
            // A scenery cylinder listed first, then two design blocks; the reopened part has synchronized only the current body.
            NXOpen.Part part = TestSupport.OpenDesigned("bodies.part.json", 2, 1, 1);
            // The part is saved under a new name and reopened, so the dialog works on the reopened
            // copy.
            string copy = Path.Combine(Path.GetDirectoryName(part.FullPath), "reopened.part.json");
            part.SaveStandInPart(copy);
            NXOpen.Session.GetSession().Parts.OpenStandInPart(copy);
            string opened = null, picked = null;
            string[] regions = null;
            TestSupport.Drive(() => TestSupport.Run("Manage_Optimization_Features"), form =>
            {
                var body = TestSupport.Control<ComboBox>(form, "bodyBox");
                opened = (string)body.SelectedItem;
                // This picks whichever design block the dialog did not open on.
                picked = opened == "BLOCK(2)" ? "BLOCK(3)" : "BLOCK(2)";
                body.SelectedItem = picked;
                regions = TestSupport.Control<CheckedListBox>(form, "regionList").Items.Cast<string>().ToArray();
                Click(form, "cancelButton");
            });

            // The picked body's region list names the block the dialog opened on, but never the
            // picked body itself.
            Assert.Contains(opened, regions);
            Assert.DoesNotContain(picked, regions);
        }

        [Fact]
        public void LoadCaseDialogWritesLoadsThatReachTheSolverJson()
        {
            NXOpen.Part part = TestSupport.OpenDesigned();
            string feature = null;
            TestSupport.Drive(() => TestSupport.Run("Apply_Load_Cases"), form =>
            {
                feature = (string)TestSupport.Control<ComboBox>(form, "featureBox").SelectedItem;
                Click(form, "addButton");
                TestSupport.Control<TextBox>(form, "loadCaseNameBox").Text = "Lift";
                TestSupport.Control<ComboBox>(form, "loadTypeBox").SelectedItem = "Bearing Load";
                TestSupport.Control<TextBox>(form, "magnitudeBox").Text = "100";
                // The direction (0, 3, 4) has length 5, so its unit vector is (0, 0.6, 0.8). Times
                // the magnitude 100, that gives the forceBearing (0, 60, 80) checked in the spec.
                TestSupport.Control<TextBox>(form, "directionBox").Text = "0, 3, 4";
                // The spec is expected to carry π/4 for the 90 typed here.
                TestSupport.Control<TextBox>(form, "maxAngleBox").Text = "90";
                TestSupport.Control<ComboBox>(form, "constraintBox").SelectedItem = "Pin";
                // The axis (0, 0, 2) is expected in the spec as the unit axis (0, 0, 1).
                TestSupport.Control<TextBox>(form, "pinAxisBox").Text = "0, 0, 2";
                TestSupport.Control<TextBox>(form, "pinPointBox").Text = "1, 2, 3";
                TestSupport.Control<CheckBox>(form, "axialSlideCheck").Checked = true;
                TestSupport.Control<CheckBox>(form, "displacementCheck").Checked = true;
                TestSupport.Control<CheckBox>(form, "displacementVectorCheck").Checked = true;
                TestSupport.Control<TextBox>(form, "displacementVectorBox").Text = "0.1, 0.2, 0.3";
                Click(form, "okButton");
            });

            FrApp saved = TestSupport.Stored(part);
            FrFeature f = saved.FeatureHierarchy.featureMap[feature].feature;
            Assert.Contains("Lift", saved.LoadCases);
            Assert.Contains("Lift", saved.loadCases);
            // The feature's load cases carry the same names, in the same order, as the
            // application's list.
            Assert.Equal(saved.LoadCases, f.loadCases.Keys);
            Assert.Equal(new[] { 0, 0.6, 0.8 }, new[] { f.loadCases["Lift"].force.unitVector.x, f.loadCases["Lift"].force.unitVector.y, f.loadCases["Lift"].force.unitVector.z });

            // The solver spec as SetupOptimizationCB writes it, with the feature taking part.
            FrAppState state = Program.FrustumApp;
            FrApp app = state.Application;
            app.FeatureHierarchy.featureMap[feature].bInOptimization = true;
            string json = Path.Combine(Path.GetDirectoryName(part.FullPath), "model.spec.json");
            app.serializer.ExportAssemblySolverJson(json, new SiemensNXServer(state.ObjectMapper), app, true);
            // The shape is found by feature name among the first body's shapes.
            JToken shape = JObject.Parse(File.ReadAllText(json))["bodies"][0]["shapes"]["children"].First(c => (string)c["name"] == feature);
            // Load cases in the spec are read by their position in the application's load-case
            // list.
            JToken lift = shape["loadCases"][app.LoadCases.IndexOf("Lift")];
            Assert.Equal(new[] { 0.0, 60, 80 }, lift["forceBearing"].ToObject<double[]>());
            Assert.Equal(Math.PI / 4, (double)lift["maxAngle"], 9);
            Assert.Equal(new[] { 0.0, 0, 1 }, lift["pinnedAxis"].ToObject<double[]>());
            Assert.Equal(new[] { 1.0, 2, 3 }, lift["pinnedPointThrough"].ToObject<double[]>());
            Assert.True((bool)lift["pinnedAxialSlide"]);
            Assert.Equal(new[] { 0.1, 0.2, 0.3 }, lift["maximumDisplacementVector"].ToObject<double[]>());
        }

        [Fact]
        public void LoadCaseOfThePickedBodyTakesAConstraintWithoutDirection()
        {
            // A scenery cylinder listed first, then two design blocks; the dialog opens on the last.
            NXOpen.Part part = TestSupport.OpenDesigned("bodies.part.json", 2, 1, 1);
            string feature = null;
            TestSupport.Drive(() => TestSupport.Run("Apply_Load_Cases"), form =>
            {
                // The body is switched before the feature is read, so the feature belongs to
                // BLOCK(2).
                TestSupport.Control<ComboBox>(form, "bodyBox").SelectedItem = "BLOCK(2)";
                feature = (string)TestSupport.Control<ComboBox>(form, "featureBox").SelectedItem;
                Click(form, "addButton");
                // A new load case starts with no direction, yet OK still closes the dialog once a
                // pin constraint is set.
                Assert.Equal(string.Empty, TestSupport.Control<TextBox>(form, "directionBox").Text);
                TestSupport.Control<ComboBox>(form, "constraintBox").SelectedItem = "Pin";
                TestSupport.Control<TextBox>(form, "pinAxisBox").Text = "0, 0, 1";
                TestSupport.Control<TextBox>(form, "pinPointBox").Text = "1, 2, 3";
                Click(form, "okButton");
                Assert.Equal(DialogResult.OK, form.DialogResult);
            });

            FrApp saved = TestSupport.Stored(part);
            FrFeature f = saved.bodyFeatures["BLOCK(2)"].featureMap[feature].feature;
            Assert.Equal(FrConstraint.ConstraintType.Pin, f.eConstraintType);
            // With no direction entered, the force keeps no unit vector.
            Assert.Null(f.loadCases["Load Case 1"].force.unitVector);
            // The other design block's features stay without constraints.
            Assert.All(saved.bodyFeatures["BLOCK(3)"].nodeList, n => Assert.Equal(FrConstraint.ConstraintType.None, n.feature.eConstraintType));
        }

        [Fact]
        public void LoadCaseWithoutNameIsRefusedAndNothingChanges()
        {
            NXOpen.Part part = TestSupport.OpenDesigned();
            // A snapshot taken before the dialog opens is compared with the state afterwards.
            FrApp before = TestSupport.Stored(part);
            bool bStayedOpen = false;
            string printed = TestSupport.Drive(() => TestSupport.Run("Apply_Load_Cases"), form =>
            {
                Click(form, "addButton");
                // A name of only whitespace counts as no name.
                TestSupport.Control<TextBox>(form, "loadCaseNameBox").Text = " ";
                Click(form, "okButton");
                // A DialogResult of None shows that OK did not close the form.
                bStayedOpen = form.DialogResult == DialogResult.None;
                // Cancel closes the form, which lets Drive return what was printed.
                Click(form, "cancelButton");
            });

            Assert.True(bStayedOpen);
            Assert.Contains("Load Cases: A load case needs a name.", printed);
            FrApp after = TestSupport.Stored(part);
            Assert.Equal(before.LoadCases, after.LoadCases);
            // Every feature keeps exactly the load-case names it had before.
            Assert.All(after.FeatureHierarchy.nodeList, n => Assert.Equal(before.LoadCases, n.feature.loadCases.Keys));
        }
    }
}

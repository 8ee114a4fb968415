/*
 * Each test opens a sample part and runs a menu action through TestSupport.Run. TestSupport.Drive
 * hands the dialog that action opens to a callback, which fills in controls found by name and
 * presses buttons as a user would. After the dialog closes, TestSupport.Stored reads back the
 * state saved in the part, and the asserts check it. The tests cover choosing design and scenery
 * bodies and the connections between them, the order of the manufacturing filters and editing
 * constraints per body, a symmetry plane, and global acceleration and temperature, including the
 * refusal of a zero direction.
 */
using System.Linq;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using Xunit;

namespace LannoLix.Tests
{
    /// <summary>
    /// The model setup dialogs on the sample part, each through the callback its menu action calls.
    /// </summary>
    public class ModelSetupDialogTests
    {
        /// <summary>
        /// Looks the control up as a plain Control, so this one helper sets the text of any named
        /// control, whether it holds a vector or a single number.
        /// </summary>
        private static void Set(Form f, string name, string text)
        {
            TestSupport.Control<Control>(f, name).Text = text;
        }

        /// <summary>
        /// PerformClick raises the button's Click event, so the dialog's own OK or Up handler runs,
        /// including its input checks.
        /// </summary>
        private static void Click(Form f, string name)
        {
            TestSupport.Control<Button>(f, name).PerformClick();
        }

        [Fact]
        public void SelectDesignSpaceStoresBodiesAndConnections()
        {
            // The copied face lies on the block; the cylinder stands apart from both.
            NXOpen.Part part = TestSupport.OpenPart("sample.part.json");
            // Feature ids in part.Bodies order; the test takes the dialog row "bodyBox" + i to be
            // the row for body i, and IndexOf finds each body's row whatever order the file lists
            // them in.
            string[] ids = part.Bodies.Cast<NXOpen.Body>().Select(SiemensNXObjectMapper.GetFrustumFeatureId).ToArray();
            TestSupport.Drive(() => TestSupport.Run("Select_Optimization_Bodies"), f =>
            {
                // Index 1 and index 2 lead to different stored kinds: the asserts below show index
                // 1 leaves bSceneryBody false and index 2 sets it true.
                TestSupport.Control<ComboBox>(f, "bodyBox" + System.Array.IndexOf(ids, "BLOCK(1)")).SelectedIndex = 1;
                TestSupport.Control<ComboBox>(f, "bodyBox" + System.Array.IndexOf(ids, "CYLINDER(2)")).SelectedIndex = 1;
                TestSupport.Control<ComboBox>(f, "bodyBox" + System.Array.IndexOf(ids, "COPY_FACE(10)")).SelectedIndex = 2;
                Click(f, "okButton");
            });

            FrApp stored = TestSupport.Stored(part);
            // Mapping over a fixed list of ids keeps the expected order independent of the
            // dictionary's enumeration order.
            Assert.Equal(new[] { false, false, true }, new[] { "BLOCK(1)", "CYLINDER(2)", "COPY_FACE(10)" }.Select(id => stored.bodies[id].bSceneryBody));
            Assert.Equal(3, stored.bodies.Count);
            // Only the block and the copied face touch, so exactly one connection is stored, named
            // "first:second"; the cylinder gets none.
            Assert.Equal(new[] { "BLOCK(1):COPY_FACE(10)" }, stored.connectionList);
            // The connection is also entered as a key in the block's own feature map.
            Assert.Contains("BLOCK(1):COPY_FACE(10)", stored.bodyFeatures["BLOCK(1)"].featureMap.Keys);
        }

        [Fact]
        public void SelectDesignSpaceConnectsTouchingComponentBodies()
        {
            NXOpen.Part part = TestSupport.OpenPart("assembly.part.json");
            TestSupport.Drive(() => TestSupport.Run("Select_Optimization_Bodies"), f =>
            {
                // The assembly part's two bodies are rows 0 and 1, and both are set to index 1.
                TestSupport.Control<ComboBox>(f, "bodyBox0").SelectedIndex = 1;
                TestSupport.Control<ComboBox>(f, "bodyBox1").SelectedIndex = 1;
                Click(f, "okButton");
            });

            FrApp stored = TestSupport.Stored(part);
            // The two touching component blocks get one connection, even though they come from an
            // assembly.
            Assert.Equal(new[] { "BLOCK(1):BLOCK(2)" }, stored.connectionList);
            Assert.All(stored.bodies.Values, ds => Assert.True(ds.isComponent));
            // Here the connection key is found in BLOCK(2)'s feature map.
            Assert.Contains("BLOCK(1):BLOCK(2)", stored.bodyFeatures["BLOCK(2)"].featureMap.Keys);
        }

        [Fact]
        public void ManufacturingConstraintsStoresFiltersInOrder()
        {
            NXOpen.Part part = TestSupport.OpenDesigned();
            TestSupport.Drive(() => TestSupport.Run("Manage_Design_Constraints"), f =>
            {
                TestSupport.Control<CheckBox>(f, "extrudeBox").Checked = true;
                // The z component is 2 here, but a unit vector with z = 1 is stored, so the typed
                // vector is normalised.
                Set(f, "extrudeVectorBox", "0, 0, 2");
                TestSupport.Control<CheckBox>(f, "selfSupportBox").Checked = true;
                Set(f, "buildDirectionBox", "0, 1, 0");
                TestSupport.Control<CheckBox>(f, "draftBox").Checked = true;
                // The draft face list is filled for the chosen draft type, so the type is set
                // before the face is picked.
                TestSupport.Control<ComboBox>(f, "draftTypeBox").SelectedItem = "Surface";
                TestSupport.Control<ComboBox>(f, "draftFaceBox").SelectedIndex = 1;
                Set(f, "draftAngleBox", "3");
                Set(f, "draftDirectionBox", "0, 0, -1");
                // With Draft selected, Up moves it one place ahead of Self-Supporting, which gives
                // the order asserted below.
                TestSupport.Control<ListBox>(f, "filterList").SelectedItem = "Draft";
                Click(f, "upButton");
                Click(f, "okButton");
            });

            FrManufacturingConstraints mc = TestSupport.Stored(part).ManufacturingConstraints;
            Assert.Equal(new[] { "Extrude Along a Vector", "Draft", "Self-Supporting" }, mc.filterSequence);
            Assert.Equal(1.0, mc.extrudeVector.z);
            // A datum axis is created in the part and found again by the name stored with the
            // extrude vector.
            Assert.IsAssignableFrom<NXOpen.DatumAxis>(SiemensNXObjectMapper.FindDatum(mc.extrudeVectorName));
            // No overhang angle was typed in, so 45 is the value the dialog stores on its own when
            // self-support is enabled.
            Assert.Equal(45.0, mc.minOverhangAngle);
            Assert.Equal("Surface", mc.draftType);
            // The draft face is stored as a feature name that must still resolve to a face of the
            // part.
            Assert.NotNull(SiemensNXObjectMapper.FindFace(mc.draftFaceFeatureName));
            Assert.Equal(-1.0, mc.draftDrawDirection.z);
        }

        [Fact]
        public void ManufacturingConstraintsEditTheBodyPickedInTheBodyRow()
        {
            // A scenery cylinder listed first, then two design blocks; the dialog opens on the last.
            NXOpen.Part part = TestSupport.OpenDesigned("bodies.part.json", 2, 1, 1);
            // Drive returns the text the action printed while the dialog was open.
            string printed = TestSupport.Drive(() => TestSupport.Run("Manage_Design_Constraints"), f =>
            {
                var body = TestSupport.Control<ComboBox>(f, "bodyBox");
                Assert.Equal("BLOCK(3)", body.SelectedItem);
                TestSupport.Control<CheckBox>(f, "extrudeBox").Checked = true;
                // "0, 0" has only two components, so it is not a valid direction.
                Set(f, "extrudeVectorBox", "0, 0");
                // Changing the body first applies the shown values to BLOCK(3); that fails on the
                // bad vector, a message is printed and the selection springs back.
                body.SelectedItem = "BLOCK(2)";
                Assert.Equal("BLOCK(3)", body.SelectedItem);
                // With a valid vector, the switch applies extrude to BLOCK(3) and then loads
                // BLOCK(2)'s own values, which have extrude off.
                Set(f, "extrudeVectorBox", "0, 0, 1");
                body.SelectedItem = "BLOCK(2)";
                Assert.False(TestSupport.Control<CheckBox>(f, "extrudeBox").Checked);
                TestSupport.Control<CheckBox>(f, "voidFillBox").Checked = true;
                Click(f, "okButton");
            });

            // Picking a body applied the shown values to the one before; OK applied to the picked one.
            Assert.Contains("Manufacturing Constraints: Extrude direction is not valid.", printed);
            FrApp stored = TestSupport.Stored(part);
            Assert.Equal(new[] { false, true }, new[] { stored.bodyManufacturingConstraints["BLOCK(2)"].bExtrude, stored.bodyManufacturingConstraints["BLOCK(2)"].bEnableVoidFill });
            Assert.Equal(new[] { true, false }, new[] { stored.bodyManufacturingConstraints["BLOCK(3)"].bExtrude, stored.bodyManufacturingConstraints["BLOCK(3)"].bEnableVoidFill });
            // The scenery cylinder still has an entry, and no body's values reach it.
            Assert.False(stored.bodyManufacturingConstraints["CYLINDER(1)"].bEnableVoidFill);
        }

        [Fact]
        public void PartSymmetryAddsPlaneAndFilter()
        {
            NXOpen.Part part = TestSupport.OpenDesigned();
            TestSupport.Drive(() => TestSupport.Run("Part_Symmetry"), f =>
            {
                // A normal of (0, 3, 0) is stored as (0, 1, 0); the point is kept as typed, so
                // origin y is 2.5.
                Set(f, "normalBox", "0, 3, 0");
                Set(f, "pointBox", "1, 2.5, 3");
                Click(f, "okButton");
            });

            FrApp stored = TestSupport.Stored(part);
            FrSymmetry sym = stored.DesignSpace.symmetry.Single();
            Assert.Equal(new[] { 0.0, 1.0, 0.0, 2.5 }, new[] { sym.normal.x, sym.normal.y, sym.normal.z, sym.origin.y });
            // The datum plane made in the part has the same unit normal, compared to 12 decimal
            // places.
            Assert.Equal(1.0, ((NXOpen.DatumPlane)SiemensNXObjectMapper.FindDatum(sym.symmetryName)).Normal.Y, 12);
            // The new plane's filter is appended after any filters already in the sequence.
            Assert.Equal("Planar Symmetry:1", stored.ManufacturingConstraints.filterSequence.Last());
        }

        [Fact]
        public void GlobalLoadsStoresAccelerationAndTemperature()
        {
            NXOpen.Part part = TestSupport.OpenDesigned();
            TestSupport.Drive(() => TestSupport.Run("Apply_Acceleration"), f =>
            {
                TestSupport.Control<CheckBox>(f, "accelerationBox").Checked = true;
                Set(f, "magnitudeBox", "9.81");
                // Only the direction is normalised: (0, 0, -4) becomes (0, 0, -1), while the
                // magnitude 9.81 is stored as typed.
                Set(f, "directionBox", "0, 0, -4");
                TestSupport.Control<CheckBox>(f, "globalTempBox").Checked = true;
                Set(f, "temperatureBox", "120.5");
                Click(f, "okButton");
            });

            FrApp stored = TestSupport.Stored(part);
            Assert.True(stored.bUseAcceleration && stored.bUseGlobalTemp);
            Assert.Equal(new[] { 9.81, 0.0, 0.0, -1.0, 120.5 }, new[] { stored.acceleration.magnitude, stored.acceleration.unitVector.x, stored.acceleration.unitVector.y, stored.acceleration.unitVector.z, stored.temperature });
            Assert.IsAssignableFrom<NXOpen.DatumAxis>(SiemensNXObjectMapper.FindDatum(stored.acceleration.name));
        }

        [Fact]
        public void GlobalLoadsRefusesZeroDirection()
        {
            NXOpen.Part part = TestSupport.OpenDesigned();
            // The datum count is taken before the dialog runs, so the test can show the refused OK
            // created no datum axis.
            int datums = part.Datums.Cast<object>().Count();
            // Starts as OK so that the assert can only pass if the OK click really left
            // DialogResult at None.
            DialogResult afterOk = DialogResult.OK;
            string printed = TestSupport.Drive(() => TestSupport.Run("Apply_Acceleration"), f =>
            {
                TestSupport.Control<CheckBox>(f, "accelerationBox").Checked = true;
                Set(f, "magnitudeBox", "9.81");
                Set(f, "directionBox", "0, 0, 0");
                // On a zero direction the OK handler prints an error and leaves DialogResult at
                // None, so the form stays open; Cancel then closes it.
                Click(f, "okButton");
                afterOk = f.DialogResult;
                Click(f, "cancelButton");
            });

            Assert.Equal(DialogResult.None, afterOk);
            Assert.Contains("Acceleration: Direction cannot be a zero direction.", printed);
            FrApp stored = TestSupport.Stored(part);
            // Nothing was stored: acceleration stays off, its unit vector stays null and the
            // part's datum count is unchanged.
            Assert.False(stored.bUseAcceleration);
            Assert.Null(stored.acceleration.unitVector);
            Assert.Equal(datums, part.Datums.Cast<object>().Count());
        }
    }
}

/*
 * The add-in's model code is exercised here without any dialogs. Design makes bodies into design
 * spaces and saves the state, and each test then checks one area against the sample parts. Those
 * areas are the mapping of each feature kind to geometry properties, and how a deleted feature is
 * dropped and the rest renumbered. They also include the state's round trip through a saved and
 * reopened part, the assembly solver JSON, and STL triangle counts and inch-to-millimetre scaling.
 * The last is material extraction with unit conversion and temperature interpolation.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using LannoLix.Core.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LannoLix.Tests
{
    /// <summary>
    /// The add-in's own model code on stand-in parts: mapping, stored state, solver JSON, STL and
    /// materials.
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// Makes the named bodies design spaces the way the body dialog leaves them, then maps and
        /// saves them as DesignSpaceCB does.
        /// </summary>
        internal static FrAppState Design(NXOpen.Part part, params string[] bodies)
        {
            // A new state synced with the part, so its stored values are read before any body is
            // changed.
            var state = new FrAppState();
            state.Sync(part);
            foreach (string body in bodies)
            {
                // Tags the body with its feature id, which later lookups by body name depend on.
                SiemensNXObjectMapper.SetFrustumFeatureId(part.Bodies.FindObject(body));
                // Both are reassigned for each body, so after the loop they hold the last body's
                // design space and a fresh mapper.
                state.Application.DesignSpace = new FrDesignSpace { designSpaceName = body };
                state.ObjectMapper = new SiemensNXObjectMapper();
            }
            // A second pass runs only after every body is tagged; CurrentBody picks whose feature
            // hierarchy Synchronize fills.
            foreach (string body in bodies)
            {
                state.Application.CurrentBody = body;
                state.ObjectMapper.Synchronize(state.Application, part);
            }
            // Writes the state into the part, where a later Sync or TestSupport.Stored reads it
            // back.
            state.Save(part);
            return state;
        }

        [Fact]
        public void SynchronizeMapsEachFeatureKindAndDropsOutdatedOnes()
        {
            var part = TestSupport.OpenPart("sample.part.json");
            FrAppState state = Design(part, "BLOCK(1)");
            Dictionary<string, FrFeatureNode> map = state.Application.FeatureHierarchy.featureMap;

            // Each feature kind maps to its own property type: cylinder to bar, sphere to ball,
            // simple hole to hole, counterbored and countersunk holes to bolt, and a copied face
            // to a non-manifold mesh.
            var bar = (FrBarProperty)map["CYLINDER(2)"].feature.geometry;
            // The leading 150.0 makes the whole array double, so the int literals after it compare
            // as doubles.
            Assert.Equal(new[] { 150.0, 30, 20, 20, 40 }, new[] { bar.position.x, bar.position.y, bar.position.z, bar.diameter, bar.length });
            var ball = (FrBallProperty)map["SPHERE(3)"].feature.geometry;
            Assert.Equal(new[] { -40.0, 30, 10, 20 }, new[] { ball.position.x, ball.position.y, ball.position.z, ball.diameter });
            var hole = (FrHoleProperty)map["SIMPLE HOLE(5)"].feature.geometry;
            Assert.Equal(new[] { 8.0, 15, 12.5 }, new[] { hole.holeDiameter, hole.depth, hole.position.z });
            var cbore = (FrBoltProperty)map["CBORE_HOLE(7)"].feature.geometry;
            Assert.Equal(new[] { 11.0, 6, 4, 11 }, new[] { cbore.headDiameter, cbore.holeDiameter, cbore.headClearance, cbore.thickness });
            var csunk = (FrBoltProperty)map["CSUNK_HOLE(9)"].feature.geometry;
            Assert.True(csunk.bCounterSunk);
            Assert.Equal(new[] { 45.0, 12, 15 }, new[] { csunk.counterSinkAngle, csunk.collarDiameter, csunk.thickness });
            Assert.Equal(FrMeshProperty.MeshType.eNON_MANIFOLD, ((FrMeshProperty)map["COPY_FACE(10)"].feature.geometry).eMeshType);
            // Every mapped feature is a keep-out space.
            Assert.All(map.Values, n => Assert.Equal(FrFeatureProperty.SpaceType.KEEP_OUT, n.feature.geometry.spaceType));
            // The design body itself is left out of its own feature map.
            Assert.DoesNotContain("BLOCK(1)", map.Keys);

            // the hole's axis points down: its axis and angle turn Z onto -Z; the bar stands on Z
            // and the counterbored bolt's head points up, so neither is turned
            var dict = map["SIMPLE HOLE(5)"].feature.ToDictionary(FrFeatureProperty.Units.MM);
            Assert.Equal(180.0, (double)dict["rotationAngle"], 6);
            Assert.Equal(0.0, (double)map["CYLINDER(2)"].feature.ToDictionary(FrFeatureProperty.Units.MM)["rotationAngle"], 6);
            Assert.Equal(0.0, (double)map["CBORE_HOLE(7)"].feature.ToDictionary(FrFeatureProperty.Units.MM)["rotationAngle"], 6);

            // The sphere feature is deleted from the part and the update is run, so the resync
            // below sees it gone.
            NXOpen.Session.GetSession().UpdateManager.AddToDeleteList(part.Features.FindObject("SPHERE(3)"));
            NXOpen.Session.GetSession().UpdateManager.DoUpdate(NXOpen.Session.GetSession().SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "Delete"));
            // Synchronize removes a feature that no longer exists from both the map and the node
            // list.
            state.ObjectMapper.Synchronize(state.Application, part);
            Assert.DoesNotContain("SPHERE(3)", state.Application.FeatureHierarchy.featureMap.Keys);
            Assert.DoesNotContain(state.Application.FeatureHierarchy.nodeList, n => n.name == "SPHERE(3)");
            // The remaining nodes are numbered 0 to 4 with no gap where the sphere was.
            Assert.Equal(Enumerable.Range(0, 5), state.Application.FeatureHierarchy.nodeList.Select(n => n.order));
        }

        [Fact]
        public void StateSavedInThePartIsReadBackByAFreshSync()
        {
            var part = TestSupport.OpenPart("sample.part.json");
            FrAppState state = Design(part, "BLOCK(1)");
            // These changes live only in memory until Save writes them into the part.
            state.Application.FeatureHierarchy.featureMap["CYLINDER(2)"].bInOptimization = true;
            state.Application.temperature = 120;
            state.Save(part);
            // Writes the part file to disk, so reopening by path reads the saved state rather than
            // the object in memory.
            part.SaveStandInPart();

            var reopened = NXOpen.Session.GetSession().Parts.OpenStandInPart(part.FullPath);
            var fresh = new FrAppState();
            fresh.Sync(reopened);
            Assert.Equal("BLOCK(1)", fresh.Application.DesignSpace.designSpaceName);
            Assert.Equal(120, fresh.Application.temperature);
            Assert.True(fresh.Application.FeatureHierarchy.featureMap["CYLINDER(2)"].bInOptimization);
            // Nothing added load cases, so the single default case comes back.
            Assert.Equal(new[] { "Load Case 1" }, fresh.Application.LoadCases);
            Assert.IsType<FrBarProperty>(fresh.Application.FeatureHierarchy.featureMap["CYLINDER(2)"].feature.geometry);
            // The density comes from the body's material, in kg/m³.
            Assert.Equal(7850, fresh.Application.DesignSpace.material.MASS_DENSITY, 6);
        }

        [Fact]
        public void AssemblySolverJsonCarriesSymmetryFiltersLoadsAndConnections()
        {
            var part = TestSupport.OpenPart("assembly.part.json");
            FrAppState state = Design(part, "BLOCK(1)", "BLOCK(2)");
            // Reloads the state Design saved, so the edits below start from what is stored in the
            // part.
            state.Sync(part);
            FrApp app = state.Application;
            app.connectionList.Add("BLOCK(1):BLOCK(2)");
            // Selects BLOCK(1), so DesignSpace and ManufacturingConstraints below refer to that
            // body.
            app.CurrentBody = "BLOCK(1)";
            app.DesignSpace.symmetry.Add(new FrSymmetry(new FrVector(0, 1, 0), new FrVector(0, 1, 0)));
            app.ManufacturingConstraints.filterSequence.AddRange(new[] { "Planar Symmetry:1", "Material Spreading" });
            app.ManufacturingConstraints.materialSpreading = 50;
            // Resyncs after the symmetry and filter edits, before the hole is flagged and loaded.
            state.ObjectMapper.Synchronize(app, part);
            app.FeatureHierarchy.featureMap["SIMPLE HOLE(4)"].bInOptimization = true;
            FrFeature hole = app.FeatureHierarchy.featureMap["SIMPLE HOLE(4)"].feature;
            hole.loadCases["Load Case 1"] = new FrLoadCase { name = "Load Case 1", force = new FrForce { magnitude = 100, unitVector = new FrVector(0, 0, -1) } };

            string json = Path.Combine(Path.GetDirectoryName(part.FullPath), "model.spec.json");
            app.serializer.ExportAssemblySolverJson(json, new SiemensNXServer(state.ObjectMapper), app, true);
            JObject spec = JObject.Parse(File.ReadAllText(json));

            // globalBodyReverseIndex gives a body's position in the "bodies" array of the spec.
            JToken body = spec["bodies"][app.globalBodyReverseIndex["BLOCK(1)"]];
            Assert.Equal(2698.79, (double)body["material"]["density"], 2);
            JToken[] filters = body["filterStack"].ToArray();
            Assert.Equal("symmetry", (string)filters[0]["type"]);
            // The part is in inches: the plane origin y of 1 is written as 1 × 25.4 = 25.4 mm.
            Assert.Equal(new[] { 0, 25.4, 0 }, filters[0]["planePointThrough"].ToObject<double[]>());
            // The materialSpreading of 50 set above appears in the second filter as a
            // spreadingFactor of 0.35.
            Assert.Equal(0.35, (double)filters[1]["spreadingFactor"], 9);
            JToken loaded = body["shapes"]["children"].First(c => (string)c["name"] == "SIMPLE HOLE(4)");
            // The force is written as magnitude times unit vector: 100 × (0, 0, -1) = (0, 0,
            // -100).
            Assert.Equal(new[] { 0.0, 0, -100 }, loaded["loadCases"][0]["force"].ToObject<double[]>());
            // The hole diameter is also rescaled from inches, so 0.25 becomes 6.35 mm.
            Assert.Equal(0.25 * 25.4, (double)loaded["diameter"], 9);
            Assert.Equal(new[] { "arc", "auto" }, loaded["blending"].ToObject<string[]>());

            JToken connection = spec["connections"].Single();
            Assert.Equal("BLOCK(1):BLOCK(2)", (string)connection["name"]);
            // The connection refers to its second body by that body's index in the spec.
            Assert.Equal(app.globalBodyReverseIndex["BLOCK(2)"], (int)connection["bodyIndexB"]);
        }

        [Fact]
        public void StlExportCountsTrianglesAndRescalesInchesToMillimetres()
        {
            var part = TestSupport.OpenPart("sample.part.json");
            var server = new SiemensNXServer(new SiemensNXObjectMapper());
            string stl = Path.Combine(Path.GetDirectoryName(part.FullPath), "block.stl");
            // ExportSTL returns the number of triangles written; the block gives 12, two per face,
            // and reading the file back gives the same count.
            Assert.Equal(12, server.ExportSTL(stl, part.Bodies.FindObject("BLOCK(1)"), 0.003, 0.01));
            Assert.Equal(12, server.STLTriangleCount(stl));

            var inchPart = TestSupport.OpenPart("assembly.part.json");
            string post = Path.Combine(Path.GetDirectoryName(inchPart.FullPath), "post.stl");
            NXOpen.Body postBody = inchPart.Bodies.FindObject("BLOCK(2)");
            // The body is tagged first, as Design does, before it is exported.
            SiemensNXObjectMapper.SetFrustumFeatureId(postBody);
            server.ExportSTL(post, postBody, 0.003, 0.01);
            // Empty arrays passed by ref, which ReadBinarySTLFile replaces with the file's vertex
            // data.
            double[] coords = new double[0];
            int[] indices = new int[0];
            server.ReadBinarySTLFile(post, ref coords, ref indices);
            // The coordinates are flat x, y, z triples, so i % 3 == 0 picks x and i % 3 == 2 picks
            // z; the inch sizes 6 and 3 come out as 152.4 and 76.2 mm.
            Assert.Equal(6 * 25.4, coords.Where((c, i) => i % 3 == 0).Max(), 3);
            Assert.Equal(3 * 25.4, coords.Where((c, i) => i % 3 == 2).Max(), 3);
        }

        [Fact]
        public void ExtractMaterialConvertsUnitsAndInterpolatesTheTemperatureTable()
        {
            var part = TestSupport.OpenPart("sample.part.json");
            FrApp app = Design(part, "BLOCK(1)").Application;
            FrMaterial steel = SiemensNXObjectMapper.ExtractMaterial(app.DesignSpace, app);
            // Rounding to 9 significant digits removes the floating-point noise left by the unit
            // conversion.
            Assert.Equal(new[] { 7850, 200e9, 250e6 }, new[] { steel.MASS_DENSITY, steel.MODULUS_OF_ELASTICITY, steel.YIELD_STRESS }.Select(v => v.RoundSignificant(9)));
            Assert.True(steel.bHasTemperatureData);

            // The temperature table is used only when the global temperature is on; at 60 the
            // modulus is interpolated to 197.5e9.
            app.bUseGlobalTemp = true;
            app.temperature = 60;
            Assert.Equal(197.5e9, SiemensNXObjectMapper.ExtractMaterial(app.DesignSpace, app).MODULUS_OF_ELASTICITY, 0);
            // At 300 the modulus comes back as 200e9.
            app.temperature = 300;
            Assert.Equal(200e9, SiemensNXObjectMapper.ExtractMaterial(app.DesignSpace, app).MODULUS_OF_ELASTICITY, 0);

            var inchPart = TestSupport.OpenPart("assembly.part.json");
            FrApp inchApp = Design(inchPart, "BLOCK(1)").Application;
            FrMaterial aluminium = SiemensNXObjectMapper.ExtractMaterial(inchApp.DesignSpace, inchApp);
            // The inch part's aluminium is converted to SI units, giving 2698.79 kg/m³.
            Assert.Equal(2698.79, aluminium.MASS_DENSITY, 2);
            Assert.Equal(68.9476e9, aluminium.MODULUS_OF_ELASTICITY.RoundSignificant(6));
            Assert.False(aluminium.bHasTemperatureData);
        }
    }
}

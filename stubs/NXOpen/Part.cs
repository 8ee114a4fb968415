// Stand-in for the CAD system's API: the part, an in-memory model read from and written back to the
// stand-in's own part file, and its collections.
//
// Part file (JSON; lengths in the part's units, material values in its base units):
// {
//   "units": "mm" | "inch",
//   "materials": [ { "name": "Steel", "type": "Isotropic" | "Orthotropic",
//       "properties": { "MassDensity": 7.85e-6, "YoungsModulus": 2.0e8, "PoissonsRatio": 0.29, "Yield": 2.5e5, ... },
//       "tables": { "YoungsModulus": { "temperature": [20, 200], "values": [2.0e8, 1.85e8] } } } ],
//   "features": [ in model order; "id" is the number in the journal identifier
//     { "type": "BLOCK", "origin": [x, y, z], "size": [length, width, height], "xDirection": [..], "yDirection": [..] },
//     { "type": "CYLINDER", "origin": [..], "direction": [..], "diameter": d, "height": h },
//     { "type": "SPHERE", "center": [..], "diameter": d },
//     { "type": "HOLE PACKAGE", "target": "BLOCK(1)", "holeType": "SIMPLE HOLE" | "CBORE_HOLE" | "CSUNK_HOLE",
//       "location": [..], "direction": [..], "diameter": d, "depth": h (from the location),
//       "cboreDiameter": .., "cboreDepth": .., "csinkDiameter": .., "csinkAngle": .. },  (its hole feature gets id + 1)
//     { "type": "COPY_FACE", "faces": [ ["BLOCK(1)", 1], .. ] }  (feature journal identifier, face index)
//     each with optional "suppressed", the feature's state, "body" (state of the body it makes), "hole" (state of
//     a package's hole feature) and "faceStates": { "face index": state } ],
//   "facetedBodies": [ { "id": n, "triangles": [x1, y1, z1, x2, y2, z2, x3, y3, z3, ..], + state } ],
//   "datums": [ { "type": "DATUM_AXIS", "id": n, "origin": [..], "direction": [..], + state },
//               { "type": "DATUM_PLANE", "id": n, "origin": [..], "orientation": [Xx, Xy, Xz, Yx, .., Zz], + state } ],
//   "udos": [ { "class": "LannoLix_UDO", "strings": [..] } ],
//   "components": [ { "name": "BRACKET", "bodies": ["BLOCK(1)"] } ]  (makes an assembly; each body gets an occurrence)
// }
// state: "name", "attributes": [ { "title", "type": "String" | "Real", "value", "unit", "category" } ], "color",
//   "translucency", "blanked"; on reading also "material" (sets the body's material attribute).
// Block faces: 0 bottom, 1 top, 2 front (-y), 3 back, 4 left (-x), 5 right; cylinder: side, bottom, top.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NXOpen.Facet;
using NXOpen.Features;

namespace NXOpen
{
    public class BasePart : NXObject
    {
        public enum Units { Inches, Millimeters }
        public Units PartUnits { get; internal set; }
        public string FullPath { get; internal set; }
    }

    public class Part : BasePart
    {
        static readonly string[] stateKeys = { "id", "name", "attributes", "color", "translucency", "blanked", "material", "body", "hole", "faceStates" };
        int next = 1;
        JToken materials = new JArray();
        internal readonly List<Body> occurrences = new List<Body>();

        internal Part()
        {
            Features = new FeatureCollection { part = this };
            Datums = new DatumCollection { part = this };
            FacetedBodies = new FacetedBodyCollection { part = this };
        }

        public BodyCollection Bodies { get; } = new BodyCollection();
        public FacetedBodyCollection FacetedBodies { get; }
        public FeatureCollection Features { get; }
        public DatumCollection Datums { get; }
        public UnitCollection UnitCollection { get; private set; }
        public MaterialManager MaterialManager { get; } = new MaterialManager();
        public Assemblies.ComponentAssembly ComponentAssembly { get; } = new Assemblies.ComponentAssembly();
        public UserDefinedObjects.UserDefinedObjectManager UserDefinedObjectManager { get; } = new UserDefinedObjects.UserDefinedObjectManager();
        public WCS WCS { get; } = new WCS();
        public ColorCollection Colors { get; } = new ColorCollection();
        public ImportManager ImportManager => new ImportManager(this);
        public NXMatrixCollection NXMatrices { get; } = new NXMatrixCollection();
        public ViewCollection ModelingViews => Views;
        public ViewCollection Views { get; } = new ViewCollection();
        public PartPreferences Preferences { get; } = new PartPreferences();
        public ScRuleFactory ScRuleFactory { get; } = new ScRuleFactory();
        public ScalarCollection Scalars { get; } = new ScalarCollection();
        public PointCollection Points { get; } = new PointCollection();
        public DirectionCollection Directions { get; } = new DirectionCollection();
        public AxisCollection Axes { get; } = new AxisCollection();
        public ExpressionCollection Expressions { get; } = new ExpressionCollection();
        public PropertiesManager PropertiesManager { get; } = new PropertiesManager();

        /// <summary>
        /// The group argument is ignored here; the group acted on comes only from
        /// GroupInAction.Value, whereas NX Open builds the builder for the given group.
        /// </summary>
        public GroupBuilder CreateGatewayGroupBuilder(Group group) => new GroupBuilder();

        internal int NextNumber() => next++;

        internal Feature AddFeature(JObject spec, int number)
        {
            string type = (string)spec["type"];
            Feature f = type == "BLOCK" ? new Block() : type == "CYLINDER" ? new Cylinder() : type == "SPHERE" ? new Sphere() :
                type == "HOLE PACKAGE" ? new HolePackage() : type == "COPY_FACE" ? (Feature)new CopyFace() : throw new NXException("Unknown feature type " + type);
            f.spec = spec;
            f.number = number;
            f.part = this;
            Features.items.Add(f);
            next = Math.Max(next, number + 1);
            if (f is HolePackage hp)
            {
                f.body = Features.FindObject((string)spec["target"]).body;
                var hole = new BodyFeature { spec = spec, number = number + 1, part = this, body = f.body, package = hp };
                Features.items.Add(hole);
                f.body.features.Add(f);
                f.body.features.Add(hole);
                next = Math.Max(next, number + 2);
            }
            else
            {
                f.body = new Body { sheet = f is CopyFace };
                f.body.features.Add(f);
                Bodies.items.Add(f.body);
                f.Faces();
            }
            return f;
        }

        /// <summary>
        /// Removes an object; a body goes with its features, a feature that made a body with the body.
        /// </summary>
        internal void Delete(TaggedObject o)
        {
            var gone = new List<TaggedObject> { o };
            if (o is Feature f && f.body.features[0] == f)
                o = f.body;
            if (o is Body b)
            {
                gone.Add(b);
                gone.AddRange(b.features);
            }
            foreach (var g in gone)
            {
                Bodies.items.Remove(g as Body);
                Features.items.Remove(g as Feature);
                FacetedBodies.items.Remove(g as FacetedBody);
                Datums.items.Remove(g as NXObject);
                Utilities.NXObjectManager.Remove(g);
            }
        }

        internal string MaterialTitle => Session.GetSession().OptionsManager.GetUtf8stringValue("NX_MaterialPartAttributeTitleAlias");

        internal void Load(string path)
        {
            var j = JObject.Parse(File.ReadAllText(path));
            FullPath = path;
            PartUnits = (string)j["units"] == "inch" ? Units.Inches : Units.Millimeters;
            UnitCollection = new UnitCollection(PartUnits);
            materials = j["materials"] ?? materials;
            MaterialManager.PhysicalMaterials.part = this;
            MaterialManager.PhysicalMaterials.items.AddRange(materials.Select(m => new PhysicalMaterial { json = (JObject)m, Name = (string)m["name"] }));
            foreach (JObject e in j["features"] ?? new JArray())
            {
                var f = AddFeature(e, (int)e["id"]);
                Apply(f, e);
                Apply(f is HolePackage ? Features.items.Last() : (NXObject)f.body, e[f is HolePackage ? "hole" : "body"]);
                foreach (JProperty p in e["faceStates"] ?? new JObject())
                    Apply(f.Faces()[int.Parse(p.Name)], p.Value);
            }
            foreach (var e in j["facetedBodies"] ?? new JArray())
            {
                var fb = new FacetedBody { triangles = e["triangles"].ToObject<double[]>(), number = (int)e["id"] };
                next = Math.Max(next, fb.number + 1);
                FacetedBodies.items.Add(fb);
                Apply(fb, e);
            }
            foreach (var e in j["datums"] ?? new JArray())
            {
                var m = e["orientation"]?.ToObject<double[]>();
                var d = (string)e["type"] == "DATUM_AXIS" ? (NXObject)new DatumAxis { origin = V3.Of(e["origin"], new V3()), direction = V3.Of(e["direction"], new V3()) } :
                    new DatumPlane { origin = V3.Of(e["origin"], new V3()), Orientation = new Matrix3x3 { Xx = m[0], Xy = m[1], Xz = m[2], Yx = m[3], Yy = m[4], Yz = m[5], Zx = m[6], Zy = m[7], Zz = m[8] } };
                d.number = (int)e["id"];
                next = Math.Max(next, d.number + 1);
                Datums.items.Add(d);
                Apply(d, e);
            }
            foreach (var e in j["udos"] ?? new JArray())
                UserDefinedObjectManager.udos.Add(new UserDefinedObjects.UserDefinedObject { className = (string)e["class"], strings = e["strings"].ToObject<string[]>() });
            foreach (var e in j["components"] ?? new JArray())
            {
                ComponentAssembly.RootComponent = ComponentAssembly.RootComponent ?? new Assemblies.Component();
                var c = new Assemblies.Component { Name = (string)e["name"] };
                foreach (var id in e["bodies"])
                {
                    var proto = Bodies.FindObject((string)id);
                    occurrences.Add(new Body { Prototype = proto, component = c, features = proto.features, sheet = proto.sheet, Color = proto.Color, baseColor = proto.baseColor });
                }
            }
        }

        void Apply(NXObject o, JToken e)
        {
            if (e == null)
                return;
            o.Name = (string)e["name"] ?? o.Name;
            foreach (var a in e["attributes"] ?? new JArray())
            {
                bool real = (string)a["type"] == "Real";
                o.attributes.Add(new NXObject.AttributeInformation
                {
                    Title = (string)a["title"], Category = (string)a["category"], Type = real ? NXObject.AttributeType.Real : NXObject.AttributeType.String,
                    StringValue = real ? null : (string)a["value"], RealValue = real ? (double)a["value"] : 0,
                    Unit = a["unit"] == null ? null : UnitCollection.FindObject((string)a["unit"])
                });
            }
            if (e["material"] != null)
                o.SetUserAttribute(MaterialTitle, 0, (string)e["material"], Update.Option.Now);
            if (o is DisplayableObject d)
            {
                d.Color = (int?)e["color"] ?? d.Color;
                d.Translucency = (int?)e["translucency"] ?? 0;
                d.IsBlanked = (bool?)e["blanked"] ?? false;
            }
            if (o is Body b)
                b.baseColor = b.Color;
        }

        static JObject State(NXObject o, JObject e)
        {
            if (o.Name != string.Empty)
                e["name"] = o.Name;
            if (o.attributes.Count > 0)
                e["attributes"] = new JArray(o.attributes.Select(a =>
                {
                    var t = new JObject { ["title"] = a.Title, ["type"] = a.Type.ToString(), ["value"] = a.Type == NXObject.AttributeType.Real ? a.RealValue : (JToken)a.StringValue };
                    if (a.Unit != null) t["unit"] = a.Unit.Name;
                    if (a.Category != null) t["category"] = a.Category;
                    return t;
                }));
            if (o is DisplayableObject d)
            {
                e["color"] = d.Color;
                e["translucency"] = d.Translucency;
                e["blanked"] = d.IsBlanked;
            }
            return e;
        }

        /// <summary>
        /// Stand-in only: writes the part file back (to FullPath when no path is given).
        /// </summary>
        public void SaveStandInPart(string path = null)
        {
            var features = new JArray();
            foreach (var f in Features.items.Where(x => (x as BodyFeature)?.package == null))
            {
                var e = (JObject)f.spec.DeepClone();
                foreach (var k in stateKeys)
                    e.Remove(k);
                e.AddFirst(new JProperty("id", f.number));
                State(f, e);
                e[f is HolePackage ? "hole" : "body"] = State(f is HolePackage ? Features.items.First(x => (x as BodyFeature)?.package == f) : (NXObject)f.body, new JObject());
                var faces = new JObject(f.Faces().Where(x => x.Name != string.Empty || x.attributes.Count > 0).Select(x => new JProperty(x.index.ToString(), State(x, new JObject()))));
                if (faces.Count > 0)
                    e["faceStates"] = faces;
                features.Add(e);
            }
            var j = new JObject
            {
                ["units"] = PartUnits == Units.Inches ? "inch" : "mm",
                ["materials"] = materials,
                ["features"] = features,
                ["facetedBodies"] = new JArray(FacetedBodies.items.Select(b => State(b, new JObject { ["id"] = b.number, ["triangles"] = new JArray(b.triangles) }))),
                ["datums"] = new JArray(Datums.items.Select(d => State(d, d is DatumAxis a ?
                    new JObject { ["type"] = "DATUM_AXIS", ["id"] = d.number, ["origin"] = a.origin.Json(), ["direction"] = a.direction.Json() } :
                    new JObject { ["type"] = "DATUM_PLANE", ["id"] = d.number, ["origin"] = ((DatumPlane)d).origin.Json(), ["orientation"] = Elements(((DatumPlane)d).Orientation) }))),
                ["udos"] = new JArray(UserDefinedObjectManager.udos.Select(u => new JObject { ["class"] = u.className, ["strings"] = new JArray(u.strings) })),
            };
            if (ComponentAssembly.RootComponent != null)
                j["components"] = new JArray(occurrences.GroupBy(o => o.component).Select(g => new JObject { ["name"] = g.Key.Name, ["bodies"] = new JArray(g.Select(o => o.Prototype.JournalIdentifier)) }));
            File.WriteAllText(path ?? FullPath, j.ToString(Formatting.Indented));
        }

        static JArray Elements(Matrix3x3 m) => new JArray(m.Xx, m.Xy, m.Xz, m.Yx, m.Yy, m.Yz, m.Zx, m.Zy, m.Zz);
    }

    public class PartCollection
    {
        public Part Work { get; private set; }
        /// <summary>
        /// Display always returns the work part in this stub, while NX Open lets the display part
        /// differ from the work part, as when a component of an assembly is made the work part.
        /// </summary>
        public Part Display => Work;

        /// <summary>
        /// Stand-in only: reads a part file and makes it the work and display part.
        /// </summary>
        public Part OpenStandInPart(string path)
        {
            var p = new Part();
            p.Load(path);
            return Work = p;
        }
    }

    public class BodyCollection : ObjectCollection<Body> { }

    public class DatumAxis : DisplayableObject
    {
        internal V3 origin, direction;
        internal override string Kind => "DATUM_AXIS";
    }

    public class DatumPlane : DisplayableObject
    {
        internal V3 origin;
        internal Matrix3x3 Orientation;
        internal override string Kind => "DATUM_PLANE";
        public Vector3d Normal => new Vector3d(Orientation.Zx, Orientation.Zy, Orientation.Zz);
    }

    public class DatumCollection : ObjectCollection<NXObject>
    {
        internal Part part;

        public DatumAxis CreateFixedDatumAxis(Point3d start, Point3d end)
        {
            var a = new DatumAxis { origin = start, direction = ((V3)end - start).Unit(), number = part.NextNumber() };
            items.Add(a);
            return a;
        }

        public DatumPlane CreateFixedDatumPlane(Point3d origin, Matrix3x3 orientation)
        {
            var p = new DatumPlane { origin = origin, Orientation = orientation, number = part.NextNumber() };
            items.Add(p);
            return p;
        }
    }

    public class NXMatrix
    {
        public Matrix3x3 Element { get; internal set; } = new Matrix3x3 { Xx = 1, Yy = 1, Zz = 1 };
    }

    public class NXMatrixCollection
    {
        public NXMatrix Create(Matrix3x3 element) => new NXMatrix { Element = element };
    }

    public class CartesianCoordinateSystem
    {
        public NXMatrix Orientation { get; } = new NXMatrix();
    }

    public class WCS
    {
        public Point3d Origin { get; private set; }
        public CartesianCoordinateSystem CoordinateSystem { get; } = new CartesianCoordinateSystem();

        public void SetOriginAndMatrix(Point3d origin, Matrix3x3 matrix)
        {
            Origin = origin;
            CoordinateSystem.Orientation.Element = matrix;
        }
    }

    public class NXColor
    {
        internal int index;
    }

    public class ColorCollection
    {
        public NXColor Find(int index) => new NXColor { index = index };
    }

    public class View
    {
        public enum RenderingStyleType { WireframeWithDimEdges }
        public enum ZOrientType { TopDown }
        public RenderingStyleType RenderingStyle { get; set; }
        public ZOrientType ZOrient { get; set; }
    }

    public class ViewCollection
    {
        public View WorkView { get; } = new View();
    }

    public class ModelingPreferences
    {
        /// <summary>
        /// This is fixed at true in the stub, whereas NX Open reports the part's actual modeling
        /// mode and gives false for a part in history-free mode.
        /// </summary>
        public bool GetHistoryMode() => true;
    }

    public class PartPreferences
    {
        public ModelingPreferences Modeling { get; } = new ModelingPreferences();
    }

    public class SelectionIntentRule { }

    public class FaceDumbRule : SelectionIntentRule
    {
        internal Face[] faces;
    }

    public class ScRuleFactory
    {
        public FaceDumbRule CreateRuleFaceDumb(Face[] faces) => new FaceDumbRule { faces = faces };
    }

    public class ScCollector
    {
        internal SelectionIntentRule[] rules;
        public void ReplaceRules(SelectionIntentRule[] rules, bool createRulesWoUpdate) { this.rules = rules; }
    }

    public class SmartObject : NXObject
    {
        public enum UpdateOption { WithinModeling }
    }

    public class Scalar : SmartObject
    {
        public enum DimensionalityType { None }
        internal double value;
    }

    public class ScalarCollection
    {
        public Scalar CreateScalar(double value, Scalar.DimensionalityType dimensionality, SmartObject.UpdateOption option) => new Scalar { value = value };
    }

    public class Point : SmartObject
    {
        public Point3d Coordinates { get; internal set; }
    }

    /// <summary>
    /// Points on a face at parameters (u, v) over its first triangle.
    /// </summary>
    public class PointCollection
    {
        public Point CreatePoint(Face face, Scalar u, Scalar v, SmartObject.UpdateOption option)
        {
            // The point is interpolated over the first triangle of the face's mesh, not placed at
            // the face's surface parameters as in NX Open. Here u and v are fractions along the
            // triangle's two edges from its first corner. For example, u = 0.5 and v = 0 gives the
            // midpoint of the first edge.
            var t = face.Mesh(0.01);
            V3 a = new V3(t[0], t[1], t[2]), b = new V3(t[3], t[4], t[5]), c = new V3(t[6], t[7], t[8]);
            return new Point { Coordinates = a + u.value * (b - a) + v.value * (c - a) };
        }

        public void DeletePoint(Point point) { Utilities.NXObjectManager.Remove(point); }
    }

    public class Direction : SmartObject { }

    public class DirectionCollection
    {
        /// <summary>
        /// Face, point and sense are all ignored, so the returned direction carries no vector,
        /// whereas NX Open derives the direction from the face at that point.
        /// </summary>
        public Direction CreateDirection(Face face, Point point, Sense sense, SmartObject.UpdateOption option) => new Direction();
    }

    public class Axis : SmartObject { }

    public class AxisCollection
    {
        /// <summary>
        /// Point and direction are ignored, so the axis holds no geometry, unlike NX Open, where
        /// the axis passes through the point along the direction.
        /// </summary>
        public Axis CreateAxis(Point point, Direction direction, SmartObject.UpdateOption option) => new Axis();
    }

    public class ExpressionCollection
    {
        public Expression CreateSystemExpressionWithUnits(string rightHandSide, Unit units) => new Expression(0, units) { RightHandSide = rightHandSide };
    }

    public class ObjectGeneralPropertiesBuilder : Builder
    {
        internal ObjectGeneralPropertiesBuilder(NXObject[] objects) { SelectedObjects = objects; }
        public NXObject[] SelectedObjects { get; }
        public string Name { get; set; }

        public NXObject Commit()
        {
            foreach (var o in SelectedObjects)
                o.Name = Name;
            return null;
        }
    }

    public class PropertiesManager
    {
        public ObjectGeneralPropertiesBuilder CreateObjectGeneralPropertiesBuilder(NXObject[] objects) => new ObjectGeneralPropertiesBuilder(objects);
    }

    public class Group : NXObject
    {
        internal List<NXObject> members = new List<NXObject>();
    }

    public class SelectGroup
    {
        public Group Value { get; set; }
    }

    /// <summary>
    /// Dissolves the group (action 3), keeping its members.
    /// </summary>
    public class GroupBuilder : Builder
    {
        public bool ActivegroupOption { get; set; }
        public int ActionType { get; set; }
        public SelectGroup GroupInAction { get; } = new SelectGroup();

        public NXObject Commit()
        {
            // ActionType and ActivegroupOption are not read: every commit removes the group,
            // whatever action was chosen, while NX Open carries out the selected action.
            Utilities.NXObjectManager.Remove(GroupInAction.Value);
            return null;
        }
    }

    public class ImportManager
    {
        readonly Part part;
        internal ImportManager(Part p) { part = p; }
        public PartImporter CreatePartImporter() => new PartImporter(part);
    }

    /// <summary>
    /// Imports a file (binary STL, in millimetres) as one faceted body, placed by the destination
    /// point and matrix, inside a new named group.
    /// </summary>
    public class PartImporter : Builder
    {
        public enum LayerOptionType { Work }
        public enum DestinationCoordinateSystemSpecificationType { Work }
        readonly Part part;
        NXObject[] committed;
        internal PartImporter(Part p) { part = p; }
        public string FileName { get; set; }
        public double Scale { get; set; }
        public bool CreateNamedGroup { get; set; }
        public bool ImportViews { get; set; }
        public bool ImportCamObjects { get; set; }
        public LayerOptionType LayerOption { get; set; }
        public DestinationCoordinateSystemSpecificationType DestinationCoordinateSystemSpecification { get; set; }
        public NXMatrix DestinationCoordinateSystem { get; set; }
        public Point3d DestinationPoint { get; set; }

        public NXObject Commit()
        {
            var t = Stl.Read(FileName, Scale * (part.PartUnits == BasePart.Units.Inches ? 1 / 25.4 : 1));
            var m = DestinationCoordinateSystem.Element;
            V3 o = DestinationPoint, x = new V3(m.Xx, m.Xy, m.Xz), y = new V3(m.Yx, m.Yy, m.Yz), z = new V3(m.Zx, m.Zy, m.Zz);
            for (int i = 0; i < t.Length; i += 3)
            {
                var p = o + t[i] * x + t[i + 1] * y + t[i + 2] * z;
                t[i] = p.X; t[i + 1] = p.Y; t[i + 2] = p.Z;
            }
            var body = new FacetedBody { triangles = t, number = part.NextNumber() };
            part.FacetedBodies.items.Add(body);
            // A named group is always made here, whatever CreateNamedGroup holds, and ImportViews,
            // ImportCamObjects and LayerOption are never read, unlike NX Open, which applies these
            // settings.
            committed = new NXObject[] { new Group { Name = Path.GetFileNameWithoutExtension(FileName), members = { body } }, body };
            return committed[0];
        }

        public NXObject[] GetCommittedObjects() => committed;
    }
}

namespace NXOpen.Facet
{
    public class FacetedBodyCollection : ObjectCollection<FacetedBody>
    {
        internal Part part;
        public STLImportBuilder CreateSTLImportBuilder() => new STLImportBuilder(part);
    }

    /// <summary>
    /// Reads a binary STL file in millimetres into one faceted body in the part's units.
    /// </summary>
    public class STLImportBuilder : Builder
    {
        public enum FacetBodyTypes { Single }
        public enum AngularToleranceTypes { FaceAngleTolerance }
        public enum STLFileUnitsTypes { Millimeters }
        readonly Part part;
        internal STLImportBuilder(Part p) { part = p; }
        public FacetBodyTypes FacetBodyType { get; set; }
        public AngularToleranceTypes AngularTolerance { get; set; }
        public STLFileUnitsTypes STLFileUnits { get; set; }
        public string File { get; set; }

        public NXObject Commit()
        {
            // FacetBodyType and AngularTolerance are not read, and the file is always parsed as
            // binary STL, so an ASCII STL file, which NX Open's STL import also reads, is not
            // handled here.
            var body = new FacetedBody { triangles = Stl.Read(File, part.PartUnits == BasePart.Units.Inches ? 1 / 25.4 : 1), number = part.NextNumber() };
            part.FacetedBodies.items.Add(body);
            return body;
        }
    }
}

// Stand-in for the CAD system's API: features with their parameters (read from the part file), the
// faces and edges they make, and the builders the add-in reads them through.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NXOpen
{
    public class Builder
    {
        /// <summary>
        /// Destroy does nothing in this stub, whereas NX Open frees the builder.
        /// </summary>
        public void Destroy() { }
    }

    public class Expression
    {
        internal Expression(double value, Unit units = null) { Value = value; Units = units; }
        public double Value { get; private set; }
        public Unit Units { get; }

        public string RightHandSide
        {
            // Only a plain number in invariant culture is accepted, and anything else throws a
            // FormatException. NX Open takes any expression formula here, such as one naming other
            // expressions, and also lets the right-hand side be read back, which this stub's
            // setter-only property does not.
            set { Value = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture); }
        }
    }

    public class SelectFeatureList
    {
        internal readonly List<Features.Feature> items = new List<Features.Feature>();
        public void Add(Features.Feature feature) { items.Add(feature); }
    }
}

namespace NXOpen.Features
{
    /// <summary>
    /// A feature of the part; spec holds its parameters as written in the part file.
    /// </summary>
    public class Feature : NXObject
    {
        internal JObject spec;
        internal Part part;
        internal Body body;
        List<Face> faces;
        List<Edge> edges;

        internal override string Kind => (string)spec["type"];
        public bool Suppressed => (bool?)spec["suppressed"] ?? false;
        public string FeatureType => Kind;
        public Point3d Location => V3.Of(spec["location"] ?? spec["origin"] ?? spec["center"], new V3());
        public virtual string GetFeatureName() => JournalIdentifier;

        internal virtual IEnumerable<Func<double, double[]>> FaceMeshes() => Enumerable.Empty<Func<double, double[]>>();
        internal virtual IEnumerable<Tuple<V3, V3>> EdgeEnds() => Enumerable.Empty<Tuple<V3, V3>>();

        internal virtual List<Face> Faces()
        {
            if (faces == null)
                faces = FaceMeshes().Select((m, i) => new Face { owner = this, index = i, mesh = m }).ToList();
            return faces;
        }

        internal virtual List<Edge> Edges() => edges ?? (edges = EdgeEnds().Select(e => new Edge { start = e.Item1, end = e.Item2 }).ToList());

        internal override double[] Mesh(double tolerance) => Faces().SelectMany(f => f.Mesh(tolerance)).ToArray();

        internal double D(string key) => (double?)spec[key] ?? 0;
    }

    /// <summary>
    /// A feature with faces and edges; the bare class is the hole a hole package makes.
    /// </summary>
    public class BodyFeature : Feature
    {
        internal HolePackage package;
        internal override string Kind => package != null ? (string)spec["holeType"] : base.Kind;
        public override string GetFeatureName() => package != null ? package.GetFeatureName() : base.GetFeatureName();
        internal override List<Face> Faces() => package != null ? package.Faces() : base.Faces();
        internal override List<Edge> Edges() => package != null ? package.Edges() : base.Edges();
        public Edge[] GetEdges() => Edges().ToArray();
        public Face[] GetFaces() => Faces().ToArray();
    }

    public class SplitBody : BodyFeature { }

    public class Block : BodyFeature
    {
        static readonly int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };

        internal V3 X => V3.Of(spec["xDirection"], new V3(1, 0, 0)).Unit();
        internal V3 Y { get { var z = Z; return z.Cross(X); } }
        V3 Z => X.Cross(V3.Of(spec["yDirection"], new V3(0, 1, 0))).Unit();
        internal double Size(int i) => (double)spec["size"][i];

        /// <summary>
        /// Corner i: bit 0 along the length, bit 1 along the width, bit 2 along the height.
        /// </summary>
        V3 C(int i) => Location + ((i & 1) * Size(0)) * X + (((i >> 1) & 1) * Size(1)) * Y + ((i >> 2) * Size(2)) * Z;

        internal override IEnumerable<Func<double, double[]>> FaceMeshes() => quads.Select(q => (Func<double, double[]>)(tol => Tess.Quad(C(q[0]), C(q[1]), C(q[2]), C(q[3]))));

        internal override IEnumerable<Tuple<V3, V3>> EdgeEnds()
        {
            for (int i = 0; i < 8; i++)
                for (int bit = 1; bit < 8; bit <<= 1)
                    if ((i & bit) == 0)
                        yield return Tuple.Create(C(i), C(i | bit));
        }
    }

    public class Cylinder : BodyFeature
    {
        internal V3 Dir => V3.Of(spec["direction"], new V3(0, 0, 1)).Unit();
        V3 Top => Location + D("height") * Dir;

        internal override IEnumerable<Func<double, double[]>> FaceMeshes()
        {
            double r = D("diameter") / 2;
            yield return tol => Tess.Band(Location, r, Top, r, tol, false);
            yield return tol => Tess.Ring(Location, -1 * Dir, 0, r, tol);
            yield return tol => Tess.Ring(Top, Dir, 0, r, tol);
        }

        internal override IEnumerable<Tuple<V3, V3>> EdgeEnds()
        {
            Tess.Frame(Dir, out var u, out var v);
            var p = (D("diameter") / 2) * u;
            yield return Tuple.Create(Location + p, Location + p);
            yield return Tuple.Create(Top + p, Top + p);
        }
    }

    public class Sphere : BodyFeature
    {
        internal override IEnumerable<Func<double, double[]>> FaceMeshes()
        {
            yield return tol => Tess.Sphere(Location, D("diameter") / 2, tol);
        }
    }

    /// <summary>
    /// A simple, counterbored or countersunk hole from its location along its direction; it removes
    /// nothing from the target body's triangles but has its own faces and edges.
    /// </summary>
    public class HolePackage : BodyFeature
    {
        internal V3 Dir => V3.Of(spec["direction"], new V3(0, 0, -1)).Unit();

        public void GetDirections(out Vector3d[] directions)
        {
            directions = new Vector3d[] { Dir };
        }

        /// <summary>
        /// The circles of the hole from the top down as (depth, radius).
        /// </summary>
        List<Tuple<double, double>> Profile()
        {
            double r = D("diameter") / 2, depth = D("depth");
            var p = new List<Tuple<double, double>>();
            switch ((string)spec["holeType"])
            {
                case "CBORE_HOLE":
                    p.Add(Tuple.Create(0.0, D("cboreDiameter") / 2));
                    p.Add(Tuple.Create(D("cboreDepth"), D("cboreDiameter") / 2));
                    p.Add(Tuple.Create(D("cboreDepth"), r));
                    break;
                case "CSUNK_HOLE":
                    p.Add(Tuple.Create(0.0, D("csinkDiameter") / 2));
                    p.Add(Tuple.Create((D("csinkDiameter") / 2 - r) / Math.Tan(D("csinkAngle") * Math.PI / 360), r));
                    break;
                default:
                    p.Add(Tuple.Create(0.0, r));
                    break;
            }
            p.Add(Tuple.Create(depth, r));
            return p;
        }

        internal override IEnumerable<Func<double, double[]>> FaceMeshes()
        {
            var p = Profile();
            V3 L = Location, d = Dir;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                var a = p[i];
                var b = p[i + 1];
                if (a.Item1 == b.Item1)
                    yield return tol => Tess.Ring(L + a.Item1 * d, -1 * d, Math.Min(a.Item2, b.Item2), Math.Max(a.Item2, b.Item2), tol);
                else
                    yield return tol => Tess.Band(L + a.Item1 * d, a.Item2, L + b.Item1 * d, b.Item2, tol, true);
            }
            yield return tol => Tess.Ring(L + p.Last().Item1 * d, -1 * d, 0, p.Last().Item2, tol);
        }

        /// <summary>
        /// Each circle is two half circles between opposite points: first halves top down, then second halves.
        /// </summary>
        internal override IEnumerable<Tuple<V3, V3>> EdgeEnds()
        {
            Tess.Frame(Dir, out var u, out var v);
            foreach (int half in new[] { 0, 1 })
                foreach (var c in Profile())
                {
                    V3 centre = Location + c.Item1 * Dir, p = centre + c.Item2 * u, q = centre - c.Item2 * u;
                    yield return half == 0 ? Tuple.Create(p, q) : Tuple.Create(q, p);
                }
        }
    }

    /// <summary>
    /// A sheet body copied from faces given as [feature journal identifier, face index] pairs.
    /// </summary>
    public class CopyFace : BodyFeature
    {
        internal override IEnumerable<Func<double, double[]>> FaceMeshes() =>
            spec["faces"].Select(f => part.Features.FindObject((string)f[0]).Faces()[(int)f[1]].mesh).ToList();
    }

    public class FeatureCollection : ObjectCollection<Feature>
    {
        internal Part part;
        public BlockFeatureBuilder CreateBlockFeatureBuilder(Block block) => new BlockFeatureBuilder(block);
        public CylinderBuilder CreateCylinderBuilder(Cylinder cylinder) => new CylinderBuilder(cylinder);
        public SphereBuilder CreateSphereBuilder(Sphere sphere) => new SphereBuilder(sphere);
        public HolePackageBuilder CreateHolePackageBuilder(HolePackage hole) => new HolePackageBuilder(hole);
        public ColorFeatureBuilder CreateColorFeatureBuilder() => new ColorFeatureBuilder();
        /// <summary>
        /// The copyFace argument is ignored, so this always gives a builder for a new copy. NX Open
        /// edits the given feature when one is passed instead of null.
        /// </summary>
        public CopyFaceBuilder CreateCopyFaceBuilder(Feature copyFace) => new CopyFaceBuilder(part);
    }

    public class BlockFeatureBuilder : Builder
    {
        readonly Block block;

        internal BlockFeatureBuilder(Block b)
        {
            block = b;
            // Length, Width and Height are copies of the block's sizes, read once here. This
            // builder has no Commit, so setting their RightHandSide never changes the block. In NX
            // Open, committing the builder edits the feature.
            Length = new Expression(b.Size(0));
            Width = new Expression(b.Size(1));
            Height = new Expression(b.Size(2));
        }

        public Point3d Origin => block.Location;
        public Expression Length { get; }
        public Expression Width { get; }
        public Expression Height { get; }

        public void GetOrientation(out Vector3d xDirection, out Vector3d yDirection)
        {
            xDirection = block.X;
            yDirection = block.Y;
        }
    }

    public class CylinderBuilder : Builder
    {
        internal CylinderBuilder(Cylinder c)
        {
            Origin = c.Location;
            Direction = c.Dir;
            Diameter = new Expression(c.D("diameter"));
            Height = new Expression(c.D("height"));
        }

        public Point3d Origin { get; }
        public Vector3d Direction { get; }
        public Expression Diameter { get; }
        public Expression Height { get; }
    }

    public class SphereBuilder : Builder
    {
        internal SphereBuilder(Sphere s)
        {
            CenterPoint = new Point { Coordinates = s.Location };
            Diameter = new Expression(s.D("diameter"));
        }

        public Point CenterPoint { get; }
        public Expression Diameter { get; }
    }

    /// <summary>
    /// The hole diameter and depth serve every hole type's fields.
    /// </summary>
    public class HolePackageBuilder : Builder
    {
        internal HolePackageBuilder(HolePackage h)
        {
            // One Expression object is shared by the three hole-diameter properties, and another
            // by the two hole-depth properties, so setting one changes its partners too. NX Open
            // gives each property its own expression.
            DrillSizeHoleDiameter = GeneralCounterboreHoleDiameter = GeneralCountersinkHoleDiameter = new Expression(h.D("diameter"));
            GeneralCountersinkHoleDepth = GeneralCounterboreHoleDepth = new Expression(h.D("depth"));
            GeneralCounterboreDiameter = new Expression(h.D("cboreDiameter"));
            GeneralCounterboreDepth = new Expression(h.D("cboreDepth"));
            GeneralCountersinkDiameter = new Expression(h.D("csinkDiameter"));
            GeneralCountersinkAngle = new Expression(h.D("csinkAngle"));
        }

        public Expression DrillSizeHoleDiameter { get; }
        public Expression GeneralCounterboreDiameter { get; }
        public Expression GeneralCounterboreHoleDiameter { get; }
        public Expression GeneralCounterboreDepth { get; }
        public Expression GeneralCounterboreHoleDepth { get; }
        public Expression GeneralCountersinkAngle { get; }
        public Expression GeneralCountersinkDiameter { get; }
        public Expression GeneralCountersinkHoleDiameter { get; }
        public Expression GeneralCountersinkHoleDepth { get; }
    }

    /// <summary>
    /// Colours the bodies of the selected features: by object with the given colour, by attribute
    /// back to the body's own colour.
    /// </summary>
    public class ColorFeatureBuilder : Builder
    {
        public enum OperationType { ByAttribute, ByObject }
        public OperationType SpecifyColor { get; set; }
        public NXColor Color { get; set; }
        public SelectFeatureList SelectFeature { get; } = new SelectFeatureList();

        public NXObject Commit()
        {
            foreach (var f in SelectFeature.items)
                f.body.Color = SpecifyColor == OperationType.ByObject ? Color.index : f.body.baseColor;
            return null;
        }
    }

    /// <summary>
    /// Copies the collected faces into a new sheet body; the motion settings are kept but not applied.
    /// </summary>
    public class CopyFaceBuilder : Builder
    {
        readonly Part part;
        internal CopyFaceBuilder(Part p) { part = p; Motion = new GeometricUtilities.ModlMotion(p); }
        public GeometricUtilities.FaceRecognitionBuilder FaceToCopy { get; } = new GeometricUtilities.FaceRecognitionBuilder();
        public GeometricUtilities.ModlMotion Motion { get; }

        public NXObject Commit()
        {
            var faces = FaceToCopy.FaceCollector.rules.OfType<FaceDumbRule>().SelectMany(r => r.faces);
            var spec = new JObject { ["type"] = "COPY_FACE", ["faces"] = new JArray(faces.Select(f => new JArray(f.owner.JournalIdentifier, f.index))) };
            return part.AddFeature(spec, part.NextNumber());
        }
    }
}

namespace NXOpen.GeometricUtilities
{
    public class OrientXpressBuilder
    {
        public enum Axis { ZAxis }
        public enum Plane { ZxPlane }
        public Axis AxisOption { get; set; }
        public Plane PlaneOption { get; set; }
    }

    public class SelectObject
    {
        public NXOpenUI.SelectionStepAttributes SelectionStepAttributes { get; set; }
    }

    public class FaceRecognitionBuilder : SelectObject
    {
        public int RelationScope { get; set; }
        public bool CoplanarEnabled { get; set; }
        public bool CoplanarAxesEnabled { get; set; }
        public bool CoaxialEnabled { get; set; }
        public bool EqualDiameterEnabled { get; set; }
        public bool TangentEnabled { get; set; }
        public bool SymmetricEnabled { get; set; }
        public bool OffsetEnabled { get; set; }
        public bool UseFaceBrowse { get; set; }
        public ScCollector FaceCollector { get; } = new ScCollector();
    }

    public class OnPathDimensionBuilder
    {
        public bool IsPercentUsed { get; set; }
        public Expression Expression { get; } = new Expression(0);
    }

    public class AlongCurveAngleBuilder
    {
        public OnPathDimensionBuilder AlongCurve { get; } = new OnPathDimensionBuilder();
        public Expression AlongCurveAngle { get; } = new Expression(0);
    }

    public class DistanceAngleBuilder
    {
        public OrientXpressBuilder OrientXpress { get; } = new OrientXpressBuilder();
        public SelectObject Component1 { get; } = new SelectObject();
        public Expression Distance { get; } = new Expression(0);
        public Expression Angle { get; } = new Expression(0);
        public NXOpen.Axis LinearAxis { get; set; }
        public Vector3d AngularDirection { get; set; }
    }

    public class ModlMotion
    {
        public enum Options { AngleOnCurve }
        public enum Delta { XAndYAndZ }
        internal ModlMotion(Part p) { RadialOriginDistance = new Expression(0, p.UnitCollection.GetBase("Length")); }
        public Options Option { get; set; }
        public Delta DeltaEnum { get; set; }
        public OrientXpressBuilder OrientXpress { get; } = new OrientXpressBuilder();
        public DistanceAngleBuilder DistanceAngle { get; } = new DistanceAngleBuilder();
        public AlongCurveAngleBuilder AlongCurveAngle { get; } = new AlongCurveAngleBuilder();
        public Expression DistanceValue { get; } = new Expression(0);
        public Expression DistanceBetweenPointsDistance { get; } = new Expression(0);
        public Expression RadialDistance { get; } = new Expression(0);
        public Expression Angle { get; } = new Expression(0);
        public Expression DeltaXc { get; } = new Expression(0);
        public Expression DeltaYc { get; } = new Expression(0);
        public Expression DeltaZc { get; } = new Expression(0);
        public Expression RadialOriginDistance { get; }
    }
}

namespace NXOpenUI
{
    public struct SelectionStepAttributes
    {
        public enum Filter { Union }
        public enum InclusionScope { OneObject }
        public enum Action { AllowMergingOfAttributes, ExcludeDependents }
        public int DomainAttribute;
        public Filter FilterType;
        public bool Toggle;
        public InclusionScope Scope;
        public Action SettingAction;
    }
}

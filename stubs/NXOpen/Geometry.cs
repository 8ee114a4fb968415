// Stand-in for the CAD system's API: bodies, faces, edges and faceted bodies, all holding triangles
// tessellated from the primitives (finer as the chord tolerance shrinks); binary STL files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NXOpen
{
    internal struct V3
    {
        public double X, Y, Z;
        public V3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(double s, V3 a) => new V3(s * a.X, s * a.Y, s * a.Z);
        public V3 Cross(V3 b) => new V3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double Dot(V3 b) => X * b.X + Y * b.Y + Z * b.Z;
        public V3 Unit() => (1 / Math.Sqrt(Dot(this))) * this;
        public static implicit operator Point3d(V3 v) => new Point3d(v.X, v.Y, v.Z);
        public static implicit operator Vector3d(V3 v) => new Vector3d(v.X, v.Y, v.Z);
        public static implicit operator V3(Point3d p) => new V3(p.X, p.Y, p.Z);
        public static V3 Of(JToken t, V3 dflt) => t == null ? dflt : new V3((double)t[0], (double)t[1], (double)t[2]);
        public JArray Json() => new JArray(X, Y, Z);
    }

    internal static class Tess
    {
        /// <summary>
        /// Segments of a circle of radius r whose chords stay within tol; a multiple of 4, 8 to 256.
        /// </summary>
        internal static int Segments(double r, double tol)
        {
            double a = tol > 0 && tol < r ? Math.Acos(1 - tol / r) : Math.PI / 4;
            int n = Math.Min(Math.Max((int)Math.Ceiling(Math.PI / a), 8), 256);
            return (n + 3) / 4 * 4;
        }

        internal static void Tri(List<double> m, V3 a, V3 b, V3 c, bool flip = false)
        {
            if (flip) { var t = b; b = c; c = t; }
            m.AddRange(new[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z });
        }

        /// <summary>
        /// Unit u, v with u x v = d.
        /// </summary>
        internal static void Frame(V3 d, out V3 u, out V3 v)
        {
            d = d.Unit();
            u = (Math.Abs(d.X) < 0.9 ? new V3(1, 0, 0) : new V3(0, 1, 0)).Cross(d).Unit();
            v = d.Cross(u);
        }

        internal static V3 At(V3 c, V3 u, V3 v, double r, int i, int n)
        {
            double t = 2 * Math.PI * i / n;
            return c + (r * Math.Cos(t)) * u + (r * Math.Sin(t)) * v;
        }

        /// <summary>
        /// Side of the frustum from circle (c1, r1) to circle (c2, r2), facing out or, for a hole, in.
        /// </summary>
        internal static double[] Band(V3 c1, double r1, V3 c2, double r2, double tol, bool inward)
        {
            Frame(c2 - c1, out var u, out var v);
            int n = Segments(Math.Max(r1, r2), tol);
            var m = new List<double>();
            for (int i = 0; i < n; i++)
            {
                V3 a = At(c1, u, v, r1, i, n), b = At(c1, u, v, r1, i + 1, n), c = At(c2, u, v, r2, i + 1, n), e = At(c2, u, v, r2, i, n);
                if (r1 > 0) Tri(m, a, b, c, inward);
                if (r2 > 0) Tri(m, a, c, e, inward);
            }
            return m.ToArray();
        }

        /// <summary>
        /// Flat ring (a disk when rIn is 0) at c facing along nrm.
        /// </summary>
        internal static double[] Ring(V3 c, V3 nrm, double rIn, double rOut, double tol)
        {
            Frame(nrm, out var u, out var v);
            int n = Segments(rOut, tol);
            var m = new List<double>();
            for (int i = 0; i < n; i++)
            {
                V3 p = At(c, u, v, rIn, i, n), q = At(c, u, v, rIn, i + 1, n);
                Tri(m, p, At(c, u, v, rOut, i, n), At(c, u, v, rOut, i + 1, n));
                if (rIn > 0) Tri(m, p, At(c, u, v, rOut, i + 1, n), q);
            }
            return m.ToArray();
        }

        internal static double[] Sphere(V3 c, double r, double tol)
        {
            int n = Segments(r, tol), rows = n / 2;
            Func<int, int, V3> P = (i, j) =>
            {
                double t = Math.PI * i / rows, p = 2 * Math.PI * j / n;
                return c + new V3(r * Math.Sin(t) * Math.Cos(p), r * Math.Sin(t) * Math.Sin(p), r * Math.Cos(t));
            };
            var m = new List<double>();
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < n; j++)
                {
                    if (i < rows - 1) Tri(m, P(i, j), P(i + 1, j), P(i + 1, j + 1));
                    if (i > 0) Tri(m, P(i, j), P(i + 1, j + 1), P(i, j + 1));
                }
            return m.ToArray();
        }

        internal static double[] Quad(V3 a, V3 b, V3 c, V3 d)
        {
            var m = new List<double>();
            Tri(m, a, b, c);
            Tri(m, a, c, d);
            return m.ToArray();
        }

        /// <summary>
        /// Minimum corner then maximum corner of the triangles.
        /// </summary>
        internal static double[] Box(double[] t)
        {
            var b = new[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i < t.Length; i++)
            {
                b[i % 3] = Math.Min(b[i % 3], t[i]);
                b[3 + i % 3] = Math.Max(b[3 + i % 3], t[i]);
            }
            return b;
        }
    }

    internal static class Stl
    {
        internal static void Write(string path, string header, IList<double> t)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                var h = new byte[80];
                System.Text.Encoding.ASCII.GetBytes(header, 0, Math.Min(80, header.Length), h, 0);
                w.Write(h);
                w.Write((uint)(t.Count / 9));
                for (int i = 0; i + 9 <= t.Count; i += 9)
                {
                    var a = new V3(t[i], t[i + 1], t[i + 2]);
                    var nrm = (new V3(t[i + 3], t[i + 4], t[i + 5]) - a).Cross(new V3(t[i + 6], t[i + 7], t[i + 8]) - a);
                    double l = Math.Sqrt(nrm.Dot(nrm));
                    foreach (double d in l > 0 ? new[] { nrm.X / l, nrm.Y / l, nrm.Z / l } : new double[3])
                        w.Write((float)d);
                    for (int k = 0; k < 9; k++)
                        w.Write((float)t[i + k]);
                    w.Write((ushort)0);
                }
            }
        }

        internal static double[] Read(string path, double scale)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                r.ReadBytes(80);
                var t = new double[r.ReadUInt32() * 9];
                for (int i = 0; i < t.Length; i += 9)
                {
                    r.ReadBytes(12);
                    for (int k = 0; k < 9; k++)
                        t[i + k] = r.ReadSingle() * scale;
                    r.ReadUInt16();
                }
                return t;
            }
        }
    }

    public class Edge : DisplayableObject
    {
        internal V3 start, end;
        public void GetVertices(out Point3d vertex1, out Point3d vertex2)
        {
            vertex1 = start;
            vertex2 = end;
        }
    }

    public class Face : DisplayableObject
    {
        internal Features.Feature owner;
        internal int index;
        internal Func<double, double[]> mesh;
        public override string JournalIdentifier => "FACE " + (index + 1) + " {" + owner.JournalIdentifier + "}";
        internal override double[] Mesh(double tolerance) => mesh(tolerance);
    }

    /// <summary>
    /// A solid or sheet body made by its first feature; an occurrence shares its prototype's features.
    /// </summary>
    public class Body : DisplayableObject
    {
        internal List<Features.Feature> features = new List<Features.Feature>();
        internal bool sheet;
        internal int baseColor = 87;
        public override string JournalIdentifier => IsOccurrence ? "COMPONENT " + component.Name + " 1 " + Prototype.JournalIdentifier : features[0].JournalIdentifier;
        public bool IsSheetBody => sheet;
        public bool IsSolidBody => !sheet;
        public Features.Feature[] GetFeatures() => features.ToArray();
        /// <summary>
        /// Only the first feature's faces are returned, so faces of a hole feature that a hole
        /// package added to this body are left out. NX Open returns every face of the body as
        /// modelled.
        /// </summary>
        public Face[] GetFaces() => features[0].Faces().ToArray();
        internal override double[] Mesh(double tolerance) => features[0].Mesh(tolerance);
    }
}

namespace NXOpen.Facet
{
    public class FacetedBody : DisplayableObject
    {
        internal double[] triangles;
        internal override string Kind => "FACETED_BODY";
        internal override double[] Mesh(double tolerance) => triangles;
    }
}

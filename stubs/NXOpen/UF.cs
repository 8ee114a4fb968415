// Stand-in for the CAD system's API: the tag-based calls (bounding boxes, STL files, object types,
// facet walks, occurrences, groups) on the in-memory model.
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen.Facet;
using NXOpen.Utilities;

namespace NXOpen.UF
{
    /// <summary>
    /// Answers tag-based calls by looking each tag up in NXObjectManager and working on the
    /// in-memory objects' triangles, held as flat lists of nine coordinates per triangle, which is
    /// why triangle and facet counts divide by 9. STL output is gathered under a handle and written
    /// to disk only by CloseStlFile, so a handle must be opened, filled and then closed.
    /// </summary>
    public static class UFConstants
    {
        public const int UF_solid_type = 70;
    }

    public class UFSession
    {
        static UFSession session;
        public static UFSession GetUFSession() => session ?? (session = new UFSession());
        public UFModl Modl { get; } = new UFModl();
        public UFStd Std { get; } = new UFStd();
        public UFObj Obj { get; } = new UFObj();
        public UFFacet Facet { get; } = new UFFacet();
        public UFAssem Assem { get; } = new UFAssem();
        public UFGroup Group { get; } = new UFGroup();
    }

    public class UFModl
    {
        /// <summary>
        /// Minimum corner then maximum corner of the object's triangles.
        /// </summary>
        public void AskBoundingBox(Tag obj, double[] boundingBox)
        {
            Array.Copy(Tess.Box(((NXObject)NXObjectManager.Get(obj)).Mesh(0.01)), boundingBox, 6);
        }
    }

    /// <summary>
    /// Binary STL files in the part's units: triangles are gathered under a handle and written on closing.
    /// </summary>
    public class UFStd
    {
        public struct StlError { }

        readonly Dictionary<IntPtr, Tuple<string, string, List<double>>> files = new Dictionary<IntPtr, Tuple<string, string, List<double>>>();
        int last;

        /// <summary>
        /// convertToMillimeters is ignored in this stub, so coordinates are written unscaled,
        /// whereas the library converts them to millimetres when it is true.
        /// </summary>
        public void OpenBinaryStlFile(string fileName, bool convertToMillimeters, string header, out IntPtr fileHandle)
        {
            fileHandle = new IntPtr(++last);
            files[fileHandle] = Tuple.Create(fileName, header, new List<double>());
        }

        void Put(IntPtr file, Tag body, double tolerance)
        {
            files[file].Item3.AddRange(((NXObject)NXObjectManager.Get(body)).Mesh(tolerance));
        }

        public void PutSolidInStlFile(IntPtr file, Tag csys, Tag body, double minEdgeLength, double maxEdgeLength, double facetTolerance, out int numTriangles, out StlError[] errors)
        {
            int before = files[file].Item3.Count;
            Put(file, body, facetTolerance);
            numTriangles = (files[file].Item3.Count - before) / 9;
            errors = new StlError[0];
        }

        public void PutSheetsInStlFile(IntPtr file, Tag csys, int numSheets, Tag[] sheets, double minEdgeLength, double maxEdgeLength, double facetTolerance, double adjacencyTolerance,
            out int numTriangles, out Tag[] negatedSheets, out int numErrors, out StlError[] errors)
        {
            int before = files[file].Item3.Count;
            for (int i = 0; i < numSheets; i++)
                Put(file, sheets[i], facetTolerance);
            numTriangles = (files[file].Item3.Count - before) / 9;
            negatedSheets = new Tag[0];
            numErrors = 0;
            errors = new StlError[0];
        }

        public void CloseStlFile(IntPtr file)
        {
            var f = files[file];
            files.Remove(file);
            Stl.Write(f.Item1, f.Item2, f.Item3);
        }
    }

    public class UFObj
    {
        public void AskTypeAndSubtype(Tag obj, out int type, out int subtype)
        {
            var o = NXObjectManager.Get(obj);
            type = o is Body ? UFConstants.UF_solid_type : o is Features.Feature ? 205 : 0;
            subtype = 0;
        }

        /// <summary>
        /// Walks the part's solids: its own bodies and the occurrences in its components.
        /// </summary>
        public void CycleTypedObjsInPart(Tag part, int type, ref Tag obj)
        {
            var p = (Part)NXObjectManager.Get(part);
            var protos = p.occurrences.Select(o => o.Prototype).ToList();
            var all = p.Bodies.Where(b => !protos.Contains(b)).Concat(p.occurrences).Select(o => o.Tag).ToList();
            int i = all.IndexOf(obj);
            obj = i + 1 < all.Count ? all[i + 1] : Tag.Null;
        }
    }

    /// <summary>
    /// Facets of a faceted body, all triangles, numbered from 0; cycling from -1 starts, -1 ends.
    /// </summary>
    public class UFFacet
    {
        static double[] T(Tag model) => ((FacetedBody)NXObjectManager.Get(model)).triangles;

        public void CycleFacets(Tag model, ref int facetId) { facetId = facetId + 1 < T(model).Length / 9 ? facetId + 1 : -1; }
        public void AskNFacetsInModel(Tag model, out int numFacets) { numFacets = T(model).Length / 9; }
        public void AskMaxFacetVerts(Tag model, out int maxVerts) { maxVerts = 3; }
        public void AskNumVertsInFacet(Tag model, int facetId, out int numVerts) { numVerts = 3; }

        public void AskVerticesOfFacet(Tag model, int facetId, out int numVerts, double[,] vertices)
        {
            var t = T(model);
            for (int k = 0; k < 9; k++)
                vertices[k / 3, k % 3] = t[facetId * 9 + k];
            numVerts = 3;
        }

        public void AskNormalsOfFacet(Tag model, int facetId, out int numNormals, double[,] normals)
        {
            var t = T(model);
            int i = facetId * 9;
            var a = new V3(t[i], t[i + 1], t[i + 2]);
            var n = (new V3(t[i + 3], t[i + 4], t[i + 5]) - a).Cross(new V3(t[i + 6], t[i + 7], t[i + 8]) - a).Unit();
            for (int k = 0; k < 3; k++)
            {
                normals[k, 0] = n.X;
                normals[k, 1] = n.Y;
                normals[k, 2] = n.Z;
            }
            numNormals = 3;
        }
    }

    public class UFAssem
    {
        public bool IsOccurrence(Tag obj) => ((NXObject)NXObjectManager.Get(obj)).IsOccurrence;
        public Tag AskPrototypeOfOcc(Tag occurrence) => ((NXObject)NXObjectManager.Get(occurrence)).Prototype.Tag;
    }

    public class UFGroup
    {
        public void AskGroupData(Tag group, out Tag[] members, out int count)
        {
            members = ((Group)NXObjectManager.Get(group)).members.Select(m => m.Tag).ToArray();
            count = members.Length;
        }
    }
}

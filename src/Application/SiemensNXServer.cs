/*
 * Runs the server contract inside a Siemens NX session and writes parts out as binary STL by one
 * of three routes. A solid Body goes straight to the UF STL writer. Other bodies are copied face
 * by face into temporary sheet bodies, which are written and then deleted. Faceted bodies are read
 * facet by facet into a vertex list that WriteBinarySTLFile writes out. Each route that returns
 * ends the same way: AdjustSTLScale rewrites the file in millimetres when the work part is in
 * inches, and STLTriangleCount reads the file back to count its triangles. Both rely on the
 * nine-doubles-per-triangle layout shared by the reader and writer. Every NX call works on the
 * session's current work part. Import methods bring STL or part files into that work part, and
 * RefreshFeatures filters the app's feature hierarchy.
 */
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using LannoLix.Core.Utils;
using NXOpen;
using System;
using System.Collections.Generic;
using System.IO;

namespace LannoLix.Core.Application
{
/// <summary>
/// Holds only the mapper passed to it; all NX access goes through static session getters, so an
/// instance carries no model state of its own.
/// </summary>
public class SiemensNXServer : IFrServer
{
    private SiemensNXObjectMapper objectMapper;
    public SiemensNXServer(SiemensNXObjectMapper mapper)
    {
        objectMapper = mapper;
    }
    /// <summary>
	/// This method calculates a suggested triangle tolerance to cover the volume of the part.
	/// </summary>
	/// <param name="FF">Factor of fineness</param>
	public double calculateTriangleTol(Object part, double FF)
    {
        double[] dimensions = new double[3];
        double[] bounds = new double[6];
        // The bounding box fills six values; entries 3, 4 and 5 minus entries 0, 1 and 2 give the
        // X, Y and Z extents, and Abs keeps them positive. The cast throws unless part is a
        // TaggedObject.
        NXOpen.UF.UFSession.GetUFSession().Modl.AskBoundingBox(((NXOpen.TaggedObject)part).Tag, bounds);
        dimensions[0] = Math.Abs(bounds[3] - bounds[0]);
        dimensions[1] = Math.Abs(bounds[4] - bounds[1]);
        dimensions[2] = Math.Abs(bounds[5] - bounds[2]);

        // The cube root of the box volume gives the side of a cube of equal volume, which is then
        // divided by the fineness factor. A 10 × 20 × 40 box has volume 8000 and side 20, so FF =
        // 10 gives 2. Any zero extent gives 0, and FF = 0 gives infinity, or NaN when the volume
        // is also 0.
        double triangleTol = Math.Pow(dimensions[0] * dimensions[1] * dimensions[2], 1.0 / 3.0) / FF;
        return triangleTol;
    }
    /// <summary>
    /// Returns the triangle count read back from the finished file, not the count the NX writers
    /// report. For an object that is neither a body, a body feature nor a faceted body, nothing is
    /// written before the rescale and count run on the filename.
    /// </summary>
    public int ExportSTL(string filename, Object part, double adjcTol, double triangleTol)
	{
		// The same undo mark is handed to DoUpdate when the temporary sheets are deleted. The
		// finally block removes it on every exit, including the early return and any exception.
		NXOpen.Session.UndoMarkId session_undo = NXOpen.Session.GetSession().SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "Start");

		try
		{
			if (part is NXOpen.Body || part is NXOpen.Features.BodyFeature)
			{
				                NXOpen.NXObject body = null;
                // The object is looked up again by its journal identifier, as a body for a Body
                // and as a feature for a BodyFeature, so body may hold either kind.
                if (part is NXOpen.Body)
                    body = SiemensNXObjectMapper.FindBody(((NXOpen.NXObject)part).JournalIdentifier, false);
                else
                    body = SiemensNXObjectMapper.FindFeature(((NXOpen.NXObject)part).JournalIdentifier, false);                
				int object_type = 0;
				int object_subtype = 0;
				int num_of_triangles = 0;
				IntPtr stl_file;
                NXOpen.UF.UFStd.StlError[] errorCodes = null;
				string stl_header = String.Empty;
                string stlFileName = Path.GetFileName(filename);
                stl_header = "Header: " + stlFileName;
                NXOpen.UF.UFSession uFSession = NXOpen.UF.UFSession.GetUFSession();
                // The file is opened before the type check, so a part of another type still leaves
                // a file that is opened and then closed with no geometry put into it.
                uFSession.Std.OpenBinaryStlFile(filename, false, stl_header, out stl_file);
                uFSession.Obj.AskTypeAndSubtype(body.Tag, out object_type, out object_subtype);
                // Set when the empty-feature path has already closed the STL file and handed off
                // to ExportSTLWithCreator, so the file is not closed a second time below.
                bool bStlFileClosed = false;
                // Only these two object types get geometry written; for any other the file is
                // simply closed below.
                if (object_type == 70 || object_type == 205)
                {
                    Body theBody = body as Body;
                    // A Body that is not a sheet goes to the solid writer. A sheet body, or a
                    // looked-up feature that is not a Body, takes the face-copy route through its
                    // BodyFeature.
                    if (theBody != null && theBody.IsSheetBody == false)
                        uFSession.Std.PutSolidInStlFile(stl_file, Tag.Null, body.Tag, 0, 0, triangleTol, out num_of_triangles, out errorCodes);
                    else
                    {
                        // If the journal identifier does not resolve to a BodyFeature, nothing is
                        // written and the file is closed with no triangles from this part.
                        NXOpen.Features.BodyFeature bodyFeature = SiemensNXObjectMapper.FindFeature(body.JournalIdentifier, false) as NXOpen.Features.BodyFeature;
                        if (bodyFeature != null)
                        {
                            int numFaces = bodyFeature.GetFaces().Length;
                            // A feature with no faces cannot be sent to the sheet writer, so the
                            // file is closed first and the whole export is redone through the STL
                            // creator, which reopens the same filename. It already rescales and
                            // counts the file, so its count is returned as it is.
                            if (numFaces == 0)
                            {
                                uFSession.Std.CloseStlFile(stl_file);
                                bStlFileClosed = true;
                                return ExportSTLWithCreator(filename, part, adjcTol, triangleTol);
                            }
                            else
                            {
                                Tag[] tags = new Tag[numFaces];
                                int k = 0;
                                List<object> lsObj = new List<object>();
                                // Each face becomes its own sheet body through
                                // CreateSheetBodyFromFace, which throws outside history mode. tags
                                // and lsObj are filled in step, so index k follows the face order.
                                foreach (NXOpen.Face face in bodyFeature.GetFaces())
                                {
                                    object sheet = CreateSheetBodyFromFace(face, body);
                                    tags[k] = ((NXOpen.TaggedObject)sheet).Tag;
                                    k++;
                                    lsObj.Add(sheet);
                                }
                                Tag[] negatedSheets;
                                int numErrors;
                                // All temporary sheets go into the file in a single call, with
                                // both the triangle and adjacency tolerances passed through.
                                uFSession.Std.PutSheetsInStlFile(stl_file, Tag.Null, numFaces, tags, 0, 0, triangleTol, adjcTol, out num_of_triangles, out negatedSheets, out numErrors, out errorCodes);
                                foreach (object o in lsObj)
                                {
                                    // The copied sheets exist only for this export, so they are
                                    // queued for deletion and removed by the update tied to the
                                    // export's undo mark.
                                    NXOpen.Session.GetSession().UpdateManager.AddToDeleteList((NXOpen.TaggedObject)o);
                                }
                                NXOpen.Session.GetSession().UpdateManager.DoUpdate(session_undo);
                            }

                        }
                    }
                }
                if (!bStlFileClosed)
                    uFSession.Std.CloseStlFile(stl_file);
            }
			else if (part is NXOpen.Facet.FacetedBody)
			{
                // Faceted bodies do not use the UF STL writer; their facets are gathered as raw
                // coordinates and written with WriteBinarySTLFile.
                NXOpen.Facet.FacetedBody faceFeature = SiemensNXObjectMapper.FindFacetedBody(((NXOpen.NXObject)part).JournalIdentifier, false);
                Tag bodyTag = faceFeature.Tag;
                NXOpen.UF.UFSession theUFSession1 = NXOpen.UF.UFSession.GetUFSession();
                // Starting from -1, CycleFacets moves the iterator to the first facet, and the
                // while loop stops once it reports -1 again. A body with no facets never enters
                // the loop and produces a file whose count is zero.
                int iterator = -1;
                theUFSession1.Facet.CycleFacets(faceFeature.Tag,
                        ref iterator);
                int numFacets;
                int maxVerts; // Max vertices of any facet in the model 
                theUFSession1.Facet.AskNFacetsInModel(bodyTag, out numFacets);
                theUFSession1.Facet.AskMaxFacetVerts(bodyTag, out maxVerts);
                double type = 0.0;
                // The vertex and normal buffers are sized from the largest facet in the model, so
                // one pair of arrays is reused for every facet.
                int maxVertsSt = 3 * maxVerts * System.Runtime.InteropServices.Marshal.SizeOf(type);
                double[,] facetVertArray = new double[maxVertsSt, 3];
                double[,] facetNormalsArray = new double[maxVertsSt, 3];
                List<double> stl_verts = new List<double>();
                while (iterator != -1)
                {
                    int numVertices;
                    int numNormals;
                    theUFSession1.Facet.AskNumVertsInFacet(bodyTag,
                        iterator, out numVertices);
                    theUFSession1.Facet.AskVerticesOfFacet(bodyTag,
                        iterator, out numNormals, facetVertArray);
                    theUFSession1.Facet.AskNormalsOfFacet(bodyTag,
                        iterator, out numNormals, facetNormalsArray);
                    // The writer groups the values in nines, so a facet with more vertices is
                    // split into a fan of triangles from its first vertex. The normals that are
                    // read are not written out.
                    for (int t = 1; t + 1 < numVertices; t++)
                    {
                        // A quad with vertices 0 to 3 gives triangles (0, 1, 2) and (0, 2, 3),
                        // adding 18 values. A triangle gives one pass and 9 values, and a facet
                        // with fewer than three vertices adds nothing.
                        foreach (int i in new int[] { 0, t, t + 1 })
                        {
                            stl_verts.Add(facetVertArray[i, 0]);
                            stl_verts.Add(facetVertArray[i, 1]);
                            stl_verts.Add(facetVertArray[i, 2]);
                        }
                    }
                    theUFSession1.Facet.CycleFacets(bodyTag,
                        ref iterator);
                }
                // The list is written in model units; conversion is left to the shared
                // AdjustSTLScale call below.
                WriteBinarySTLFile(filename, ref stl_verts);
            }
            // Both the body route and the faceted route reach this point, so each written file is
            // rescaled exactly once before its triangles are counted from disk.
            AdjustSTLScale(filename);
            int numTri = STLTriangleCount(filename);
            return numTri;
		}
		finally
		{
			NXOpen.Session.GetSession().DeleteUndoMark(session_undo, null);
		}
	}
    /// <summary>
    /// Writes through an NX STL creator with automatic normal generation off and the given
    /// adjacency tolerance, then rescales and counts the file the same way ExportSTL does.
    /// </summary>
    public int ExportSTLWithCreator(string filename, Object part, double adjcTol, double triangleTol)
    {
        NXOpen.Session theSession = NXOpen.Session.GetSession();
        NXOpen.Part workPart = theSession.Parts.Work;
        NXOpen.Part displayPart = theSession.Parts.Display;

        NXOpen.Session.UndoMarkId markId1 = theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "Start");

        NXOpen.STLCreator stlCreator1;
        stlCreator1 = theSession.DexManager.CreateStlCreator();

        stlCreator1.AutoNormalGen = false;

        stlCreator1.AdjacencyTol = adjcTol;

        stlCreator1.OutputFile = filename;

        theSession.SetUndoMarkName(markId1, "STL Export");

        // The cast requires part to be an NXObject, and it is the only object placed in the export
        // selection.
        stlCreator1.ExportSelectionBlock.Add((NXOpen.NXObject)part);

        NXOpen.Session.UndoMarkId markId2;
        markId2 = theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "STL Export");

        NXOpen.NXObject nXObject1;
        // Commit writes OutputFile. The invisible mark around it is removed right after, while the
        // visible mark stays in the session's undo list.
        nXObject1 = stlCreator1.Commit();

        theSession.DeleteUndoMark(markId2, null);

        theSession.SetUndoMarkName(markId1, "STL Export");
        stlCreator1.Destroy();

        // The session is asked to clean up faceted faces and edges before the file is read back
        // and rescaled.
        theSession.CleanUpFacetedFacesAndEdges();
        AdjustSTLScale(filename);
        return STLTriangleCount(filename);
    }
    /// <summary>
    /// Counts by reading the whole file back, at three indices per triangle, so 12 indices give 4.
    /// A file that cannot be opened leaves both arrays empty and counts 0, and a truncated file
    /// counts only its complete triangles.
    /// </summary>
    public int STLTriangleCount(string filename)
    {
        double[] vertexCoords = { }; //Array to hold the STL export X, Y, and Z coordinates of the vertices
        int[] vertexIndices = { }; //Array to hold the vertexes of the exported STL file
        ReadBinarySTLFile(filename, ref vertexCoords, ref vertexIndices);
        return (vertexIndices.Length / 3);
    }
    /// <summary>
    /// Rescales only when the work part is in inches, multiplying every coordinate by 25.4, so 2.0
    /// becomes 50.8. Running it twice on the same file scales it twice. The rewrite also replaces
    /// the header and zeroes the normals, as WriteBinarySTLFile always does.
    /// </summary>
    public void AdjustSTLScale(string filename)
    {
        LannoLix.Core.Data.Features.FrFeatureProperty.Units preferencesUnits = GetUnits();
        if (preferencesUnits == LannoLix.Core.Data.Features.FrFeatureProperty.Units.INCHES)
        {
            double[] vertexCoords = { }; //Array to hold the STL export X, Y, and Z coordinates of the vertices
            int[] vertexIndices = { }; //Array to hold the vertexes of the exported STL file
            ReadBinarySTLFile(filename, ref vertexCoords, ref vertexIndices);
            List<double> stl_verts = new List<double>();
            for (int i = 0; i < vertexCoords.Length; i++)
                stl_verts.Add(vertexCoords[i] * 25.4);
            WriteBinarySTLFile(filename, ref stl_verts);
        }
    }
    /// <param name="Filename">file to write</param>
    /// <param name="stl_verts">array of all three vertices per triangle; need to adjust units prior to use</param>
    public bool WriteBinarySTLFile(string Filename, ref List<double> stl_verts)
    {
        // Writes the binary STL layout: an 80-byte header, a 32-bit triangle count, then 50 bytes
        // per triangle. Coordinates are narrowed from double to float. Any exception returns false
        // instead of propagating, and the ref list is only read.
        System.IO.FileStream fs = null;
        System.IO.BinaryWriter binWriter = null;
        try
        {
            fs = new System.IO.FileStream(Filename, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            binWriter = new System.IO.BinaryWriter(fs);

            // Unset entries stay as null characters. BinaryWriter's default UTF-8 encoding writes
            // each of these characters as one byte, so the header is exactly 80 bytes.
            char[] strData = new char[80]; //Define the char array to hold the file header
            strData[0] = 's'; //s
            strData[1] = 't'; //t
            strData[2] = 'l'; //l
            strData[3] = ' '; //Space
            strData[4] = 'b'; //b
            strData[5] = 'i'; //i
            strData[6] = 'n'; //n
            strData[7] = 'a'; //a
            strData[8] = 'r'; //r
            strData[9] = 'y'; //y
            binWriter.Write(strData); //Write the file binary STL file header           
            double[] verts = stl_verts.ToArray();
            // Integer division drops any values past the last full group of nine, so 20 values
            // give n = 2 and the last 2 are ignored.
            UInt32 n = (UInt32)(verts.Length / 9);

            binWriter.Write(n); //Write the facet count

            //Go through and write the facet data to the binary file
            for (int i = 0; i < n; i++)
            {
                // Each facet normal is written as three zero floats; ReadBinarySTLFile reads and
                // discards these three values.
                float fn = 0.0F;
                binWriter.Write(fn);
                binWriter.Write(fn);
                binWriter.Write(fn);

                //Vertex 1
                binWriter.Write(Convert.ToSingle(verts[i * 9]));
                binWriter.Write(Convert.ToSingle(verts[(i * 9) + 1]));
                binWriter.Write(Convert.ToSingle(verts[(i * 9) + 2]));

                //Vertex 2
                binWriter.Write(Convert.ToSingle(verts[(i * 9) + 3]));
                binWriter.Write(Convert.ToSingle(verts[(i * 9) + 4]));
                binWriter.Write(Convert.ToSingle(verts[(i * 9) + 5]));

                //Vertex 3
                binWriter.Write(Convert.ToSingle(verts[(i * 9) + 6]));
                binWriter.Write(Convert.ToSingle(verts[(i * 9) + 7]));
                binWriter.Write(Convert.ToSingle(verts[(i * 9) + 8]));

                //Write the two filler bytes at the end of the facet
                byte b = 0;
                binWriter.Write(b);
                binWriter.Write(b);
            }
            binWriter.Close();
            fs.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <param name="Filename">file to read</param>
    /// <param name="vertexCoords">array of all three vertices per triangle; will need to adjust units before use</param>
    /// <param name="vertexIndices">index of the three vertices for each triangle</param>
    public bool ReadBinarySTLFile(string Filename, ref double[] vertexCoords, ref int[] vertexIndices)
    {
        // Fills vertexCoords with nine doubles per triangle in file order, and vertexIndices with
        // 1-based running numbers: triangle 1 gets 1, 2, 3 and triangle 2 gets 4, 5, 6. Shared
        // vertices are not merged, so every index has its own three coordinates.
        System.IO.FileStream fs = null;
        System.IO.BinaryReader binReader = null;
        try
        {
            fs = new System.IO.FileStream(Filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            binReader = new System.IO.BinaryReader(fs);

            int lastPercent = -1; //The last integer value of the progress percentage

            binReader.ReadBytes(80); //Discard the STL file header
            int n = binReader.ReadInt32(); //Get the number of triangles from the binary file            
            int i = 0; //Counter variable

            // Both arrays are sized from the stored count before any triangle is read; a file that
            // runs short is trimmed in the EndOfStream handler.
            vertexCoords = new double[(n * 3) * 3]; //Define the arrays for storing the vertex coordinates and the vertex indices
            vertexIndices = new int[(n * 3)];
            //Go through the binary file
            for (i = 1; i <= n; i++)
            {
                int percent = Convert.ToInt32(((double)fs.Position / (double)fs.Length) * 100);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                }

                //Extract the vertex coordinates from the file one at a time
                binReader.ReadSingle();
                binReader.ReadSingle();
                binReader.ReadSingle();

                // The three floats read just before this were the facet normal and are discarded;
                // each vertex coordinate is widened back to double.
                vertexCoords[(i - 1) * 9] = Convert.ToDouble(binReader.ReadSingle());
                vertexCoords[((i - 1) * 9) + 1] = Convert.ToDouble(binReader.ReadSingle());
                vertexCoords[((i - 1) * 9) + 2] = Convert.ToDouble(binReader.ReadSingle());
                vertexIndices[((i - 1) * 3)] = ((i - 1) * 3) + 1;

                vertexCoords[((i - 1) * 9) + 3] = Convert.ToDouble(binReader.ReadSingle());
                vertexCoords[((i - 1) * 9) + 4] = Convert.ToDouble(binReader.ReadSingle());
                vertexCoords[((i - 1) * 9) + 5] = Convert.ToDouble(binReader.ReadSingle());
                vertexIndices[((i - 1) * 3) + 1] = ((i - 1) * 3) + 2;

                vertexCoords[((i - 1) * 9) + 6] = Convert.ToDouble(binReader.ReadSingle());
                vertexCoords[((i - 1) * 9) + 7] = Convert.ToDouble(binReader.ReadSingle());
                vertexCoords[((i - 1) * 9) + 8] = Convert.ToDouble(binReader.ReadSingle());
                vertexIndices[((i - 1) * 3) + 2] = ((i - 1) * 3) + 3;

                binReader.ReadByte();
                binReader.ReadByte(); //Discard the two filler bytes at the end of each facet
            }
            binReader.Close();
            fs.Close();
            return true;
        }
        catch (EndOfStreamException)
        {
            // A file shorter than its triangle count keeps only the triangles read in full, each
            // 50 bytes after the 84-byte header.
            int read = (int)Math.Max(0, (fs.Position - 84) / 50);
            // A stream stopped at position 200 keeps (200 − 84) / 50 = 2 whole triangles, so 18
            // coordinates and 6 indices. A file too short for its header and count stays below
            // position 84, which gives 0 and empty arrays.
            Array.Resize(ref vertexCoords, read * 9);
            Array.Resize(ref vertexIndices, read * 3);
            binReader.Close();
            fs.Close();
            return true;
        }
        catch (Exception)
        {
            // Other failures, such as a missing file, return false, and any arrays already
            // assigned are left as they were.
            if (binReader != null)
                binReader.Close();
            if (fs != null)
                fs.Close();
            return false;
        }
    }
    /// <summary>
    /// Imports a file into the work part at scale 1, at the origin with an identity orientation,
    /// onto the work layer and into a named group. Returns the tag of the group's first member as a
    /// decimal string. The string is empty when nothing was committed, when the first object is not
    /// a group, or when the group has no members.
    /// </summary>
    public string ImportFrustumJTFile(string filename)
    {
        NXOpen.Session theSession = NXOpen.Session.GetSession();
        NXOpen.Part workPart = theSession.Parts.Work;
        NXOpen.Session.UndoMarkId markId1;
        markId1 = theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "Import Part");

        NXOpen.PartImporter PartImporter;
        PartImporter = workPart.ImportManager.CreatePartImporter();

        PartImporter.FileName = filename;
        PartImporter.Scale = 1.0;
        PartImporter.CreateNamedGroup = true;
        PartImporter.ImportViews = false;
        PartImporter.ImportCamObjects = false;
        PartImporter.LayerOption = NXOpen.PartImporter.LayerOptionType.Work;
        PartImporter.DestinationCoordinateSystemSpecification = NXOpen.PartImporter.DestinationCoordinateSystemSpecificationType.Work;
        NXOpen.Matrix3x3 matrix1;
        matrix1.Xx = 1.0;
        matrix1.Xy = 0.0;
        matrix1.Xz = 0.0;
        matrix1.Yx = 0.0;
        matrix1.Yy = 1.0;
        matrix1.Yz = 0.0;
        matrix1.Zx = 0.0;
        matrix1.Zy = 0.0;
        matrix1.Zz = 1.0;
        NXOpen.NXMatrix nXMatrix1;
        nXMatrix1 = workPart.NXMatrices.Create(matrix1);

        PartImporter.DestinationCoordinateSystem = nXMatrix1;
        NXOpen.Point3d point1 = new NXOpen.Point3d(0.0, 0.0, 0.0);
        PartImporter.DestinationPoint = point1;
        NXOpen.Session.UndoMarkId markId2;
        markId2 = theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "Import Part Commit");

        NXOpen.NXObject[] nXObjects1;
        PartImporter.Commit();
        nXObjects1 = PartImporter.GetCommittedObjects();
        theSession.DeleteUndoMark(markId2, null);

        PartImporter.Destroy();

        string valStr = string.Empty;
        if (nXObjects1.Length > 0)
        {
            int size;
            Tag[] contents;
            NXOpen.UF.UFSession theUFSession = NXOpen.UF.UFSession.GetUFSession();
            // Only the first committed object is examined, and only when it is a Group.
            NXOpen.Group group1 = nXObjects1[0] as NXOpen.Group;
            if (group1 != null)
            {
                size = 0;
                contents = null;

                theUFSession.Group.AskGroupData(group1.Tag, out contents, out size);
                if (size > 0)
                {
                    NXOpen.NXObject nXObject2 = (NXOpen.NXObject)NXOpen.Utilities.NXObjectManager.Get(contents[0]);
                    // The tag is kept as text so UInt32.Parse can turn it back into an object
                    // below.
                    valStr = NXOpen.Utilities.NXObjectManager.Get(contents[0]).Tag.ToString();

                }
                NXOpen.Group visibleObjectsEntityTag = null;
                // The group is then passed to a gateway group builder as the group in action and
                // committed with the active-group option on.
                NXOpen.GroupBuilder groupBuilder1 = workPart.CreateGatewayGroupBuilder(visibleObjectsEntityTag);
                groupBuilder1.ActivegroupOption = true;
                groupBuilder1.ActionType = 3;
                groupBuilder1.GroupInAction.Value = group1;
                groupBuilder1.Commit();
                groupBuilder1.Destroy();
            }

        }

        // When nothing was imported, valStr stays empty and is returned as it is. The cast throws
        // if the first member is not a faceted body.
        if (valStr != string.Empty)
        {
            NXOpen.TaggedObject RetrieveObject = NXOpen.Utilities.NXObjectManager.GetObjectFromUInt(UInt32.Parse(valStr));
            NXOpen.Facet.FacetedBody FaceBodyRetrieved = (NXOpen.Facet.FacetedBody)RetrieveObject;
        }

        return valStr;
    }
    /// <summary>
    /// Sets the work view to wireframe with dim edges, then imports the file as one faceted body
    /// into the work part with its coordinates read as millimetres, the units AdjustSTLScale
    /// writes. The committed object is not returned, and the visible undo mark stays in place.
    /// </summary>
    public void ImportSTL(string filename)
    {
        NXOpen.Session theSession = NXOpen.Session.GetSession();
        NXOpen.Part workPart = theSession.Parts.Work;
        theSession.Parts.Display.ModelingViews.WorkView.RenderingStyle =
            NXOpen.View.RenderingStyleType.WireframeWithDimEdges;
        theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "Start");

        NXOpen.Facet.STLImportBuilder StlimportBuilder1;
        StlimportBuilder1 = workPart.FacetedBodies.CreateSTLImportBuilder();

        StlimportBuilder1.FacetBodyType = NXOpen.Facet.STLImportBuilder.FacetBodyTypes.Single;
        StlimportBuilder1.AngularTolerance = NXOpen.Facet.STLImportBuilder.AngularToleranceTypes.FaceAngleTolerance;
        StlimportBuilder1.STLFileUnits = NXOpen.Facet.STLImportBuilder.STLFileUnitsTypes.Millimeters;
        StlimportBuilder1.File = filename;

        NXOpen.NXObject nXObject1;
        nXObject1 = StlimportBuilder1.Commit();

        StlimportBuilder1.Destroy();
    }
    /// <summary>
    /// Any part unit other than inches maps to MM, so AdjustSTLScale rescales only inch parts.
    /// </summary>
    public LannoLix.Core.Data.Features.FrFeatureProperty.Units GetUnits()
    {
        NXOpen.Session theSession = NXOpen.Session.GetSession();
        NXOpen.Part workPart = theSession.Parts.Work;
        if (workPart.PartUnits != NXOpen.BasePart.Units.Inches)
        {
            return LannoLix.Core.Data.Features.FrFeatureProperty.Units.MM;
        }
        return LannoLix.Core.Data.Features.FrFeatureProperty.Units.INCHES;
    }

    /// <summary>
    /// Copies one face into a new sheet body with a copy-face feature and returns that body as
    /// found in the work part. It throws in history-free mode before any builder is created.
    /// </summary>
    public object CreateSheetBodyFromFace(object face, object body)
    {
        NXOpen.Session theSession = NXOpen.Session.GetSession();
        NXOpen.Part workPart = theSession.Parts.Work;
        NXOpen.Part displayPart = theSession.Parts.Display;
        NXOpen.Session.UndoMarkId markId1;
        markId1 = theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "Start");

        NXOpen.Features.Feature nullNXOpen_Features_Feature = null;
        NXOpen.Features.CopyFaceBuilder copyFaceBuilder1;
        if (!workPart.Preferences.Modeling.GetHistoryMode())
            throw new Exception("Create or edit of a Feature was recorded in History Mode but playback is in" +
                " History-Free Mode.");
        copyFaceBuilder1 = workPart.Features.CreateCopyFaceBuilder(nullNXOpen_Features_Feature);

        NXOpenUI.SelectionStepAttributes selectionStepAttributes1;
        selectionStepAttributes1.DomainAttribute = 0;
        selectionStepAttributes1.FilterType = NXOpenUI.SelectionStepAttributes.Filter.Union;
        selectionStepAttributes1.Toggle = false;
        selectionStepAttributes1.Scope = NXOpenUI.SelectionStepAttributes.InclusionScope.OneObject;
        selectionStepAttributes1.SettingAction = NXOpenUI.SelectionStepAttributes.Action.AllowMergingOfAttributes;
        copyFaceBuilder1.FaceToCopy.SelectionStepAttributes = selectionStepAttributes1;

        copyFaceBuilder1.FaceToCopy.RelationScope = 511;

        copyFaceBuilder1.Motion.DistanceAngle.OrientXpress.AxisOption = NXOpen.GeometricUtilities.OrientXpressBuilder.Axis.ZAxis;

        copyFaceBuilder1.Motion.DistanceAngle.OrientXpress.PlaneOption = NXOpen.GeometricUtilities.OrientXpressBuilder.Plane.ZxPlane;

        copyFaceBuilder1.Motion.AlongCurveAngle.AlongCurve.IsPercentUsed = true;

        copyFaceBuilder1.Motion.AlongCurveAngle.AlongCurve.Expression.RightHandSide = "0";

        copyFaceBuilder1.Motion.OrientXpress.AxisOption = NXOpen.GeometricUtilities.OrientXpressBuilder.Axis.ZAxis;

        copyFaceBuilder1.Motion.OrientXpress.PlaneOption = NXOpen.GeometricUtilities.OrientXpressBuilder.Plane.ZxPlane;

        // Every face-finding option is switched off, so the selection holds only the face named by
        // the rule set below.
        copyFaceBuilder1.FaceToCopy.CoplanarEnabled = false;

        copyFaceBuilder1.FaceToCopy.CoplanarAxesEnabled = false;

        copyFaceBuilder1.FaceToCopy.CoaxialEnabled = false;

        copyFaceBuilder1.FaceToCopy.EqualDiameterEnabled = false;

        copyFaceBuilder1.FaceToCopy.TangentEnabled = false;

        copyFaceBuilder1.FaceToCopy.SymmetricEnabled = false;

        copyFaceBuilder1.FaceToCopy.OffsetEnabled = false;

        copyFaceBuilder1.FaceToCopy.UseFaceBrowse = true;

        NXOpenUI.SelectionStepAttributes selectionStepAttributes2;
        selectionStepAttributes2.DomainAttribute = 0;
        selectionStepAttributes2.FilterType = NXOpenUI.SelectionStepAttributes.Filter.Union;
        selectionStepAttributes2.Toggle = false;
        selectionStepAttributes2.Scope = NXOpenUI.SelectionStepAttributes.InclusionScope.OneObject;
        selectionStepAttributes2.SettingAction = NXOpenUI.SelectionStepAttributes.Action.ExcludeDependents;
        copyFaceBuilder1.Motion.DistanceAngle.Component1.SelectionStepAttributes = selectionStepAttributes2;

        copyFaceBuilder1.Motion.Option = NXOpen.GeometricUtilities.ModlMotion.Options.AngleOnCurve;

        // All motion distances, angles and deltas are set to 0, so none of the motion values adds
        // a distance or an angle to the copy.
        copyFaceBuilder1.Motion.DistanceValue.RightHandSide = "0";

        copyFaceBuilder1.Motion.DistanceBetweenPointsDistance.RightHandSide = "0";

        copyFaceBuilder1.Motion.RadialDistance.RightHandSide = "0";

        copyFaceBuilder1.Motion.Angle.RightHandSide = "0";

        copyFaceBuilder1.Motion.DistanceAngle.Distance.RightHandSide = "0";

        copyFaceBuilder1.Motion.DistanceAngle.Angle.RightHandSide = "0";

        copyFaceBuilder1.Motion.DeltaEnum = NXOpen.GeometricUtilities.ModlMotion.Delta.XAndYAndZ;

        copyFaceBuilder1.Motion.DeltaXc.RightHandSide = "0";

        copyFaceBuilder1.Motion.DeltaYc.RightHandSide = "0";

        copyFaceBuilder1.Motion.DeltaZc.RightHandSide = "0";

        copyFaceBuilder1.Motion.AlongCurveAngle.AlongCurve.Expression.RightHandSide = "0";

        copyFaceBuilder1.Motion.AlongCurveAngle.AlongCurveAngle.RightHandSide = "0";

        NXOpen.Face[] faces = new NXOpen.Face[1];
        NXOpen.Face face1 = (NXOpen.Face)face;
        faces[0] = face1;
        NXOpen.FaceDumbRule faceDumbRule1;
        // The rule lists exactly one face, face1, and ReplaceRules makes it the collector's only
        // rule.
        faceDumbRule1 = workPart.ScRuleFactory.CreateRuleFaceDumb(faces);

        NXOpen.SelectionIntentRule[] rules1 = new NXOpen.SelectionIntentRule[1];
        rules1[0] = faceDumbRule1;
        copyFaceBuilder1.FaceToCopy.FaceCollector.ReplaceRules(rules1, false);

        // The view orientation, the origin and directions, and the two scalars below are fixed
        // values and are not derived from the face.
        workPart.Views.WorkView.ZOrient = NXOpen.View.ZOrientType.TopDown;

        NXOpen.Point3d origin1 = new NXOpen.Point3d(-1.8726119560878999, 2.3516006299717599, 0.0);
        NXOpen.Vector3d viewDirection1 = new NXOpen.Vector3d(-0.0, 0.0, -1.0);
        NXOpen.Vector3d viewNormal1 = new NXOpen.Vector3d(0.0, 1.0, 0.0);

        NXOpen.Scalar nXScalar1;
        nXScalar1 = workPart.Scalars.CreateScalar(0.39707131844861634, NXOpen.Scalar.DimensionalityType.None, NXOpen.SmartObject.UpdateOption.WithinModeling);

        NXOpen.Scalar nXScalar2;
        nXScalar2 = workPart.Scalars.CreateScalar(0.68289262707436557, NXOpen.Scalar.DimensionalityType.None, NXOpen.SmartObject.UpdateOption.WithinModeling);

        NXOpen.Point point1;
        // The point, direction and axis are built on face1 from the two fixed scalars, and the
        // axis becomes the motion's linear axis; point3 is created and then deleted.
        point1 = workPart.Points.CreatePoint(face1, nXScalar1, nXScalar2, NXOpen.SmartObject.UpdateOption.WithinModeling);

        NXOpen.Direction direction1;
        direction1 = workPart.Directions.CreateDirection(face1, point1, NXOpen.Sense.Forward, NXOpen.SmartObject.UpdateOption.WithinModeling);

        NXOpen.Axis axis1;
        axis1 = workPart.Axes.CreateAxis(point1, direction1, NXOpen.SmartObject.UpdateOption.WithinModeling);

        copyFaceBuilder1.Motion.DistanceAngle.LinearAxis = axis1;

        NXOpen.Point nXPoint1;
        nXPoint1 = workPart.Points.CreatePoint(face1, nXScalar1, nXScalar2, NXOpen.SmartObject.UpdateOption.WithinModeling);

        NXOpen.Point point3;
        point3 = workPart.Points.CreatePoint(face1, nXScalar1, nXScalar2, NXOpen.SmartObject.UpdateOption.WithinModeling);

        copyFaceBuilder1.Motion.DistanceAngle.LinearAxis = axis1;

        NXOpen.Unit unit = copyFaceBuilder1.Motion.RadialOriginDistance.Units;
        NXOpen.Expression expression1;
        expression1 = workPart.Expressions.CreateSystemExpressionWithUnits(
            "0", unit);

        workPart.Points.DeletePoint(point3);

        copyFaceBuilder1.Motion.DistanceAngle.LinearAxis = axis1;

        NXOpen.Vector3d vector1 = new NXOpen.Vector3d(0.0, 0.0, 1.0);
        copyFaceBuilder1.Motion.DistanceAngle.AngularDirection = vector1;

        NXOpen.NXObject nXObject1;
        // Commit creates the copy-face feature, and its journal identifier is then used to find
        // the new body.
        nXObject1 = copyFaceBuilder1.Commit();
        copyFaceBuilder1.Destroy();

        // FindObject searches the current work part, so the work part must stay the same between
        // the commit and this lookup.
        NXOpen.Body CopyFaceBodyRetrived = theSession.Parts.Work.Bodies.FindObject(nXObject1.JournalIdentifier);

       
        return CopyFaceBodyRetrived;
    }
    /// <summary>
    /// Returns the features whose nodes are flagged for optimization, in the hierarchy's list
    /// order. An empty hierarchy, or one with no flagged nodes, gives an empty list.
    /// </summary>
    public List<LannoLix.Core.Data.Features.FrFeature> RefreshFeatures(FrApp FrApplication)
    {
        List<LannoLix.Core.Data.Features.FrFeature> ret = new List<LannoLix.Core.Data.Features.FrFeature>();
        foreach (FrFeatureNode f in FrApplication.FeatureHierarchy.nodeList)
        {
            if (f.bInOptimization)
                ret.Add(f.feature);
        }
        return ret;
    }
}
}

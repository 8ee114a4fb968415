/*
 * Keeps the per-part state of an NXOpen add-in. It stores the FrApp data model as a base64 string
 * inside a user-defined object of the work part, reloads that model whenever Sync sees a different
 * part path, and resolves the model's design-space records to live bodies by name. Sync must run
 * first: it registers the static user-defined class that SaveFrustumAsUDO and LoadFrustumAsUDO
 * look objects up by, and it builds the FrApp that Save, the coloring methods and the result
 * methods read. Optimization results are faceted bodies in the work part. RetrieveResultsByTags
 * renames them to a type prefix plus a design-space name and tags them with attributes, while
 * RetrieveResults rebuilds the same name map from stored data. getResultByName, ShowResult,
 * HideResult and HideAllResults find bodies through that shared resultMap, and clearResults
 * deletes them and empties the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using LannoLix.Core.Utils;
using NXOpen;
using NXOpen.Features;
using NXOpen.Utilities;
using NXOpenUI;
using Newtonsoft.Json;
using System.Text;
using Facet = NXOpen.Facet;

/// <summary>
/// Holds one FrApp per work part path together with its object mappers, result name map and FEA
/// value map. Sync swaps the app and single mapper when the path changes, and ClearFrustumWorkflow
/// swaps them for fresh instances.
/// </summary>
public class FrAppState
{
    /// <summary>
    /// Full path of the part last loaded by Sync. It starts empty, so the first Sync with a part
    /// whose path is not empty always reloads.
    /// </summary>
    string sourcePart = string.Empty;
    private FrApp frApp;
    /// <summary>
    /// Per-body mappers keyed by FrApp.CurrentBody, used instead of objectMapper while IsAssembly
    /// reports true. Entries are added only through the ObjectMapper setter, and this class never
    /// replaces or removes one.
    /// </summary>
    private Dictionary<string, SiemensNXObjectMapper> bodyObjectMapper = new Dictionary<string, SiemensNXObjectMapper>();
    private SiemensNXObjectMapper objectMapper;
    /// <summary>
    /// Static, so the class registration is shared by every instance in the session. Sync creates
    /// it lazily, so Sync must run before the UDO save and load methods, which pass this field to
    /// GetUdosOfClass.
    /// </summary>
    private static NXOpen.UserDefinedObjects.UserDefinedClass frustumUDOclass;
    /// <summary>
    /// Result of DeSerialize in Sync. When it is false, Sync forces isAssembly to true.
    /// </summary>
    private bool bLoadedFromFile;
    private bool bResetWorkflow;
    /// <summary>
    /// Save writes the serialized model only while this is true. It starts true, and this class
    /// only ever assigns true to it.
    /// </summary>
    private bool bDirty = true;
    private FrJob theJob;
    /// <summary>
    /// Reuses the current job unless there is none or its status is eALLDONE or eCANCELLED, in
    /// which case a new FrJob is built for dir. The dir argument has no effect while an active job
    /// is reused, and verifyDirectories runs on both paths.
    /// </summary>
    public FrJob Job(String dir) { 
      if (theJob == null || theJob.status == FrJob.FrJobStatus.eALLDONE || theJob.status == FrJob.FrJobStatus.eCANCELLED) 
      {
        theJob = new FrJob(dir);
      }
      theJob.verifyDirectories();
      return theJob;
    }

    /// <summary>
    /// Keys used here are "Maximum Displacement", "Maximum Stress" and "Maximum Strain".
    /// RetrieveResults and RetrieveResultsByTags fill it and clearResults empties it; ShowResult
    /// stores the first two of these same strings in currentResultType.
    /// </summary>
    private Dictionary<String, Double> FEAValueMap = new Dictionary<string, double>();
    /// <summary>
    /// Maps a result name (type prefix + "_" + design-space name) to the body name that
    /// getResultByName matches. Every place in this class that fills it stores the key as its own
    /// value.
    /// </summary>
    private Dictionary<String, String> resultMap = new Dictionary<string, string>();

    public Dictionary<String, Double> getFEAValueMap()
    {
      return FEAValueMap;
    }

    /// <summary>
    /// Starts at the topology result; only ShowResult changes it afterwards.
    /// </summary>
    private String currentResultType = FrOptimizationResult.FR_TOPOPT_RESULT;

    public String getCurrentResultType()
    {
      return currentResultType;
    }
    
    /// <summary>
    /// Does nothing unless DesignSpace resolves to a live body. Otherwise it refreshes the current
    /// design space's material from that body, synchronizes the mapper with the part, and then
    /// writes the whole serialized model into the user-defined object.
    /// </summary>
    public void Save(Part part)
    {
      NXObject MasterDesignSpace;
      MasterDesignSpace = DesignSpace;

      if (MasterDesignSpace != null)
      {
        Application.DesignSpace.material = SiemensNXObjectMapper.ExtractMaterial(MasterDesignSpace, Application);

        ObjectMapper.Synchronize(Application, part);
        if(bDirty)
        {
            string json = Application.serializer.Serialize();
            SaveFrustumAsUDO(json);
        }
      }
    }

    // Replace an unacceptable character in an SNX identifier with an underscore and the decimal ASCII value
    public static string Sanitize(string s)
    {
      // Each character that is not a letter or digit becomes its UTF-16 code value between
      // underscores, so "A-1" gives "A_45_1" and a space gives "_32_". Letters outside ASCII pass
      // through unchanged because char.IsLetter accepts them.
      return string.Join("", s.AsEnumerable().Select(chr => (char.IsLetter(chr) || char.IsDigit(chr) ? chr.ToString() : $"_{(short)chr}_")));
    }
    /// <summary>
    /// Call order inside is fixed: register the user-defined class, reload the model if the part
    /// path changed, then on every call set isAssembly, refresh materials and synchronize the
    /// mapper.
    /// </summary>
    public void Sync(Part part)
    {
      if (frustumUDOclass == null)
      {
        // Registered once for the process lifetime, because the field is static and only filled
        // while it is null.
        frustumUDOclass = NXOpen.Session.GetSession().UserDefinedClassManager.CreateUserDefinedObjectClass("LannoLix_UDO", "LannoLix Data Store");
      }

      // The same part synced again skips deserialization, so in-memory edits to the model are kept
      // rather than overwritten from the stored string.
      if (part.FullPath != sourcePart)
      {
        sourcePart = part.FullPath;

        objectMapper = new SiemensNXObjectMapper();

        // A fresh FrApp for the new path replaces the old model before the stored JSON is
        // deserialized into it, and FrJob.CleanUp is run for the same path.
        frApp = new FrApp(part.FullPath);
        FrJob.CleanUp(part.FullPath);

        {
          string json = string.Empty;
          // Any failure while reading the stored string, such as a missing entry or text that is
          // not valid base64, is swallowed. json then stays empty and DeSerialize receives the
          // empty string.
          try
          {
            json = LoadFrustumAsUDO();
          }
          catch (Exception)
          { }
          bLoadedFromFile = Application.serializer.DeSerialize(json);

          // Sets CurrentBody to each body key and offers a new mapper for it. The setter keeps the
          // mapper only in assembly mode and only when that body has none yet, so in part mode
          // these assignments are dropped. After the loop, CurrentBody is left at the last key.
          foreach (KeyValuePair<String, FrDesignSpace> pair in Application.bodies)
          {
            Application.CurrentBody = pair.Key;
            this.ObjectMapper = new SiemensNXObjectMapper();
          }
          // Rebuilds resultMap and the FEA values from the deserialized result, then renames any
          // result bodies still carrying index-numbered names into the design-space naming used
          // here.
          RetrieveResults(Application.result);
          MigrateResults();
        }
      }
      
      
      // When nothing was loaded from the part, isAssembly is forced to true; otherwise the loaded
      // value is kept.
      Application.isAssembly = bLoadedFromFile?Application.isAssembly:true;
      if (DesignSpace != null)
      {
        foreach (FrDesignSpace b in Application.Bodies)
        {
          b.material = SiemensNXObjectMapper.ExtractMaterial(b, Application);
        }
      }

      if (DesignSpace != null)
      {
        ObjectMapper.Synchronize(Application, part);
      }
    }

    /// <summary>
    /// Stores json as the base64 form of its UTF-16 (Encoding.Unicode) bytes in string slot 0 of
    /// the first object of the class. If no object exists, one is created. For example, "{}"
    /// becomes bytes 7B 00 7D 00 and is stored as "ewB9AA==". Any objects after the first are
    /// ignored.
    /// </summary>
    public void SaveFrustumAsUDO(string json)
    {
      NXOpen.UserDefinedObjects.UserDefinedObjectManager UDOManager = NXOpen.Session.GetSession().Parts.Work.UserDefinedObjectManager;
      NXOpen.UserDefinedObjects.UserDefinedObject[] work = UDOManager.GetUdosOfClass(frustumUDOclass);

      if (work == null || work.Length <= 0)
      {
        NXOpen.UserDefinedObjects.UserDefinedObject theFrustumUdo = UDOManager.CreateUserDefinedObject(frustumUDOclass);
        theFrustumUdo.SetStrings(new string[] { Convert.ToBase64String(Encoding.Unicode.GetBytes(json)) });
      }
      else
      {
        if (json != null && json.Length > 0)
        {
          work[0].SetStrings(new string[] { Convert.ToBase64String(Encoding.Unicode.GetBytes(json)) });
        }
        else
        {
          // An empty or null json on an existing object writes a one-element array holding null. A
          // later LoadFrustumAsUDO then passes null to FromBase64String, which throws, and Sync's
          // empty catch turns that into empty json.
          work[0].SetStrings(new string[1]);
        }
      }
    }

    /// <summary>
    /// Reverses SaveFrustumAsUDO by reading string slot 0 of the first object of the class. If the
    /// work part has no such object, it returns the empty string.
    /// </summary>
    public string LoadFrustumAsUDO()
    {
      NXOpen.UserDefinedObjects.UserDefinedObjectManager UDOManager = NXOpen.Session.GetSession().Parts.Work.UserDefinedObjectManager;
      NXOpen.UserDefinedObjects.UserDefinedObject[] work = UDOManager.GetUdosOfClass(frustumUDOclass);

      string json = String.Empty;
      if (work != null && work.Length > 0)
      {
        var base64EncodedBytes = System.Convert.FromBase64String(work[0].GetStrings()[0]);
        json = System.Text.Encoding.Unicode.GetString(base64EncodedBytes);
      }
      return json;
    }

    /// <summary>
    /// Under one invisible undo mark, it resets each body's color and queues for deletion the
    /// datums named by its symmetry planes, rotational symmetry, acceleration, extrude vector and
    /// overhang, then runs a single DoUpdate. Any exception silently abandons the remaining
    /// deletions, but the in-memory reset after the try still runs. It returns this so calls can be
    /// chained.
    /// </summary>
    public FrAppState ClearFrustumWorkflow(Part part) 
    {
        try
        {
          NXOpen.Session.UndoMarkId undo = NXOpen.Session.GetSession().SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "Delete Frustum Workflow");

          foreach (FrDesignSpace b in Application.Bodies)
          {
            // ClearDesignSpaceColor and Application.DesignSpace both follow CurrentBody, so this
            // assignment must come before them.
            Application.CurrentBody = b.designSpaceName;
            ClearDesignSpaceColor();
            foreach (FrSymmetry sym in Application.DesignSpace.symmetry) 
            {
              if (sym != null && sym.symmetryName != null)
              {
                NXOpen.NXObject theDatum = SiemensNXObjectMapper.FindDatum(sym.symmetryName);
                NXOpen.Session.GetSession().UpdateManager.AddToDeleteList(theDatum);
              }
            }

            if (Application.ManufacturingConstraints.rotationalSymmetry.symmetryName != null && Application.ManufacturingConstraints.rotationalSymmetry.symmetryName != string.Empty)
            {
              NXOpen.NXObject theDatum = SiemensNXObjectMapper.FindDatum(Application.ManufacturingConstraints.rotationalSymmetry.symmetryName);
              NXOpen.Session.GetSession().UpdateManager.AddToDeleteList(theDatum);
            }

            if (Application.acceleration.unitVector != null && Application.acceleration.name != null && Application.acceleration.name != string.Empty)
            {
              NXOpen.NXObject theDatum = SiemensNXObjectMapper.FindDatum(Application.acceleration.name);
              NXOpen.Session.GetSession().UpdateManager.AddToDeleteList(theDatum);
            }

            if (Application.ManufacturingConstraints.extrudeVector != null && Application.ManufacturingConstraints.extrudeVectorName != null && Application.ManufacturingConstraints.extrudeVectorName != string.Empty)
            {
              NXOpen.NXObject theDatum = SiemensNXObjectMapper.FindDatum(Application.ManufacturingConstraints.extrudeVectorName);
              NXOpen.Session.GetSession().UpdateManager.AddToDeleteList(theDatum);
            }

            if (Application.ManufacturingConstraints.overhangNormal != null && Application.ManufacturingConstraints.overhangName != null && Application.ManufacturingConstraints.overhangName != string.Empty)
            {
              NXOpen.NXObject theDatum = SiemensNXObjectMapper.FindDatum(Application.ManufacturingConstraints.overhangName);
              NXOpen.Session.GetSession().UpdateManager.AddToDeleteList(theDatum);
            }
          }

          // The queued datums are deleted together in one update tied to the mark set above.
          NXOpen.Session.GetSession().UpdateManager.DoUpdate(undo);

        } catch(Exception)
        { }

        // Only the single mapper and the app are replaced; bodyObjectMapper keeps its per-body
        // entries.
        objectMapper = new SiemensNXObjectMapper();
        frApp = new FrApp(part.FullPath);
        bDirty = true;
        bLoadedFromFile = false;
        // Blanks the stored model: an existing object gets a null slot, and a new object gets the
        // base64 of zero bytes.
        SaveFrustumAsUDO(string.Empty);
        ResetWorkflow = false;
        return this;
    }
    /// <summary>
    /// The current model, which is null until the first Sync.
    /// </summary>
    public FrApp Application { get { return frApp; } }

    public bool ResetWorkflow { get { 
            return bResetWorkflow;
        } set { 
            bResetWorkflow = value;
        }
    }

    /// <summary>
    /// In assembly mode the getter looks up CurrentBody in bodyObjectMapper and throws
    /// KeyNotFoundException if that body was never given a mapper through the setter. In part mode
    /// the setter does nothing, so the single mapper is only replaced directly by Sync and
    /// ClearFrustumWorkflow.
    /// </summary>
    public SiemensNXObjectMapper ObjectMapper {
      get
      {
        if (SiemensNXObjectMapper.IsAssembly())
        {
          return bodyObjectMapper[frApp.CurrentBody];
        }
        return objectMapper;
      }
      set
      {
        if (SiemensNXObjectMapper.IsAssembly() && frApp.CurrentBody != string.Empty && !bodyObjectMapper.ContainsKey(frApp.CurrentBody))
        {
          bodyObjectMapper[frApp.CurrentBody] = value;
        }
      }
    }

    /// <summary>
    /// Resolves the current design-space record to a live body by name, as a faceted body or a
    /// solid body depending on isFacetedBody. Outside assembly mode, a found body is passed through
    /// the matching GetCanonical method. Any exception during lookup yields null, so null covers a
    /// missing record, a body not found, or a failed lookup.
    /// </summary>
    public NXObject DesignSpace
    {
      get
      {
        if ( Application.DesignSpace != null)
        {
          if (Application.DesignSpace.isFacetedBody)
          {
            Facet.FacetedBody ret = null;
            try
            {
              if (Application.DesignSpace.designSpaceName != null || Application.DesignSpace.designSpaceName != string.Empty)
              {
                ret = SiemensNXObjectMapper.FindFacetedBody(Application.DesignSpace.designSpaceName, false);
                if (ret != null && !SiemensNXObjectMapper.IsAssembly())
                {
                  return SiemensNXObjectMapper.GetCanonicalFacetBody(ret);
                }
                return ret;
              }
              return null;
            }
            catch (Exception)
            {
              return null;
            }
          }
          else
          {
            Body ret = null;
            try
            {
              if (Application.DesignSpace.designSpaceName != null || Application.DesignSpace.designSpaceName != string.Empty)
              {
                ret = SiemensNXObjectMapper.FindBody(Application.DesignSpace.designSpaceName, false);
                if (ret != null && !SiemensNXObjectMapper.IsAssembly())
                {
                  return SiemensNXObjectMapper.GetCanonicalBody(ret);
                }
                return ret;
              }
              return null;
            }
            catch (Exception)
            {
              return null;
            }
          }
        }
        return null;
      }
    }
    /// <summary>
    /// Restores the design space's normal look. For a solid body whose first feature is not a
    /// SplitBody, it commits a color feature by attribute over all of the body's features. It then
    /// sets translucency 0 on all faces and, for split, component or faceted design spaces, also
    /// applies a fixed color index. Indexing GetFeatures()[0] assumes the body has at least one
    /// feature.
    /// </summary>
    public void ClearDesignSpaceColor()
    {
      NXObject b = DesignSpace;

      if (b != null)
      {
        NXOpen.Body ns_Body = b as NXOpen.Body;
        if (ns_Body != null && !(ns_Body.GetFeatures()[0] is SplitBody) && !Application.DesignSpace.isFacetedBody)
        {
          ColorFeatureBuilder theFeatureBuilder = NXOpen.Session.GetSession().Parts.Work.Features.CreateColorFeatureBuilder();
          theFeatureBuilder.SpecifyColor = ColorFeatureBuilder.OperationType.ByAttribute;
          foreach (Feature eFeature in ns_Body.GetFeatures())
          {
            theFeatureBuilder.SelectFeature.Add(eFeature);
          }
          theFeatureBuilder.Commit();
          theFeatureBuilder.Destroy();
        }

        DisplayModification displayModification1 = NXOpen.Session.GetSession().DisplayManager.NewDisplayModification();
        displayModification1.ApplyToAllFaces = true;
        displayModification1.ApplyToOwningParts = false;
        displayModification1.NewTranslucency = 0;
        {
          var myTempBodies = new DisplayableObject[1];
          if (!Application.DesignSpace.isFacetedBody)
          {
            // This branch relies on the cast above having produced a Body, because isFacetedBody
            // is false here.
            myTempBodies[0] = ns_Body;
            if ((ns_Body.GetFeatures()[0] is SplitBody) || Application.DesignSpace.isComponent)
            {
              displayModification1.NewColor = 129;
            }
            displayModification1.Apply(myTempBodies);
          }
          else
          {
            NXOpen.Facet.FacetedBody meshBody = b as NXOpen.Facet.FacetedBody;
            if (meshBody != null)
            {
              myTempBodies[0] = meshBody;
              displayModification1.NewColor = 134;
              displayModification1.Apply(myTempBodies);
            }
          }
          displayModification1.Dispose();
        }
      }
    }

    /// <summary>
    /// Marks the design space as being in use: the color depends on selected, falling back to a
    /// second index when Find throws NXException, and translucency is set to 50. For faceted bodies
    /// the cast to Body gives null, so the color-feature block is skipped and only the display
    /// modification runs.
    /// </summary>
    public void SetDesignSpaceColor(bool selected = false)
    {
      NXObject b = DesignSpace;

      if (b != null)
      {
        NXOpen.Body ns_Body = b as NXOpen.Body;
        if (ns_Body != null && !(ns_Body.GetFeatures()[0] is SplitBody))
        {
          ColorFeatureBuilder theFeatureBuilder = NXOpen.Session.GetSession().Parts.Work.Features.CreateColorFeatureBuilder();
          theFeatureBuilder.SpecifyColor = ColorFeatureBuilder.OperationType.ByObject;
          // Cleared first so that, if Find throws, the catch block is the only thing that sets the
          // color.
          theFeatureBuilder.Color = null;
          try
          {
            if (!selected)
            {
              theFeatureBuilder.Color = Session.GetSession().Parts.Work.Colors.Find(73);
            }
            else
            {
              theFeatureBuilder.Color = Session.GetSession().Parts.Work.Colors.Find(39);
            }
          }
          catch (NXException)
          {
            if (selected == false)
              theFeatureBuilder.Color = Session.GetSession().Parts.Work.Colors.Find(181);
            else
              theFeatureBuilder.Color = Session.GetSession().Parts.Work.Colors.Find(78);
          }

          if (!Application.DesignSpace.isFacetedBody)
          {
            foreach (Feature eFeature in ns_Body.GetFeatures())
            {
              theFeatureBuilder.SelectFeature.Add(eFeature);
            }
          }
          theFeatureBuilder.Commit();
          theFeatureBuilder.Destroy();
        }

        DisplayModification displayModification1 = NXOpen.Session.GetSession().DisplayManager.NewDisplayModification();
        displayModification1.ApplyToAllFaces = true;
        displayModification1.ApplyToOwningParts = false;
        displayModification1.NewTranslucency = 50;
        {
          var myTempBodies = new DisplayableObject[1];
          if (!Application.DesignSpace.isFacetedBody)
          {
            myTempBodies[0] = ns_Body;
            if ((ns_Body.GetFeatures()[0] is SplitBody) || Application.DesignSpace.isComponent)
            {
              displayModification1.NewColor = 73;
            }
            displayModification1.Apply(myTempBodies);
          }
          else
          {
            NXOpen.Facet.FacetedBody meshBody = b as NXOpen.Facet.FacetedBody;
            if (meshBody != null)
            {
              myTempBodies[0] = meshBody;
              displayModification1.NewColor = 73;
              displayModification1.Apply(myTempBodies);
            }
          }
          displayModification1.Dispose();
        }
      }
    }

    /// <summary>
    /// Scans the work part's faceted bodies in collection order and returns the first whose Name
    /// exactly equals resultMap[id], or null when there is no such body.
    /// </summary>
    public NXOpen.Facet.FacetedBody getResultByName(String id)
    {
      NXOpen.Session theSession = NXOpen.Session.GetSession();
      NXOpen.Part workPart = theSession.Parts.Work;
      NXOpen.Facet.FacetedBody[] results = workPart.FacetedBodies.ToArray();
      NXOpen.Facet.FacetedBody res = null;
      foreach (NXOpen.Facet.FacetedBody body in results)
      {
        
        // An id that is not a key in resultMap finds no body.
        if (resultMap.ContainsKey(id) && resultMap[id] == body.Name)
        {
          res = body;
          break;
        }
      }
      return res;
    }

    /// <summary>
    /// Deletes result bodies from the work part under an inner invisible mark, then deletes the
    /// outer visible mark. The finally block always empties both maps and the stored result IDs,
    /// even when the deletion throws.
    /// </summary>
    public void clearResults()
    {
      NXOpen.Session theSession = NXOpen.Session.GetSession();
      NXOpen.Part workPart = theSession.Parts.Work;

      NXOpen.Session.UndoMarkId undo = theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "Delete");

      theSession.UpdateManager.ClearErrorList();

      try
      {
        NXOpen.Session.UndoMarkId id1 = theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "Delete");
        NXOpen.Facet.FacetedBody[] results = workPart.FacetedBodies.ToArray();
        
        foreach (NXOpen.Facet.FacetedBody body in results)
        {
          String res = body.Name;
          // The prefix test is a cheap filter. The loop below deletes a body only when its name
          // exactly matches prefix + "_" + the name of some design-space index, so with a single
          // design space named B1, a topology body for B1 is deleted and one for B2 is kept.
          if (res.StartsWith(FrOptimizationResult.FR_TOPOPT_RESULT + "_") || res.StartsWith(FrOptimizationResult.FR_DISPLA_RESULT + "_") || res.StartsWith(FrOptimizationResult.FR_STRESS_RESULT + "_"))
          {
            // Now search DS to find the right ids to set
            for (int c = 0; c < frApp.globalBodyIndex.Count; ++c)
            {
              String dsName = getDesignSpaceNameFromIndex(c);
              if (body.Name == FrOptimizationResult.FR_TOPOPT_RESULT + "_" + dsName || body.Name == FrOptimizationResult.FR_DISPLA_RESULT + "_" + dsName || body.Name == FrOptimizationResult.FR_STRESS_RESULT + "_" + dsName)
              {
                NXObject[] deleteObjects = new NXObject[1];
                deleteObjects[0] = body;
                theSession.UpdateManager.AddToDeleteList(deleteObjects);
              }
            }
          }
        }
        
        NXOpen.Session.GetSession().UpdateManager.DoUpdate(id1);

        theSession.DeleteUndoMark(undo, null);
      }
      catch (Exception)
      {
      }
      finally
      {
        getFEAValueMap().Clear();
        resultMap.Clear();
        if (Application.result != null)
        {
          Application.result.topoID = string.Empty;
          Application.result.maxDispID = string.Empty;
          Application.result.maxStressID = string.Empty;
          Application.result.maxStrainID = string.Empty;
        }
      }
    }

    /// <summary>
    /// Rebuilds lookup state from a stored result without touching geometry. It sets the three FEA
    /// values and, for each index below resultCount, adds three self-mapped names. Existing entries
    /// are not cleared, and the names follow the current feature names through
    /// getDesignSpaceNameFromIndex.
    /// </summary>
    public void RetrieveResults(FrOptimizationResult result)
    {
      if (result != null)
      {
        getFEAValueMap()["Maximum Displacement"] = result.displacementUpper;
        getFEAValueMap()["Maximum Stress"] = result.stressUpper;
        getFEAValueMap()["Maximum Strain"] = result.strainUpper;

        for (int ci = 0; ci < result.resultCount; ++ci)
        {
          String dsName = getDesignSpaceNameFromIndex(ci);
          resultMap[FrOptimizationResult.FR_TOPOPT_RESULT + "_" + dsName] = FrOptimizationResult.FR_TOPOPT_RESULT + "_" + dsName;
          resultMap[FrOptimizationResult.FR_STRESS_RESULT + "_" + dsName] = FrOptimizationResult.FR_STRESS_RESULT + "_" + dsName;
          resultMap[FrOptimizationResult.FR_DISPLA_RESULT + "_" + dsName] = FrOptimizationResult.FR_DISPLA_RESULT + "_" + dsName;        
        }
      }
    }

    /// <summary>
    /// Starts from globalBodyIndex[i]. If a solid body of that name exists, the first of its
    /// features with a non-empty name wins, upper-cased. For example, an entry Body1 whose first
    /// named feature is Extrude(2) gives "EXTRUDE(2)". With no body or no named feature, the entry
    /// is returned as is.
    /// </summary>
    private String getDesignSpaceNameFromIndex(int i)
    {
      String designSpaceName = frApp.globalBodyIndex[i];
      NXOpen.Body frBody = SiemensNXObjectMapper.FindBody(designSpaceName, false);
      if (frBody != null)
      {
        if (frBody.GetFeatures().Length > 0)
        {
          foreach (NXOpen.Features.Feature feat in frBody.GetFeatures())
          {
            String potentialName = feat.Name;
            if (potentialName != null && potentialName != String.Empty)
            {
              designSpaceName = potentialName;
              designSpaceName = designSpaceName.ToUpper();
              break;

            }
          }
        }
      }

      return designSpaceName;
    }

    /// <summary>
    /// Renames the body through a properties builder on the work part, committing and then
    /// destroying the builder.
    /// </summary>
    private void renameFacetedBody(NXOpen.Facet.FacetedBody b, String name)
    {
      NXOpen.Session theSession = NXOpen.Session.GetSession();
      NXOpen.Part workPart = theSession.Parts.Work;
      NXOpen.NXObject[] objects = new NXOpen.NXObject[1];
      objects[0] = b;

      NXOpen.ObjectGeneralPropertiesBuilder objectGeneralPropertiesBuilder1;
      objectGeneralPropertiesBuilder1 = workPart.PropertiesManager.CreateObjectGeneralPropertiesBuilder(objects);

      NXOpen.NXObject[] objects1 = objectGeneralPropertiesBuilder1.SelectedObjects;

      objectGeneralPropertiesBuilder1.Name = name;

      objectGeneralPropertiesBuilder1.Commit();
      objectGeneralPropertiesBuilder1.Destroy();

    }

    public void RetrieveResultsByTags(FrOptimizationResult result, FrJob job)
    {
      // The DAMPER optimization type gets only a topology body, annotated with frequency data.
      // Every other type also gets displacement and stress bodies; a null result gets nothing.
      if (result != null && frApp.OptimizationSetup.optimizationType != (int)FrOptimizationSetup.FrOptimizationType.DAMPER)
      {
        // The ID lists are comma-separated and their last split element is not used. For example,
        // "101,102," splits into three parts and gives two design spaces. Index ci refers to the
        // same design space in all three lists.
        String[] topoIds = result.topoID.Split(',');
        String[] maxDispIds = result.maxDispID.Split(',');
        String[] maxStressIds = result.maxStressID.Split(',');
        int designSpaces = topoIds.Length - 1;

        Dictionary<int, double> arrayOfMaxDisplacements = new Dictionary<int, double>();
        Dictionary<int, double> arrayOfMaxStresses = new Dictionary<int, double>();

        // Picks files in OUTPUT_FOLDER whose full path contains "-results.json", oldest first. A
        // file's position in this order is the key used as ci below, so the k-th oldest file
        // supplies the maxima for the k-th design space.
        List<FileInfo> sortedFileList = new DirectoryInfo(job.OUTPUT_FOLDER).GetFiles()
                            .Where(s => s.FullName.Contains("-results.json"))
                            .OrderBy(f => f.CreationTime)
                            .ToList();

        int fileIndex = 0;
        foreach (FileInfo file in sortedFileList)
        {
          var jsonString = System.IO.File.ReadAllText(file.FullName);
          var results = FrSerializer.DeSerializeGenericJson(jsonString);
          var maximum = FrSerializer.DeSerializeGenericJson(results["maximum"].ToString());

          arrayOfMaxDisplacements[fileIndex] = (double)maximum["displacementUpper"];
          arrayOfMaxStresses[fileIndex] = (double)maximum["stressUpper"];
          fileIndex++;
        }

        for (int ci = 0; ci < designSpaces; ++ci)
        {
          // Each ID is parsed as an unsigned tag and turned into a live object. The cast assumes
          // each tag names a faceted body.
          NXOpen.Facet.FacetedBody topoBody = (Facet.FacetedBody)NXObjectManager.GetObjectFromUInt(uint.Parse(topoIds[ci]));
          NXOpen.Facet.FacetedBody dispBody = (Facet.FacetedBody)NXObjectManager.GetObjectFromUInt(uint.Parse(maxDispIds[ci]));
          NXOpen.Facet.FacetedBody stressBody = (Facet.FacetedBody)NXObjectManager.GetObjectFromUInt(uint.Parse(maxStressIds[ci]));

          // Rename the bodies
          String dsName = getDesignSpaceNameFromIndex(ci);
          String renameTopo = FrOptimizationResult.FR_TOPOPT_RESULT + "_" + dsName;
          String renameDisp = FrOptimizationResult.FR_DISPLA_RESULT + "_" + dsName;
          String renameStress = FrOptimizationResult.FR_STRESS_RESULT + "_" + dsName;
          renameFacetedBody(topoBody, renameTopo);
          renameFacetedBody(dispBody, renameDisp);
          renameFacetedBody(stressBody, renameStress);
          resultMap[renameTopo] = renameTopo;
          resultMap[renameDisp] = renameDisp;
          resultMap[renameStress] = renameStress;
          
          // set values
          getFEAValueMap()["Maximum Displacement"] = result.displacementUpper;
          getFEAValueMap()["Maximum Stress"] = result.stressUpper;

          try
          {

            NXOpen.NXObject.AttributeInformation attrInfo = new NXOpen.NXObject.AttributeInformation();
            attrInfo.Title = FrOptimizationResult.FRUSTUM_VOLUME_ID;
            attrInfo.Category = "LannoLix.Estimated.Results";
            attrInfo.Type = NXOpen.NXObject.AttributeType.Real;
            // A millimetre part keeps the volume as is. Any other unit converts it with
            // 6.10237e-05 to cubic inches, rounded to 12 significant digits, so 1,000,000 becomes
            // 61.0237.
            if (Session.GetSession().Parts.Work.PartUnits == BasePart.Units.Millimeters)
            {
              attrInfo.RealValue = Application.bodyIndexVolumeMap[ci];
              attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("CubicMilliMeter");
            }
            else
            {
              attrInfo.RealValue = (Application.bodyIndexVolumeMap[ci] * 6.10237e-05).RoundSignificant(12);
              attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("CubicInch");
            }
            topoBody.SetUserAttribute(attrInfo, NXOpen.Update.Option.Now);

            // The value starts as the raw volume with no unit and is replaced only when a matching
            // design space is found. For example, density 7850 and volume 1,000,000 give 7850 ×
            // 1e6 × 1e-9 = 7.85 kg, and 17.306267 lb in an inch part.
            attrInfo = new NXOpen.NXObject.AttributeInformation();
            attrInfo.RealValue = Application.bodyIndexVolumeMap[ci];
            attrInfo.Title = FrOptimizationResult.FRUSTUM_MASS_ID;
            attrInfo.Category = "LannoLix.Estimated.Results";
            attrInfo.Type = NXOpen.NXObject.AttributeType.Real;
            foreach (FrDesignSpace fds in Application.Bodies)
            {
              if (fds.designSpaceName == Application.globalBodyIndex[ci])
              {
                attrInfo.RealValue = (fds.material.MASS_DENSITY * Application.bodyIndexVolumeMap[ci] * 1E-09).RoundSignificant(12);
                attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("Kilogram");
                break;
              }
            }
            if (Session.GetSession().Parts.Work.PartUnits == BasePart.Units.Inches)
            {
              attrInfo.RealValue = (attrInfo.RealValue * 2.20462).RoundSignificant(12);
              attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("PoundMass");
            }
            topoBody.SetUserAttribute(attrInfo, NXOpen.Update.Option.Now);

            attrInfo = new NXOpen.NXObject.AttributeInformation();
            attrInfo.Title = FrOptimizationResult.FRUSTUM_STRESS_ID;
            attrInfo.Category = "LannoLix.Estimated.Results";
            // A missing file entry for ci throws KeyNotFoundException here, and the empty catch
            // then skips the remaining attributes for this design space, leaving volume and mass
            // already set.
            attrInfo.RealValue = arrayOfMaxStresses[ci];
            attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals");
            attrInfo.Type = NXOpen.NXObject.AttributeType.Real;
            if (Session.GetSession().Parts.Work.PartUnits == BasePart.Units.Inches)
            {
              // For example, 2e8 Pa × 0.000145038 gives 29007.6 psi.
              attrInfo.RealValue = (arrayOfMaxStresses[ci] * 0.000145038).RoundSignificant(12);
              attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("PoundForcePerSquareInch");
            }
            topoBody.SetUserAttribute(attrInfo, NXOpen.Update.Option.Now);

            attrInfo = new NXOpen.NXObject.AttributeInformation();
            attrInfo.Title = FrOptimizationResult.FRUSTUM_DISP_ID;
            attrInfo.Category = "LannoLix.Estimated.Results";
            // The raw value is scaled by 1000 for millimetres. The inch branch multiplies the same
            // raw value by 39.3701, so 0.002 gives 2 mm or 0.0787402 in.
            attrInfo.RealValue = arrayOfMaxDisplacements[ci]*1000;
            attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("MilliMeter");
            attrInfo.Type = NXOpen.NXObject.AttributeType.Real;
            if (Session.GetSession().Parts.Work.PartUnits == BasePart.Units.Inches)
            {
              attrInfo.RealValue = (arrayOfMaxDisplacements[ci] * 39.3701).RoundSignificant(12);
              attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("Inch");
            }
            topoBody.SetUserAttribute(attrInfo, NXOpen.Update.Option.Now);
          }
          catch (Exception)
          { }
        }
      }

      else if (result != null)
      {
        // DAMPER branch: only the topology bodies are renamed and tagged, with volume and mass as
        // above plus frequency attributes.
        String[] topoIds = result.topoID.Split(',');
        int designSpaces = topoIds.Length - 1;

        for (int ci = 0; ci < designSpaces; ++ci)
        {
          NXOpen.Facet.FacetedBody topoBody = (Facet.FacetedBody)NXObjectManager.GetObjectFromUInt(uint.Parse(topoIds[ci]));

          // Rename the bodies
          String dsName = getDesignSpaceNameFromIndex(ci);
          String renameTopo = FrOptimizationResult.FR_TOPOPT_RESULT + "_" + dsName;

          renameFacetedBody(topoBody, renameTopo);
          resultMap[renameTopo] = renameTopo;
          try
          {

            NXOpen.NXObject.AttributeInformation attrInfo = new NXOpen.NXObject.AttributeInformation();
            attrInfo.Title = FrOptimizationResult.FRUSTUM_VOLUME_ID;
            attrInfo.Category = "LannoLix.Estimated.Results";
            attrInfo.Type = NXOpen.NXObject.AttributeType.Real;
            if (Session.GetSession().Parts.Work.PartUnits == BasePart.Units.Millimeters)
            {
              attrInfo.RealValue = Application.bodyIndexVolumeMap[ci];
              attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("CubicMilliMeter");
            }
            else
            {
              attrInfo.RealValue = (Application.bodyIndexVolumeMap[ci] * 6.10237e-05).RoundSignificant(12);
              attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("CubicInch");
            }
            topoBody.SetUserAttribute(attrInfo, NXOpen.Update.Option.Now);

            attrInfo = new NXOpen.NXObject.AttributeInformation();
            attrInfo.RealValue = Application.bodyIndexVolumeMap[ci];
            attrInfo.Title = FrOptimizationResult.FRUSTUM_MASS_ID;
            attrInfo.Category = "LannoLix.Estimated.Results";
            attrInfo.Type = NXOpen.NXObject.AttributeType.Real;
            foreach (FrDesignSpace fds in Application.Bodies)
            {
              if (fds.designSpaceName == Application.globalBodyIndex[ci])
              {
                attrInfo.RealValue = (fds.material.MASS_DENSITY * Application.bodyIndexVolumeMap[ci] * 1E-09).RoundSignificant(12);
                attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("Kilogram");
                break;
              }
            }
            if (Session.GetSession().Parts.Work.PartUnits == BasePart.Units.Inches)
            {
              attrInfo.RealValue = (attrInfo.RealValue * 2.20462).RoundSignificant(12);
              attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("PoundMass");
            }
            topoBody.SetUserAttribute(attrInfo, NXOpen.Update.Option.Now);

            attrInfo = new NXOpen.NXObject.AttributeInformation();
            // Stays 0 with no unit if no design space matches. The match strips "Hz" and parses
            // with the current culture, so "12.5Hz" gives 12.5.
            attrInfo.RealValue = 0;
            attrInfo.Title = FrOptimizationResult.FRUSTUM_MAX_FND_FREQ;
            attrInfo.Category = "LannoLix.Estimated.Results";
            attrInfo.Type = NXOpen.NXObject.AttributeType.Real;
            foreach (FrDesignSpace fds in Application.Bodies)
            {
              if (fds.designSpaceName == Application.globalBodyIndex[ci])
              {
                attrInfo.RealValue = Double.Parse(result.fundamentalFreq.Replace("Hz", ""));
                attrInfo.Unit = Session.GetSession().Parts.Work.UnitCollection.FindObject("Hertz");
                break;
              }
            }
            topoBody.SetUserAttribute(attrInfo, NXOpen.Update.Option.Now);

            attrInfo = new NXOpen.NXObject.AttributeInformation();
            attrInfo.Title = FrOptimizationResult.FRUSTUM_FREQ_MODES;
            attrInfo.Category = "LannoLix.Estimated.Results";
            attrInfo.Type = NXOpen.NXObject.AttributeType.String;
            foreach (FrDesignSpace fds in Application.Bodies)
            {
              if (fds.designSpaceName == Application.globalBodyIndex[ci])
              {
                // Modal frequencies are stored as one comma-joined string attribute.
                attrInfo.StringValue = string.Join(",", result.modalFreqs);
                break;
              }
            }
            topoBody.SetUserAttribute(attrInfo, NXOpen.Update.Option.Now);

          }

          catch (Exception)
          { }
        }
      }
    }


    /// <summary>
    /// Blanks the body that getResultByName finds for id, and does nothing when none is found. The
    /// undo mark is set either way.
    /// </summary>
    public void HideResult(String id)
    {
      NXOpen.Session theSession = NXOpen.Session.GetSession();
      NXOpen.Part workPart = theSession.Parts.Work;
      NXOpen.Part displayPart = theSession.Parts.Display;

      NXOpen.Session.UndoMarkId undo = theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "Hide");

      NXOpen.DisplayableObject[] hideObjects = new NXOpen.DisplayableObject[1];
      NXOpen.Facet.FacetedBody body = getResultByName(id);
      if (body != null)
      {
        hideObjects[0] = body;
        theSession.DisplayManager.BlankObjects(hideObjects);
      }
    }
    /// <summary>
    /// Renames bodies named TOPOPT_RESULT_n, DISPLACEMENT_RESULTS_n or STRESS_RESULTS_n to the
    /// prefix + "_" + design-space name form. Splitting on '_' must give exactly three parts, so
    /// names with more underscores are left alone. The third part must parse as an integer, or
    /// int.Parse throws out of this method and out of Sync.
    /// </summary>
    public void MigrateResults()
    {
      NXOpen.Session theSession = NXOpen.Session.GetSession();
      NXOpen.Part workPart = theSession.Parts.Work;
      NXOpen.Facet.FacetedBody[] results = workPart.FacetedBodies.ToArray();

      foreach (NXOpen.Facet.FacetedBody body in results)
      {
        if (body.Name.StartsWith("TOPOPT_RESULT_"))
        {
          String[] portions = body.Name.Split('_');
          if (portions.Length == 3)
          {
            int indexOfAssembly = int.Parse(portions[2]);
            String dsName = getDesignSpaceNameFromIndex(indexOfAssembly);
            // Because the whole name equals the replaced pattern, the new name is entirely the
            // prefix form. For example, STRESS_RESULTS_0 with design space BODY1 becomes
            // FR_STRESS_RESULT + "_BODY1".
            String renameTopo = body.Name.Replace("TOPOPT_RESULT_" + indexOfAssembly.ToString(), FrOptimizationResult.FR_TOPOPT_RESULT + "_" + dsName);
            renameFacetedBody(body, renameTopo);
          }
        }
        else if (body.Name.StartsWith("DISPLACEMENT_RESULTS_"))
        {
          String[] portions = body.Name.Split('_');
          if (portions.Length == 3) 
          {
            int indexOfAssembly = int.Parse(portions[2]);
            String dsName = getDesignSpaceNameFromIndex(indexOfAssembly);
            String renameDisp = body.Name.Replace("DISPLACEMENT_RESULTS_" + indexOfAssembly.ToString(), FrOptimizationResult.FR_DISPLA_RESULT + "_" + dsName);
            renameFacetedBody(body, renameDisp);
          }
        }
        else if (body.Name.StartsWith("STRESS_RESULTS_"))
        {
          String[] portions = body.Name.Split('_');
          if (portions.Length == 3)
          {
            int indexOfAssembly = int.Parse(portions[2]);
            String dsName = getDesignSpaceNameFromIndex(indexOfAssembly);
            String renameStress = body.Name.Replace("STRESS_RESULTS_" + indexOfAssembly.ToString(), FrOptimizationResult.FR_STRESS_RESULT + "_" + dsName);
            renameFacetedBody(body, renameStress);
          }
        }
      }
    }
    /// <summary>
    /// Hides every mapped result first, then shows only the requested kind. Displacement and stress
    /// look up one body per index below resultCount. Topology looks up only the design-space
    /// indices listed in dsList, parsed as integers.
    /// </summary>
    public void ShowResult(String id)
    {
      HideAllResults();

      NXOpen.Session theSession = NXOpen.Session.GetSession();
      NXOpen.Part workPart = theSession.Parts.Work;
      NXOpen.Part displayPart = theSession.Parts.Display;

      NXOpen.Session.UndoMarkId undo = theSession.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "Show");

      if (id != FrOptimizationResult.FR_TOPOPT_RESULT)
      {
        NXOpen.DisplayableObject[] showObjects = new NXOpen.DisplayableObject[Application.result.resultCount];
        for (int i = 0; i < Application.result.resultCount; ++i)
        {
          NXOpen.Facet.FacetedBody body = getResultByName(id + "_" + getDesignSpaceNameFromIndex(i));
          if (body != null)
          {
            // Slots for indices with no body stay null and are passed to ShowObjects as they are.
            showObjects[i] = body;
          }
        }

        theSession.DisplayManager.ShowObjects(showObjects, NXOpen.DisplayManager.LayerSetting.WorkLayer);
      }
      else
      {
        NXOpen.DisplayableObject[] showObjects = new NXOpen.DisplayableObject[Application.result.dsList.Count];
        int c= 0;
        foreach (String inflatedDsIndex in Application.result.dsList)
        {
          int dsIndexToInflate = int.Parse(inflatedDsIndex);
          NXOpen.Facet.FacetedBody body = getResultByName(id + "_" + getDesignSpaceNameFromIndex(dsIndexToInflate));
          if (body != null)
          {
            // Unlike the other branch, found bodies are packed to the front of the array and the
            // unused tail stays null.
            showObjects[c++] = body;
          }
        }

        theSession.DisplayManager.ShowObjects(showObjects, NXOpen.DisplayManager.LayerSetting.WorkLayer);
      }

      // Topology stores id itself, while stress and displacement store the matching FEA value map
      // key; any other id leaves the type unchanged.
      if (id == FrOptimizationResult.FR_TOPOPT_RESULT)
      {
        currentResultType = FrOptimizationResult.FR_TOPOPT_RESULT;
      }
      else if (id == FrOptimizationResult.FR_STRESS_RESULT)
      {
        currentResultType = "Maximum Stress";
      }
      else if (id == FrOptimizationResult.FR_DISPLA_RESULT)
      {
        currentResultType = "Maximum Displacement";
      }
    }

    /// <summary>
    /// Calls HideResult once per resultMap key, and each call sets its own invisible undo mark.
    /// </summary>
    public void HideAllResults()
    {

      foreach (KeyValuePair<String, String> pair in resultMap)
      {
        HideResult(pair.Key);
      }
    }
  }

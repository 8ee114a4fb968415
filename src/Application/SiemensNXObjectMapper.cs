/*
 * Reads material data and feature geometry from the NX session and maps them into the
 * application's feature hierarchy. NX objects are matched to hierarchy entries through a string
 * user attribute holding each object's journal identifier; the Find methods search by that
 * attribute first and, where they have a fallback, look the object up by journal identifier and
 * stamp the attribute. Synchronize rebuilds the instance's components map from the part, then
 * either builds a new hierarchy with CreateFeature or reconciles the existing one, calling
 * UpdateFeature to re-read geometry. UpdateFeature and ExportJSON read sizes and positions through
 * temporary NX builders, which they destroy afterwards. The two coordinate-system helpers save and
 * reset the work part's WCS.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using NXOpen;
using NXOpen.Facet;
using NXOpen.UF;
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using LannoLix.Core.Utils;
using Features = NXOpen.Features;

namespace LannoLix.Core.Application {
  /// <summary>
  /// Holds one piece of instance state, the components map, which Synchronize, CreateFeature and
  /// UpdateFeature share; all other members are static and act on the session's work or display
  /// part.
  /// </summary>
  public class SiemensNXObjectMapper : IFrObjectMapper {
    /// <summary>
    /// Returns whatever dictionary is current. Each refresh clears the old dictionary and then
    /// assigns a new one, so a reference taken before a refresh ends up empty instead of following
    /// the new contents.
    /// </summary>
    public HybridDictionary Components {
      get {
        return components;
      }
    }

    /// <summary>
    /// Keys are journal identifiers, except hole packages, which are keyed by feature name. Values
    /// are NX features or bodies. HybridDictionary.Add throws on a duplicate key, so two objects
    /// producing the same key make the refresh fail.
    /// </summary>
    private HybridDictionary components;
    /// <summary>
    /// Full CLR type names of feature kinds, filled once by the constructor.
    /// </summary>
    private HashSet<string> SupportedTypes = new HashSet<string>();

    public SiemensNXObjectMapper() {
      components = new HybridDictionary();

      // These strings are full runtime type names, the same form that the exact-name BodyFeature
      // checks elsewhere compare against.
      SupportedTypes.Add("NXOpen.Features.Block");
      SupportedTypes.Add("NXOpen.Features.HolePackage");
      SupportedTypes.Add("NXOpen.Features.BodyFeature");
      SupportedTypes.Add("NXOpen.Features.Cylinder");
      SupportedTypes.Add("NXOpen.Features.Sphere");
    }

    /// <summary>
    /// Gets the material of the supplied design space.
    /// </summary>
    /// <param name="ds">The design space to determine the material of.</param>
    /// <returns>Returns a default FrMaterial if the material is unknown</returns>
    static public FrMaterial ExtractMaterial(object ds, FrApp app) {
      // Default result. The whole lookup is wrapped in one catch, so any exception leaves the
      // default, or a value already assigned, as the returned material.
      FrMaterial rv = new FrMaterial();
      try {
        // Stays null when no lookup succeeds, and then the property extraction below is skipped.
        // An input of any type other than the three tested leaves it null.
        string materialName = null;

        // Get the material name
        if (ds is FrDesignSpace) {
          // A faceted design space carries no material attribute, so its name is the first
          // material that the work part reports as used.
          FrDesignSpace fds = (ds as FrDesignSpace);
          if(fds.isFacetedBody == true) {
            // Only the side effect is relied on here: a faceted body that is found by journal
            // identifier gets the id attribute stamped.
            FindFacetedBody(fds.designSpaceName);
            PhysicalMaterial[] materials = Session.GetSession().Parts.Work.MaterialManager.PhysicalMaterials.GetUsedMaterials();
            if (materials != null && materials.Length > 0) {
              materialName = materials[0].Name;
            }
          }
          else {
            // If FindBody returns null, each GetStringAttribute call below throws a
            // NullReferenceException, every catch absorbs it, and materialName stays null.
            Body b = FindBody(fds.designSpaceName);
            // Three attribute titles are tried in order: the title named by this NX option, then
            // "NX_Material", then "NX_ObjectMaterial". GetStringAttribute throws when the
            // attribute is absent, so the first title that exists supplies the name.
            string materialTitle = Session.GetSession().OptionsManager.GetUtf8stringValue("NX_MaterialPartAttributeTitleAlias");
            try {
              materialName = b.GetStringAttribute(materialTitle);
            } catch (Exception) {
              try {
                materialName = b.GetStringAttribute("NX_Material");
              } catch (Exception) {
                try {
                  materialName = b.GetStringAttribute("NX_ObjectMaterial");
                }
                catch (Exception) { }
              }
            }
          }
        }
        // Same three-title chain for a raw Body. The type tests are independent ifs, but the three
        // types are distinct, so at most one of them applies.
        if (ds is Body) {
          Body body = (ds as Body);
          string materialTitle = Session.GetSession().OptionsManager.GetUtf8stringValue("NX_MaterialPartAttributeTitleAlias");
          try {
            materialName = body.GetStringAttribute(materialTitle);
          } catch (Exception) {
            try {
              materialName = body.GetStringAttribute("NX_Material");
            } catch (Exception) {
              try {
                materialName = body.GetStringAttribute("NX_ObjectMaterial");
              }
              catch (Exception) { }
            }
          }
        }
        // A faceted body has no attribute chain and takes the first used material of the work
        // part.
        if (ds is FacetedBody) {
          PhysicalMaterial[] materials = Session.GetSession().Parts.Work.MaterialManager.PhysicalMaterials.GetUsedMaterials();
          if (materials != null && materials.Length > 0) {
            materialName = materials[0].Name;
          }
        }

        // Extract the material properties
        if (materialName != null) {
          PhysicalMaterial[] materials = Session.GetSession().Parts.Work.MaterialManager.PhysicalMaterials.GetUsedMaterials();
          foreach (PhysicalMaterial material in materials) {
            if (material.Name == materialName) {
                if (material.GetMaterialType() == PhysicalMaterial.Type.Isotropic) {
                    bool bTempdepend = false;
                    // Scalar values in the part's base units. They are kept unless a temperature
                    // table below overrides them.
                    double MassDensity = material.GetPropTable().GetDoublePropertyValue("MassDensity");
                    double YoungsModulus = material.GetPropTable().GetDoublePropertyValue("YoungsModulus");
                    double PoissonsRatio = material.GetPropTable().GetDoublePropertyValue("PoissonsRatio");
                    double Yield = material.GetPropTable().GetDoublePropertyValue("Yield");

                    // The evaluation temperature is app.temperature only when bUseGlobalTemp is
                    // set; otherwise it is fixed at 20.0.
                    var globalTemp = app.temperature;
                    if (!app.bUseGlobalTemp)
                        globalTemp = 20.0;

                    // When the property is a field, it is read as a table with its first dependent
                    // and first independent variable. It is interpolated only when the temperature
                    // lies inside both defined bounds. Example: bounds 0 to 100 with temperature
                    // 20 interpolate; temperature 150 keeps the scalar read above.
                    NXOpen.Fields.Field YoungsModulusEqn = material.GetPropTable().GetScalarFieldWrapperPropertyValue("YoungsModulus").GetField();
                    if (YoungsModulusEqn != null) {
                        // A field that is not a FieldTable makes this cast yield null. The next
                        // call then throws into the outer catch, and the method returns the
                        // default material.
                        NXOpen.Fields.FieldTable YoungsModulusTable = YoungsModulusEqn as NXOpen.Fields.FieldTable;
                        NXOpen.Fields.FieldEvaluator YoungsModulusEvaluator = YoungsModulusTable.GetFieldEvaluator();
                        NXOpen.Fields.FieldVariable YoungsModulusdependent = YoungsModulusEvaluator.GetDependentVariables()[0];
                        NXOpen.Fields.FieldVariable YoungsModulusindependent = YoungsModulusEvaluator.GetIndependentVariables()[0];
                        if (YoungsModulusindependent.VariableBounds.IsMinimumDefined && YoungsModulusindependent.VariableBounds.IsMaximumDefined) {
                            if (globalTemp >= YoungsModulusindependent.VariableBounds.MinimumValue && globalTemp <= YoungsModulusindependent.VariableBounds.MaximumValue) {
                                // GetData returns parallel arrays for the two variables.
                                // Interpolate receives the temperatures as x, the property values
                                // as y, and the temperature to evaluate.
                                var YoungsModulusValues = new List<Double>(YoungsModulusTable.GetData(YoungsModulusdependent));
                                var TempValues = new List<Double>(YoungsModulusTable.GetData(YoungsModulusindependent));
                                YoungsModulus = Utils.FrMath.Interpolate(TempValues, YoungsModulusValues, globalTemp);
                                bTempdepend = true;
                            }
                        }
                    }

                    // PoissonsRatio
                    NXOpen.Fields.Field RatioEqn = material.GetPropTable().GetScalarFieldWrapperPropertyValue("PoissonsRatio").GetField();
                    // Same table rule as for Young's modulus. Any one of the three interpolations
                    // sets bTempdepend.
                    if (RatioEqn != null) {
                        NXOpen.Fields.FieldTable RatioTable = RatioEqn as NXOpen.Fields.FieldTable;
                        NXOpen.Fields.FieldEvaluator RatioEvaluator = RatioTable.GetFieldEvaluator();
                        NXOpen.Fields.FieldVariable Ratiodependent = RatioEvaluator.GetDependentVariables()[0];
                        NXOpen.Fields.FieldVariable Ratioindependent = RatioEvaluator.GetIndependentVariables()[0];
                        if (Ratioindependent.VariableBounds.IsMinimumDefined && Ratioindependent.VariableBounds.IsMaximumDefined) {
                            if (globalTemp >= Ratioindependent.VariableBounds.MinimumValue && globalTemp <= Ratioindependent.VariableBounds.MaximumValue) {
                                var PoissonVal = new List<Double>(RatioTable.GetData(Ratiodependent));
                                var TempValues = new List<Double>(RatioTable.GetData(Ratioindependent));
                                PoissonsRatio = Utils.FrMath.Interpolate(TempValues, PoissonVal, globalTemp);
                                bTempdepend = true;
                            }
                        }
                    }

                    // Yield Strength
                    NXOpen.Fields.Field yieldStrengthEqn = material.GetPropTable().GetScalarFieldWrapperPropertyValue("Yield").GetField();
                    if (yieldStrengthEqn != null) {
                        NXOpen.Fields.FieldTable yieldStrengthTable = yieldStrengthEqn as NXOpen.Fields.FieldTable;
                        NXOpen.Fields.FieldEvaluator yieldStrengthEvaluator = yieldStrengthTable.GetFieldEvaluator();
                        NXOpen.Fields.FieldVariable yieldStrengthdependent = yieldStrengthEvaluator.GetDependentVariables()[0];
                        NXOpen.Fields.FieldVariable yieldStrengthindependent = yieldStrengthEvaluator.GetIndependentVariables()[0];
                        if (yieldStrengthindependent.VariableBounds.IsMinimumDefined && yieldStrengthindependent.VariableBounds.IsMaximumDefined) {
                            if (globalTemp >= yieldStrengthindependent.VariableBounds.MinimumValue && globalTemp <= yieldStrengthindependent.VariableBounds.MaximumValue) {
                                var yieldStrengthValues = new List<Double>(yieldStrengthTable.GetData(yieldStrengthdependent));
                                var TempValues = new List<Double>(yieldStrengthTable.GetData(yieldStrengthindependent));
                                Yield = Utils.FrMath.Interpolate(TempValues, yieldStrengthValues, globalTemp);
                                bTempdepend = true;
                            }
                        }
                    }

                    // Convert maps a value from the part's base unit for the measure to the named
                    // unit, giving kg/m³ and pascals. Poisson's ratio has no unit and is passed
                    // through unconverted.
                    double kilogramPerCubicMeter = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Mass Density"), Session.GetSession().Parts.Work.UnitCollection.FindObject("KilogramPerCubicMeter"), MassDensity);
                    double YoungsModuluspascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), YoungsModulus);
                    double Yieldpascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), Yield);
                    // The isotropic constructor receives scalar values plus the flag saying
                    // whether any of them came from a temperature table.
                    rv = new FrMaterial(materialName, kilogramPerCubicMeter, YoungsModuluspascal, PoissonsRatio, Yieldpascal, bTempdepend);

                } else if (material.GetMaterialType() == PhysicalMaterial.Type.Orthotropic) {
                    // The orthotropic path reads plain scalars only and does no temperature
                    // interpolation.
                    double MassDensity = material.GetPropTable().GetDoublePropertyValue("MassDensity");

                    double YoungsModulus = material.GetPropTable().GetDoublePropertyValue("YoungsModulus");
                    double YoungsModulus2 = material.GetPropTable().GetDoublePropertyValue("YoungsModulus2");
                    double YoungsModulus3 = material.GetPropTable().GetDoublePropertyValue("YoungsModulus3");

                    double PoissonsRatio1 = material.GetPropTable().GetDoublePropertyValue("PoissonsRatio");
                    double PoissonsRatio2 = material.GetPropTable().GetDoublePropertyValue("PoissonsRatio2");
                    double PoissonsRatio3 = material.GetPropTable().GetDoublePropertyValue("PoissonsRatio3");

                    double Yield1 = material.GetPropTable().GetDoublePropertyValue("Yield");
                    double Yield2 = material.GetPropTable().GetDoublePropertyValue("Yield2");
                    // The third yield component is read from the property named "Yield12".
                    double Yield3 = material.GetPropTable().GetDoublePropertyValue("Yield12");

                    double ShearModulus1 = material.GetPropTable().GetDoublePropertyValue("ShearModulus");
                    double ShearModulus2 = material.GetPropTable().GetDoublePropertyValue("ShearModulus2");
                    double ShearModulus3 = material.GetPropTable().GetDoublePropertyValue("ShearModulus3");


                    // The same unit conversion as the isotropic branch, applied to density and to
                    // all nine pressure-type values.
                    double kilogramPerCubicMeter = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Mass Density"), Session.GetSession().Parts.Work.UnitCollection.FindObject("KilogramPerCubicMeter"), MassDensity);

                    double YoungsModulus1pascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), YoungsModulus);
                    double YoungsModulus2pascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), YoungsModulus2);
                    double YoungsModulus3pascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), YoungsModulus3);

                    double Yield1pascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), Yield1);
                    double Yield2pascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), Yield2);
                    double Yield3pascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), Yield3);

                    double ShearModulus1pascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), ShearModulus1);
                    double ShearModulus2pascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), ShearModulus2);
                    double ShearModulus3pascal = Session.GetSession().Parts.Work.UnitCollection.Convert(Session.GetSession().Parts.Work.UnitCollection.GetBase("Pressure"), Session.GetSession().Parts.Work.UnitCollection.FindObject("Pascals"), ShearModulus3);

                    // Each directional triple is packed into an FrVector in the order first,
                    // second, third.
                    rv = new FrMaterial(materialName, kilogramPerCubicMeter, new FrVector(YoungsModulus1pascal, YoungsModulus2pascal, YoungsModulus3pascal), new FrVector(PoissonsRatio1, PoissonsRatio2, PoissonsRatio3), new FrVector(Yield1pascal, Yield2pascal, Yield3pascal), new FrVector(ShearModulus1pascal, ShearModulus2pascal, ShearModulus3pascal));
                    }
                // Ends the search after the first material whose name matches.
                break;
            }
          }
        }
      }
      catch (Exception ) { }
      return rv;
    }

    /// <summary>
    /// Tests the display part, not the work part. A part with no assembly structure has a null root
    /// component and gives false.
    /// </summary>
    public static bool IsAssembly() {
      if (Session.GetSession().Parts.Display.ComponentAssembly.RootComponent != null)
        return true;
      return false;
    }

    /// <summary>
    /// Resolves an id to a body. Outside an assembly it scans work-part bodies for the id
    /// attribute, then falls back to a journal-identifier lookup. Inside an assembly it walks every
    /// solid object of the display part. The assembly path has no fallback, so an unstamped body
    /// gives null there.
    /// </summary>
    static public Body FindBody(string id, bool component = false ) {
      Body rv = null;
      if(!IsAssembly()) {
        foreach(Body b in Session.GetSession().Parts.Work.Bodies) {
          // The attribute is read at index 0 as a string; objects without it are passed over.
          if (b.HasUserAttribute(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0)) {
            string s = b.GetUserAttributeAsString(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0);
            if (id == s) {
              rv = b;
              break;
            }
          }
        }

        if (rv == null) {
          try {
            // FindObject throws when nothing has that journal identifier, and the catch turns that
            // into null. A body found this way is stamped, so later lookups succeed through the
            // attribute scan.
            rv = Session.GetSession().Parts.Work.Bodies.FindObject(id);
            SetFrustumFeatureId(rv);
          }
          catch(Exception) { rv = null; }
        }

      } else { 
      // The assembly walk uses the display part, so bodies in loaded components are reached
      // through their occurrences.
      var workPart = Session.GetSession().Parts.Display;
      // prot_tag is both the cursor and the result of the cycle. Starting from Tag.Null begins at
      // the first object, and Tag.Null coming back means the cycle is done.
      Tag prot_tag = Tag.Null;
      Body comp = null;
      Body comp_proto = null;

      do
      {
        int type1 = 0;
        int subtype = 0;
        bool is_occurrence = false;

        UFSession.GetUFSession().Obj.CycleTypedObjsInPart(workPart.Tag, UFConstants.UF_solid_type, ref prot_tag);

        if (prot_tag.Equals(Tag.Null)) {
          break;
        }
        // AskTypeAndSubtype is called only to obtain the subtype used in the test below.
        UFSession.GetUFSession().Obj.AskTypeAndSubtype(prot_tag, out type1, out subtype);
        if (subtype == 0) // Bodies only, not faces or edges
        {
          // For an occurrence, comp becomes the prototype body in the component part and
          // comp_proto becomes the occurrence itself. For a plain body, both refer to the same
          // object.
          is_occurrence = UFSession.GetUFSession().Assem.IsOccurrence(prot_tag);
          if (is_occurrence.Equals(true)) {
            comp = (Body)NXOpen.Utilities.NXObjectManager.Get(UFSession.GetUFSession().Assem.AskPrototypeOfOcc(prot_tag));
            comp_proto = (Body)NXOpen.Utilities.NXObjectManager.Get(prot_tag);
          }
          else {
            comp = (Body)NXOpen.Utilities.NXObjectManager.Get(prot_tag);
            comp_proto = comp;
          }

          // The id attribute is read from comp, which is the prototype when the tag is an
          // occurrence.
          if (comp.HasUserAttribute(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0)) {
            string s = comp.GetUserAttributeAsString(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0);
            if (id == s) {
              // component == true returns the object the cycle found, which is the occurrence when
              // there is one; false returns the prototype.
              rv = component ? comp_proto : comp;
              break;
            }
          }
        }
      } while (!prot_tag.Equals(Tag.Null));
      }
      return rv;
    }

    /// <summary>
    /// Tries a solid body first and a faceted body only if none is found. Both lookups can stamp
    /// the id attribute as a side effect.
    /// </summary>
    static public void Highlight(string ds) {
      Body b = FindBody(ds);
      if (b != null) {
        b.Highlight();
        return;
      }
      FacetedBody fb = FindFacetedBody(ds);
      if (fb != null)
        fb.Highlight();
    }

    /// <summary>
    /// Mirrors Highlight with the same lookup order and the same side effects.
    /// </summary>
    static public void Unhighlight(string ds) {
      Body b = FindBody(ds);
      if (b != null) {
        b.Unhighlight();
        return;
      }
      FacetedBody fb = FindFacetedBody(ds);
      if (fb != null)
        fb.Unhighlight();
    }

    /// <summary>
    /// Searches only the work part's faceted bodies, using the same
    /// attribute-then-journal-identifier rule as FindBody.
    /// </summary>
    static public FacetedBody FindFacetedBody(string id, bool component = false) {
      FacetedBody rv = null;
      foreach (FacetedBody b in Session.GetSession().Parts.Work.FacetedBodies) {
        if (b.HasUserAttribute(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0)) {
          string s = b.GetUserAttributeAsString(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0);
          if (id == s) {
            rv = b;
            break;
          }
        }
      }
      if(rv == null) {
        try {
          rv = Session.GetSession().Parts.Work.FacetedBodies.FindObject(id);
          SetFrustumFeatureId(rv);
        }
        catch (Exception) { rv = null; }
      }
      // An occurrence is replaced by its prototype; null and non-occurrences come back unchanged.
      return GetCanonicalFacetBody(rv);
    }

    /// <summary>
    /// Finds the NXOpen.Fetures.Feature associated with the given name.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="component"></param>
    /// <returns>Null if feature was not located.</returns>
    static public NXOpen.Features.Feature FindFeature(string id, bool component = false ) {
      // Query the journal strings first. We need to check them all since this is the primary key for mapping.
      NXOpen.Features.Feature rv = null;
      // Every feature is scanned until the first whose id attribute equals the given id.
      foreach (NXOpen.Features.Feature f in Session.GetSession().Parts.Work.Features) {
        if (f.HasUserAttribute(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0)) {
          string s = f.GetUserAttributeAsString(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0);
          if (id == s) {
            rv = f;
            break;
          }
        }
      }
      // The fallback lookup and stamp work as in FindBody, and the result is then mapped to its
      // prototype feature.
      if(rv == null) {
        try {
          rv = Session.GetSession().Parts.Work.Features.FindObject(id);
          SetFrustumFeatureId(rv);
        }
        catch (Exception) { rv = null; }
      }
      return GetCanonicalFeature(rv);
    }

    /// <summary>
    /// Finds the NXOpen.Face associated with the given name.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="component"></param>
    /// <returns>Null if face was not located.</returns>
    static public NXOpen.Face FindFace(string id, bool component = false) {
      // Faces are reached through the bodies of the work part. No journal-identifier fallback
      // exists here, so a face that was never stamped gives null.
      NXOpen.Face rv = null;
      foreach (Body b in Session.GetSession().Parts.Work.Bodies) {
        var faces = b.GetFaces();
        foreach (NXOpen.Face f in faces) {
          if (f.HasUserAttribute(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0)) {
            string s = f.GetUserAttributeAsString(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0);
            if (id == s) {
              rv = f;
              break;
            }
          }
        }
      }
      return GetCanonicalFace(rv);
    }

    /// <summary>
    /// Finds the NXOPen.Datums associated with the given name.
    /// </summary>
    /// <param name="id">Feature Name</param>
    /// <returns></returns>
    static public NXOpen.NXObject FindDatum(string id) {
        // Works like FindFeature over the work part's datums, but returns the object as found
        // without mapping it to a prototype.
        NXOpen.NXObject rv = null;
        foreach (NXOpen.NXObject f in Session.GetSession().Parts.Work.Datums) {
            if (f.HasUserAttribute(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0)) {
            string s = f.GetUserAttributeAsString(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0);
            if (id == s) {
                rv = f;
                break;
            }
            }
        }
        if (rv == null) {
            try {
                rv = Session.GetSession().Parts.Work.Datums.FindObject(id);
                SetFrustumFeatureId(rv);
            }
            catch (Exception) { rv = null; }
        }
        return rv;
    }

    /// <summary>
    /// Returns the stamped attribute when present and the journal identifier otherwise, without
    /// stamping anything. Because the stamp value is the journal identifier, both branches give the
    /// same string for an object stamped by SetFrustumFeatureId.
    /// </summary>
    static public string GetFrustumFeatureId(NXObject o) {
      string rv = string.Empty;
      
      if (o.HasUserAttribute(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0)) {
        rv = o.GetUserAttributeAsString(FRUSTUM_FEATURE_ID,
          NXObject.AttributeType.String, 0);
      }
      else {
        rv = o.JournalIdentifier;
      }

      return rv;
    }

    /// <summary>
    /// Writes the current journal identifier as the id attribute and updates immediately. A null
    /// object throws here, which the Find methods catch and turn into null.
    /// </summary>
    static public string SetFrustumFeatureId(NXObject o) {
      string s = o.JournalIdentifier;
      o.SetUserAttribute(FRUSTUM_FEATURE_ID, 0, s, Update.Option.Now);
      return s;
    }

    /// <summary>
    /// Deletes the attribute only when it exists.
    /// </summary>
    static public void RemoveFrustumFeatureId(NXObject o) {
      if (o.HasUserAttribute(FRUSTUM_FEATURE_ID, NXObject.AttributeType.String, 0)) {
        o.DeleteUserAttribute(NXObject.AttributeType.String,
          FRUSTUM_FEATURE_ID, true, Update.Option.Now);
      }
    }

    /// <summary>
    /// Title of the string user attribute that every Find method uses as its lookup key.
    /// </summary>
    static private string FRUSTUM_FEATURE_ID = "LannoLix.Feature.Id";

    /// <summary>
    /// The occurrence-to-prototype mapping: null and non-occurrence bodies pass through unchanged.
    /// The as-cast yields null if the prototype is not a Body.
    /// </summary>
    static public Body GetCanonicalBody(Body bd) {
      if (bd == null || !bd.IsOccurrence) {
        return bd;
      }

      return bd.Prototype as Body;
    }

    /// <summary>
    /// Same mapping as GetCanonicalBody, for faceted bodies.
    /// </summary>
    static public FacetedBody GetCanonicalFacetBody(FacetedBody fbd) {
      if (fbd == null || !fbd.IsOccurrence) {
        return fbd;
      }

      return fbd.Prototype as FacetedBody;
    }

    /// <summary>
    /// Same mapping, for faces.
    /// </summary>
    static public Face GetCanonicalFace(Face bf) {
      if (bf == null || !bf.IsOccurrence) {
        return bf;
      }

      return bf.Prototype as Face;
    }

    /// <summary>
    /// Same mapping, for features.
    /// </summary>
    static public NXOpen.Features.Feature GetCanonicalFeature(NXOpen.Features.Feature bf) {
      if (bf == null || !bf.IsOccurrence) {
        return bf;
      }

      return bf.Prototype as NXOpen.Features.Feature;
    }

    /// <summary>
    /// Rebuilds the components map from a Part. Suppressed features and the object whose id equals
    /// exclude are skipped; Synchronize passes the design-space name as exclude. Features are added
    /// first and bodies afterwards, in one shared key space.
    /// </summary>
    void RefreshSupportedComponentMap(object pc, string exclude) {
      components.Clear();
      components = new HybridDictionary();
      // pc must be a Part. Any other object makes this null, and the loop below throws.
      var part = pc as Part;

      foreach ( NXOpen.Features.Feature o in part.Features ) {
        if(o.Suppressed == true)
          continue;

        // The exclusion test uses the stamped id, or the journal identifier when no stamp exists.
        string id = GetFrustumFeatureId( o );
        if (id == exclude)
          continue;

        if( o is NXOpen.Features.Cylinder ) {
          components.Add( o.JournalIdentifier, o );
        }
        else if (o is NXOpen.Features.Sphere) {
          components.Add(o.JournalIdentifier, o);
        }
        else if (o is NXOpen.Features.Block) {
          components.Add(o.JournalIdentifier, o);
        }
        else if (o.GetType().FullName == "NXOpen.Features.BodyFeature") {
          components.Add(o.JournalIdentifier, o);
        }
        else if (o is NXOpen.Features.HolePackage) {
          // Hole packages are keyed by feature name so that UpdateFeature and ExportJSON can find
          // the package from a hole BodyFeature's GetFeatureName.
          components.Add(o.GetFeatureName(), o);
        }
        else if (o is NXOpen.Features.CopyFace) {
          components.Add(o.JournalIdentifier, o);
        }
      }
      // Every body is added unless it is excluded or its journal identifier is already a key. Both
      // solid and sheet bodies are added here; CreateFeature decides later which of them become
      // nodes.
      foreach (var b in part.Bodies) {
        string id = GetFrustumFeatureId((NXObject)b);

        if (id == exclude)
          continue;
        if (components.Contains(((Body)b).JournalIdentifier))
          continue;

              components.Add(((NXObject)b).JournalIdentifier , b);
      }
    }

    /// <summary>
    /// Returns true unless the geometry is a mesh property whose type is not NON_MANIFOLD. Example:
    /// a solid body mapped to a MANIFOLD mesh gives false and is left out by Synchronize. A null
    /// feature or null geometry gives true.
    /// </summary>
    static public bool HasNativeSupport(Core.Data.Features.FrFeature feature) {
      bool rv = true;
      if (feature != null && feature.geometry != null &&
          feature.geometry is Core.Data.Features.FrMeshProperty) {
        var p = feature.geometry as Core.Data.Features.FrMeshProperty;
        rv = p.eMeshType == Core.Data.Features.FrMeshProperty.MeshType.eNON_MANIFOLD;
      }
      return rv;
    }

    /// <summary>
    /// The components map must be refreshed before anything else, because CreateFeature and
    /// UpdateFeature both read it.
    /// </summary>
    public void Synchronize(FrApp app, object pc) {
      RefreshSupportedComponentMap(pc, app.DesignSpace.designSpaceName);
      FrFeatureList app_hierarchy = app.FeatureHierarchy;

      // An empty hierarchy, with both the list and the map empty, gets a fresh build. Otherwise
      // the existing hierarchy is reconciled with the part.
      if (app_hierarchy.nodeList.Count <= 0 && app_hierarchy.featureMap.Count <= 0) {
        int order = 0;
        // Orders run 0, 1, 2 in dictionary enumeration order and advance only for accepted nodes.
        // Hole packages have no CreateFeature branch, so they never become nodes themselves.
        foreach (DictionaryEntry de in components) {
          string name = de.Key as string;
          FrFeatureNode node = CreateFeature(name, de.Value);
          if (node != null && HasNativeSupport(node.feature)) {
            // New geometry nodes start outside the optimization and are marked KEEP_OUT.
            // Connection nodes below join the optimization instead.
            node.bInOptimization = false;
            node.feature.geometry.spaceType = Data.Features.FrFeatureProperty.SpaceType.KEEP_OUT;
            node.order = order++;

            // Each node gets its own FrLoadCase instance for every load-case name of the
            // application.
            foreach(string loadcase in app.LoadCases) {
              FrLoadCase lc = new FrLoadCase();
              lc.name = loadcase;
              node.feature.loadCases.Add(lc.name, lc);
            }

            app_hierarchy.nodeList.Add(node);
            app_hierarchy.featureMap.Add(node.name, node);
          }
        }

        // Load connections
        foreach (string connection in app.connectionList) {
          // A connection is a "A:B" string. A string without a colon gives a one-element array,
          // and reading parts[1] throws.
          string[] parts = connection.Split(new char[] { ':' });
          // Only connections touching the current body are added. Example: "Body1:Body2" with
          // current body "Body2" becomes a node named "Body1:Body2".
          if (parts[0] == app.CurrentBody || parts[1] == app.CurrentBody) {
            var node = new Data.FrFeatureNode();
            var feature = new Data.Features.FrFeature();

            node.name = connection;
            node.feature = feature;

            feature.name = node.name;
            feature.eType = Core.Data.Features.FrFeature.FeatureType.eCONNECTION;

            var g = new Core.Data.Features.FrConnectionProperty();
            g.connectionA = parts[0];
            g.connectionB = parts[1];
            feature.geometry = g;
            feature.geometry.falloff.profile = "arc";
            feature.geometry.falloff.scale = 0;

            node.bInOptimization = true;

            app_hierarchy.nodeList.Add(node);
            app_hierarchy.featureMap.Add(node.name, node);
          }
        }
      } else {
        // Get the components we are going to remove
        List<string> outdatedComponents = new List<string>();
        // Nodes still present in the part are refreshed in place. Missing geometry nodes are
        // queued for removal, while connection and empty nodes are kept even though they have no
        // map entry.
        foreach (Data.FrFeatureNode node in app_hierarchy.nodeList) {
          if (components.Contains(node.feature.name)) {
            // Update the property values if existing the feature
            UpdateFeature(ref node.feature);
          } else {
            if (node.feature.eType != Core.Data.Features.FrFeature.FeatureType.eCONNECTION &&
                node.feature.eType != Core.Data.Features.FrFeature.FeatureType.eEMPTY) {
              outdatedComponents.Add(node.feature.name);
            }
          }
        }

        // Load connections
        foreach (string connection in app.connectionList) {
          // A connection already present by name is left as it is, so reconciling twice adds no
          // duplicates.
          if (!app_hierarchy.featureMap.ContainsKey(connection)) {
            string[] parts = connection.Split(new char[] { ':' });
            if (parts[0] == app.CurrentBody || parts[1] == app.CurrentBody) {
              var node = new Data.FrFeatureNode();
              var feature = new Data.Features.FrFeature();

              node.name = connection;
              node.feature = feature;

              feature.name = node.name;
              feature.eType = Core.Data.Features.FrFeature.FeatureType.eCONNECTION;

              var g = new Core.Data.Features.FrConnectionProperty();
              g.connectionA = parts[0];
              g.connectionB = parts[1];
              feature.geometry = g;
              feature.geometry.falloff.profile = "arc";
              feature.geometry.falloff.scale = 0;

              node.bInOptimization = true;

              app_hierarchy.nodeList.Add(node);
              app_hierarchy.featureMap.Add(node.name, node);
            }
          }
        }

        // Add new components
        int order = 999;
        // New components are numbered from 999 upward so that, as long as existing orders stay
        // below that, the sort places them after the existing nodes.
        foreach (DictionaryEntry de in components) {
          string name = de.Key as string;
          if (!app_hierarchy.featureMap.ContainsKey(name)) { // new
            FrFeatureNode node = CreateFeature(name, de.Value);
            if (node != null && HasNativeSupport(node.feature) ) {
              node.bInOptimization = false;
              node.feature.geometry.spaceType = Data.Features.FrFeatureProperty.SpaceType.KEEP_OUT;
              // Example: existing nodes numbered 0 to 4 and two new nodes get 999 and 1000, and
              // after the sort and renumbering below, the new nodes become 5 and 6.
              node.order = order++;
              foreach (string loadcase in app.LoadCases) {
                FrLoadCase lc = new FrLoadCase();
                lc.name = loadcase;
                node.feature.loadCases.Add(lc.name, lc);
              }

              app_hierarchy.nodeList.Add(node);
              app_hierarchy.featureMap.Add(node.name, node);
            }
          }
        }

        // Remove outdated feature nodes
        foreach (string outdatedComponent in outdatedComponents) {
          // Removal uses the map when the name is registered there, and otherwise finds the first
          // list node with that name.
          if (app_hierarchy.featureMap.ContainsKey(outdatedComponent)) {
            app_hierarchy.nodeList.Remove(app_hierarchy.featureMap[outdatedComponent]);
            app_hierarchy.featureMap.Remove(outdatedComponent);
          } else {
            FrFeatureNode outdatedNode = app_hierarchy.nodeList.Find(x => x.name == outdatedComponent);
            if (outdatedNode != null) {
              app_hierarchy.nodeList.Remove(outdatedNode);
            }
          }
        }

        // Sort the layers on the order
        app_hierarchy.nodeList.Sort((x, y) => { return x.order.CompareTo(y.order); });
        // After the sort, which is not stable for equal orders, orders are rewritten as 0 to n-1
        // so the next reconcile starts from contiguous numbers.
        int index = 0;
        foreach (FrFeatureNode node in app_hierarchy.nodeList) {
          node.order = index++;
        }
      }
    }

    /// <summary>
    /// Picks a node type from the object's runtime type. Returns null for a suppressed feature, for
    /// a BodyFeature whose FeatureType string is not one of the three handled, for a body that is
    /// neither CopyFace-led nor a non-sheet solid, and for any other type.
    /// </summary>
    public FrFeatureNode CreateFeature(string name, object f) {
      FrFeatureNode rv = null;

      if (f is NXOpen.Features.Cylinder) {
        rv = new FrFeatureNode();
        var cyl = f as NXOpen.Features.Cylinder;

        // The node allocated above is dropped when the feature is suppressed.
        if (cyl.Suppressed == true)
          return null;

        Data.Features.FrFeature feature = new Data.Features.FrFeature();

        rv.name = name;
        rv.feature = feature;

        feature.name = rv.name;
        // uid is the NX tag as a string for cylinders, spheres, blocks, holes and plain solid
        // bodies, and the journal identifier for copied faces.
        feature.uid = cyl.Tag.ToString();
        feature.eType = Core.Data.Features.FrFeature.FeatureType.eBAR;
        feature.geometry = new Core.Data.Features.FrBarProperty();
        feature.geometry.falloff.profile = "arc";
        feature.geometry.falloff.scale = 0;

      }
      else if (f is NXOpen.Features.Sphere) {
        rv = new FrFeatureNode();
        var sphere = f as NXOpen.Features.Sphere;

        if (sphere.Suppressed == true)
          return null;

        Data.Features.FrFeature feature = new Data.Features.FrFeature();

        rv.name = name;
        rv.feature = feature;

        feature.name = rv.name;
        feature.uid = sphere.Tag.ToString();
        feature.eType = Core.Data.Features.FrFeature.FeatureType.eBALL;
        feature.geometry = new Core.Data.Features.FrBallProperty();
        feature.geometry.falloff.profile = "arc";
        feature.geometry.falloff.scale = 0;
      }
      else if (f is NXOpen.Features.Block) {
        rv = new FrFeatureNode();
        var box = f as NXOpen.Features.Block;

        if (box.Suppressed == true)
          return null;

        Data.Features.FrFeature feature = new Data.Features.FrFeature();

        rv.name = name;
        rv.feature = feature;

        feature.name = rv.name;
        feature.uid = box.Tag.ToString();
        feature.eType = Core.Data.Features.FrFeature.FeatureType.eBOX;
        feature.geometry = new Core.Data.Features.FrBoxProperty();
        feature.geometry.falloff.profile = "arc";
        feature.geometry.falloff.scale = 0;
      }
      else if (f.GetType().FullName == "NXOpen.Features.BodyFeature") {
        NXOpen.Features.BodyFeature bodyFeature = f as NXOpen.Features.BodyFeature;
          if (bodyFeature.Suppressed == true)
          return null;

          // Counterbored and countersunk holes both map to bolts with FrBoltProperty; "SIMPLE
          // HOLE" maps to a plain hole.
          if (bodyFeature.FeatureType == "CBORE_HOLE") {
            rv = new FrFeatureNode();
            var bolt = f as NXOpen.Features.BodyFeature;

            if (bolt.Suppressed == true)
              return null;

            Data.Features.FrFeature feature = new Data.Features.FrFeature();

            rv.name = name;
            rv.feature = feature;

            feature.name = rv.name;
            feature.uid = bolt.Tag.ToString();
            feature.eType = Core.Data.Features.FrFeature.FeatureType.eBOLT;
            feature.geometry = new Core.Data.Features.FrBoltProperty();
            feature.geometry.falloff.profile = "arc";
            feature.geometry.falloff.scale = 0;
        }
        else if (bodyFeature.FeatureType == "CSUNK_HOLE") {
          rv = new FrFeatureNode();
          var bolt = f as NXOpen.Features.BodyFeature;

          if (bolt.Suppressed == true)
            return null;

          Data.Features.FrFeature feature = new Data.Features.FrFeature();

          rv.name = name;
          rv.feature = feature;

          feature.name = rv.name;
          feature.uid = bolt.Tag.ToString();
          feature.eType = Core.Data.Features.FrFeature.FeatureType.eBOLT;
          feature.geometry = new Core.Data.Features.FrBoltProperty();
          feature.geometry.falloff.profile = "arc";
          feature.geometry.falloff.scale = 0;
        }
        else if (bodyFeature.FeatureType == "SIMPLE HOLE") {
          // A simple hole uses FrHoleProperty, which UpdateFeature fills with diameter, depth and
          // axis.
          rv = new FrFeatureNode();
          var hole = f as NXOpen.Features.BodyFeature;

          if (hole.Suppressed == true)
            return null;

          Data.Features.FrFeature feature = new Data.Features.FrFeature();

          rv.name = name;
          rv.feature = feature;

          feature.name = rv.name;
          feature.uid = hole.Tag.ToString();
          feature.eType = Data.Features.FrFeature.FeatureType.eHOLE;
          feature.geometry = new Data.Features.FrHoleProperty();
          feature.geometry.falloff.profile = "arc";
          feature.geometry.falloff.scale = 0;
        }
      }
      else if (f is NXOpen.Features.CopyFace) {
        // Copied faces become non-manifold meshes, which HasNativeSupport accepts.
        NXOpen.Features.CopyFace cf = f as NXOpen.Features.CopyFace;
        rv = new FrFeatureNode();

        Data.Features.FrFeature feature = new Data.Features.FrFeature();

        rv.name = name;
        rv.feature = feature;

        feature.name = rv.name;
        feature.uid = cf.JournalIdentifier;
        feature.eType = Core.Data.Features.FrFeature.FeatureType.eMESH;

        var mesh = new Core.Data.Features.FrMeshProperty();
        mesh.eMeshType = Core.Data.Features.FrMeshProperty.MeshType.eNON_MANIFOLD;
        feature.geometry = mesh;
        feature.geometry.falloff.profile = "arc";
        feature.geometry.falloff.scale = 0;
      }
      else if (f is NXOpen.Body) {
        // A body whose first feature is a CopyFace is treated like the CopyFace itself.
        // GetFeatures()[0] throws for a body with no features, and nothing in this method catches
        // it.
        var body = f as Body;
          if (body.GetFeatures()[0] is NXOpen.Features.CopyFace) {
            NXOpen.Features.CopyFace cf = body.GetFeatures()[0] as NXOpen.Features.CopyFace;
            rv = new FrFeatureNode();

            Data.Features.FrFeature feature = new Data.Features.FrFeature();

            rv.name = name;
            rv.feature = feature;

            feature.name = rv.name;
            feature.uid = cf.JournalIdentifier;
            feature.eType = Core.Data.Features.FrFeature.FeatureType.eMESH;

            var mesh = new Core.Data.Features.FrMeshProperty();
            mesh.eMeshType = Core.Data.Features.FrMeshProperty.MeshType.eNON_MANIFOLD;
            feature.geometry = mesh;
            feature.geometry.falloff.profile = "arc";
            feature.geometry.falloff.scale = 0;
          } else if (!body.IsSheetBody && body.IsSolidBody) {
            // Non-sheet solid bodies become MANIFOLD meshes, which HasNativeSupport then rejects
            // in Synchronize.
            rv = new FrFeatureNode();

            Data.Features.FrFeature feature = new Data.Features.FrFeature();

            rv.name = name;
            rv.feature = feature;

            feature.name = rv.name;
            feature.uid = body.Tag.ToString();
            feature.eType = Core.Data.Features.FrFeature.FeatureType.eMESH;
            var mesh = new Core.Data.Features.FrMeshProperty();
          mesh.eMeshType = Core.Data.Features.FrMeshProperty.MeshType.eMANIFOLD;
          feature.geometry = mesh;
            feature.geometry.falloff.profile = "arc";
            feature.geometry.falloff.scale = 0;
        }
      }
      // Stamping the source object lets later Find calls resolve the node's id through the
      // attribute scan.
      if (rv != null)
        SetFrustumFeatureId((NXObject)f);

      return rv;
    }

    /// <summary>
    /// Refreshes a node's geometry from its NX object, looked up in the components map by feature
    /// name. Each branch opens an edit builder on the existing feature, only reads from it, and
    /// destroys it without a commit. Mesh and connection types have no branch and return unchanged.
    /// </summary>
    public void UpdateFeature(ref Core.Data.Features.FrFeature feature) {
      var o = components[feature.name] as NXOpen.NXObject;
      Part work = Session.GetSession().Parts.Work;

      // Box position is the centre of the box's vertices. Size and rotation come from the block
      // builder.
      if (feature.eType == Core.Data.Features.FrFeature.FeatureType.eBOX) {
        var box = feature.geometry as Core.Data.Features.FrBoxProperty;
        var b = o as NXOpen.Features.Block;
        var b1 = work.Features.CreateBlockFeatureBuilder(b);

        {//Get Box Location 
          // Both end points of every edge are collected, so each corner appears several times,
          // which does not affect the minimum and maximum.
          List<Point3d> points = new List<Point3d>();
          foreach (Edge e in b.GetEdges()) {
            Point3d start, end;
            e.GetVertices(out start, out end);
            points.Add(start);
            points.Add(end);
          }

          double posX = 0.0, posY = 0.0, posZ = 0.0;    // Get positions from bounding box so its consistent for faceted and non-faceted bodies
          double min_posX = double.MaxValue, min_posY = double.MaxValue, min_posZ = double.MaxValue,
                 max_posX = double.MinValue, max_posY = double.MinValue, max_posZ = double.MinValue;
          // Example: corners spanning x 0 to 10, y 0 to 4 and z 0 to 2 give position (5, 2, 1).
          // For a rotated block the centre of this axis-aligned bounding box still equals the
          // block centre, because the corners are symmetric about it.
          foreach (Point3d point in points) {
            min_posX = Math.Min(min_posX, point.X);
            min_posY = Math.Min(min_posY, point.Y);
            min_posZ = Math.Min(min_posZ, point.Z);
            max_posX   = Math.Max(max_posX, point.X);
            max_posY   = Math.Max(max_posY, point.Y);
            max_posZ   = Math.Max(max_posZ, point.Z);
          }

        posX = (min_posX + max_posX) / 2;
          posY = (min_posY + max_posY) / 2;
          posZ = (min_posZ + max_posZ) / 2;

          // Size follows the builder order length, width, height, as in ExportJSON.
          box.size = new FrVector(b1.Length.Value, b1.Width.Value, b1.Height.Value);
          box.position = new FrVector(posX, posY, posZ);

          // The builder gives x and y axes, and z is their cross product. The three axes are
          // passed to Matrix2Euler in x, y, z order.
          Vector3d xDirection, yDirection;
          b1.GetOrientation(out xDirection, out yDirection);
          NXOpen.VectorArithmetic.Vector3 xAxis = new NXOpen.VectorArithmetic.Vector3(xDirection.X, xDirection.Y, xDirection.Z);
          NXOpen.VectorArithmetic.Vector3 yAxis = new NXOpen.VectorArithmetic.Vector3(yDirection.X, yDirection.Y, yDirection.Z);
          NXOpen.VectorArithmetic.Vector3 zAxis = xAxis.Cross(yAxis);
          var rot = FrMath.Matrix2Euler(xAxis.x, xAxis.y, xAxis.z, yAxis.x, yAxis.y, yAxis.z, zAxis.x, zAxis.y, zAxis.z);
          box.rotation = rot;
        }

        // Destroys the builder that was only read from.
        b1.Destroy();
        return;
      }


      // A hole reads its diameter from its hole package, which is found under the feature's name
      // because RefreshSupportedComponentMap keys packages that way. Without a package, the method
      // returns before any builder is made and leaves the geometry untouched.
      if (feature.eType == FrFeature.FeatureType.eHOLE) {
        Features.BodyFeature holeFeature = o as Features.BodyFeature;
        var hole = feature.geometry as Data.Features.FrHoleProperty;

        var hp = components[holeFeature.GetFeatureName()] as Features.HolePackage;
        if (hp == null)
          return;

        var hb = work.Features.CreateHolePackageBuilder(hp);

        hole.holeDiameter = hb.DrillSizeHoleDiameter.Value;

        // The location is the hole's start point. It is moved to the mid-depth point below only
        // when a direction is available.
        var holePoint = holeFeature.Location;

        hole.position = new FrVector(holePoint.X, holePoint.Y, holePoint.Z);

        double depth = 0;
        NXOpen.Edge[] edges = holeFeature.GetEdges();
        // With fewer than two edges, depth and rotation keep their previous values and only the
        // diameter and start position are updated.
        if (edges.Length >= 2) {
          // Getting the whole depth is non trivial, so take the edge whose centre lies farthest from the hole location.
          int chosenEdgeIndex = -1;
          // Example: location (0,0,0) with one edge whose vertices are both (5,0,0) and another
          // whose vertices are both (5,0,-20) gives distances 5 and about 20.6, so depth becomes
          // about 20.6.
          for (int i = 0; i < edges.Length; i++) {
            NXOpen.Point3d[] points = new NXOpen.Point3d[2];    // Get the begining you end of the edge
            edges[i].GetVertices(out points[0], out points[1]);

            double delX = hole.position.x - (0.5 * (points[0].X + points[1].X));    // Solve for the centre of the feature edge
            double delY = hole.position.y - (0.5 * (points[0].Y + points[1].Y));    // and subtract from the position vector
            double delZ = hole.position.z - (0.5 * (points[0].Z + points[1].Z));
            double delLength = Math.Sqrt(delX * delX + delY * delY + delZ * delZ);

            // Edges centred exactly on the location are ignored. Because of >=, a later edge at an
            // equal distance replaces an earlier one.
            if (delLength > 0 && delLength >= depth) {
              depth = delLength;          // Save the longest length edge
              chosenEdgeIndex = i;
            }
          }

          // The message box names the feature when every edge is centred on the location.
          // Processing then continues with depth 0.
          if (chosenEdgeIndex == -1 || depth == 0) {
            NXOpen.UI.GetUI().NXMessageBox.Show("Feature Mapping Error", NXOpen.NXMessageBox.DialogType.Error, feature.name);
          }

          hole.depth = depth;

          NXOpen.Vector3d[] directions;
          hp.GetDirections(out directions);
          // The first hole-package direction is used as the axis. It is normalised so the
          // half-depth offset below is measured in model length.
          if (directions != null && directions.Length > 0) {
            NXOpen.VectorArithmetic.Vector3 vector = new NXOpen.VectorArithmetic.Vector3(directions[0].X, directions[0].Y, directions[0].Z);
            vector.Normalize();
            NXOpen.VectorArithmetic.Vector3 worldZ = new NXOpen.VectorArithmetic.Vector3(0, 0, 1);
            // The basis is built as (Z cross axis, axis cross that, axis); if the axis is parallel
            // to world Z the cross product is zero and has no direction, so world X is taken.
            NXOpen.VectorArithmetic.Vector3 cross = worldZ.Cross(vector);             //Calculate a rotation matrix to rotate the calculated plates by
            if (cross.LengthSqr() == 0)
              cross = new NXOpen.VectorArithmetic.Vector3(1, 0, 0);
            cross.Normalize();                                                        // Get the orthonormal matrix of vector that can be used to rotate features to the desired direction
            NXOpen.VectorArithmetic.Vector3 cross2 = vector.Cross(cross);

            // The rotation columns are the perpendicular vector, the second perpendicular and the
            // hole axis, so the axis is the local z.
            hole.rotation = FrMath.Matrix2Euler(cross.x, cross.y, cross.z, cross2.x, cross2.y, cross2.z, vector.x, vector.y, vector.z);

            NXOpen.VectorArithmetic.Vector3 cur_position = new NXOpen.VectorArithmetic.Vector3(hole.position.x, hole.position.y, hole.position.z);
            // Moves the position from the start point to the middle of the hole. Example: location
            // (0,0,0), axis (0,0,-1) and depth 20 give (0,0,-10).
            NXOpen.VectorArithmetic.Vector3 offset = 0.5 * depth * vector + cur_position;
            hole.position = new FrVector(offset.x, offset.y, offset.z);
          }
        }
        // Releases the package builder on both outcomes of the edge test.
        hb.Destroy();
        return;
      }

      // Bolt geometry comes from the hole package found under the feature's name. Diameters and
      // clearances are read from builder fields, and position and thickness come from edge
      // vertices.
      if (feature.eType == FrFeature.FeatureType.eBOLT) {
        var bolt = feature.geometry as Data.Features.FrBoltProperty;

        // An object that is not a BodyFeature skips the whole branch and falls through to the
        // remaining type checks.
        Features.BodyFeature bf = o as Features.BodyFeature;
        if (bf != null) {

          var hp = components[bf.GetFeatureName()] as Features.HolePackage;

          var hb = work.Features.CreateHolePackageBuilder(hp);

          // For a counterbore, the head diameter, hole diameter and head clearance come from the
          // counterbore fields of the builder.
          if (bf.FeatureType == "CBORE_HOLE") {
            bolt.headDiameter = hb.GeneralCounterboreDiameter.Value;
            bolt.holeDiameter = hb.GeneralCounterboreHoleDiameter.Value;
            bolt.headClearance = hb.GeneralCounterboreDepth.Value;

            // Searches for the edge start vertex farthest from the hole location; diff keeps the
            // vector from the location to it.
            NXOpen.Edge[] edges = bf.GetEdges();
            NXOpen.VectorArithmetic.Vector3 diff = null;
            NXOpen.Point3d[] points = new NXOpen.Point3d[2];
            double distanceSq = -1;
            for (int i = 0; i < edges.Length; i++) {
              edges[i].GetVertices(out points[0], out points[1]);
              NXOpen.VectorArithmetic.Vector3 vertexOffset = new NXOpen.VectorArithmetic.Vector3(points[0].X, points[0].Y, points[0].Z) - new NXOpen.VectorArithmetic.Vector3(bf.Location.X, bf.Location.Y, bf.Location.Z);
              var vertexDistanceSq = vertexOffset.LengthSqr();
              // Since distanceSq starts at -1, the first edge is always taken, so diff stays null
              // only when the feature has no edges.
              if (vertexDistanceSq > distanceSq) {
                diff = vertexOffset;
                distanceSq = vertexDistanceSq;
              }
            }

            NXOpen.Vector3d[] directions;
            hp.GetDirections(out directions);
            if (directions != null && directions.Length > 0) {
              var normal = new NXOpen.VectorArithmetic.Vector3(directions[0].X, directions[0].Y, directions[0].Z);
              normal.Normalize();
              double clearance = 0;
              // With no edges at all the position falls back to the hole depth along the axis,
              // read here from the counterbore hole depth field.
              if (diff == null) {
                var clearanceHeight = hb.GeneralCounterboreHoleDepth.Value;
                diff = new NXOpen.VectorArithmetic.Vector3(normal.x * clearanceHeight + bf.Location.X, normal.y * clearanceHeight + bf.Location.Y, normal.z * clearanceHeight + bf.Location.Z);
                bolt.position = new FrVector(diff.x, diff.y, diff.z);
                clearance = clearanceHeight;
              } else {
                // Clearance is the projection of diff onto the axis. Example: normal (0,0,-1) and
                // farthest vertex (3,0,-12) from location (0,0,0) give distance about 12.37 and
                // clearance 12, so the position becomes (0,0,-12).
                var distance = Math.Sqrt(diff.LengthSqr());
                diff.Normalize();
                clearance = distance * diff.Dot(normal);
                var offset = new NXOpen.VectorArithmetic.Vector3(bf.Location.X, bf.Location.Y, bf.Location.Z) + normal * clearance;
                bolt.position = new FrVector(offset.x, offset.y, offset.z);
              }
              // The axis is flipped so the bolt's local z points back against the hole direction.
              // The rotation is built from the flipped axis.
              normal = -normal;
              NXOpen.VectorArithmetic.Vector3 worldZ = new NXOpen.VectorArithmetic.Vector3(0, 0, 1);
              NXOpen.VectorArithmetic.Vector3 cross = worldZ.Cross(normal);             //Calculate a rotation matrix to rotate the calculated plates by
              if (cross.LengthSqr() == 0)
                cross = new NXOpen.VectorArithmetic.Vector3(1, 0, 0);
              cross.Normalize();                                                        // Get the orthonormal matrix of vector that can be used to rotate features to the desired direction
              NXOpen.VectorArithmetic.Vector3 cross2 = normal.Cross(cross);

              // Thickness is what remains of the clearance after the head. Example: clearance 12
              // with a head clearance of 4 gives 8.
              bolt.thickness = clearance - bolt.headClearance;
              bolt.rotation = FrMath.Matrix2Euler(cross.x, cross.y, cross.z, cross2.x, cross2.y, cross2.z, normal.x, normal.y, normal.z);
            }

          } else if (bf.FeatureType == "CSUNK_HOLE") {
            // A countersunk bolt has no counterbore depth, so its head clearance is 0 and its
            // thickness equals the whole clearance.
            bolt.bCounterSunk = true;
            // The builder angle is the full included angle, and the stored value is measured from
            // the face. Example: an included angle of 90 gives 45, and 82 gives 49.
            bolt.counterSinkAngle = 90 - (hb.GeneralCountersinkAngle.Value / 2);
            bolt.collarDiameter = hb.GeneralCountersinkDiameter.Value;
            bolt.headDiameter = hb.GeneralCountersinkDiameter.Value;
            bolt.holeDiameter = hb.GeneralCountersinkHoleDiameter.Value;
            bolt.headClearance = 0;

            // Same vertex search as the counterbore branch, with the same outcome when there are
            // no edges.
            NXOpen.Edge[] edges = bf.GetEdges();
            NXOpen.VectorArithmetic.Vector3 diff = null;
            NXOpen.Point3d[] points = new NXOpen.Point3d[2];
            double distanceSq = -1;
            for (int i = 0; i < edges.Length; i++) {
              edges[i].GetVertices(out points[0], out points[1]);
              NXOpen.VectorArithmetic.Vector3 vertexOffset = new NXOpen.VectorArithmetic.Vector3(points[0].X, points[0].Y, points[0].Z) - new NXOpen.VectorArithmetic.Vector3(bf.Location.X, bf.Location.Y, bf.Location.Z);
              var vertexDistanceSq = vertexOffset.LengthSqr();
              if (vertexDistanceSq > distanceSq) {
                diff = vertexOffset;
                distanceSq = vertexDistanceSq;
              }
            }

            NXOpen.Vector3d[] directions;
            hp.GetDirections(out directions);
            // Same axis, clearance and rotation steps as the counterbore branch. The fallback here
            // reads the countersink hole depth instead.
            if (directions != null && directions.Length > 0) {
              var normal = new NXOpen.VectorArithmetic.Vector3(directions[0].X, directions[0].Y, directions[0].Z);
              normal.Normalize();
              double clearance = 0;
              if (diff == null) {
                var clearanceHeight = hb.GeneralCountersinkHoleDepth.Value;
                diff = new NXOpen.VectorArithmetic.Vector3(normal.x * clearanceHeight + bf.Location.X, normal.y * clearanceHeight + bf.Location.Y, normal.z * clearanceHeight + bf.Location.Z);
                bolt.position = new FrVector(diff.x, diff.y, diff.z);
                clearance = clearanceHeight;
              } else {
                var distance = Math.Sqrt(diff.LengthSqr());
                diff.Normalize();
                clearance = distance * diff.Dot(normal);
                var offset = new NXOpen.VectorArithmetic.Vector3(bf.Location.X, bf.Location.Y, bf.Location.Z) + normal * clearance;
                bolt.position = new FrVector(offset.x, offset.y, offset.z);
              }
              normal = -normal;
              NXOpen.VectorArithmetic.Vector3 worldZ = new NXOpen.VectorArithmetic.Vector3(0, 0, 1);
              NXOpen.VectorArithmetic.Vector3 cross = worldZ.Cross(normal);             //Calculate a rotation matrix to rotate the calculated plates by
              if (cross.LengthSqr() == 0)
                cross = new NXOpen.VectorArithmetic.Vector3(1, 0, 0);
              cross.Normalize();                                                        // Get the orthonormal matrix of vector that can be used to rotate features to the desired direction
              NXOpen.VectorArithmetic.Vector3 cross2 = normal.Cross(cross);

              bolt.thickness = clearance - bolt.headClearance;
              bolt.rotation = FrMath.Matrix2Euler(cross.x, cross.y, cross.z, cross2.x, cross2.y, cross2.z, normal.x, normal.y, normal.z);
            }
          }
          // Releases the builder for both bolt kinds. A FeatureType of any other value still
          // reaches this point with the bolt left unchanged.
          hb.Destroy();
          return;
        }
      }

      // A bar is placed at the middle of the cylinder. Its diameter and length are copied from the
      // builder.
      if (feature.eType == FrFeature.FeatureType.eBAR) {
        var bar = feature.geometry as Data.Features.FrBarProperty;
        var cyl = o as Features.Cylinder;
        var b1 = work.Features.CreateCylinderBuilder(cyl);

        // The builder origin is the base centre of the cylinder, and its direction need not be of
        // unit length.
        var origin = new NXOpen.VectorArithmetic.Vector3(b1.Origin.X, b1.Origin.Y, b1.Origin.Z);
        var normal = new NXOpen.VectorArithmetic.Vector3(b1.Direction.X, b1.Direction.Y, b1.Direction.Z);

        normal.Normalize();

        // Example: origin (0,0,0), direction (0,0,2) normalised to (0,0,1) and height 10 give
        // position (0,0,5).
        var newOrigin = origin + 0.5 * b1.Height.Value * normal;
        bar.position = new FrVector(newOrigin.x, newOrigin.y, newOrigin.z);
        bar.diameter = b1.Diameter.Value;
        bar.length = b1.Height.Value;

        NXOpen.VectorArithmetic.Vector3 worldZ = new NXOpen.VectorArithmetic.Vector3(0, 0, 1);
        // The same perpendicular-basis construction as for holes and bolts, including the world-X
        // fallback for an axis parallel to world Z.
        NXOpen.VectorArithmetic.Vector3 cross = worldZ.Cross(normal);                    //Calculate a rotation matrix to rotate the calculated plates by
        if (cross.LengthSqr() == 0)
          cross = new NXOpen.VectorArithmetic.Vector3(1, 0, 0);
        cross.Normalize();                                                                // Get the orthonormal matrix of vector that can be used to rotate features to the desired direction
        NXOpen.VectorArithmetic.Vector3 cross2 = normal.Cross(cross);
        bar.rotation = FrMath.Matrix2Euler(cross.x, cross.y, cross.z, cross2.x, cross2.y, cross2.z, normal.x, normal.y, normal.z);

        b1.Destroy();

        return;
      }

      // A ball only needs its centre point and diameter from the sphere builder.
      if (feature.eType == FrFeature.FeatureType.eBALL) {
        var ball = feature.geometry as Data.Features.FrBallProperty;

        var sphere = o as Features.Sphere;
        var sb1 = work.Features.CreateSphereBuilder(sphere);

        ball.position = new FrVector(sb1.CenterPoint.Coordinates.X, sb1.CenterPoint.Coordinates.Y, sb1.CenterPoint.Coordinates.Z);
        ball.diameter = sb1.Diameter.Value;

        sb1.Destroy();
      }
    }


    /// <summary>
    /// Refreshes the geometry of nodes in the optimization from the given map, which must be a
    /// HybridDictionary keyed like the components map. Only blocks and simple holes are written.
    /// Every other node is left as it is.
    /// </summary>
    public void ExportJSON( string filename, object componentMap, FrApp FrApplication ) {
      HybridDictionary map = componentMap as HybridDictionary;

      foreach(FrFeatureNode p in FrApplication.FeatureHierarchy.nodeList) {
        if (p.bInOptimization == true) {
          Part displayPart = Session.GetSession().Parts.Work;

          // A missing key or a value that is not an NXObject gives null here, and null matches
          // neither branch.
          object feature = map[p.name] as NXOpen.NXObject;

          if( feature is NXOpen.Features.Block ) {
              var geometry = p.feature.geometry as Core.Data.Features.FrBoxProperty;
              var f = (feature as NXOpen.Features.Block);

              var fb = displayPart.Features.CreateBlockFeatureBuilder(f);

              // Size and position as UpdateFeature gives them: length, width, height, and the
              // centre, half of each along the block's own axes from its corner origin.
              geometry.size = new FrVector(fb.Length.Value, fb.Width.Value, fb.Height.Value);
              Vector3d xAxis, yAxis;
              fb.GetOrientation(out xAxis, out yAxis);
              NXOpen.VectorArithmetic.Vector3 x = new NXOpen.VectorArithmetic.Vector3(xAxis.X, xAxis.Y, xAxis.Z);
              NXOpen.VectorArithmetic.Vector3 y = new NXOpen.VectorArithmetic.Vector3(yAxis.X, yAxis.Y, yAxis.Z);
              // Example: origin (0,0,0), axes (1,0,0) and (0,1,0), with length 10, width 4 and
              // height 2, give centre (5,2,1), the same value UpdateFeature gets from the
              // vertices.
              NXOpen.VectorArithmetic.Vector3 centre = new NXOpen.VectorArithmetic.Vector3(fb.Origin.X, fb.Origin.Y, fb.Origin.Z) + 0.5 * (fb.Length.Value * x + fb.Width.Value * y + fb.Height.Value * x.Cross(y));
              geometry.position = new FrVector(centre.x, centre.y, centre.z);
              fb.Destroy();

          }
          // A connection node has no entry in the map, so its feature is null and is skipped.
          else if (feature != null && feature.GetType().FullName == "NXOpen.Features.BodyFeature") {// hole
              var hr = p.feature.geometry as Core.Data.Features.FrHoleProperty;
              var f1 = feature as NXOpen.Features.BodyFeature;
              // Only simple holes are refreshed here; counterbored and countersunk BodyFeatures
              // pass through unchanged.
              if (f1.FeatureType == "SIMPLE HOLE") {
                // The package is found under the hole's feature name, matching how hole packages
                // are keyed in the map.
                var h1 = map[f1.GetFeatureName()] as NXOpen.Features.HolePackage;
                var hb = displayPart.Features.CreateHolePackageBuilder(h1);
                hr.holeDiameter = hb.DrillSizeHoleDiameter.Value;
                // Unlike UpdateFeature, this keeps the package's start location and does not shift
                // it to mid-depth.
                hr.position = new FrVector(h1.Location.X, h1.Location.Y, h1.Location.Z);
                // The rotation is set to the fixed vector (1,0,0) and is not derived from the hole
                // direction.
                hr.rotation = new FrVector(1.0, 0.0, 0.0);

                double depth = 0;
                NXOpen.Edge[] edges = h1.GetEdges();            // Search for coincident edges. This is very heuristic based so I was just testing cases.
                if (edges.Length >= 2) {
                  NXOpen.Point3d[] points = new NXOpen.Point3d[4];    //1 edge could be touching the boundary, but if there are more
                  edges[0].GetVertices(out points[0], out points[1]);   //found it means we can use 2 joints to find the volal distance.
                  edges[1].GetVertices(out points[2], out points[3]);   // of the hole.
                  var x = points[0].X - points[2].X;
                  var y = points[0].Y - points[2].Y;
                  var z = points[0].Z - points[2].Z;
                  // Example: first vertices (5,0,0) and (5,0,-20) give depth 20.
                  depth = Math.Sqrt(x * x + y * y + z * z);
                }
                // Fewer than two edges gives depth 0.
                hr.depth = depth;
                hb.Destroy();
              }
          }
        }
      }
    }

    /// <summary>
    /// Copies the nine elements into a new matrix and sets the work part's WCS to that origin and
    /// orientation. Calling it with the values saved by ReorientCoordinateSystemToAbsolute restores
    /// the earlier WCS.
    /// </summary>
    public static void ReorientCoordinateSystem(NXOpen.Point3d origin, Matrix3x3 orientation) {
      NXOpen.Matrix3x3 matrix = new Matrix3x3();
      matrix.Xx = orientation.Xx;
      matrix.Xy = orientation.Xy;
      matrix.Xz = orientation.Xz;
      matrix.Yx = orientation.Yx;
      matrix.Yy = orientation.Yy;
      matrix.Yz = orientation.Yz;
      matrix.Zx = orientation.Zx;
      matrix.Zy = orientation.Zy;
      matrix.Zz = orientation.Zz;

      Session.GetSession().Parts.Work.WCS.SetOriginAndMatrix(origin, matrix);
    }

    public static void ReorientCoordinateSystemToAbsolute(out NXOpen.Point3d origin, out Matrix3x3 orientation) {
      var currentOrigin = Session.GetSession().Parts.Work.WCS.Origin;
      // The orientation is read before the reset below, so the values handed back describe the WCS
      // as it was on entry.
      var currentOrient = Session.GetSession().Parts.Work.WCS.CoordinateSystem.Orientation.Element;
      origin = new Point3d(currentOrigin.X, currentOrigin.Y, currentOrigin.Z);
      orientation = new Matrix3x3();
      orientation.Xx = currentOrient.Xx;
      orientation.Xy = currentOrient.Xy;
      orientation.Xz = currentOrient.Xz;
      orientation.Yx = currentOrient.Yx;
      orientation.Yy = currentOrient.Yy;
      orientation.Yz = currentOrient.Yz;
      orientation.Zx = currentOrient.Zx;
      orientation.Zy = currentOrient.Zy;
      orientation.Zz = currentOrient.Zz;

      // Absolute coordinates: origin at zero and the identity orientation.
      Point3d originPoint = new Point3d(0.0, 0.0, 0.0);
      Matrix3x3 identityMatrix = new Matrix3x3();
      identityMatrix.Xx = 1.0;
      identityMatrix.Xy = 0.0;
      identityMatrix.Xz = 0.0;
      identityMatrix.Yx = 0.0;
      identityMatrix.Yy = 1.0;
      identityMatrix.Yz = 0.0;
      identityMatrix.Zx = 0.0;
      identityMatrix.Zy = 0.0;
      identityMatrix.Zz = 1.0;

      // The reset runs last so the out parameters already hold the previous WCS, which lets the
      // caller restore it afterwards.
      ReorientCoordinateSystem(originPoint, identityMatrix);
    }
  }
}

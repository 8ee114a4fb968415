/*
 * Writes the JSON inputs for an external solver and its loggers from an FrApp model, and restores
 * that model from saved JSON. Recipe and logger files are made by editing a template read from
 * disk. The two solver exports build nested HybridDictionary trees of features, filters and load
 * cases and serialize them indented with Json.NET. The assembly export walks every body and
 * refreshes features through the IFrServer. It then rebuilds the shared body index maps that
 * connections are resolved against. DeSerialize reads saved state with a type-choosing converter,
 * copies it into the held FrApp and fills in defaults, while DeSerializeInfoLog parses key,value
 * pairs from log text into per-body tables.
 */
extern alias Newtonsoft;

using System;
using System.Linq;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using Newtonsoft::Newtonsoft.Json;
using Newtonsoft::Newtonsoft.Json.Linq;
using LannoLix.Core.Data.Features;
using LannoLix.Core.Utils;
using LannoLix.Core.Application;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace LannoLix.Core.Data
{
    /// <summary>
    /// Holds one FrApp, set once at construction. ExportAssemblySolverJson also takes an
    /// application argument, which it uses for the body list, index maps, optimization setup,
    /// acceleration and connections. Design space, manufacturing constraints, feature hierarchy and
    /// load cases are still read through the held FrApplication.
    /// </summary>
    public class FrSerializer
    {
        /// <summary>
        /// Model that every instance method reads, and that DeSerialize overwrites field by field
        /// instead of replacing.
        /// </summary>
        private FrApp FrApplication;
        /// <summary>
        /// Key under which DeSerializeInfoLog stores values that carry no body index. Body indices
        /// come from parsing digits only, so they are never negative and cannot clash with -1.
        /// </summary>
        public static int GLOBAL_INFO = -1;
        public FrSerializer(FrApp app)
        {
            FrApplication = app;
        }

        /// <summary>
        /// Copies the JSON template at templatePath to jsonPath with baseVoxelCount set. For 100000
        /// voxels or more it also raises the iteration limits of the first two stages: 150000 gives
        /// 120 and 160, while 99999 keeps whatever the template holds. When that branch runs, the
        /// template needs a stages array with at least two entries, or the indexing throws. The
        /// output is re-indented, so the template's own formatting is not kept.
        /// </summary>
        public void ExportRecipeJson(string jsonPath, string templatePath, int voxelCount)
        {
            string sTemplate = System.IO.File.ReadAllText(templatePath);
            JObject recipe = JObject.Parse(sTemplate);
            // Overwrites any baseVoxelCount the template already carries.
            recipe["baseVoxelCount"] = voxelCount;
            if (voxelCount >= 100000)
            {
                recipe["stages"][0]["maximumIterations"] = 120;
                recipe["stages"][1]["maximumIterations"] = 160;
            }
            string content = JsonConvert.SerializeObject(recipe, Formatting.Indented);
            System.IO.File.WriteAllText(jsonPath, content);
        }

        /// <summary>
        /// Writes three logger configs from one template by editing the second entry of the loggers
        /// array in place and saving after each edit. Because the same dictionary is reused, order
        /// matters. The optimizer file is written with the template's own logLevel, and the "all"
        /// level set for the mesher is still present when the info file is written. The template
        /// must hold at least two loggers.
        /// </summary>
        public void ExportLoggerConfigs(FrJob job)
        {
            string templatePath = FrJob.LOGGER_TEMPLATE;
            string sTemplate = System.IO.File.ReadAllText(templatePath);
            // Json.NET leaves nested values as its own token types inside the HybridDictionary, so
            // loggers comes back as a JArray that can be cast and edited directly.
            HybridDictionary configFileContents = DeSerializeGenericJson(sTemplate);
            //Optimizer
            ((JArray)configFileContents["loggers"])[1]["logFilePath"] = job.OUTPUT_FOLDER + FrJob.DEFAULT_OPTIMIZER_LOGFILE;
            string content = JsonConvert.SerializeObject(configFileContents, Formatting.Indented);
            // Paths are joined by plain string concatenation, so any separator must already be
            // part of INPUT_FOLDER, OUTPUT_FOLDER or the file-name constants.
            System.IO.File.WriteAllText(job.INPUT_FOLDER + FrJob.LOG_CONFIG_OPTIMIZER, content);
            //Mesher
            ((JArray)configFileContents["loggers"])[1]["logFilePath"] = job.OUTPUT_FOLDER + FrJob.DEFAULT_MESHER_LOGFILE;
            ((JArray)configFileContents["loggers"])[1]["logLevel"] = "all";
            content = JsonConvert.SerializeObject(configFileContents, Formatting.Indented);
            System.IO.File.WriteAllText(job.INPUT_FOLDER + FrJob.LOG_CONFIG_MESHER, content);
            //Informational
            ((JArray)configFileContents["loggers"])[1]["logFilePath"] = job.OUTPUT_FOLDER + FrJob.DEFAULT_INFO_LOGFILE;
            ((JArray)configFileContents["loggers"])[1]["logLevel"] = "all";
            content = JsonConvert.SerializeObject(configFileContents, Formatting.Indented);
            System.IO.File.WriteAllText(job.INPUT_FOLDER + FrJob.LOG_CONFIG_INFO, content);
        }

        /// <summary>
        /// Writes a multi-body solver file with one entry per body in application.Bodies. Each
        /// entry holds material, optimality criteria, a filter stack in filterSequence order and a
        /// group of shape features, and a list of connections between bodies follows. Bodies are
        /// numbered 0, 1, 2, … in iteration order. Those numbers are stored in the application's
        /// index maps and written into each connection, so the body loop must finish before the
        /// connection loop. The export also changes the model: it sets CurrentBody for each body
        /// and fills empty feature load cases.
        /// </summary>
        public void ExportAssemblySolverJson(string jsonPath, IFrServer server, FrApp application, bool infoSwitch)
        {
            FrFeatureProperty.Units units = server.GetUnits();
            HybridDictionary hybridDictionary = new HybridDictionary();
            hybridDictionary.Add("fileVersion", FrTopologySolver.FILE_VERSION);
            List<HybridDictionary> bodySolverDictionaries = new List<HybridDictionary>();
            List<HybridDictionary> connectionSolverDictionaries = new List<HybridDictionary>();

            // Both maps are replaced rather than cleared, so earlier references to the old maps
            // stop seeing updates. A duplicate body name makes Add throw and ends the export.
            application.globalBodyReverseIndex = new Dictionary<string, int>();
            application.globalBodyIndex = new Dictionary<int, string>();
            // Collects features from every body by name so the connection pass after the loop can
            // find a connection feature by its "A:B" string. When two bodies report the same name,
            // the first one seen is kept.
            Dictionary<string, FrFeature> allBodyConnections = new Dictionary<string, FrFeature>();
            // Design space per body name, filled alongside the index maps so both sides of a
            // connection can be looked up by name.
            Dictionary<string, FrDesignSpace> globalBodyMap = new Dictionary<string, FrDesignSpace>();
            int bodyCounter = 0;
            foreach (FrDesignSpace body in application.Bodies)
            {
                // CurrentBody is set before any per-body read below, which goes through
                // FrApplication's DesignSpace, ManufacturingConstraints, FeatureHierarchy and
                // LoadCases accessors.
                application.CurrentBody = body.designSpaceName;
                globalBodyMap.Add(body.designSpaceName, body);
                application.globalBodyReverseIndex.Add(body.designSpaceName, bodyCounter);
                application.globalBodyIndex.Add(bodyCounter, body.designSpaceName);
                bodyCounter++;
                HybridDictionary body_dict = new HybridDictionary();
                body_dict.Add("material", FrApplication.DesignSpace.material.ToDictionary());
                //  Ignore optimality criteria when a body is in solver scenery mode :
                if (!body.bSceneryBody)
                {
                    // optimizationType is an int compared against the enum's values, and any value
                    // not listed adds no optimalityCriteria key at all. Each case is an anonymous
                    // object that Json.NET writes by its property names. Mass reduction, for
                    // example, becomes {type: strainEnergy, fraction: massReduction,
                    // constraintFunction: volumeFraction}.
                    switch (application.OptimizationSetup.optimizationType)
                    {
                        case (int)FrOptimizationSetup.OptimizationType.MASS_REDUCTION:
                            body_dict.Add("optimalityCriteria", new
                            {
                                type = "strainEnergy",
                                fraction = application.OptimizationSetup.massReduction,
                                constraintFunction = "volumeFraction"
                            });
                            break;
                        case (int)FrOptimizationSetup.OptimizationType.STRESS_REDUCTION:
                            body_dict.Add("optimalityCriteria", new
                            {
                                type = "volume",
                                limitValue = application.OptimizationSetup.materialSafetyFactor,
                                constraintFunction = "materialSafetyFactor"
                            });
                            break;
                        case (int)FrOptimizationSetup.OptimizationType.NATURAL_FREQUENCY_MAXIMIZATION:
                            body_dict.Add("optimalityCriteria", new
                            {
                                type = "inverseMinModalFrequency",
                                fraction = application.OptimizationSetup.massReduction,
                                constraintFunction = "volumeFraction"
                            });
                            break;
                        case (int)FrOptimizationSetup.OptimizationType.NATURAL_FREQUENCY_TUNING:
                            body_dict.Add("optimalityCriteria", new
                            {
                                type = "strainEnergy",
                                desiredFrequency = application.OptimizationSetup.minModalFrequency,
                                constraintFunction = "minModalFrequency"
                            });
                            break;
                    }
                }
                HybridDictionary shapes = new HybridDictionary();
                List<HybridDictionary> childrenFeatures = new List<HybridDictionary>();
                // The design space is the first child, ahead of all features.
                childrenFeatures.Add(FrApplication.DesignSpace.ToDictionary(units));
                // Built for every body, scenery bodies included, but attached only to non-scenery
                // bodies below. Its entries follow the order of the names in filterSequence, which
                // are matched by prefix.
                List<HybridDictionary> filterStack = new List<HybridDictionary>();
                // A sequence can name several planar symmetries ("Planar Symmetry:1", "Planar
                // Symmetry:2"). The first such name emits every plane of the design space at once,
                // and this flag makes later names add nothing. If building the entries throws, the
                // exception is swallowed and the flag stays false.
                bool addPlanarSymmetry = false;
                foreach (string mfgFeature in FrApplication.ManufacturingConstraints.filterSequence)
                {
                    if (mfgFeature.StartsWith("Planar Symmetry"))
                    {
                        if (FrApplication.DesignSpace.symmetry.Count > 0 && !addPlanarSymmetry)
                        {
                            try
                            {
                                foreach (FrSymmetry sym in FrApplication.DesignSpace.symmetry)
                                {
                                    HybridDictionary symmetricSurface = new HybridDictionary();
                                    symmetricSurface.Add("type", "symmetry");
                                    symmetricSurface.Add("planeNormal", new double[] {
                                            FrMath.RoundSignificant(sym.normal.x,12),
                                            FrMath.RoundSignificant(sym.normal.y,12),
                                            FrMath.RoundSignificant(sym.normal.z,12)
                                        });
                                    // Origins given in inches are multiplied by 25.4 before
                                    // writing, so 2 in becomes 50.8. The normal is a direction and
                                    // is written unscaled.
                                    double originX = (units == FrFeatureProperty.Units.INCHES ? sym.origin.x * 25.4 : sym.origin.x);
                                    double originY = (units == FrFeatureProperty.Units.INCHES ? sym.origin.y * 25.4 : sym.origin.y);
                                    double originZ = (units == FrFeatureProperty.Units.INCHES ? sym.origin.z * 25.4 : sym.origin.z);
                                    symmetricSurface.Add("planePointThrough", new double[] {
                                            FrMath.RoundSignificant(originX,12),
                                            FrMath.RoundSignificant(originY,12),
                                            FrMath.RoundSignificant(originZ,12)
                                        });
                                    symmetricSurface.Add("needsGlobalMirror", sym.bNeedsGlobalMirror);
                                    filterStack.Add(symmetricSurface);
                                }
                                addPlanarSymmetry = true;
                            }
                            catch (Exception)
                            {

                            }
                        }

                    }
                    else if (mfgFeature.StartsWith("Rotational Symmetry"))
                    {
                        // Written only when symmetryName is non-empty. The axis direction is
                        // written unscaled, while the point on the axis is converted from inches
                        // like the planar origins; instanceCount and needsGlobalPattern are copied
                        // as stored.
                        if (FrApplication.ManufacturingConstraints.rotationalSymmetry.symmetryName != string.Empty)
                        {
                            HybridDictionary rotationalSymmetry = new HybridDictionary();
                            FrVector rotSymOrigin = FrApplication.ManufacturingConstraints.rotationalSymmetry.origin;
                            FrVector rotSymAxis = FrApplication.ManufacturingConstraints.rotationalSymmetry.axis;
                            rotationalSymmetry.Add("type", "rotationalSymmetry");
                            rotationalSymmetry.Add("axisDirection", new double[] {
                            FrMath.RoundSignificant(rotSymAxis.x,12),
                            FrMath.RoundSignificant(rotSymAxis.y,12),
                            FrMath.RoundSignificant(rotSymAxis.z,12)
                        });
                            double originX = (units == FrFeatureProperty.Units.INCHES ? rotSymOrigin.x * 25.4 : rotSymOrigin.x);
                            double originY = (units == FrFeatureProperty.Units.INCHES ? rotSymOrigin.y * 25.4 : rotSymOrigin.y);
                            double originZ = (units == FrFeatureProperty.Units.INCHES ? rotSymOrigin.z * 25.4 : rotSymOrigin.z);
                            rotationalSymmetry.Add("axisPointThrough", new double[] {
                            FrMath.RoundSignificant(originX,12),
                            FrMath.RoundSignificant(originY,12),
                            FrMath.RoundSignificant(originZ,12)
                        });
                            rotationalSymmetry.Add("instanceCount", FrApplication.ManufacturingConstraints.rotationalSymmetry.instances);
                            rotationalSymmetry.Add("needsGlobalPattern", FrApplication.ManufacturingConstraints.rotationalSymmetry.bNeedsGlobalPattern);
                            filterStack.Add(rotationalSymmetry);
                        }
                    }
                    else if (mfgFeature.StartsWith("Extrude Along a Vector"))
                    {
                        // Needs both a non-empty vector name and bExtrude; the direction is
                        // written without unit scaling.
                        if (FrApplication.ManufacturingConstraints.extrudeVectorName != string.Empty && FrApplication.ManufacturingConstraints.bExtrude)
                        {
                            HybridDictionary bidExtrude = new HybridDictionary();
                            bidExtrude.Add("type", "extrudeBidirectional");
                            double[] dirArr = { FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.extrudeVector.x,12), FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.extrudeVector.y,12), FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.extrudeVector.z,12) };
                            bidExtrude.Add("direction", dirArr);
                            filterStack.Add(bidExtrude);
                        }
                    }
                    /*
                                * Draft Function
                    */
                    else if (mfgFeature.StartsWith("Draft"))
                    {
                        // Only the Plane and Surface draft types add parting data, as a converted
                        // point or as a file path. Any other draftType writes just the draw
                        // direction and the angle. The angle is written as stored.
                        if (FrApplication.ManufacturingConstraints.bEnableDraftFilter)
                        {
                            HybridDictionary draftAngleFilter = new HybridDictionary();
                            FrVector drawDir = FrApplication.ManufacturingConstraints.draftDrawDirection;
                            draftAngleFilter.Add("type", "draft");
                            if (FrApplication.ManufacturingConstraints.draftType == "Plane")
                            {
                                FrVector partingPlanePointThrough = FrApplication.ManufacturingConstraints.draftPartingPlaneThrough;
                                double originX = (units == FrFeatureProperty.Units.INCHES ? partingPlanePointThrough.x * 25.4 : partingPlanePointThrough.x);
                                double originY = (units == FrFeatureProperty.Units.INCHES ? partingPlanePointThrough.y * 25.4 : partingPlanePointThrough.y);
                                double originZ = (units == FrFeatureProperty.Units.INCHES ? partingPlanePointThrough.z * 25.4 : partingPlanePointThrough.z);
                                draftAngleFilter.Add("partingPlanePointThrough", new double[] {
                                    FrMath.RoundSignificant(originX,12),
                                    FrMath.RoundSignificant(originY,12),
                                    FrMath.RoundSignificant(originZ,12)
                        });
                            }
                            else if (FrApplication.ManufacturingConstraints.draftType == "Surface")
                            {
                                draftAngleFilter.Add("partingSurface", FrApplication.ManufacturingConstraints.draftFaceFeatureFilePath);
                            }
                            draftAngleFilter.Add("drawDirection", new double[] {
                                FrMath.RoundSignificant(drawDir.x,12),
                                FrMath.RoundSignificant(drawDir.y,12),
                                FrMath.RoundSignificant(drawDir.z,12)
                            });
                            draftAngleFilter.Add("draftAngle", FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.draftAngle, 12));
                            filterStack.Add(draftAngleFilter);
                        }
                    }
                    else if (mfgFeature.StartsWith("Void Fill"))
                    {
                        // Void fill is written only when both bExcludeVoids and bEnableVoidFill
                        // are set.
                        if (FrApplication.ManufacturingConstraints.bExcludeVoids && FrApplication.ManufacturingConstraints.bEnableVoidFill)
                        {
                            HybridDictionary voidFillFilter = new HybridDictionary();
                            voidFillFilter.Add("type", "voidFill");
                            filterStack.Add(voidFillFilter);
                        }
                    }
                    else if (mfgFeature.StartsWith("Material Spreading"))
                    {
                        //Always add it
                        HybridDictionary matSpread = new HybridDictionary();
                        matSpread.Add("type", "materialSpreading");
                        // The stored percentage is scaled by 0.7/100: a setting of 50 gives a
                        // spreadingFactor of 0.35, and 100 gives 0.7.
                        matSpread.Add("spreadingFactor", 0.7 * FrApplication.ManufacturingConstraints.materialSpreading / 100.0);
                        filterStack.Add(matSpread);
                    }
                    else if (mfgFeature.StartsWith("Overhang Prevention"))
                    {
                        // Needs a non-empty overhang name and bOverhang; the normal is written
                        // without unit scaling.
                        if (FrApplication.ManufacturingConstraints.overhangName != string.Empty && FrApplication.ManufacturingConstraints.bOverhang)
                        {
                            HybridDictionary overHang = new HybridDictionary();
                            overHang.Add("type", "overhangPrevention");
                            double[] dirArr = { FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.overhangNormal.x,12), FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.overhangNormal.y,12), FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.overhangNormal.z,12) };
                            overHang.Add("direction", dirArr);
                            filterStack.Add(overHang);
                        }
                    }
                    else if (mfgFeature.StartsWith("Self-Supporting"))
                    {
                        // Self-support is written whenever its name appears in the sequence, with
                        // no flag check.
                        HybridDictionary selfSupporting = new HybridDictionary();
                        selfSupporting.Add("type", "selfSupporting");
                        double[] dirArr = { FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.buildDirection.x,12), FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.buildDirection.y,12), FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.buildDirection.z,12) };
                        selfSupporting.Add("buildDirection", dirArr);
                        // The stored angle is shifted down by 90 before writing: 45 becomes -45
                        // and 90 becomes 0.
                        selfSupporting.Add("minOverhangAngle", FrMath.RoundSignificant(FrApplication.ManufacturingConstraints.minOverhangAngle - 90.0, 12)); // in degrees
                        filterStack.Add(selfSupporting);
                    }
                }
                // Scenery bodies get neither criteria nor filters, although their filter stack was
                // built above.
                if (!body.bSceneryBody)
                {
                    body_dict.Add("filterStack", filterStack);
                }
                // RefreshFeatures is called once per body, and its list is what gets written. The
                // hierarchy loop below edits the nodes held in FeatureHierarchy.
                List<FrFeature> features_ = server.RefreshFeatures(FrApplication);
                // A node with no load case gets one FrLoadCase per name in the application's
                // loadCases list. Any of those names missing from LoadCases is appended there, so
                // exporting also fills in the model. Nodes that already have load cases are left
                // alone.
                foreach (FrFeatureNode featureNode in FrApplication.FeatureHierarchy.nodeList)
                {
                    if (featureNode.feature.loadCases.Count == 0)
                    {
                        foreach (string lc in FrApplication.loadCases)
                        {
                            FrLoadCase load_case = new FrLoadCase();
                            load_case.name = lc;
                            featureNode.feature.loadCases.Add(load_case.name, load_case);
                            if (!FrApplication.LoadCases.Contains(lc))
                            {
                                FrApplication.LoadCases.Add(load_case.name);
                            }
                        }
                    }
                }
                foreach (FrFeature feature in features_)
                {
                    if (!allBodyConnections.ContainsKey(feature.name))
                    {
                        allBodyConnections.Add(feature.name, feature);
                    }
                    // Every feature is recorded for connection lookup above, but connections and
                    // empty placeholders are kept out of the shape children, as are features whose
                    // ToDictionary gives null.
                    if (feature.eType != FrFeature.FeatureType.eCONNECTION &&
                        feature.eType != FrFeature.FeatureType.eEMPTY)
                    {
                        HybridDictionary dictionary_ = feature.ToDictionary(units);
                        if (dictionary_ != null)
                        {
                            childrenFeatures.Add(dictionary_);
                        }
                    }
                }
                shapes["type"] = "group";
                // Needs bUseAcceleration and a unit vector. One identical entry is written per
                // name in LoadCases, so two load cases give two copies of magnitude times
                // unitVector. The sign of magnitude is kept and no unit scaling is applied.
                if (application.bUseAcceleration && application.acceleration.unitVector != null)
                {
                    List<HybridDictionary> accelerationLoadCases = new List<HybridDictionary>();
                    for (int lc = 0; lc < FrApplication.LoadCases.Count; lc++)
                    {
                        HybridDictionary accelerationLoadCase = new HybridDictionary();
                        accelerationLoadCase.Add("acceleration", new double[] {
                    FrMath.RoundSignificant(application.acceleration.magnitude * application.acceleration.unitVector.x,12),
                    FrMath.RoundSignificant(application.acceleration.magnitude * application.acceleration.unitVector.y,12),
                    FrMath.RoundSignificant(application.acceleration.magnitude * application.acceleration.unitVector.z,12)
                });
                        accelerationLoadCases.Add(accelerationLoadCase);
                    }
                    shapes["loadCases"] = accelerationLoadCases;
                }
                shapes["children"] = childrenFeatures;
                body_dict.Add("shapes", shapes);
                bodySolverDictionaries.Add(body_dict);
            }
            //now serialize all the connections:
            foreach (string connect in application.connectionList)
            {
                try
                {
                    // A connection is named "bodyA:bodyB", and that whole string is also the
                    // feature name looked up in allBodyConnections. Its two halves are looked up
                    // in the index and body maps. Any missing key throws, and the catch below
                    // drops only that connection.
                    string[] bodies = connect.Split(':');
                    FrFeature connectFeature = allBodyConnections[connect];
                    FrConnectionProperty connectionProperty = (connectFeature.geometry as FrConnectionProperty);
                    // The indices written here are the ones assigned in the body loop, so a
                    // connection refers to bodies by their position in application.Bodies.
                    connectionProperty.bodyIndexA = application.globalBodyReverseIndex[bodies[0]];
                    connectionProperty.bodyIndexB = application.globalBodyReverseIndex[bodies[1]];
                    FrDesignSpace designSpaceA = globalBodyMap[bodies[0]];
                    FrDesignSpace designSpaceB = globalBodyMap[bodies[1]];
                    double offsetA = 0.0;
                    double offsetB = 0.0;
                    FrConnectionProperty connStatusA = null;
                    FrConnectionProperty connStatusB = null;
                    // Each body may hold its own copy of the connection feature with its own
                    // offset. Both offsets are collected first and then written into both copies,
                    // so each side ends up with offsetA and offsetB. A side with no copy
                    // contributes 0.0.
                    if (application.bodyFeatures[bodies[0]].featureMap.ContainsKey(connect))
                    {
                        offsetA = application.bodyFeatures[bodies[0]].featureMap[connect].feature.geometry.offsetDistance;
                        connStatusA = application.bodyFeatures[bodies[0]].featureMap[connect].feature.geometry as FrConnectionProperty;
                    }
                    if (application.bodyFeatures[bodies[1]].featureMap.ContainsKey(connect))
                    {
                        offsetB = application.bodyFeatures[bodies[1]].featureMap[connect].feature.geometry.offsetDistance;
                        connStatusB = application.bodyFeatures[bodies[1]].featureMap[connect].feature.geometry as FrConnectionProperty;
                    }
                    if (connStatusA != null)
                    {
                        connStatusA.offsetA = offsetA;
                        connStatusA.offsetB = offsetB;
                    }
                    if (connStatusB != null)
                    {
                        connStatusB.offsetA = offsetA;
                        connStatusB.offsetB = offsetB;
                    }
                    // ToDictionary runs only after bodyIndexA and bodyIndexB were set on this
                    // feature's geometry.
                    HybridDictionary connection_ = connectFeature.ToDictionary(units);

                    connectionSolverDictionaries.Add(connection_);
                }
                catch
                {
                    //This can happen if a connection is now bogus, joining the same bodies but with no shape interference.
                    //Then the connection feature creation will fail and no longer be in the bodyFeatures collection.
                }
            }
            // Bodies and connections are written as two top-level lists beside fileVersion.
            hybridDictionary.Add("bodies", bodySolverDictionaries);
            hybridDictionary.Add("connections", connectionSolverDictionaries);
            {
                string content = JsonConvert.SerializeObject(hybridDictionary, Formatting.Indented);
                System.IO.File.WriteAllText(jsonPath, content);
            }
        }

        /// <summary>
        /// Writes a single-body solver file from FrApplication. It holds the design space and every
        /// refreshed feature as shape children, a filter stack, a volume criterion from
        /// os.massReduction, an optional minimum feature size and an optional acceleration load
        /// case. Unlike the assembly export, coordinates here are neither rounded nor converted
        /// from inches. The filter order is fixed rather than taken from filterSequence.
        /// </summary>
        public void ExportSolverJson(string jsonPath, IFrServer server, FrOptimizationSetup os, bool infoSwitch)
        {
            List<HybridDictionary> shape_features = new List<HybridDictionary>();
            FrFeatureProperty.Units units = server.GetUnits();
            shape_features.Add(FrApplication.DesignSpace.ToDictionary(units));
            List<FrFeature> features_ = server.RefreshFeatures(FrApplication);
            // Every refreshed feature is kept, connections and empty placeholders included; only a
            // null dictionary is skipped.
            foreach (FrFeature feature in features_)
            {
                HybridDictionary dictionary_ = feature.ToDictionary(units);
                if (dictionary_ != null)
                {
                    shape_features.Add(dictionary_);
                }
            }

            HybridDictionary hybridDictionary = new HybridDictionary();
            hybridDictionary.Add("fileVersion", FrTopologySolver.FILE_VERSION);
            hybridDictionary.Add("material", FrApplication.DesignSpace.material.ToDictionary());

            List<HybridDictionary> filterStack = new List<HybridDictionary>();

            // Each symmetry plane is written only if a datum plane with its symmetryName is found.
            // A lookup that throws marks the symmetry for removal from the design space, so
            // exporting also prunes the model. A lookup that returns null skips the plane but
            // keeps it. Removal waits until after the loop because the list cannot change while it
            // is being enumerated.
            if (FrApplication.DesignSpace.symmetry.Count > 0)
            {
                try
                {
                    List<FrSymmetry> symmetryToRemove = new List<FrSymmetry>();
                    foreach (FrSymmetry sym in FrApplication.DesignSpace.symmetry)
                    {
                        NXOpen.DatumPlane datum = null;
                        try
                        {
                            datum = SiemensNXObjectMapper.FindDatum(sym.symmetryName) as NXOpen.DatumPlane;
                        }
                        catch (Exception)
                        {
                            symmetryToRemove.Add(sym);
                            continue;
                        }
                        if (datum != null)
                        {
                            HybridDictionary symmetricSurface = new HybridDictionary();
                            symmetricSurface.Add("type", "symmetry");
                            symmetricSurface.Add("planeNormal", new double[] {
                                sym.normal.x,
                                sym.normal.y,
                                sym.normal.z
                            });
                            symmetricSurface.Add("planePointThrough", new double[] {
                                sym.origin.x,
                                sym.origin.y,
                                sym.origin.z
                            });
                            // needsGlobalMirror is fixed to true here, whereas the assembly export
                            // copies it from each symmetry.
                            symmetricSurface.Add("needsGlobalMirror", true);
                            filterStack.Add(symmetricSurface);
                        }
                    }
                    foreach (FrSymmetry sym in symmetryToRemove)
                    {
                        FrApplication.DesignSpace.symmetry.Remove(sym);
                    }
                }
                catch (Exception)
                {

                }
            }
            // Always written, as a desiredVolume criterion carrying os.massReduction, whatever the
            // optimization type.
            hybridDictionary.Add("optimalityCriteria", new
            {
                type = "desiredVolume",
                volumeFraction = os.massReduction
            });
            // The remaining filters follow in this order: overhang, extrude, void fill, rotational
            // symmetry. Void fill here needs only bExcludeVoids.
            if (FrApplication.ManufacturingConstraints.overhangName != string.Empty && FrApplication.ManufacturingConstraints.bOverhang)
            {
                HybridDictionary overHang = new HybridDictionary();
                overHang.Add("type", "overhangPrevention");
                double[] dirArr = { FrApplication.ManufacturingConstraints.overhangNormal.x, FrApplication.ManufacturingConstraints.overhangNormal.y, FrApplication.ManufacturingConstraints.overhangNormal.z };
                overHang.Add("direction", dirArr);
                filterStack.Add(overHang);
            }
            if (FrApplication.ManufacturingConstraints.extrudeVectorName != string.Empty && FrApplication.ManufacturingConstraints.bExtrude)
            {
                HybridDictionary bidExtrude = new HybridDictionary();
                bidExtrude.Add("type", "extrudeBidirectional");
                double[] dirArr = { FrApplication.ManufacturingConstraints.extrudeVector.x, FrApplication.ManufacturingConstraints.extrudeVector.y, FrApplication.ManufacturingConstraints.extrudeVector.z };
                bidExtrude.Add("direction", dirArr);
                filterStack.Add(bidExtrude);
            }
            if (FrApplication.ManufacturingConstraints.bExcludeVoids)
            {
                HybridDictionary voidFillFilter = new HybridDictionary();
                voidFillFilter.Add("type", "voidFill");
                filterStack.Add(voidFillFilter);
            }
            if (FrApplication.ManufacturingConstraints.rotationalSymmetry.symmetryName != string.Empty)
            {
                HybridDictionary rotationalSymmetry = new HybridDictionary();
                FrVector rotSymOrigin = FrApplication.ManufacturingConstraints.rotationalSymmetry.origin;
                FrVector rotSymAxis = FrApplication.ManufacturingConstraints.rotationalSymmetry.axis;
                rotationalSymmetry.Add("type", "rotationalSymmetry");
                rotationalSymmetry.Add("axisDirection", new double[] {
                        rotSymAxis.x,rotSymAxis.y,rotSymAxis.z
                    });
                rotationalSymmetry.Add("axisPointThrough", new double[] {
                        rotSymOrigin.x,rotSymOrigin.y,rotSymOrigin.z
                });
                rotationalSymmetry.Add("instanceCount", FrApplication.ManufacturingConstraints.rotationalSymmetry.instances);
                rotationalSymmetry.Add("needsGlobalPattern", true);
                filterStack.Add(rotationalSymmetry);
            }

            hybridDictionary.Add("filterStack", filterStack);

            // minFeatureSize is left out when it is zero or negative, or when infoSwitch is set.
            if (os.minFeatureSize > 0 && !infoSwitch)
            {
                hybridDictionary.Add("minFeatureSize", os.minFeatureSize);
            }
            HybridDictionary shapes = new HybridDictionary();
            shapes["type"] = "group";
            // Needs the flag, an acceleration object, a non-zero magnitude and a unit vector. A
            // single load case is written however many the model has.
            if (FrApplication.bUseAcceleration && FrApplication.acceleration != null && Math.Abs(FrApplication.acceleration.magnitude) > 0 && FrApplication.acceleration.unitVector != null)
            {
                List<HybridDictionary> accelerationLoadCases = new List<HybridDictionary>();

                HybridDictionary accelerationLoadCase = new HybridDictionary();

                // The sign of magnitude is dropped, so direction comes only from unitVector. With
                // inch units the value is also multiplied by 0.3048, so a magnitude of -32.2
                // becomes 32.2 and then 9.81456 along the unit vector.
                double accel = Math.Abs(FrApplication.acceleration.magnitude);
                if (units == FrFeatureProperty.Units.INCHES)
                {
                    accel *= 0.3048; //ft/sec
                }
                accelerationLoadCase["acceleration"] = new double[] {accel * FrApplication.acceleration.unitVector.x,
                                                               accel * FrApplication.acceleration.unitVector.y,
                                                               accel * FrApplication.acceleration.unitVector.z};
                accelerationLoadCases.Add(accelerationLoadCase);

                shapes["loadCases"] = accelerationLoadCases;
            }

            shapes["children"] = shape_features;
            hybridDictionary.Add("shapes", shapes);

            {
                string content = JsonConvert.SerializeObject(hybridDictionary, Formatting.Indented);
                System.IO.File.WriteAllText(jsonPath, content);
            }
        }

        /// <summary>
        /// Extracts numeric entries for four known keys from log text and groups them by body. A
        /// key may carry a body index in parentheses. "designSpaceVolumeMm3(1),12500" ends up in
        /// the table for body 1 under designSpaceVolumeMm3, while "minimumVolumeFraction,0.25" goes
        /// into the GLOBAL_INFO table. The result always contains a GLOBAL_INFO entry, which stays
        /// empty when fewer than three distinct keys were found.
        /// </summary>
        public static Dictionary<int, Dictionary<string, double>> DeSerializeInfoLog(string infoLog)
        {
            // The two character classes after the key overlap on digits and commas, so where the
            // split between them falls does not matter. Only the whole matched text is used, split
            // on commas, and digits, dot, sign and "e" allow exponent form such as 1.2e+3.
            string rx = @"(idealMinimumFeatureThickVoxels|minimumVolumeFraction|minimumOccupiedDesignSpacePercent|designSpaceVolumeMm3)[(,0-9,)]+[.,0-9,e,+,-]+";
            Match match = Regex.Match(infoLog, rx);
            // en-US is fixed so a dot always parses as the decimal separator whatever the machine
            // culture. A value that still fails to parse throws out of this method.
            CultureInfo ci = new CultureInfo("en-US");
            Dictionary<string, double> allInfo = new Dictionary<string, double>();
            while (match.Success)
            {
                string[] keyAndVal = match.Value.Split(',');
                // A match with more than one comma, as when several values follow a key, is
                // skipped. A repeated key keeps its last value.
                if (keyAndVal.Length == 2)
                {
                    allInfo[keyAndVal[0]] = Double.Parse(keyAndVal[1], ci);
                }

                match = match.NextMatch();
            }

            Dictionary<int, Dictionary<string, double>> allInfoSplit = new Dictionary<int, Dictionary<string, double>>();
            allInfoSplit[GLOBAL_INFO] = new Dictionary<string, double>();
            // Fewer than three distinct keys, counted with their body suffixes, yields only the
            // empty global table.
            if (allInfo.Count >= 3)
            {
                foreach (KeyValuePair<string, double> kvp in allInfo)
                {
                    if (kvp.Key.Contains('('))
                    {
                        // Splitting "designSpaceVolumeMm3(1)" on both parentheses gives
                        // "designSpaceVolumeMm3", "1" and an empty tail, so element 1 is the body
                        // index and element 0 the plain key.
                        string[] splitKey = kvp.Key.Split('(', ')');
                        int iBodyIndex = Int32.Parse(splitKey[1]);
                        if (!allInfoSplit.ContainsKey(iBodyIndex))
                        {
                            allInfoSplit[iBodyIndex] = new Dictionary<string, double>();
                        }
                        allInfoSplit[iBodyIndex].Add(splitKey[0], kvp.Value);
                    }
                    else
                    {
                        // Keys without a parenthesised index go into the shared GLOBAL_INFO table.
                        allInfoSplit[GLOBAL_INFO].Add(kvp.Key, kvp.Value);
                    }
                }
            }

            return allInfoSplit;
        }

        /// <summary>
        /// Dumps the whole held FrApp as compact JSON with default settings. DeSerialize reads this
        /// text back and adds the FrFeatureProperty converter on the way in.
        /// </summary>
        public string Serialize()
        {
            string output = JsonConvert.SerializeObject(FrApplication, Formatting.None);
            return output;
        }
        /// <summary>
        /// The as cast gives null rather than throwing when the result is not a HybridDictionary,
        /// and nested objects and arrays stay as Json.NET tokens.
        /// </summary>
        public static HybridDictionary DeSerializeGenericJson(string json)
        {
            return (JsonConvert.DeserializeObject(json, typeof(HybridDictionary)) as HybridDictionary);
        }
        /// <summary>
        /// Loads saved state from appState into the held FrApp and returns true on success. A
        /// single-body save is turned into a one-body assembly keyed by the design-space name.
        /// Selected fields are then copied into FrApplication, and per-body defaults are filled in
        /// for load cases, empty hierarchies and filter sequences. Null or empty input and any
        /// exception give false. An exception after copying has begun leaves the fields already
        /// copied in place.
        /// </summary>
        public bool DeSerialize(string appState)
        {
            try
            {
                if (appState != null && appState.Length > 0)
                {
                    // The converter picks the concrete FrFeatureProperty subclass for each
                    // geometry from its eType, so shapes come back with their specific property
                    // types.
                    var loadedApp = JsonConvert.DeserializeObject(appState, FrApplication.GetType(), new FrFeaturePropertyConverter()) as FrApp;
                    // For an assembly the first key of bodyFeatures becomes current; an empty map
                    // throws and the load returns false.
                    loadedApp.CurrentBody = loadedApp.isAssembly ? loadedApp.bodyFeatures.Keys.ToArray()[0] : string.Empty;
                    if (!loadedApp.isAssembly)
                    {
                        // featureMap is not taken from the JSON but rebuilt from nodeList keyed by
                        // node name. A duplicate name throws and ends the load.
                        loadedApp.FeatureHierarchy.featureMap = new Dictionary<string, FrFeatureNode>();
                        foreach (FrFeatureNode node in loadedApp.FeatureHierarchy.nodeList)
                        {
                            loadedApp.FeatureHierarchy.featureMap.Add(node.name, node);
                        }
                    }
                    else
                    {
                        foreach (KeyValuePair<string, FrFeatureList> kvp in loadedApp.bodyFeatures)
                        {
                            // Each pass sets CurrentBody to the key and then rebuilds featureMap
                            // through FeatureHierarchy.
                            loadedApp.CurrentBody = kvp.Key;
                            loadedApp.FeatureHierarchy.featureMap = new Dictionary<string, FrFeatureNode>();
                            foreach (FrFeatureNode node in loadedApp.FeatureHierarchy.nodeList)
                            {
                                loadedApp.FeatureHierarchy.featureMap.Add(node.name, node);
                            }
                        }
                    }
                    // A single-body save is wrapped into per-body dictionaries of one entry each,
                    // keyed by designSpaceName, and then flagged as an assembly. From here on only
                    // the assembly shape of data has to be handled.
                    if (!loadedApp.isAssembly)
                    {
                        loadedApp.bodies = new Dictionary<string, FrDesignSpace>();
                        loadedApp.bodyFeatures = new Dictionary<string, FrFeatureList>();
                        loadedApp.bodyLoadCases = new Dictionary<string, List<string>>();
                        loadedApp.bodyOptimizationSetup = new Dictionary<string, FrOptimizationSetup>();
                        loadedApp.bodyManufacturingConstraints = new Dictionary<string, FrManufacturingConstraints>();
                        loadedApp.bodies.Add(loadedApp.designSpace.designSpaceName, loadedApp.designSpace);
                        loadedApp.bodyFeatures.Add(loadedApp.designSpace.designSpaceName, loadedApp.featureHierarchy);
                        loadedApp.bodyLoadCases.Add(loadedApp.designSpace.designSpaceName, loadedApp.loadCases);
                        loadedApp.bodyOptimizationSetup.Add(loadedApp.designSpace.designSpaceName, loadedApp.optimizationSetup);
                        loadedApp.bodyManufacturingConstraints.Add(loadedApp.designSpace.designSpaceName, loadedApp.manufacturingConstraints);
                        loadedApp.isAssembly = true;
                    }
                    // Fields are copied one by one into the existing FrApplication instead of
                    // replacing it, so holders of that object see the loaded state. Fields not
                    // listed keep their previous values.
                    FrApplication.bodies = loadedApp.bodies;
                    FrApplication.bodyFeatures = loadedApp.bodyFeatures;
                    FrApplication.bodyManufacturingConstraints = loadedApp.bodyManufacturingConstraints;
                    FrApplication.bodyOptimizationSetup = loadedApp.bodyOptimizationSetup;
                    FrApplication.connectionList = loadedApp.connectionList;
                    FrApplication.bodyLoadCases = loadedApp.bodyLoadCases;
                    FrApplication.globalBodyIndex = loadedApp.globalBodyIndex;

                    FrApplication.featureHierarchy = loadedApp.featureHierarchy;
                    FrApplication.loadCases = loadedApp.loadCases;
                    FrApplication.designSpace = loadedApp.designSpace;
                    FrApplication.optimizationSetup = loadedApp.optimizationSetup;
                    FrApplication.manufacturingConstraints = loadedApp.manufacturingConstraints;
                    FrApplication.result = loadedApp.result;
                    FrApplication.isAssembly = loadedApp.isAssembly;
                    FrApplication.bUseAcceleration = loadedApp.bUseAcceleration;
                    FrApplication.bUseGlobalTemp = loadedApp.bUseGlobalTemp;
                    FrApplication.acceleration = loadedApp.acceleration;
                    FrApplication.temperature = loadedApp.temperature;

                    // numLoadCases is the largest LoadCases count across bodies: bodies with 2 and
                    // 3 give 3.
                    int numLoadCases = 0;
                    foreach (FrDesignSpace body in FrApplication.Bodies)
                    {
                        FrApplication.CurrentBody = body.designSpaceName;
                        numLoadCases = Math.Max(numLoadCases, FrApplication.LoadCases.Count);
                    }

                    // The shared list is regenerated with default names when it is shorter. With 3
                    // needed and 1 present it becomes "Load Case 1", "Load Case 2", "Load Case 3",
                    // and the existing names are discarded.
                    if (FrApplication.loadCases.Count < numLoadCases)
                    {
                        FrApplication.loadCases = new List<string>();
                        for (int i = 0; i < numLoadCases; i++)
                        {
                            string lc = "Load Case " + (i + 1).ToString();
                            FrApplication.loadCases.Add(lc);
                        }
                    }
                    // A body with no feature nodes gets one eEMPTY node named "empty", so every
                    // body has at least one node for the load-case step below.
                    foreach (FrDesignSpace body in FrApplication.Bodies)
                    {
                        FrApplication.CurrentBody = body.designSpaceName;
                        if (FrApplication.FeatureHierarchy.nodeList.Count == 0)
                        {
                            FrFeatureNode defNode = new FrFeatureNode();
                            defNode.feature = new FrFeature();
                            defNode.feature.eType = FrFeature.FeatureType.eEMPTY;
                            defNode.feature.geometry = new FrEmptyProperty();
                            defNode.name = defNode.feature.name = "empty";

                            FrApplication.FeatureHierarchy.nodeList.Add(defNode);
                            FrApplication.FeatureHierarchy.featureMap[defNode.name] = defNode;
                        }
                    }
                    foreach (FrDesignSpace body in FrApplication.Bodies)
                    {
                        FrApplication.CurrentBody = body.designSpaceName;
                        // A body short of load cases, or every body when none has any, gets "Load
                        // Case 1" inserted at the front. Its nodes without load cases then receive
                        // it. Only one name is inserted per pass, so a body with 1 of 3 ends with
                        // 2.
                        if (FrApplication.LoadCases.Count < numLoadCases || numLoadCases == 0)
                        {
                            string lc = "Load Case 1";
                            FrApplication.LoadCases.Insert(0, lc);
                            foreach (FrFeatureNode featureNode in FrApplication.FeatureHierarchy.nodeList)
                            {
                                if (featureNode.feature.loadCases.Count == 0)
                                {
                                    FrLoadCase load_case = new FrLoadCase();
                                    load_case.name = lc;
                                    featureNode.feature.loadCases.Add(lc, load_case);
                                }
                            }
                        }
                    }

                    foreach (FrDesignSpace body in FrApplication.Bodies)
                    {
                        FrApplication.CurrentBody = body.designSpaceName;
                        // An empty filter sequence is rebuilt from the stored settings in a fixed
                        // order. It starts with one "Planar Symmetry:n" per plane numbered from 1,
                        // then rotational symmetry, extrude, overhang, void fill, material
                        // spreading, self-supporting and draft. These names match the prefixes the
                        // assembly export checks. A sequence that already has entries is left
                        // untouched.
                        if (FrApplication.ManufacturingConstraints.filterSequence.Count == 0)
                        {
                            if (FrApplication.DesignSpace.symmetry.Count > 0)
                            {
                                for (int i = 0; i < FrApplication.DesignSpace.symmetry.Count; i++)
                                {
                                    string sPlanarSym = "Planar Symmetry:" + (i + 1).ToString();
                                    FrApplication.ManufacturingConstraints.filterSequence.Add(sPlanarSym);
                                }
                            }
                            if (FrApplication.ManufacturingConstraints.rotationalSymmetry.symmetryName != string.Empty)
                            {
                                FrApplication.ManufacturingConstraints.filterSequence.Add("Rotational Symmetry");
                            }
                            if (FrApplication.ManufacturingConstraints.extrudeVectorName != string.Empty)
                            {
                                FrApplication.ManufacturingConstraints.filterSequence.Add("Extrude Along a Vector");
                            }
                            if (FrApplication.ManufacturingConstraints.overhangName != string.Empty)
                            {
                                FrApplication.ManufacturingConstraints.filterSequence.Add("Overhang Prevention");
                            }
                            if (FrApplication.ManufacturingConstraints.bExcludeVoids)
                            {
                                FrApplication.ManufacturingConstraints.filterSequence.Add("Void Fill");
                            }
                            // Zero counts as set here, so a material spreading or overhang angle
                            // of 0 still adds its entry; only negative values leave it out.
                            if (FrApplication.ManufacturingConstraints.materialSpreading >= 0.0)
                            {
                                FrApplication.ManufacturingConstraints.filterSequence.Add("Material Spreading");
                            }
                            if (FrApplication.ManufacturingConstraints.minOverhangAngle >= 0.0)
                            {
                                FrApplication.ManufacturingConstraints.filterSequence.Add("Self-Supporting");
                            }
                            if (FrApplication.ManufacturingConstraints.bEnableDraftFilter)
                            {
                                FrApplication.ManufacturingConstraints.filterSequence.Add("Draft");
                            }
                        }
                    }
                    // The body index maps are rebuilt from the bodies, as the export builds them,
                    // so the stored map adds no duplicate index.
                    FrApplication.globalBodyReverseIndex = new Dictionary<string, int>();
                    FrApplication.globalBodyIndex = new Dictionary<int, string>();
                    int currentIndex = 0;
                    foreach (FrDesignSpace body in FrApplication.Bodies)
                    {
                        FrApplication.globalBodyReverseIndex.Add(body.designSpaceName, currentIndex);
                        FrApplication.globalBodyIndex.Add(currentIndex, body.designSpaceName);
                        currentIndex++;
                    }
                    return true;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// Base for converters that choose the object to create from the JSON itself. ReadJson
        /// loads the whole object, asks Create for a target, then lets the serializer fill that
        /// target from the same data. Only reading is supported, and WriteJson throws.
        /// </summary>
        public abstract class JsonCreationConverter<T> : JsonConverter
        {
            protected abstract T Create(Type objectType, JObject jObject);
            public override bool CanConvert(Type objectType)
            {
                // Any type assignable to T is handled, so subclasses of the target type also pass
                // through Create.
                return typeof(T).IsAssignableFrom(objectType);
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JObject jObject = JObject.Load(reader);

                T target = Create(objectType, jObject);
                // A fresh reader over the loaded JObject is needed because JObject.Load has
                // already consumed the original reader.
                serializer.Populate(jObject.CreateReader(), target);
                return target;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Maps the integer eType stored with each serialized property to its FrFeatureProperty
        /// subclass. A missing eType or an unlisted value falls back to the base class, so only its
        /// fields are filled.
        /// </summary>
        public class FrFeaturePropertyConverter : JsonCreationConverter<FrFeatureProperty>
        {
            const string eType = "eType";

            protected override FrFeatureProperty Create(Type objectType, JObject jObject)
            {
                if (FieldExists(eType, jObject))
                {
                    // eType is read as text and parsed, so 3 and "3" both work. A JSON null or a
                    // non-integer value throws out of ReadJson.
                    int serializedFeatureType = int.Parse(jObject[eType].ToString());
                    FrFeature.FeatureType ft = (FrFeature.FeatureType)serializedFeatureType;
                    switch (ft)
                    {
                        case FrFeature.FeatureType.eBALL:
                            return new FrBallProperty();
                        case FrFeature.FeatureType.eBAR:
                            return new FrBarProperty();
                        case FrFeature.FeatureType.eBOLT:
                            return new FrBoltProperty();
                        case FrFeature.FeatureType.eBOX:
                            return new FrBoxProperty();
                        case FrFeature.FeatureType.eHOLE:
                            return new FrHoleProperty();
                        case FrFeature.FeatureType.eMESH:
                            return new FrMeshProperty();
                        case FrFeature.FeatureType.eCONNECTION:
                            return new FrConnectionProperty();
                        case FrFeature.FeatureType.eEMPTY:
                            return new FrEmptyProperty();
                        default:
                            return new FrFeatureProperty();
                    }
                }
                return new FrFeatureProperty();
            }

            private bool FieldExists(string fieldName, JObject jObject)
            {
                // The JObject indexer gives null only when the property is absent; a property
                // holding JSON null still counts as present.
                return jObject[fieldName] == null ? false : true;
            }
        }
    }
}

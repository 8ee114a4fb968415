/*
 * Defines a design feature and turns it into the export dictionary: the geometry's own dictionary
 * plus the feature name and, except for connection features, a list of per-load-case entries. The
 * feature's eConstraintType decides the branch. A Fixed feature emits a zero displacement for
 * every load case. Any other type emits the load (force, moment, bearing force, enforced
 * displacement or pressure) with an optional maximum-displacement limit and, for Pin and slider
 * types, the vectors from the constraint field. Limits and constraint vectors are multiplied by
 * 25.4 when units is INCHES; load values are not.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data.Features
{
    /// <summary>
    /// Attribute data for design features.
    ///  
    /// name : feature name showing in the UI
    /// uid : feature unique id
    /// geometry : feature geometry representation
    /// 
    /// eType : feature unique identifier; hardcoded 
    /// displacementCriteria : the maximum allowable displacement value
    /// loadCases : <"Externl load case name", loads>
    /// </summary>
    public class FrFeature
    {
        public enum FeatureType
        {
            eNONE,
            eMESH,
            eBAR,
            eBALL,
            eHOLE,
            eBOLT,
            eBOX,
            eCONNECTION,  // manual parameters 
            eEMPTY, // 3D empty feature 
        };

        /// <summary>
        /// Set per feature; of its values only eCONNECTION changes what ToDictionary writes.
        /// </summary>
        public FeatureType eType;

        public string name;
        public string uid;
        public FrFeatureProperty geometry;

        /// <summary>
        /// Chooses which load-case branch ToDictionary takes; ToDictionary reads this field, not
        /// constraint.eConstraintType.
        /// </summary>
        public FrConstraint.ConstraintType eConstraintType;

        /// <summary>
        /// Scalar limit written as maximumDisplacement when bEnableDisplacementCriteria is set and
        /// the vector option is off.
        /// </summary>
        public double displacementCriteria;

        public bool bEnableDisplacementCriteria;

        /// <summary>
        /// When this is on and the criteria are enabled, displacementVector replaces the scalar
        /// limit in the output.
        /// </summary>
        public bool bEnableDisplacementVector = false;
        /// <summary>
        /// Starts at zero, so enabling the vector option without setting it writes [0, 0, 0].
        /// </summary>
        public FrVector displacementVector = new FrVector(0.0, 0.0, 0.0);

        public FrConstraint constraint = new FrConstraint();

        /// <summary>
        /// Keyed by load-case name; ToDictionary keeps only the values, so the output entries carry
        /// no name.
        /// </summary>
        public Dictionary<string, FrLoadCase> loadCases = new Dictionary<string, FrLoadCase>();

        public FrFeature()
        {
        }

        public HybridDictionary ToDictionary(FrFeatureProperty.Units units)
        {
            // geometry must be non-null; the subclass supplies the shape keys and this method
            // appends the rest to the same dictionary.
            var dict = geometry.ToDictionary(units);
            dict.Add("name", name);

            // Connection features stop after the name, so they carry no loadCases key at all.
            if (eType == FeatureType.eCONNECTION)
            {
                return dict;
            }

            // Both branches below add exactly one dictionary per load case, so this list ends up
            // as long as loadCases.
            List<HybridDictionary> loadCasesDict = new List<HybridDictionary>();
            // load cases
            if (eConstraintType != FrConstraint.ConstraintType.Fixed)
            {
                foreach (KeyValuePair<string, FrLoadCase> kv in loadCases)
                {
                    // must take care of the default case
                    FrLoadCase lc = kv.Value;

                    // force magnitude and direction 
                    var extLoadDict = new HybridDictionary();
                    // When a direction is present, the load becomes magnitude times unit vector,
                    // e.g. magnitude 100 with (0, 0, -1) gives [0, 0, -100].
                    if (lc.force.unitVector != null)
                    {
                        double force = 0;
                        force = lc.force.magnitude;
                        double[] extLoad = { FrMath.RoundSignificant(force * lc.force.unitVector.x), FrMath.RoundSignificant(force * lc.force.unitVector.y), FrMath.RoundSignificant(force * lc.force.unitVector.z) };

                        // The type text picks the key; a type matching none of these four adds no
                        // load key, though the limit and constraint keys can still follow.
                        if (lc.force.type == "Force")
                        {
                            extLoadDict.Add("force", extLoad);
                        }
                        else if (lc.force.type == "Torque")
                        {
                            extLoadDict.Add("moment", extLoad);
                        }
                        else if (lc.force.type == "Bearing Load")
                        {
                            extLoadDict.Add("forceBearing", extLoad);
                            // Half of maxAngle is written, e.g. the FrForce default π becomes π/2
                            // before rounding.
                            extLoadDict.Add("maxAngle", FrMath.RoundSignificant(lc.force.maxAngle / 2));
                        }
                        else if (lc.force.type == "Enforced Displacement")
                        {
                            extLoadDict.Add("displacement", extLoad);
                        }

                        // The vector limit takes precedence over the scalar when both options are
                        // on.
                        if (bEnableDisplacementCriteria)
                        {
                            if (!bEnableDisplacementVector)
                            {
                                // For example, a 0.1 in limit is written as 2.54.
                                extLoadDict.Add("maximumDisplacement", FrMath.RoundSignificant(units == FrFeatureProperty.Units.INCHES ? displacementCriteria * 25.4 : displacementCriteria));
                            }
                            else
                            {
                                // convert unit if needed
                                double xd = units == FrFeatureProperty.Units.INCHES ? displacementVector.x * 25.4 : displacementVector.x;
                                double yd = units == FrFeatureProperty.Units.INCHES ? displacementVector.y * 25.4 : displacementVector.y;
                                double zd = units == FrFeatureProperty.Units.INCHES ? displacementVector.z * 25.4 : displacementVector.z;
                                extLoadDict.Add("maximumDisplacementVector", new double[3] { FrMath.RoundSignificant(xd), FrMath.RoundSignificant(yd), FrMath.RoundSignificant(zd) });
                            }
                        }
                    }
                    else
                    {
                        // Without a direction, any non-pressure load is written as a zero force
                        // vector, so the entry still has a force key.
                        if (lc.force.type != "Pressure")
                        {
                            double[] extLoad = new double[3];

                            extLoadDict.Add("force", extLoad);

                            if (bEnableDisplacementCriteria)
                            {
                                if (!bEnableDisplacementVector)
                                {
                                    extLoadDict.Add("maximumDisplacement", FrMath.RoundSignificant(units == FrFeatureProperty.Units.INCHES ? displacementCriteria * 25.4 : displacementCriteria));
                                }
                                else
                                {
                                    // convert unit if needed
                                    double xd = units == FrFeatureProperty.Units.INCHES ? displacementVector.x * 25.4 : displacementVector.x;
                                    double yd = units == FrFeatureProperty.Units.INCHES ? displacementVector.y * 25.4 : displacementVector.y;
                                    double zd = units == FrFeatureProperty.Units.INCHES ? displacementVector.z * 25.4 : displacementVector.z;
                                    extLoadDict.Add("maximumDisplacementVector", new double[3] { FrMath.RoundSignificant(xd), FrMath.RoundSignificant(yd), FrMath.RoundSignificant(zd) });
                                }
                            }
                        }
                        else 
                        {

                            // Pressure is a scalar: the rounded magnitude, with no direction and
                            // no unit conversion.
                            double extLoad = 0;
                            extLoad = FrMath.RoundSignificant(lc.force.magnitude);
                            extLoadDict.Add("pressure", extLoad);
                            if (bEnableDisplacementCriteria)
                            {
                                if (!bEnableDisplacementVector)
                                {
                                    extLoadDict.Add("maximumDisplacement", FrMath.RoundSignificant(units == FrFeatureProperty.Units.INCHES ? displacementCriteria * 25.4 : displacementCriteria));
                                }
                                else
                                {
                                    // convert unit if needed
                                    double xd = units == FrFeatureProperty.Units.INCHES ? displacementVector.x * 25.4 : displacementVector.x;
                                    double yd = units == FrFeatureProperty.Units.INCHES ? displacementVector.y * 25.4 : displacementVector.y;
                                    double zd = units == FrFeatureProperty.Units.INCHES ? displacementVector.z * 25.4 : displacementVector.z;
                                    extLoadDict.Add("maximumDisplacementVector", new double[3] { FrMath.RoundSignificant(xd), FrMath.RoundSignificant(yd), FrMath.RoundSignificant(zd) });
                                }
                            }
                        }
                    }

                    // Constraint data goes into the same entry as the load. Pin writes an axis, a
                    // point and the axial-slide flag, each slider writes one vector, and None adds
                    // nothing.
                    if (eConstraintType == FrConstraint.ConstraintType.Pin)
                    {
                        // The pinned axis is scaled by 25.4 like the point, e.g. (0, 0, 1) in
                        // inches becomes (0, 0, 25.4).
                        double axisX = units == FrFeatureProperty.Units.INCHES ? constraint.pinnedAxis.x * 25.4 : constraint.pinnedAxis.x;
                        double axisY = units == FrFeatureProperty.Units.INCHES ? constraint.pinnedAxis.y * 25.4 : constraint.pinnedAxis.y;
                        double axisZ = units == FrFeatureProperty.Units.INCHES ? constraint.pinnedAxis.z * 25.4 : constraint.pinnedAxis.z;
                        extLoadDict.Add("pinnedAxis", new double[3] { FrMath.RoundSignificant(axisX), FrMath.RoundSignificant(axisY), FrMath.RoundSignificant(axisZ) });

                        double pointX = units == FrFeatureProperty.Units.INCHES ? constraint.pinnedPointThrough.x * 25.4 : constraint.pinnedPointThrough.x;
                        double pointY = units == FrFeatureProperty.Units.INCHES ? constraint.pinnedPointThrough.y * 25.4 : constraint.pinnedPointThrough.y;
                        double pointZ = units == FrFeatureProperty.Units.INCHES ? constraint.pinnedPointThrough.z * 25.4 : constraint.pinnedPointThrough.z;
                        extLoadDict.Add("pinnedPointThrough", new double[3] { FrMath.RoundSignificant(pointX), FrMath.RoundSignificant(pointY), FrMath.RoundSignificant(pointZ) });

                        // Written as the bool flag itself, neither rounded nor converted.
                        extLoadDict.Add("pinnedAxialSlide", constraint.pinnedAxialSlide);
                    }
                    else if (eConstraintType == FrConstraint.ConstraintType.LinearSlider)
                    {
                        double axisX = units == FrFeatureProperty.Units.INCHES ? constraint.linearSlide.x * 25.4 : constraint.linearSlide.x;
                        double axisY = units == FrFeatureProperty.Units.INCHES ? constraint.linearSlide.y * 25.4 : constraint.linearSlide.y;
                        double axisZ = units == FrFeatureProperty.Units.INCHES ? constraint.linearSlide.z * 25.4 : constraint.linearSlide.z;
                        extLoadDict.Add("linearSlide", new double[3] { FrMath.RoundSignificant(axisX), FrMath.RoundSignificant(axisY), FrMath.RoundSignificant(axisZ) });
                    }
                    else if (eConstraintType == FrConstraint.ConstraintType.PlanarSlider)
                    {
                        double axisX = units == FrFeatureProperty.Units.INCHES ? constraint.planarSlide.x * 25.4 : constraint.planarSlide.x;
                        double axisY = units == FrFeatureProperty.Units.INCHES ? constraint.planarSlide.y * 25.4 : constraint.planarSlide.y;
                        double axisZ = units == FrFeatureProperty.Units.INCHES ? constraint.planarSlide.z * 25.4 : constraint.planarSlide.z;
                        extLoadDict.Add("planarSlide", new double[3] { FrMath.RoundSignificant(axisX), FrMath.RoundSignificant(axisY), FrMath.RoundSignificant(axisZ) });
                    }
                    loadCasesDict.Add(extLoadDict);
                }
            }
            else if(eConstraintType ==FrConstraint.ConstraintType.Fixed)
            { 
                // Fixed features ignore each load case's contents and write only a zero
                // displacement per case, e.g. two load cases give two [0, 0, 0] entries.
                foreach (KeyValuePair<string, FrLoadCase> kv in loadCases)
                {
                    // must take care of the default case
                    FrLoadCase lc = kv.Value;

                    // force magnitude and direction 
                    var extLoadDict = new HybridDictionary();
                    
                    double[] extLoad = new double[3] { 0,0,0};

                    extLoadDict.Add("displacement", extLoad);

                    loadCasesDict.Add(extLoadDict);
                }
            }

            // With an empty loadCases dictionary the key is left out instead of being written as
            // an empty list.
            if (loadCasesDict.Count > 0)
            { 
                dict.Add("loadCases",loadCasesDict);
            }

            return dict;
        }
    }
}

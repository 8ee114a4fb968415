using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json;
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data
{
    /// <summary>
    /// Design space structure. It's the structure that serves the DspWidget;
    /// this needs to be deep copied when the object is created since the dataSource is dealing with pointer.
    /// </summary>
    public class FrDesignSpace
    {
        public static string DEFAULT_MODEL_NAME = "model.stl"; // model name saved under geometry folder
        
        public FrMaterial material;

        // Read-up mass and volume
        public double mass;
        public double volume;
        
        public FrVector position;

        public string meshPath;

        public string designSpaceName;
        public double minimumOccupiedDesignSpacePercent;

        public bool isComponent = false;
        public double[,] transform;
        public double boundaryFallOff;

        public double triangleTol = 0.01;
        public bool isFacetedBody = false; // for non-planar triangles remeshing
        

        public bool boundaryOverrideRadius = true;

        public List<FrSymmetry> symmetry = new List<FrSymmetry>();

        public FrDesignSpace()
        { }

        public bool bSceneryBody;

        /// <summary>
        /// The design space is always sent as a mesh with densityConfig "mask", so the optimizer
        /// reads it as the region material may occupy.
        /// </summary>
        public HybridDictionary ToDictionary(Features.FrFeatureProperty.Units units)
        {
            var dict = new HybridDictionary();

            dict.Add("type", "mesh");
            dict.Add("meshPath", meshPath);
            dict.Add("densityConfig", "mask");

            // When the override flag is set, the arc blending is automatic and boundaryFallOff is
            // ignored.
            if (boundaryOverrideRadius)
            {
                dict.Add("blending", new MapPair<string, string>("arc", "auto"));
            }
            else
            {
                // Only a manual falloff is converted: 2 in becomes 50.8 mm.
                dict.Add("blending", new MapPair<string, double>("arc", FrMath.RoundSignificant(units == Features.FrFeatureProperty.Units.INCHES ? boundaryFallOff * 25.4 : boundaryFallOff)));
            }

            return dict;
        }
    }
}

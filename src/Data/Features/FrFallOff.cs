using System;
using System.Collections.Specialized;

namespace LannoLix.Core.Data.Features
{
    /// <summary>
    /// Attribute data for the feature boundary fall off functions.
    /// 
    /// bAuto: the fall off is set to automatically determined by the frLib automatically.
    /// </summary>
    public class FrFallOff
    {  
        /// <summary>
        /// When true, scale is ignored and the features send "auto" as the blending value.
        /// </summary>
        public bool bAuto = true; // automatic 
        public string profile;
        public double scale;
        public FrFallOff()
        {
        }

        /// <summary>
        /// Always returns null; each feature property writes profile and scale into its own
        /// dictionary.
        /// </summary>
        public HybridDictionary ToDictionary(FrFeatureProperty.Units units)
        {
            return null;
        }

    }
}

/*
 * Holds one load: its type label, magnitude, optional unit direction and maxAngle, which defaults
 * to π. FrFeature.ToDictionary reads these to build load-case entries.
 */
using System;
using System.Collections.Specialized;
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data
{
    public class FrForce
    {
        public string name = string.Empty;
        public double maxAngle = Math.PI;
        public double magnitude;
        public FrVector unitVector;
        public bool bIsComponents = false;

        public string type = "Force";

        public HybridDictionary ToDictionary(Features.FrFeatureProperty.Units units)
        {
            return null;
        }

    }
}

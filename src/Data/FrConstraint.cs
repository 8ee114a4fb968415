/*
 * Holds a feature's constraint data: the type enum plus the vectors and flag that
 * FrFeature.ToDictionary writes for Pin, LinearSlider and PlanarSlider features.
 */
using System.Collections.Specialized;
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data
{
    public class FrConstraint
    {
        public enum ConstraintType
        {
            None,
            Fixed,
            Pin,
            LinearSlider,
            PlanarSlider,
        };

        public ConstraintType eConstraintType;

        public FrConstraint() { } 

        public double displacementCriteria;
        public bool pinnedAxialSlide;
        /// <summary>
        /// The vector fields start as new instances, so their components can be read before
        /// anything is assigned.
        /// </summary>
        public FrVector pinnedAxis = new FrVector();
        public FrVector pinnedPointThrough = new FrVector();
        public FrVector planarSlide = new FrVector();
        public FrVector planarSlideLoc = new FrVector();
        public FrVector linearSlide = new FrVector();

        public HybridDictionary ToDictionary(Features.FrFeatureProperty.Units units)
        {
            return null;
        }
    }
}

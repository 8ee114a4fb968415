/*
 * Base class for feature properties, holding the shared fields for placement, density, falloff and
 * offset. Subclasses set eType in their constructors and override ToDictionary. Without an
 * override, ToDictionary returns null.
 */
using System.Collections.Specialized;
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data.Features
{
	public class FrFeatureProperty
	{
		public enum SpaceType {
			KEEP_IN,
			KEEP_OUT,
			EXTERNAL_INTERFACE
		}

		public enum Units {
			MM,
			INCHES
		}

		public FrFeature.FeatureType eType;

		public FrFallOff falloff = new FrFallOff();
		public SpaceType spaceType = SpaceType.EXTERNAL_INTERFACE;
		public double density = -1.0;
		public FrVector position;
		public FrVector rotation;
		public double offsetDistance = 0.0;

		public virtual HybridDictionary ToDictionary(Units units)
		{
			return null;
		}
		
		/// <summary>
		/// Maps spaceType to its string key. A value outside the three members, such as an integer
		/// cast to the enum, yields "unknown".
		/// </summary>
		protected string getDensityType() {
			string densityType = "unknown";
            if( spaceType == SpaceType.KEEP_IN ) {
                densityType = "keepIn";
            } else if( spaceType == SpaceType.KEEP_OUT ) {
                densityType = "keepOut";
            } else if( spaceType == SpaceType.EXTERNAL_INTERFACE ) {
                densityType = "externalInterface";
            }
            return densityType;
		}
	}
}

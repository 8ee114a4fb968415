/*
 * Property for empty features: it sets eType to eEMPTY and serializes to an empty dictionary,
 * whereas the base class returns null.
 */
using System.Collections.Specialized;
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data.Features
{
	public class FrEmptyProperty : FrFeatureProperty
	{
		public FrEmptyProperty()
		{
			eType = FrFeature.FeatureType.eEMPTY;
		}
		
		public override HybridDictionary ToDictionary(Units units)
		{
			return new HybridDictionary();
		}
		
	}
}

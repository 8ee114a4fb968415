/*
 * Serializes a connection between two bodies into a HybridDictionary of keys and values. Offsets
 * given in inches are multiplied by 25.4, so 0.5 becomes 12.7, then passed to
 * FrMath.RoundSignificant with 12. The overlap behavior decides which trim flag, if any, is
 * written. Each connection feature is serialized in list order, has its per-feature keys removed,
 * and is nested under "interfaceRegions".
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data.Features
{
	public class FrConnectionProperty : FrFeatureProperty
	{
		public enum OverlapBehavior {
			eNO_MODIFICATIONS,
			eSUBTRACT_A_FROM_B,
			eSUBTRACT_B_FROM_A
		}

		/// <summary>
		/// Both indices start at -1 and are written out unchanged if never set.
		/// </summary>
		public int bodyIndexA = -1;
		public int bodyIndexB = -1;

		/// <summary>
		/// Left unset, this is eNO_MODIFICATIONS, the first member, so neither trim key is written.
		/// </summary>
		public OverlapBehavior overlapBehavior;
		public string connectionA;
		public string connectionB;
		public double offsetA;
		public double offsetB;
		public List<string> connectionRegions = new List<string>();
		public List<FrFeature> connectionFeatures = new List<FrFeature>();

		public FrConnectionProperty()
		{
			eType = FrFeature.FeatureType.eCONNECTION;
		}

		public override HybridDictionary ToDictionary(Units units)
		{
			var dict = new HybridDictionary();

			dict.Add("glue", true);
            dict.Add("bodyIndexA", bodyIndexA);
            dict.Add("bodyIndexB", bodyIndexB);
			dict.Add("blendingA", new[] { "auto" });
			dict.Add("blendingB", new[] { "auto" });
			// With MM the offset is passed to rounding as given; only INCHES triggers the
			// conversion.
			dict.Add("offsetDistanceA", FrMath.RoundSignificant((units == Units.INCHES ? offsetA*25.4 : offsetA), 12));
			dict.Add("offsetDistanceB", FrMath.RoundSignificant((units == Units.INCHES ? offsetB*25.4 : offsetB), 12));

			if (overlapBehavior == OverlapBehavior.eSUBTRACT_A_FROM_B) {
				dict.Add("trimBWithA", true);
			}
			else if (overlapBehavior == OverlapBehavior.eSUBTRACT_B_FROM_A) {
				dict.Add("trimAWithB", true);
			}

			//Add Connection Features to Interface Regions
            // When we have multiple Connection Features(Points and Circles) defined for the the same 
            // connections, we will add all these as array in interfaceRegions
            // Ordeing should be maintained.
			List<HybridDictionary> connFeatureList = new List<HybridDictionary>();
			foreach (var cFeature in connectionFeatures) {
				var cDict = cFeature.ToDictionary(units);//Since we know its connection Features
				// These keys are removed because the connection carries its own blending and
				// offset entries; removing a key that is absent has no effect.
				cDict.Remove("blending");
				cDict.Remove("densityConfig");
				cDict.Remove("offsetDistance");
                connFeatureList.Add(cDict);
			}
			// The key is left out entirely when there are no connection features, rather than
			// being written as an empty array.
			if (connFeatureList.Count > 0) {
				dict.Add("interfaceRegions", connFeatureList.ToArray());
			}

			return dict;
		}
	}
}

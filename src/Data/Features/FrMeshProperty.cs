/*
 * Serializes a mesh-file feature as either "mesh" or, for non-manifold input, "surface", along
 * with its path, its offset in millimetres and its blending.
 */
using System;
using System.Collections.Specialized;

using LannoLix.Core.Utils;

namespace LannoLix.Core.Data.Features {
	public class FrMeshProperty : FrFeatureProperty
	{
		public enum MeshType
		{
			eMANIFOLD,
			eNON_MANIFOLD
		}

		public MeshType eMeshType;

		public string meshPath;

		public FrMeshProperty()
		{
			eType = FrFeature.FeatureType.eMESH;
			eMeshType = MeshType.eMANIFOLD;
		}

		public override HybridDictionary ToDictionary(Units units)
		{
			HybridDictionary dict = new HybridDictionary();
			if (eMeshType == MeshType.eNON_MANIFOLD)
			{
				// Serialization changes this object: a non-manifold mesh has its spaceType set to
				// EXTERNAL_INTERFACE before getDensityType is read.
				spaceType = SpaceType.EXTERNAL_INTERFACE;
				dict.Add("type", "surface");
				dict.Add("densityConfig", getDensityType());
			}
			else
			{
				dict.Add("type", "mesh");
				dict.Add("densityConfig", getDensityType());
			}
			// The path is written unchanged; only lengths go through inch conversion.
			dict.Add("meshPath", meshPath);
			dict.Add("offsetDistance", FrMath.RoundSignificant(units == Units.INCHES ? offsetDistance * 25.4 : offsetDistance, 12));


			if (falloff.bAuto)
			{
				dict.Add("blending", new MapPair<string, string>(falloff.profile, "auto"));
			}
			else
			{
				dict.Add("blending", new MapPair<string, double>(falloff.profile, FrMath.RoundSignificant(units == Units.INCHES ? falloff.scale * 25.4 : falloff.scale, 12)));
			}

			return dict;
		}
	}
}

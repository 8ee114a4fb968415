/*
 * Holds a material as either isotropic scalars or orthotropic per-axis vectors, and each
 * constructor sets the type to match. ToDictionary writes the density in both cases, then writes
 * either rounded scalars or raw x, y, z arrays under the same keys, adding shearModulus only for
 * orthotropic materials.
 */
using System;

using LannoLix.Core.Utils;
using System.Collections.Specialized;

namespace LannoLix.Core.Data
{
	public class FrMaterial
	{
		public enum MaterialType
		{
			eISOTROPIC,
			eORTHOTROPIC
		}
		/// <summary>
		/// Only the isotropic constructor sets this flag.
		/// </summary>
		public bool bHasTemperatureData;
		public MaterialType materialType;
		public string DEFAULT = "None";
		public string materialName = String.Empty;
		public double MASS_DENSITY;
		public double MODULUS_OF_ELASTICITY;
		public double POISSONS_RATIO;
		public double YIELD_STRESS;
		public FrVector MODULUS_OF_ELASTICITY_XYZ;
		public FrVector POISSONS_RATIO_XYZ;
		public FrVector YIELD_STRESS_XYZ;
		public FrVector SHEAR_MODULUS_XYZ;
		

		public FrMaterial(string name, double massdensity, double elasticity, double poissonr, double yields,bool bTemp = false)
		{
			name.ToLower();
			materialName = name;
			MASS_DENSITY = massdensity;
			MODULUS_OF_ELASTICITY = elasticity;
			POISSONS_RATIO = poissonr;
			YIELD_STRESS = yields;
			materialType = MaterialType.eISOTROPIC;
			bHasTemperatureData = bTemp;
		}

		/// <summary>
		/// The scalar property fields stay at 0 with this constructor.
		/// </summary>
		public FrMaterial(string name, double massdensity, FrVector elasticity, FrVector poissonr, FrVector yields,FrVector shearm)
		{
			name.ToLower();
			materialName = name;
			MASS_DENSITY = massdensity;
			MODULUS_OF_ELASTICITY_XYZ = elasticity;
			POISSONS_RATIO_XYZ = poissonr;
			YIELD_STRESS_XYZ = yields;
			SHEAR_MODULUS_XYZ = shearm;
			materialType = MaterialType.eORTHOTROPIC;
		}

		/// <summary>
		/// Scalar values are rounded to 12 significant digits, while the orthotropic vector
		/// components are written without rounding.
		/// </summary>
		public HybridDictionary ToDictionary()
		{
			HybridDictionary dict = new HybridDictionary();
			dict.Add("name", materialName);
			dict.Add("density", FrMath.RoundSignificant(MASS_DENSITY, 12));
			if(materialType == MaterialType.eISOTROPIC)
			{ 
				dict.Add("youngsModulus", FrMath.RoundSignificant(MODULUS_OF_ELASTICITY, 12));
				dict.Add("yieldStress", FrMath.RoundSignificant(YIELD_STRESS, 12));
				dict.Add("poissonsRatio", FrMath.RoundSignificant(POISSONS_RATIO, 12));
			}
			else if(materialType == MaterialType.eORTHOTROPIC) {
				dict.Add("youngsModulus", new double[] { MODULUS_OF_ELASTICITY_XYZ.x, MODULUS_OF_ELASTICITY_XYZ.y, MODULUS_OF_ELASTICITY_XYZ.z });
				dict.Add("yieldStress", new double[] { YIELD_STRESS_XYZ.x, YIELD_STRESS_XYZ.y, YIELD_STRESS_XYZ.z });
				dict.Add("poissonsRatio", new double[] { POISSONS_RATIO_XYZ.x, POISSONS_RATIO_XYZ.y, POISSONS_RATIO_XYZ.z });
				dict.Add("shearModulus", new double[] { SHEAR_MODULUS_XYZ.x, SHEAR_MODULUS_XYZ.y,SHEAR_MODULUS_XYZ.z });
			}
			return dict;
		}

		/// <summary>
		/// materialType keeps its default, eISOTROPIC, so ToDictionary writes a material named
		/// "None" whose properties are all 0.
		/// </summary>
		public FrMaterial()
		{
			materialName = DEFAULT;
		}
	}
}

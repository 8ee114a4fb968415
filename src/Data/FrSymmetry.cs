/*
 * Describes a symmetry plane by its normal and origin, and sets a flag for each axis the normal
 * has a component along.
 */
using System;
using NXOpen;

namespace LannoLix.Core.Data
{
	public class FrSymmetry
	{
		public string symmetryName = String.Empty;
		public bool bNeedsGlobalMirror = true;

		public bool SymmetryX, SymmetryY, SymmetryZ;
		public FrVector normal;
		public FrVector origin;
		public FrSymmetry()
		{
			normal = new FrVector(0, 0, 0);
			origin = new FrVector(0, 0, 0);
		}
		public FrSymmetry(FrVector d, FrVector o)
		{
			normal = d;
			origin = o;
			// A flag is true when that component's magnitude is at least 0.0001, so the normal (0,
			// 0, 1) sets only SymmetryZ.
			SymmetryX = Math.Abs(normal.x) < 0.0001 && Math.Abs(normal.x) >= 0 ? false : true;
			SymmetryY = Math.Abs(normal.y) < 0.0001 && Math.Abs(normal.y) >= 0 ? false : true;
			SymmetryZ = Math.Abs(normal.z) < 0.0001 && Math.Abs(normal.z) >= 0 ? false : true;
		}
	}
}

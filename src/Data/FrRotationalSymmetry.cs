/*
 * Describes rotational symmetry as an axis, an origin and a count of instances. The parameterless
 * constructor zeroes both vectors and leaves the count at 0.
 */
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data
{
	public class FrRotationalSymmetry
	{
		public FrVector axis;
		public FrVector origin;
		public int instances;
		public string symmetryName = string.Empty;

		public bool bNeedsGlobalPattern;

		public FrRotationalSymmetry()
		{
			axis = new FrVector(0,0,0);
			origin = new FrVector(0,0,0);
		}
		
		/// <summary>
		/// Neither symmetryName nor bNeedsGlobalPattern is set here, so they keep their defaults of
		/// empty and false.
		/// </summary>
		public FrRotationalSymmetry(FrVector d, FrVector o, int n)
		{
			axis = d;
			origin = o;
			instances = n;
		}
	}
}

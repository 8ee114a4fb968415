/*
 * Pairs a named load case with one constraint and one force, both created empty.
 */
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data
{
	public class FrLoadCase
	{
		public string name;
		public FrConstraint constraint = new FrConstraint();
		public FrForce force = new FrForce();
		public FrLoadCase()
		{
		}
	}
}

using System.Collections;

namespace LannoLix.Core.Utils
{
	/// <summary>
	/// A key and its value, written into the solver JSON as a two-element array, e.g. the
	/// blending ["arc", "auto"].
	/// </summary>
	public class MapPair<K, V> : IEnumerable
	{
		public K key;
		public V value;

		public MapPair(K k, V v)
		{
			key = k;
			value = v;
		}

		public IEnumerator GetEnumerator()
		{
			yield return key;
			yield return value;
		}
	}
}

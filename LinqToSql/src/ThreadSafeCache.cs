using System.Collections.Concurrent;

namespace LinqToSql
{
	/// <summary>
	/// A cache that queries running on several threads read and fill at the same time.
	/// </summary>
	public class ThreadSafeCache<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
	{
	}
}

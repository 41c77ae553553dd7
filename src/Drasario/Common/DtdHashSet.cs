/*
 * Wraps the standard HashSet<T> so it can also be used through the non-generic IDtdHashSet
 * interface. Items added through that interface are cast to T.
 */
namespace Drasario.Common
{
public class DtdHashSet<T> : System.Collections.Generic.HashSet<T>, IDtdHashSet
{
	public DtdHashSet()
		: base()
	{
	}

	public DtdHashSet(System.Collections.Generic.IEqualityComparer<T> comparer)
		: base(comparer)
	{
	}

	public DtdHashSet(System.Collections.Generic.IEnumerable<T> collection)
		: base(collection)
	{
	}

	public DtdHashSet(System.Collections.Generic.IEnumerable<T> collection, System.Collections.Generic.IEqualityComparer<T> comparer)
		: base(collection, comparer)
	{
	}

	#region IDtdHashSet implementation

	int IDtdHashSet.Count { get { return Count; } }
	/// <summary>
	/// The cast throws when the item is not a T, and Add returns false when the item is already
	/// present.
	/// </summary>
	bool IDtdHashSet.Add(object item) { return Add((T)item); }
	void IDtdHashSet.Clear() { Clear(); }
	System.Collections.IEnumerator IDtdHashSet.GetEnumerator() { return GetEnumerator(); }

	#endregion
}
}

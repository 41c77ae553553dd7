namespace Drasario.GCU3.Race
{
	/// <summary>
	/// Null checks usable on any reference, interfaces included. SafeIsNull/SafeIsNotNull test the
	/// reference itself; SafeIsUnityNull also counts a destroyed engine object as null.
	/// </summary>
	public static class SafeNullExtensions
	{
		public static bool SafeIsNull(this object obj)
		{
			return ReferenceEquals(obj, null);
		}

		public static bool SafeIsNotNull(this object obj)
		{
			return !ReferenceEquals(obj, null);
		}

		public static bool SafeIsUnityNull(this object obj)
		{
			return ReferenceEquals(obj, null) || (obj is UnityEngine.Object unityObject && unityObject == null);
		}
	}
}

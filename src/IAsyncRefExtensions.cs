/*
 * Extension methods that clone an IAsyncRef's Asset with Object.Instantiate, reporting a null
 * asset through a false result or an error log that names the file path.
 */
using Drasario.Common;
using UnityEngine;

public static class IAsyncRefExtensions
{
	#region Plublic methods

	public static bool TryGetCompiledAsset(this IAsyncRef asyncRef, out UnityEngine.Object compiledAsset)
	{
		compiledAsset = asyncRef.Asset;

		if (compiledAsset == null)
			return false;

		return true;
	}

	public static T InstantiateAsset<T>(this IAsyncRef asyncRef)
		where T : UnityEngine.Object
	{
		UnityEngine.Object compiledAsset;

		if (TryGetCompiledAsset(asyncRef, out compiledAsset))
		{
			// Yields null, with no log, when the clone is not a T.
			return UnityEngine.Object.Instantiate(compiledAsset) as T;
		}
		else
		{
			Debug.LogError($"Failed to instantiate asset {asyncRef.FilePath}");
			return null;
		}
	}

	#endregion
}

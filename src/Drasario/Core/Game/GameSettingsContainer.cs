/*
 * ScriptableObject holding a serialized array of settings assets, which TryGetSettings queries by
 * type.
 */
using UnityEngine;

namespace Drasario.Core.Game
{
	public abstract class IGameSettingsContainer : ScriptableObject
	{
		public abstract bool TryGetSettings<T>(out T settings) where T : class;
	}

	public class GameSettingsContainer : IGameSettingsContainer
	{
		[SerializeField]
		private ScriptableObject[] _settings;

		public override bool TryGetSettings<T>(out T settings)
		{
			if (this._settings == null)
			{
				settings = default(T);
				return false;
			}
			for (int i = 0; i < this._settings.Length; i++)
			{
				// The is test also matches subclasses and implemented interfaces, and it skips
				// null entries. The earliest match in array order wins.
				if (this._settings[i] is T)
				{
					settings = (this._settings[i] as T);
					return true;
				}
			}
			settings = default(T);
			return false;
		}
	}
}

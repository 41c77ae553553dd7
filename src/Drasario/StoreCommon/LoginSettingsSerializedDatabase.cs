using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using UnityEngine;

namespace Drasario.StoreCommon
{
	/// <summary>
	/// Settings asset with at most one login settings entry per concrete settings type, looked up
	/// by type at runtime.
	/// </summary>
	[CreateAssetMenu(fileName = "LoginSettingsDatabase", menuName = "ScriptableObjects/LoginSettingsDatabase", order = 1)]
	public sealed class LoginSettingsSerializedDatabase : ScriptableObject,
		IStoreLoginSettingsDatabase, ISerializationCallbackReceiver
	{
		public List<IStoreLoginSettings> LoginSettings => _loginSettings;

		/// <summary>
		/// SerializeReference lets the list hold different concrete settings classes behind the
		/// interface.
		/// </summary>
		[SerializeReference]
		private List<IStoreLoginSettings> _loginSettings = new List<IStoreLoginSettings>();

		private Dictionary<Type, IStoreLoginSettings> _typedLoginSettings = new Dictionary<Type, IStoreLoginSettings>();

		/// <summary>
		/// Rebuilds the type lookup from the serialized list. Null entries are skipped, and with
		/// duplicate types the first one wins.
		/// </summary>
		public void OnAfterDeserialize()
		{
			_typedLoginSettings = new Dictionary<Type, IStoreLoginSettings>();
			for (int i = 0; i < _loginSettings.Count; i++)
			{
				if (_loginSettings[i] != null)
					_typedLoginSettings.TryAdd(_loginSettings[i].GetType(), _loginSettings[i]);
			}
		}

		/// <summary>
		/// Writes the lookup's instances back into the list: the first entry of the same type is
		/// replaced, and a type not yet present is appended.
		/// </summary>
		public void OnBeforeSerialize()
		{
			foreach (var pair in _typedLoginSettings)
			{
				var actualSettings = _loginSettings.FirstOrDefault(x => x?.GetType() == pair.Key);
				if (actualSettings != null)
					_loginSettings[_loginSettings.IndexOf(actualSettings)] = pair.Value;
				else
					_loginSettings.Add(pair.Value);
			}
		}

		/// <summary>
		/// An exact type match comes first; otherwise the first entry whose type inherits from the
		/// requested one.
		/// </summary>
		public bool TryGetSettingsOfType(Type type, out IStoreLoginSettings loginSettings)
		{
			if (_typedLoginSettings.TryGetValue(type, out loginSettings))
				return true;

			foreach (var pair in _typedLoginSettings)
			{
				if (ReflectionHelpers.InheritsFrom(pair.Key, type))
				{
					loginSettings = pair.Value;
					return true;
				}
			}

			loginSettings = null;
			return false;
		}
	}
}

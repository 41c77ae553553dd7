/*
 * Identifies a game mode by a single serialized byte, on which equality, hashing and ordering all
 * rest; display names come from details registered with IGameManager. The details class pairs a
 * nice name with the game mode type and an optional settings type.
 */
using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core.Game
{
	/// <summary>
	/// A Project Specific Game Mode is a specific Game Mode used in your project
	/// Its value MUST be unique within all other Project Specific Game Modes
	/// </summary>
	[Serializable]
	public struct ProjectSpecificGameMode : IComparable<ProjectSpecificGameMode>
	{
		public static readonly ProjectSpecificGameMode None = new ProjectSpecificGameMode(0);

		public static readonly ProjectSpecificGameMode SavegameExplanatory = new ProjectSpecificGameMode(4);

		public static readonly ProjectSpecificGameMode MainMenu = new ProjectSpecificGameMode(10);

		[DtdSerializeField, SerializeField]
		private byte _internalValue;

		public ProjectSpecificGameMode(byte internalValue)
		{
			_internalValue = internalValue;
		}

		public override string ToString()
		{
			// Unregistered values fall back to their number, so a mode of 7 without details prints
			// "Undetailed Mode with Value = 7".
			ProjectSpecificGameModeDetails details = IGameManager.TryGetGameModeDetails(this);
			if (details != null)
			{
				return details.NiceName;
			}
			else
			{
				return string.Format("Undetailed Mode with Value = {0}", _internalValue);
			}
		}

		public static explicit operator byte(ProjectSpecificGameMode a)
		{
			return a._internalValue;
		}

		public static bool operator==(ProjectSpecificGameMode a, ProjectSpecificGameMode b)
		{
			return a._internalValue == b._internalValue;
		}

		public static bool operator!=(ProjectSpecificGameMode a, ProjectSpecificGameMode b)
		{
			return a._internalValue != b._internalValue;
		}

		public override bool Equals(System.Object other)
		{
			// Only another boxed ProjectSpecificGameMode can be equal; a boxed byte 10 does not
			// equal MainMenu.
			if(other == null || other.GetType() != GetType())
			{
				return false;
			}

			return this == (ProjectSpecificGameMode)other;
		}

		public override int GetHashCode()
		{
			// The byte itself is the hash, so each of the 256 values hashes differently.
			return (int)_internalValue;
		}

		/// <summary>
		/// Ordering follows the byte: None (0) sorts before SavegameExplanatory (4) and MainMenu
		/// (10). Being explicit, it is reached only through IComparable, as default sorting
		/// comparers do.
		/// </summary>
		int IComparable<ProjectSpecificGameMode>.CompareTo(ProjectSpecificGameMode other)
		{
			return GetHashCode().CompareTo(other.GetHashCode());
		}
	}

	public class ProjectSpecificGameModeDetails
	{
		#region Public Properties

		public string NiceName { get { return _niceName; } }
		public Type GameModeType { get { return _gameModeType; } }
		public Type GameModeSettingsType { get { return _gameModeSettingsType; } }

		#endregion Public Properties

		#region Constructors

		/// <summary>
		/// The settings type is optional and defaults to null.
		/// </summary>
		public ProjectSpecificGameModeDetails(string niceName, Type gameModeType, Type gameModeSettingsType = null)
		{
			_niceName = niceName;
			_gameModeType = gameModeType;
			_gameModeSettingsType = gameModeSettingsType;
		}

		#endregion Constructors

		#region Private Members
		private string	_niceName = "";
		private Type	_gameModeType;
		private Type	_gameModeSettingsType;
		#endregion Private Members
	}
}

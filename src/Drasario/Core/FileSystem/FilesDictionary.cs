/*
 * Serializable dictionary mapping string keys to MetaFile entries, with only a parameterless
 * constructor.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.FileSystem
{
	[System.Serializable]
	public class FilesDictionary : SerializableDictionary<string, MetaFile>
	{
		#region Methods

		public FilesDictionary() : base()
		{
		}

		#endregion
	}
}

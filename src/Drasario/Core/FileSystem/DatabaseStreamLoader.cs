/*
 * Reads a database file from the given path, a streaming-assets URL when DatabaseManager loads its
 * package copy, and deserializes it. It returns null instead of a database when the path is blank,
 * when no catalogs are loaded or when no bytes come back.
 */
using System;
using System.Threading.Tasks;

using Drasario.Common;

using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.Core.FileSystem
{
	public class DatabaseStreamLoader
	{
		private string _filePath = "";

		public DatabaseStreamLoader(string filePath)
		{
			_filePath = filePath;
		}

		public async Task<Database> Run()
		{
			var catalogs = DatabaseManager.Instance.Catalogs;

			// The catalog list comes from the database DatabaseManager already holds, so with zero
			// catalogs no read is attempted.
			if (_filePath.IsNullOrWhiteSpace() == false && catalogs != null && catalogs.Count > 0)
			{
				var rawData = await LocalFileManager.LoadStreamedRawDataAtPathAsync(_filePath);

				if (rawData != null)
				{
					return LoadDatabase(rawData);
				}
			}
			return null;
		}

		private Database LoadDatabase(byte[] content)
		{
			DatabaseAsyncDeserializer deserializer = new DatabaseAsyncDeserializer(content);
			try {
				deserializer.Deserialize();
				return deserializer.Database;
			} finally {
				deserializer = null;
			}
		}
	}
}

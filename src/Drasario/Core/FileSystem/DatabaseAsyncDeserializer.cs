/*
 * Turns stored database bytes into a Database. The constructor keeps the bytes; Deserialize
 * decodes them through DatabaseSerializer and DtdTools, then swaps in DatabaseManager's live
 * catalogs and links the loaded data to them.
 */
using Drasario.Common;
using Drasario.Core.Security;

namespace Drasario.Core.FileSystem
{
	/// <summary>
	/// Represents the database after deserialization.
	/// </summary>
	public class DatabaseAsyncDeserializer
	{
		#region Var
		private byte[] _content;

		private Database _database;
		#endregion

		#region API
		public Database Database
		{
			get
			{
				return _database;
			}
		}

		public DatabaseAsyncDeserializer(byte[] content)
		{
			_content = content;
		}

		public void Deserialize()
		{
			if (_content == null || _content.Length <= 0)
			{
				return;
			}

			_database = Deserialize(_content);
			// Dropping the buffer makes later calls return early and keep the first result.
			_content = null;
		}
		#endregion

		#region Utils
		private static Database Deserialize(byte[] content)
		{
			try
			{
				Database deserialized = null;
				deserialized = DtdTools.Deserialize<Database>(DatabaseSerializer.Deserialize(content));
				if (deserialized != null)
				{
					// The catalogs are replaced before OnPostDeserialize, so the data is linked to
					// the manager's live catalog instances.
					deserialized.Catalogs = DatabaseManager.Instance.Catalogs;
					deserialized.OnPostDeserialize();
				}
				
				return deserialized;
			}
			catch
			{
				throw;
			}
		}
		#endregion
	}
}

/*
 * Plain serializable metadata record for one file: unique id, name, version string, protected
 * flag, category, dirty status and an upload-check flag. The three-argument constructor fills id,
 * name and category, leaving the rest at their defaults, Dirty and CheckedForUpload true.
 */
using System;
using System.Text;

namespace Drasario.Core.FileSystem
{
	[Serializable]
	public class MetaFile
	{
		#region Variables

		public int UniqueId;
		public string Name = "";
		public string Version = "1";
		public bool Protected;
		public string Category = "None";
		public IFileDirtyStatus Dirty = IFileDirtyStatus.Dirty;
		public bool CheckedForUpload = true;

		#endregion

		#region Methods

		public MetaFile()
		{
		}

		public MetaFile(int uniqueId, string name, string category)
		{
			UniqueId = uniqueId;
			Name = name;
			Category = category;
		}

		/// <summary>
		/// Copies every field except CheckedForUpload, which keeps its current value.
		/// </summary>
		public void CopyFrom(MetaFile source)
		{
			UniqueId = source.UniqueId;
			Name = source.Name;
			Version = source.Version;
			Protected = source.Protected;
			Category = source.Category;
			Dirty = source.Dirty;
		}

		public override string ToString()
		{
			StringBuilder debug = new StringBuilder();
			debug.Append("UID : " + UniqueId);
			debug.Append(" - Name : " + Name);
			debug.Append(" - Version : " + Version);
			debug.Append(" - Protected : " + Protected);
			debug.Append(" - Category : " + Category);
			debug.Append(" - Dirty : " + Dirty);

			return debug.ToString();
		}

		#endregion
	}
}

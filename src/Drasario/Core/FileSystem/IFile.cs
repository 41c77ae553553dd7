/*
 * Represents one data file as a header holding a unique id, name, category and header version,
 * plus a byte body whose MD5 hash is kept in step with it. Files are parsed from a path, bytes or
 * a stream by _TryLoadFileFromStream, which accepts a current tagged layout and a legacy one.
 * _SaveToDisk writes only the current layout. Setting the content as bytes or as text recomputes
 * the hash.
 */
using Drasario.Serialization;
using BinaryWriter = Drasario.Serialization.BinaryWriter;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Core.FileSystem
{
	[System.Serializable]
	public sealed class IFile : Drasario.Common.FileUtils
	{
		#region Variables

		/// <summary>
		/// Files starting with this tag store the unique id before the name and the header version
		/// after it, and keep the category as a single byte turned into its decimal string.
		/// </summary>
		private const string LEGACY_TAG = "DrasarioFile";
		private const string TAG = "DrasarioFile_v2";

		public const string Extension = ".nfi";

		public const string URL_PREFIX = "://";

		/// <summary>
		/// Written by _SaveToDisk whatever the file's own header version; loaded files keep the
		/// version read from the stream.
		/// </summary>
		private const string HEADER_VERSION = "2";
		public const string BINARY_FILE_TYPE = "application/octet-stream";
		public const string TEXT_FILE_TYPE = "text/plain";

		//Body :
		[SerializeField]
		private byte[] _content;

		//Header :
		[SerializeField]
		private int _uniqueId;
		[SerializeField]
		private string _name = "";
		[SerializeField]
		private string _headerVersion = "1";
		[SerializeField]
		private string _category = "None";

		// Generated
		[SerializeField]
		private string _md5Hash = "";

		#endregion

		#region Accessors

		public string HeaderVersion
		{
			get { return _headerVersion; }
		}
		public string Name { get => _name; set => _name = value; }
		/// <summary>
		/// Category of the file.
		/// </summary>
		public string Category
		{
			get { return _category; }
		}

		/// <summary>
		///     The MimeType of the file.
		/// </summary>
		public string MimeType
		{
			get
			{
				// Only the "LogFile" category is served as plain text; every other category is
				// binary.
				if (_category == "LogFile") return TEXT_FILE_TYPE;
				return BINARY_FILE_TYPE;
			}
		}

		public int UniqueId { get => _uniqueId; set => _uniqueId = value; }
		public string Md5Hash
		{
			get { return _md5Hash; }
		}


		public byte[] BytesContent
		{
			get { return _content; }
			set
			{
				_content = value;
				_UpdateMD5FromContent();
			}
		}
		public string TextContent
		{
			get
			{
				// Text is decoded and encoded with Encoding.Default in both directions, so the
				// round trip depends on the platform's default encoding.
				if (_content != null) return Encoding.Default.GetString(_content);
				return "";
			}
			set
			{
				// A null value makes GetBytes throw ArgumentNullException before the content
				// changes.
				byte[] bytes = Encoding.Default.GetBytes(value);
				_content = bytes;
				_UpdateMD5FromContent();
			}
		}

		#endregion

		#region Methods

		public IFile()
		{
			_headerVersion = HEADER_VERSION;
		}

		public IFile(string name, string category, int uniqueId)
		{
			_uniqueId = uniqueId;
			_name = name;
			_category = category;
			_headerVersion = HEADER_VERSION;
		}

		public override string ToString()
		{
			return $"File : {_name} ({(_content != null ? _content.Length/1024.0f : 0)} Ko) - Category : {_category} - Version : {_headerVersion}";
		}

		/// <summary>
		///     Updates the MD5 hash from the file content.
		/// </summary>
		private void _UpdateMD5FromContent()
		{
			// Null content leaves the previous hash in place; otherwise the hash is uppercase hex
			// with the dashes from BitConverter removed, giving 32 characters.
			if (BytesContent != null)
			{
				using (MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider())
				{
					_md5Hash = BitConverter.ToString(md5Provider.ComputeHash(BytesContent)).Replace("-", "");
				}
			}
		}

		public bool HasUniqueID()
		{
			// Zero is taken to mean no id has been assigned.
			return this.UniqueId != 0;
		}

		/// <summary>
		/// Using this method you are ensured that the file will remain consistent.
		/// </summary>
		public void SetHeader(string name, string category, int uniqueId)
		{
			_name = name;
			_category = category;
			_uniqueId = uniqueId;
		}

		/// <summary>
		/// Loads the file at the given path as an IFile.
		/// </summary>
		public static async Task<IFile> LoadStreamedFileAtPathAsync(string filePath)
		{
			IFile newFile = null;

			byte[] rawData = await LocalFileManager.LoadStreamedRawDataAtPathAsync(filePath);

			if (rawData != null)
			{
				TryLoadFileFromBytes(rawData, out newFile);
			}

			return newFile;
		}

		/// <summary>
		/// Loads the file at the given path as an IFile.
		/// </summary>
		public static IFile _LoadDirectFileAtPath(string filePath)
		{
			_TryLoadFileAtPath(filePath, out IFile newFile);

			return newFile;
		}

		/// <summary>
		/// Loads the file at the given path as an IFile.
		/// </summary>
		public static bool _TryLoadFileAtPath(string filePath, out IFile file)
		{
			// Besides a missing file, an empty stream or an unknown first tag also gives false and
			// a null file.
			if (File.Exists(filePath))
			{
				using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read))
				{
					if (fileStream != null && _TryLoadFileFromStream(fileStream, out file))
					{
						return true;
					}
				}
			}
			else
			{
				Drasario.Common.Logger.LogWarning("", "_TryLoadFileAtPath : File does not exist : " + filePath);
			}
			file = null;
			return false;
		}

		private static bool _TryLoadFileFromStream(Stream data, out IFile newFile)
		{
			if (data == null)
			{
				newFile = null;
				return false;
			}

			// An empty stream is closed and rejected before any reader is created.
			if (data.Length == 0)
			{
				data.Close();

				newFile = null;
				return false;
			}

			newFile = new IFile();

			using (SafeBinaryReader reader = new SafeBinaryReader(data))
			{
				// The first string decides the layout; any value other than the two tags rejects
				// the file.
				string firstTag = ((BinaryReader)reader).ReadString();
				bool foundTag = false;

				// Parsing new tag version
				if (firstTag == TAG)
				{
					// This read order must match _SaveToDisk: tag, header version, unique id,
					// name, category, then length and body.
					newFile._headerVersion = reader.ReadString("");
					newFile._uniqueId = reader.ReadInt32(0);
					newFile._name = reader.ReadString("");
					newFile._category = reader.ReadString("None");

					foundTag = true;
				}
				// Parsing legacy tag version
				else if (firstTag == LEGACY_TAG)
				{
					newFile._uniqueId = reader.ReadInt32(0);
					newFile._name = reader.ReadString("");
					newFile._headerVersion = reader.ReadString("");

					byte categoryIndex = reader.ReadByte((byte)0);
					newFile._category = categoryIndex.ToString();

					foundTag = true;
				}

				// Valid nfi file :
				if (foundTag)
				{
					// Body
					int bytesLength = reader.ReadInt32(0);
					// A length of zero or less is logged, but the file still counts as loaded,
					// with null content and an empty hash.
					if (bytesLength > 0)
					{
						// BinaryReader.ReadBytes returns fewer bytes than asked when the stream
						// ends early, and the hash is computed over what was read.
						newFile.BytesContent = ((BinaryReader)reader).ReadBytes(bytesLength);
					}
					else
					{
						Drasario.Common.Logger.LogError("IFile", "ByteCount not valid " + bytesLength);
					}
					if (data != null) data.Close();
					return true;
				}
				else
				{
					newFile = null;
					if (data != null) data.Close();
					return false;
				}
			}
		}

		private static bool TryLoadFileFromBytes(byte[] bytesData, out IFile newFile)
		{
			if (bytesData == null || bytesData.Length == 0)
			{
				newFile = null;
				return false;
			}
			else
			{
				return _TryLoadFileFromStream(new MemoryStream(bytesData), out newFile);
			}
		}

		public static void _SaveToDisk(string filePath, IFile file)
		{
			// The target directory is created and the read-only flag cleared first;
			// FileMode.Create then overwrites any existing file.
			CreateDirectory(Path.GetDirectoryName(filePath));
			RemoveReadOnly(filePath, false);
			using (BinaryWriter writer = new BinaryWriter(File.Open(filePath, FileMode.Create)))
			{
				writer.Write(TAG);

				// Write the version with its length
				writer.Write(HEADER_VERSION);
				writer.Write(file.UniqueId);
				writer.Write(file.Name);
				writer.Write(file.Category);

				// Write the file data
				if (file.BytesContent != null)
				{
					// The body is length-prefixed as a 32-bit integer; null content is written as
					// length 0, which loading logs and leaves as null content.
					writer.Write(file.BytesContent.Length);
					writer.Write(file.BytesContent);
				}
				else
				{
					writer.Write(0);
				}
			}
		}

		#endregion
	}
}

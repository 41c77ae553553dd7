/*
 * Extends BinaryReader with overloads that take a fallback value: each calls the matching base
 * read and, on any exception, optionally logs its message and returns the fallback. The
 * parameterless base reads are untouched and still throw. Verbose is the only state and affects
 * logging only, never the returned value.
 */
#nullable enable

using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Drasario.Serialization
{
	/// <summary>
	/// This class is used for safe reading of any binary. It'll return default values if there is
	/// a reading issue.
	/// </summary>
	public class SafeBinaryReader : BinaryReader
	{
		/// <summary>
		/// Backs Verbose; false by default, so failures are silent unless enabled.
		/// </summary>
		private bool _verbose;

		/// <summary>
		/// If true, the reader will log on caught exceptions. If false, it won't. 
		/// </summary>
		public bool Verbose
		{
			get => _verbose;
			set => _verbose = value;
		}
		
		public SafeBinaryReader(Stream input) : base(input)
		{
		}

		public SafeBinaryReader(Stream input, Encoding encoding) : base(input, encoding)
		{
		}

		/// <summary>
		/// Every overload below follows this pattern: one base read inside try, and a catch for
		/// every exception type, including end of stream, that yields defaultValue.
		/// </summary>
		public virtual bool ReadBoolean(bool defaultValue)
		{
			try
			{
				return base.ReadBoolean();
			}
			catch (Exception e)
			{
				// Logging goes to the engine's error log and includes only the exception message,
				// not the stack.
				if (Verbose)
					Debug.LogError(e.Message);
				
				// The caller cannot tell a fallback from a stored value that equals it; choose a
				// default that stands out if that matters.
				return defaultValue;
			}
		}

		public virtual byte ReadByte(byte defaultValue)
		{
			try
			{
				return base.ReadByte();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual char ReadChar(char defaultValue)
		{
			try
			{
				return base.ReadChar();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual decimal ReadDecimal(decimal defaultValue)
		{
			try
			{
				return base.ReadDecimal();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual double ReadDouble(double defaultValue)
		{
			try
			{
				return base.ReadDouble();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual short ReadInt16(short defaultValue)
		{
			try
			{
				return base.ReadInt16();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual int ReadInt32(int defaultValue)
		{
			try
			{
				return base.ReadInt32();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual long ReadInt64(long defaultValue)
		{
			try
			{
				return base.ReadInt64();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual sbyte ReadSByte(sbyte defaultValue)
		{
			try
			{
				return base.ReadSByte();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual float ReadSingle(float defaultValue)
		{
			try
			{
				return base.ReadSingle();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual string ReadString(string defaultValue)
		{
			try
			{
				// Reads the base length-prefixed string; a prefix pointing past the end of the
				// stream falls into the catch and gives defaultValue.
				return base.ReadString();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual ushort ReadUInt16(ushort defaultValue)
		{
			try
			{
				return base.ReadUInt16();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual uint ReadUInt32(uint defaultValue)
		{
			try
			{
				return base.ReadUInt32();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}

		public virtual ulong ReadUInt64(ulong defaultValue)
		{
			try
			{
				return base.ReadUInt64();
			}
			catch (Exception e)
			{
				if (Verbose)
					Debug.LogError(e.Message);
				
				return defaultValue;
			}
		}
	}
}

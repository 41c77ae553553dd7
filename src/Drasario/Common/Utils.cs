using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Drasario.Serialization;
using System;
using System.Diagnostics;

namespace Drasario.Common
{
	/// <summary>
	/// Registers the serialization surrogate once per domain, the first time any member of this
	/// class is touched, so serialization code that runs before any Utils call will not see it.
	/// </summary>
	public static class Utils
	{
        static Utils()
        {
            IntComparerInstance = new IntComparer();
            FloatComparerInstance = new FloatComparer();

            SerializationWriter.TypeSurrogates.Add(new SerializationTypeSurrogate());
        }

		#region Asserts

		/// <summary>
		/// Calls to these overloads are removed entirely unless DEBUG is defined, so argument
		/// expressions must not carry side effects the program relies on.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Assert<P1>(bool condition, P1 p1)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1);
			}
		}

		[Conditional("DEBUG")]
		public static void Assert<P1, P2>(bool condition, P1 p1, P2 p2)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2);
			}
		}

		[Conditional("DEBUG")]
		public static void Assert<P1, P2, P3>(bool condition, P1 p1, P2 p2, P3 p3)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2, p3);
			}
		}

		[Conditional("DEBUG")]
		public static void Assert<P1, P2, P3, P4>(bool condition, P1 p1, P2 p2, P3 p3, P4 p4)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2, p3, p4);
			}
		}

		[Conditional("DEBUG")]
		public static void Assert<P1, P2, P3, P4, P5>(bool condition, P1 p1, P2 p2, P3 p3, P4 p4, P5 p5)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2, p3, p4, p5);
			}
		}

		[Conditional("DEBUG")]
		public static void Assert<P1, P2, P3, P4, P5, P6>(bool condition, P1 p1, P2 p2, P3 p3, P4 p4, P5 p5, P6 p6)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2, p3, p4, p5, p6);
			}
		}

		/// <summary>
		/// Builds the message text but never outputs it; a null value among the arguments throws
		/// from ToString.
		/// </summary>
		[Conditional("DEBUG")]
		private static void _LogAssertion(bool condition, params object[] values)
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			for (int i = 0; i < values.Length; i++)
			{
				stringBuilder.Append(values[i].ToString());
			}
		}

		#endregion

		public static string GetCallStack()
		{
			StackFrame[] stackFrames = new StackTrace().GetFrames();
			string result = "";
			foreach (var frame in stackFrames)
			{
				result += frame + "\n";
			}
			return result;
		}

		/// <summary>
		/// Strips from the invocation list every delegate whose target instance is gone; the ref
		/// parameter is reassigned, so the caller's field ends up pruned or null.
		/// </summary>
		public static bool IsActionValid(ref System.Action action)
		{
			if (action != null)
			{
				if (action.Method != null && action.GetInvocationList().Length == 1)
				{
					// The second Equals(null) check catches Unity objects that were destroyed but
					// are still referenced, which compare equal to null without being null.
					if ((action.Target != null && !action.Target.Equals(null)) || action.Method.IsStatic)
					{
						// This means that the delegate is valid
						return true;
					}
				}

				var delegates = action.GetInvocationList();
				var invalidDelegates = new List<System.Action>();
				for (int i = 0; i < delegates.Length; i++)
				{
					var del = delegates[i];
					if (del == null)
					{
						invalidDelegates.Add((System.Action)del);
					}
					else
					{
						if (del.Method == null)
						{
							invalidDelegates.Add((System.Action)del);
						}
						else if ((del.Target == null || del.Target.Equals(null)) && !del.Method.IsStatic)
						{
							invalidDelegates.Add((System.Action)del);
						}
					}
				}

				if (invalidDelegates.Count > 0)
				{
					for (int i = 0; i < invalidDelegates.Count; i++)
					{
						// Delegate.Remove returns a new combined delegate, so action must be
						// reassigned each time; removing the last entry yields null.
						action = (System.Action)System.Delegate.Remove(action, invalidDelegates[i]);
					}
					if (action == null)
					{
						return false;
					}
					// The list is read again after pruning so the final length check counts only
					// the entries that remain.
					delegates = action.GetInvocationList();
				}

				if (delegates.Length > 0)
				{
					// There is at least a valid delegate
					return true;
				}
			}

			// This means that there are no valid delegates
			return false;
		}

		// Generic version of the method above
		public static bool IsActionValid<T1>(ref System.Action<T1> action)
		{
			if (action != null)
			{
				if (action.Method != null && action.GetInvocationList().Length == 1)
				{
					if ((action.Target != null && !action.Target.Equals(null)) || action.Method.IsStatic)
					{
						// This means that the delegate is valid
						return true;
					}
				}

				var delegates = action.GetInvocationList();
				var invalidDelegates = new List<System.Action<T1>>();
				for (int i = 0; i < delegates.Length; i++)
				{
					var del = delegates[i];
					if (del == null)
					{
						invalidDelegates.Add((System.Action<T1>)del);
					}
					else
					{
						if (del.Method == null)
						{
							invalidDelegates.Add((System.Action<T1>)del);
						}
						else if ((del.Target == null || del.Target.Equals(null)) && !del.Method.IsStatic)
						{
							invalidDelegates.Add((System.Action<T1>)del);
						}
					}
				}

				if (invalidDelegates.Count > 0)
				{
					for (int i = 0; i < invalidDelegates.Count; i++)
					{
						action = (System.Action<T1>)System.Delegate.Remove(action, invalidDelegates[i]);
					}
					if (action == null)
					{
						return false;
					}
					delegates = action.GetInvocationList();
				}

				if (delegates.Length > 0)
				{
					// There is at least a valid delegate
					return true;
				}
			}

			// This means that there are no valid delegates
			return false;
		}

		// Generic version of the method above
		public static bool IsActionValid<T1, T2>(ref System.Action<T1, T2> action)
		{
			if (action != null)
			{
				if (action.Method != null && action.GetInvocationList().Length == 1)
				{
					if ((action.Target != null && !action.Target.Equals(null)) || action.Method.IsStatic)
					{
						// This means that the delegate is valid
						return true;
					}
				}

				var delegates = action.GetInvocationList();
				var invalidDelegates = new List<System.Action<T1, T2>>();
				for (int i = 0; i < delegates.Length; i++)
				{
					var del = delegates[i];
					if (del == null)
					{
						invalidDelegates.Add((System.Action<T1, T2>)del);
					}
					else
					{
						if (del.Method == null)
						{
							invalidDelegates.Add((System.Action<T1, T2>)del);
						}
						else if ((del.Target == null || del.Target.Equals(null)) && !del.Method.IsStatic)
						{
							invalidDelegates.Add((System.Action<T1, T2>)del);
						}
					}
				}

				if (invalidDelegates.Count > 0)
				{
					for (int i = 0; i < invalidDelegates.Count; i++)
					{
						action = (System.Action<T1, T2>)System.Delegate.Remove(action, invalidDelegates[i]);
					}
					if (action == null)
					{
						return false;
					}
					delegates = action.GetInvocationList();
				}

				if (delegates.Length > 0)
				{
					// There is at least a valid delegate
					return true;
				}
			}

			// This means that there are no valid delegates
			return false;
		}

		// Generic version of the method above
		public static bool IsActionValid<T1, T2, T3>(ref System.Action<T1, T2, T3> action)
		{
			if (action != null)
			{
				if (action.Method != null && action.GetInvocationList().Length == 1)
				{
					if ((action.Target != null && !action.Target.Equals(null)) || action.Method.IsStatic)
					{
						// This means that the delegate is valid
						return true;
					}
				}

				var delegates = action.GetInvocationList();
				var invalidDelegates = new List<System.Action<T1, T2, T3>>();
				for (int i = 0; i < delegates.Length; i++)
				{
					var del = delegates[i];
					if (del == null)
					{
						invalidDelegates.Add((System.Action<T1, T2, T3>)del);
					}
					else
					{
						if (del.Method == null)
						{
							invalidDelegates.Add((System.Action<T1, T2, T3>)del);
						}
						else if ((del.Target == null || del.Target.Equals(null)) && !del.Method.IsStatic)
						{
							invalidDelegates.Add((System.Action<T1, T2, T3>)del);
						}
					}
				}

				if (invalidDelegates.Count > 0)
				{
					for (int i = 0; i < invalidDelegates.Count; i++)
					{
						action = (System.Action<T1, T2, T3>)System.Delegate.Remove(action, invalidDelegates[i]);
					}
					if (action == null)
					{
						return false;
					}
					delegates = action.GetInvocationList();
				}

				if (delegates.Length > 0)
				{
					// There is at least a valid delegate
					return true;
				}
			}

			// This means that there are no valid delegates
			return false;
		}

		// Generic version of the method above
		public static bool IsActionValid<T1, T2, T3, T4>(ref System.Action<T1, T2, T3, T4> action)
		{
			if (action != null)
			{
				if (action.Method != null && action.GetInvocationList().Length == 1)
				{
					if ((action.Target != null && !action.Target.Equals(null)) || action.Method.IsStatic)
					{
						// This means that the delegate is valid
						return true;
					}
				}

				var delegates = action.GetInvocationList();
				var invalidDelegates = new List<System.Action<T1, T2, T3, T4>>();
				for (int i = 0; i < delegates.Length; i++)
				{
					var del = delegates[i];
					if (del == null)
					{
						invalidDelegates.Add((System.Action<T1, T2, T3, T4>)del);
					}
					else
					{
						if (del.Method == null)
						{
							invalidDelegates.Add((System.Action<T1, T2, T3, T4>)del);
						}
						else if ((del.Target == null || del.Target.Equals(null)) && !del.Method.IsStatic)
						{
							invalidDelegates.Add((System.Action<T1, T2, T3, T4>)del);
						}
					}
				}

				if (invalidDelegates.Count > 0)
				{
					for (int i = 0; i < invalidDelegates.Count; i++)
					{
						action = (System.Action<T1, T2, T3, T4>)System.Delegate.Remove(action, invalidDelegates[i]);
					}
					if (action == null)
					{
						return false;
					}
					delegates = action.GetInvocationList();
				}

				if (delegates.Length > 0)
				{
					// There is at least a valid delegate
					return true;
				}
			}

			// This means that there are no valid delegates
			return false;
		}

		#region Comparers

		/// <summary>
		/// Shared instances let the sort helpers take a comparer without allocating one on each
		/// call.
		/// </summary>
		public static IntComparer IntComparerInstance { get; }

		public static FloatComparer FloatComparerInstance { get; }

		public class IntComparer : IComparer<int>
		{
			public int Compare(int number1, int number2)
			{
				return number1.CompareTo(number2);
			}
		}

		public class FloatComparer : IComparer<float>
		{
			public int Compare(float number1, float number2)
			{
				return number1.CompareTo(number2);
			}
		}
		#endregion

		/// <summary>
		/// Existing files in the destination are overwritten; files that are only in the
		/// destination stay. Nested subdirectories are always copied once copySubDirectories is
		/// true, because the recursive call passes true.
		/// </summary>
		public static void CopyDirectoryRec(string sourceDirectoryPath, string destDirectoryPath, bool copySubDirectories)
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(sourceDirectoryPath);

			if (!directoryInfo.Exists)
			{
				throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirectoryPath);
			}

			if (!Directory.Exists(destDirectoryPath))
			{
				Directory.CreateDirectory(destDirectoryPath);
			}

			// Get the file contents of the directory to copy.
			FileInfo[] fileInfos = directoryInfo.GetFiles();
			foreach (FileInfo fileInfo in fileInfos)
			{
				// Create the path to the new copy of the file.
				string temppath = Path.Combine(destDirectoryPath, fileInfo.Name);

				// Copy the file.
				fileInfo.CopyTo(temppath, true);
			}

			// If copySubDirectories is true, copy the subdirectories.
			if (copySubDirectories)
			{
				DirectoryInfo[] subDirInfos = directoryInfo.GetDirectories();
				foreach (DirectoryInfo dirInfo in subDirInfos)
				{
					// Create the subdirectory.
					string temppath = Path.Combine(destDirectoryPath, dirInfo.Name);

					// Copy the subdirectories.
					CopyDirectoryRec(dirInfo.FullName, temppath, true);
				}
			}
		}

		// Quickly approximates the value of a variable to another in the current time step.
		// step is usually dT (in real seconds)
		// coefficient is in ]0, 1[. The bigger, the more the variable is accurate and precise.
		public static float Asympt(float val, float target, float step, float coefficient)
		{
			// Moves val toward target by a fraction coefficient * step. For example, val 0, target
			// 10, coefficient 0.5 and step 0.1 give 0.5. If coefficient * step exceeds 1, the
			// result overshoots the target.
			return val + (target - val) * coefficient * step;
		}

		#region Interpolation

		public static float Lerp(float from, float to, float coefficient)
		{
			return from + (to - from) * coefficient;
		}

		public static double Lerp(double from, double to, double coefficient)
		{
			return from + (to - from) * coefficient;
		}

		public static Vector3 Lerp(Vector3 from, Vector3 to, float coefficient)
		{
			return new Vector3((to.x - from.x) * coefficient + from.x,
						  (to.y - from.y) * coefficient + from.y,
						  (to.z - from.z) * coefficient + from.z);
		}

		public static Vector3 Lerp(Vector3 from, Vector3 to, Vector3 coefficient)
		{
			return new Vector3((to.x - from.x) * coefficient.x + from.x,
						  (to.y - from.y) * coefficient.y + from.y,
						  (to.z - from.z) * coefficient.z + from.z);
		}

		/// <summary>
		/// Maps x from [startX, endX] onto [startY, endY] without clamping, so x outside that range
		/// extrapolates. For example, x 15 on [10, 20] mapped to [0, 100] gives 50.
		/// </summary>
		public static float IntervalLerp(this float x, float startX, float endX, float startY, float endY)
		{
			// Exact equality guards the division below; startX and endX that are nearly equal
			// still divide by a tiny number.
			if (startX == endX)
			{
                // Case when the x interval has null size
				return startY;
			}

			float coefficient = (x - startX) / (endX - startX);
			return Lerp(startY, endY, coefficient);
		}

		public static Vector3 IntervalLerp(float x, float startX, float endX, Vector3 startY, Vector3 endY)
		{
			if (startX == endX)
			{
                // Case when the x interval has null size
				return startY;
			}

			float coefficient = (x - startX) / (endX - startX);
			return Lerp(startY, endY, coefficient);
		}

		public static double IntervalLerp(double x, double startX, double endX, double startY, double endY)
		{
			if (startX == endX)
			{
                // Case when the x interval has null size
				return startY;
			}

			double coefficient = (x - startX) / (endX - startX);
			return Lerp(startY, endY, coefficient);
		}

		/// <summary>
		/// The coefficient is clamped to [0, 1], so the result stays between startY and endY. For
		/// example, x 30 on [10, 20] gives endY.
		/// </summary>
		public static float ClampedIntervalLerp(float x, float startX, float endX, float startY, float endY)
		{
			if (startX == endX)
			{
                // Case when the x interval has null size
				return startY;
			}

			float coefficient = Mathf.Clamp01((x - startX) / (endX - startX));
			return Lerp(startY, endY, coefficient);
		}

		public static Vector3 ClampedIntervalLerp(float x, float startX, float endX, Vector3 startY, Vector3 endY)
		{
			if (startX == endX)
			{
                // Case when the x interval has null size
				return startY;
			}

			float coefficient = Mathf.Clamp01((x - startX) / (endX - startX));
			return Lerp(startY, endY, coefficient);
		}

		#endregion

		#region Math

		// Naive, if existing packages can be used.
		public static void AddArrays(float[] x, float[] y, ref float[] result)
		{
			for (int i = 0; i < x.Length; i++)
			{
				result[i] = x[i] + y[i];
			}
		}

		// Naive, if existing packages can be used.
		public static void ScaleArray(float alpha, float[] x, ref float[] result)
		{
			for (int i = 0; i < x.Length; i++)
			{
				result[i] = alpha * x[i];
			}
		}

		#endregion

		#region Parsing

		/// <summary>
		/// Only FormatException is caught, so a null date or null format still throws.
		/// </summary>
		public static System.DateTime TryParseDate(string date, string format, CultureInfo cultureInfo, System.DateTime defaultDate)
		{
			try
			{
				return System.DateTime.ParseExact(date, format, cultureInfo);
			}
			catch (System.FormatException)
			{
				return defaultDate;
			}
		}

		public static System.DateTime TryParseDateUTC(string date, string format, CultureInfo cultureInfo, System.DateTime defaultDate)
		{                       
			try
			{
				return System.DateTime.SpecifyKind(System.DateTime.ParseExact(date, format, cultureInfo), System.DateTimeKind.Utc);
			}
			catch (System.FormatException)
			{
				return defaultDate;
			}
		}

		public static System.DateTime TryParseDate(string date, string format, CultureInfo cultureInfo)
		{
			try
			{
				return System.DateTime.ParseExact(date, format, cultureInfo);
			}
			catch (System.FormatException)
			{
				// The fallback date carries DateTimeKind.Unspecified, not Utc.
				return new System.DateTime(1970, 1, 1);
			}
		}

		public static System.DateTime TryParseDateUTC(string date, string format, CultureInfo cultureInfo)
		{                       
			try
			{
				return System.DateTime.SpecifyKind(System.DateTime.ParseExact(date, format, cultureInfo), System.DateTimeKind.Utc);
			}
			catch (System.FormatException)
			{
				return new System.DateTime(1970, 1, 1);
			}
		}

		public static T ParseEnum<T>(string value)
		{
			// Matching ignores case; an unknown name throws rather than returning a default.
			return (T)System.Enum.Parse(typeof(T), value, true);
		}

		#endregion

		#region Sorting

		/// <summary>
		/// Sorts in place with a recursive quicksort that takes the last element as pivot. Already
		/// sorted input recurses to a depth of n, which risks a stack overflow on large arrays.
		/// </summary>
		public static void SortNoAlloc<T>(ref T[] arr, IComparer<T> comparer)
		{
			Sort<T>(ref arr, 0, arr.Length - 1, comparer);
		}

		public static void SortNoAlloc<T>(ref List<T> list, IComparer<T> comparer)
		{
			Sort<T>(ref list, 0, list.Count - 1, comparer);
		}

		/// <summary>
		/// Pass a reusable stack of at least arr.Length ints to avoid allocation; null allocates
		/// one. Arrays of length 0 or 1 are left as they are.
		/// </summary>
		public static void QuickSortIterative<T>(T[] arr, IComparer<T> comparer, int[] stack)
		{
			int len = arr.Length;

			if (len > 1)
			{
				QuickSortIterative<T>(arr, 0, len - 1, comparer, stack);
			}
		}
		#endregion

		#region Collection Utils
		/// <summary>
		/// Values are compared with Equals on the value from dictionaryA, so a null value there
		/// throws. Both dictionaries must be non-null.
		/// </summary>
		public static bool Equals<TKey, TValue>(IDictionary<TKey, TValue> dictionaryA, IDictionary<TKey, TValue> dictionaryB)
		{
			if (dictionaryA.Count != dictionaryB.Count)
			{
				return false;
			}

			foreach (var pairA in dictionaryA)
			{
				if (dictionaryB.ContainsKey(pairA.Key))
				{
					var valueA = pairA.Value;
					var valueB = dictionaryB[pairA.Key];
					if (valueA.Equals(valueB))
					{
						continue;
					}
					else
					{
						return false;
					}
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Two null lists are equal; null and non-null are not. Elements are compared in order
		/// using Equals.
		/// </summary>
		public static bool Equals<T>(List<T> listA, List<T> listB)
		{
			if (listA != null)
			{
				if (listB != null)
				{
					if (listA.Count != listB.Count)
					{
						return false;
					}

					for (int i = 0; i < listA.Count; i++)
					{
						if (listA[i] == null)
						{
							if (listB[i] == null)
							{
								continue;
							}
						}
						else
						{
							if (listA[i].Equals(listB[i]))
							{
								continue;
							}
						}
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			else
			{
				if (listB != null)
				{
					return false;
				}
			}

			return true;
		}
		#endregion

		/// <summary>
		/// elemSize is in bytes per element, as Buffer.BlockCopy works in bytes; the default of -1
		/// takes the size of T. T must also be a primitive type, or BlockCopy throws.
		/// </summary>
		public static void MemSet<T>(T[] array, T value, int arrayLength = -1, int elemSize = -1) where T : struct
		{
			if (array == null)
			{
				throw new System.ArgumentNullException("array");
			}

			if (arrayLength == -1)
			{
				arrayLength = array.Length;
			}
			else if (arrayLength == 0)
			{
				return;
			}

			if (elemSize == -1)
			{
				elemSize = Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<T>();
			}

			int doubleSize = 32;
			int i = 0;
			// Fills up to 32 elements directly. Each later pass copies the already-filled prefix
			// forward, doubling the filled length: for example, 32, then 64, then 128 elements.
			int n = Math.Min(doubleSize, arrayLength);
			while (i < n)
			{
				//start by populating the first N indexes directly
				array[i++] = value;
			}

			//double the work each time. BlockCopy should be fast as it uses CPU memcpy, native to the OS
			n = arrayLength;
			while (i < n)
			{
				Buffer.BlockCopy(array, 0, array, i * elemSize, Math.Min(doubleSize, n - i) * elemSize);
				i += doubleSize;
				doubleSize *= 2;
			}
		}

		/// <summary>
		/// Returns the first index at or after startIndex where serachFor occurs in full, or -1. An
		/// empty serachFor throws on serachFor[0].
		/// </summary>
		public static int IndexOf(byte[] searchWithin, byte[] serachFor, int startIndex)
		{
			int index = 0;
			int startPos = Array.IndexOf(searchWithin, serachFor[0], startIndex);

			if (startPos != -1)
			{
				while ((startPos + index) < searchWithin.Length)
				{
					if (searchWithin[startPos + index] == serachFor[index])
					{
						index++;
						if (index == serachFor.Length)
						{
							return startPos;
						}
					}
					else
					{
						// The scan restarts one past startPos, so an occurrence that begins
						// inside the partial match is still found.
						startPos = Array.IndexOf<byte>(searchWithin, serachFor[0], startPos + 1);
						if (startPos == -1)
						{
							return -1;
						}
						index = 0;
					}
				}
			}

			return -1;
		}
		public static byte[] ToByteArray(System.IO.Stream stream)
		{
			// Reads in 32 KB chunks until Read returns 0. The stream is neither rewound nor
			// disposed.
			byte[] buffer = new byte[32768];
			using (MemoryStream ms = new MemoryStream())
			{
				while (true)
				{
					int read = stream.Read(buffer, 0, buffer.Length);
					if (read <= 0)
						return ms.ToArray();
					ms.Write(buffer, 0, read);
				}
			}
		}
		/// <summary>
		/// Splits on each non-overlapping occurrence of separator. Adjacent or edge separators give
		/// empty parts, so N separators always give N + 1 parts. For example, "a,,b" split on ","
		/// gives "a", "", "b".
		/// </summary>
		public static byte[][] Separate(byte[] source, byte[] separator)
		{
			List<byte[]> Parts = new List<byte[]>();
			Int32 Index = 0;
			Byte[] Part;
			for (int i = 0; i < source.Length; ++i)
			{
				if (Equals(source, separator, i))
				{
					Part = new Byte[i - Index];
					Array.Copy(source, Index, Part, 0, Part.Length);
					Parts.Add(Part);
					Index = i + separator.Length;
					i += separator.Length - 1;
				}
			}
			Part = new Byte[source.Length - Index];
			Array.Copy(source, Index, Part, 0, Part.Length);
			Parts.Add(Part);
			return Parts.ToArray();
		}
		/// <summary>
		/// Checks whether B appears in A at index. An empty B always matches.
		/// </summary>
		public static bool Equals(byte[] A, byte[] B, int index = 0)
		{
			for (int i = 0; i < B.Length; ++i)
			{
				if ((index + i >= A.Length) || (A[index + i] != B[i]))
					return false;
			}
			return true;
		}

		#region I/O Utils

		/// <summary>
		/// Creates the folder when needed. An existing file is truncated.
		/// </summary>
		public static TextWriter CreateTextWriter(string fileName, string folder = null)
		{
			if (!string.IsNullOrEmpty(folder))
			{
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}

				return File.CreateText(Path.Combine(folder, fileName));
			}
			else
			{
				return File.CreateText(fileName);
			}
		}

		public static void Write<T>(TextWriter fileWriter, string linePrefix, string valueName, T value)
		{
			fileWriter.WriteLine("{0}: {1}", linePrefix + valueName, value);
		}

		public static void Write<T>(TextWriter fileWriter, string linePrefix, string valueName, T value, string valueUnitName)
		{
			fileWriter.WriteLine("{0}: {1}{2}", linePrefix + valueName, value, valueUnitName);
		}

		public static void Write(TextWriter fileWriter, string linePrefix, string valueName, Vector3 value)
		{
			fileWriter.WriteLine("{0}: x: {1}, y: {2}, z: {3}", linePrefix + valueName, value.x, value.y, value.z);
		}

		public static void Write(TextWriter fileWriter, string linePrefix, string keyName, Keyframe key)
		{
			Write(fileWriter, linePrefix, $"{keyName}: Time", key.time);
			Write(fileWriter, linePrefix, $"{keyName}: Value", key.value);
		}

		public static void Write(TextWriter fileWriter, string linePrefix, string curveName, AnimationCurve curve)
		{
			fileWriter.WriteLine(linePrefix + "----- Start {0} -----", curveName);
			for (int i = 0; i < curve.length; i++)
			{
				// curve.keys returns a new array on every access, so this allocates once per key.
				var key = curve.keys[i];
				Write(fileWriter, linePrefix + "  ", $"Key {i}", key);
			}

			Write(fileWriter, linePrefix + "  ", "PostWrapMode", curve.postWrapMode);
			Write(fileWriter, linePrefix + "  ", "PreWrapMode", curve.preWrapMode);

			fileWriter.WriteLine(linePrefix + "------ End {0} ------", curveName);
		}

		#endregion

		#region Sorting

		/// <summary>
		/// Lomuto partition: every element that compares &lt;= the last element ends up left of it,
		/// and the returned index is the pivot's final position.
		/// </summary>
		private static int Partition<T>(ref T[] arr, int startIndex, int endIndex, IComparer<T> comparer)
		{
			T temp;
			T pivot = arr[endIndex];
			int i = (startIndex - 1);

			for (int j = startIndex; j <= endIndex - 1; j++)
			{
				if (comparer.Compare(arr[j], pivot) <= 0)
				{
					i++;
					temp = arr[i];
					arr[i] = arr[j];
					arr[j] = temp;
				}
			}
			temp = arr[i + 1];
			arr[i + 1] = arr[endIndex];
			arr[endIndex] = temp;
			return (i + 1);
		}

		private static int Partition<T>(ref List<T> list, int startIndex, int endIndex, IComparer<T> comparer)
		{
			T temp;
			T pivot = list[endIndex];
			int i = (startIndex - 1);

			for (int j = startIndex; j <= endIndex - 1; j++)
			{
				if (comparer.Compare(list[j], pivot) <= 0)
				{
					i++;
					temp = list[i];
					list[i] = list[j];
					list[j] = temp;
				}
			}
			temp = list[i + 1];
			list[i + 1] = list[endIndex];
			list[endIndex] = temp;
			return (i + 1);
		}

		private static void Sort<T>(ref T[] arr, int startIndex, int endIndex, IComparer<T> comparer)
		{
			if (startIndex < endIndex)
			{
				int pivotIndex = Partition<T>(ref arr, startIndex, endIndex, comparer);
				Sort<T>(ref arr, startIndex, pivotIndex - 1, comparer);
				Sort<T>(ref arr, pivotIndex + 1, endIndex, comparer);
			}
		}

		private static void Sort<T>(ref List<T> arr, int startIndex, int endIndex, IComparer<T> comparer)
		{
			if (startIndex < endIndex)
			{
				int pivotIndex = Partition<T>(ref arr, startIndex, endIndex, comparer);
				Sort<T>(ref arr, startIndex, pivotIndex - 1, comparer);
				Sort<T>(ref arr, pivotIndex + 1, endIndex, comparer);
			}
		}

		// A utility function to swap two elements 
		private static void SwapArrayElement<T>(ref T[] arr, int i, int j)
		{
			T temp = arr[i];
			arr[i] = arr[j];
			arr[j] = temp;
		}

		/* This function is same in both iterative and recursive*/
		private static int PartitionArray<T>(T[] arr, int low, int high, IComparer<T> comparer)
		{
			//complexity reduction, you select the pivot more wisely by comparing the low,high and median element of the array.
			var pivotIndex = (high + low) / 2;
			if (comparer.Compare(arr[pivotIndex], arr[low]) <= 0)
			{
				//swap arr[median] and arr[low]
				var temp = arr[pivotIndex];
				arr[pivotIndex] = arr[low];
				arr[low] = temp;
			}

			if (comparer.Compare(arr[high], arr[low]) <= 0)
			{
				//swap arr[high] and arr[low]
				var temp = arr[high];
				arr[high] = arr[low];
				arr[low] = temp;
			}
			if (comparer.Compare(arr[pivotIndex], arr[high]) <= 0)
			{
				//swap arr[med] and arr[high]
				var temp = arr[pivotIndex];
				arr[pivotIndex] = arr[high];
				arr[high] = temp;
			}

			T pivot = arr[high];
			// shifting all elements less than pivot to left hand side of it
			int i = (low - 1);
			for (int j = low; j <= high - 1; j++)
			{
				// If current element is smaller 
				// than the pivot 
				if (comparer.Compare(arr[j], pivot) <= 0)
				{
					i++;

					//swap arr[i] and arr[j]
					T temp = arr[i];
					arr[i] = arr[j];
					arr[j] = temp;
				}
			}
			//swap arr[i + 1] and arr[high])
			var swap = arr[i + 1];
			arr[i + 1] = arr[high];
			arr[high] = swap;

			return (i + 1);
		}

		/* Function to do Quick sort 
		arr[] --> Array to be sorted, 
		l  --> Starting index, 
		h  --> Ending index */
		private static void QuickSortIterative<T>(T[] arr, int l, int h, IComparer<T> comparer, int[] stack)
		{
			// Create an auxiliary stack 
			if (stack == null)
			{
				// Each pushed range takes two slots and at most about half the range can be
				// pending, so h - l + 1 slots are enough.
				stack = new int[h - l + 1];
			}

			// initialize top of stack 
			int top = -1;

			// push initial values of l and h to stack 
			stack[++top] = l;
			stack[++top] = h;

			// Keep popping from stack while is not empty 
			while (top >= 0)
			{
				// Pop h and l 
				h = stack[top--];
				l = stack[top--];

				// Set pivot element at its correct position 
				// in sorted array 
				int p = PartitionArray(arr, l, h, comparer);

				// If there are elements on left side of pivot, 
				// then push left side to stack 
				if (p - 1 > l)
				{
					stack[++top] = l;
					stack[++top] = p - 1;
				}

				// If there are elements on right side of pivot, 
				// then push right side to stack 
				if (p + 1 < h)
				{
					stack[++top] = p + 1;
					stack[++top] = h;
				}
			}
		}

		#endregion
	}
}

/*
 * Defines three callback delegate shapes and matching wrapper classes. Each wrapper holds a
 * delegate, an optional nested callback of the same kind and opaque caller data. Call passes its
 * results, together with the nested callback and the data, to the delegate, so the handler
 * receives the next link of a chain and may invoke it.
 */
using System;

using UnityEngine;

namespace Drasario.Core.FileSystem
{
	/// <summary>
	/// The last two arguments are always the wrapper's nested callback and custom data, not values
	/// from the caller of Call.
	/// </summary>
	public delegate void FileLoadedAsyncDelegate(IFile fileLoaded, bool isSuccess, bool isFileCreation, FileProcessAsyncCallback customCallback, object customData);
	public delegate void FilesLoadedAsyncDelegate(IFile[] filesLoaded, bool isSuccess, bool isFileCreation, FilesProcessAsyncCallback customCallback, object customData);
	public delegate void ListOfIDAsyncDelegate(Int32[] ids, bool isSuccess, ListOfIDAsyncCallback customCallback, object customData);

	public class FileProcessAsyncCallback
	{
		public FileLoadedAsyncDelegate _delegate = null;
		public FileProcessAsyncCallback _nestedCallback = null;
		/// <summary>
		/// Handed back unchanged to the delegate on every call.
		/// </summary>
		private object _customData = null;

		//----------------------------------------------------
		public FileProcessAsyncCallback (FileLoadedAsyncDelegate currentDelegate, FileProcessAsyncCallback nestedCallback = null, object customData = null)
		{
			_delegate = currentDelegate;
			_nestedCallback = nestedCallback;
			_customData = customData;
		}

		//----------------------------------------------------
		public void Call(IFile fileLoaded, bool isSuccess, bool isFileCreation)
		{
			// Invokes only when the delegate is static or has a live target. Equals(null) is true
			// for a destroyed Unity object whose reference is not null, so callbacks to destroyed
			// components are silently dropped.
			if (_delegate != null && ((_delegate.Target != null && !_delegate.Target.Equals(null)) || _delegate.Method.IsStatic))
			{
				_delegate(fileLoaded, isSuccess, isFileCreation, _nestedCallback, _customData);
			}
		}
	}

	public class FilesProcessAsyncCallback
	{
		public FilesLoadedAsyncDelegate _delegate = null;
		public FilesProcessAsyncCallback _nestedCallback = null;
		private object _customData = null;

		//----------------------------------------------------
		public FilesProcessAsyncCallback (FilesLoadedAsyncDelegate currentDelegate, FilesProcessAsyncCallback nestedCallback = null, object customData = null)
		{
			_delegate = currentDelegate;
			_nestedCallback = nestedCallback;
			_customData = customData;
		}

		//----------------------------------------------------
		public void Call(IFile[] filesLoaded, bool isSuccess, bool isFileCreation)
		{
			// Same liveness check as in FileProcessAsyncCallback.Call.
			if (_delegate != null && ((_delegate.Target != null && !_delegate.Target.Equals(null)) || _delegate.Method.IsStatic))
			{
				_delegate(filesLoaded, isSuccess, isFileCreation, _nestedCallback, _customData);
			}
		}
	}

	public class ListOfIDAsyncCallback
	{
		public ListOfIDAsyncDelegate _delegate = null;
		public ListOfIDAsyncCallback _nestedCallback = null;
		private object _customData = null;

		//----------------------------------------------------
		public ListOfIDAsyncCallback (ListOfIDAsyncDelegate currentDelegate, ListOfIDAsyncCallback nestedCallback = null, object customData = null)
		{
			_delegate = currentDelegate;
			_nestedCallback = nestedCallback;
			_customData = customData;
		}

		//----------------------------------------------------
		public void Call(Int32[] ids, bool isSuccess)
		{
			// Unlike the file callbacks, there is no file-creation flag; a missing or dead
			// delegate makes the call a no-op.
			if (_delegate != null && ((_delegate.Target != null && !_delegate.Target.Equals(null)) || _delegate.Method.IsStatic))
			{
				_delegate(ids, isSuccess, _nestedCallback, _customData);
			}
		}
	}
}

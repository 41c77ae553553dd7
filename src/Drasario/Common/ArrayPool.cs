/*
 * Pools arrays by exact length: New pops a stored array of that length or allocates one, and Store
 * zeroes an array before pushing it onto its length's stack. A request for 10 never reuses a
 * stored array of 12.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Common
{
public class ArrayPool<T>
{
	Dictionary<int,Stack<T[]>> _arrays = new Dictionary<int, Stack<T[]>>();

	public ArrayPool()
	{
	}

	/// <summary>
	/// Creates a new Array with a specific size and returns it. Initial values are cleared
	/// </summary>
	public T[] New( int size )
	{		
		T[] instance = null;
		if( _arrays.ContainsKey( size ) )
		{
			var store = _arrays[size];
			if( store.Count > 0 )
				instance = store.Pop();
		}
						
		//Item not found, lets create a new one.
		if( instance == null )
			instance = Create(size);
		
		return instance;
	}

	private void Clear( T[] array )
	{
		Array.Clear(array,0,array.Length);
	}

	private T[] Create( int size )
	{
		return new T[size];
	}

	public void Clear()
	{
		foreach( var kv in _arrays )
		{
			var store = kv.Value;
			while( store.Count > 0 )
			{
				T[] arr = store.Pop();
				Clear(arr);
			}
		}
		_arrays.Clear();
	}

	public void Store( T[] array )
	{
		// The array is zeroed here, so New can hand it out as-is with default contents.
		Clear( array );
		
		Stack<T[]> store = null;
		if( _arrays.ContainsKey( array.Length ) )
		{
			store = _arrays[array.Length];
		}
		else
		{
			store = new Stack<T[]>();
			_arrays.Add( array.Length, store );
		}
		store.Push( array );;
	}

	public void Store( int size, int instanceCount )
	{
		for( int i = 0; i < instanceCount; i++ )
		{
			// Pre-filling goes through Store, so each new array lands on the stack for size and is
			// counted by IsEmpty(size).
			Store( Create(size) );
		}
	}

	public bool IsEmpty( int size )
	{
		return !_arrays.ContainsKey( size ) || _arrays[size].Count == 0;
	}
}
}

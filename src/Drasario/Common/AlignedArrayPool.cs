/*
 * Pools arrays by length, rounding each requested size up to a multiple of the alignment so that
 * nearby sizes share one bucket. New rounds the size, then pops a stored array of that length or
 * allocates a new one. Store zeroes an array and pushes it onto the stack for its exact length.
 * Reserve can pre-fill the buckets from startSize to endSize when the pool is built.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
public class AlignedArrayPool<T>
{
	int _alignment = 100;
	Dictionary<int,Stack<T[]>> _arrays = new Dictionary<int, Stack<T[]>>();

	public AlignedArrayPool( int alignment )
	{
		_alignment = alignment;
	}

	public AlignedArrayPool( int alignment, int reserveBySize, int startSize, int endSize )
	{
		_alignment = alignment;
		if( reserveBySize > 0 )
		{
			Reserve( reserveBySize, startSize, endSize );
		}
	}

	/// <summary>
	/// The finalizer empties every bucket and drops the dictionary, so pooled arrays are released
	/// along with the pool.
	/// </summary>
	~AlignedArrayPool()
	{
		Clear();
	}

	private void Reserve( int reserveBySize, int startSize, int endSize )
	{
        // The loop steps by the alignment from startSize, and New rounds each step. With alignment
        // 100 and startSize 50, the steps 50 and 150 reserve arrays of length 100 and 200.
        for (int i = startSize; i <= endSize; i += _alignment)
        {
            var buffer = new List<T[]>();

            // Create many arrays and returns them to the StackPool.
            for (int j = 0; j < reserveBySize; j++)
            {
                // All arrays for a size are allocated before any are stored. Storing one inside
                // this loop would let the next New pop it back out, leaving a single array per
                // size.
                buffer.Add(New(i));
            }

            for (int j = 0; j < buffer.Count; j++)
            {
                Store(buffer[j]);
            }
            buffer.Clear();
        }
	}

	/// <summary>
	/// Aligns the size based on _alignement;
	/// </summary>
	/// <param name="size"></param>
	private int Align( int size )
	{
		// Float division plus Ceil rounds up. With alignment 100, size 130 gives ceil(1.3)*100 =
		// 200, size 200 stays 200, and size 0 gives 0.
		return (int)( Mathf.Ceil( size / (float)_alignment ) * _alignment );
	}

	/// <summary>
	/// Creates a new Array with a specific size and returns it.
	/// </summary>
	public T[] New( int size )
	{		
		size = Align( size );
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
		System.Array.Clear(array,0,array.Length);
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
			store.Clear();
		}
		_arrays.Clear();
	}

	public void Store( T[] array )
	{
		// The array is zeroed before pooling, so whoever gets it from New sees default values.
		Clear( array );
		
		Stack<T[]> store = null;
		// The bucket key is the array's real length, which matches the rounded key New uses for
		// arrays it created itself.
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

	public bool IsEmpty( int size )
	{
		var alignedSize = Align( size );
		// The size is rounded the same way New rounds it, so this checks the bucket New would draw
		// from.
		return !_arrays.ContainsKey( alignedSize ) || _arrays[alignedSize].Count == 0;
	}
}
}

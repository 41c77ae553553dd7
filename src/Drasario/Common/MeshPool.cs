using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
/// <summary>
/// Stack-based pool of Mesh instances; the most recently stored mesh is handed out first.
/// </summary>
public class MeshPool
{
	Stack<Mesh> _stack;

	public MeshPool( int initialBufferSize )
	{
		_stack = new Stack<Mesh>( initialBufferSize );
	}

	/// <summary>
	/// Retrieve a Mesh from the pool, or if this pool is empty, create and return a new Mesh.
	/// The Mesh will be reseted as empty.
	/// </summary>
	public Mesh New()
	{
		Mesh instance;
		if( _stack.Count > 0 )
		{
			instance = _stack.Pop();
			// A popped mesh is cleared again so callers always receive an empty mesh.
			instance.Clear( false );
		}
		else
		{
			instance = Create();
		}
		
		return instance;
	}
			
	/// <summary>
	/// Exposes only meshes currently waiting in the pool, not those handed out.
	/// </summary>
	public IEnumerable<Mesh> Meshes
	{
		get
		{
			return _stack;
		}
	}

	private Mesh Create()
	{
		return new Mesh();
	}

	/// <summary>
	/// Clears the memory related to this pool.
	/// </summary>
	public void Clear()
	{
		while( _stack.Count > 0 )
		{
			Mesh mesh = _stack.Pop();
			// Meshes are engine objects, so they must be destroyed explicitly; dropping the
			// reference would not free them.
			GameObject.DestroyImmediate( mesh );
		}
	}

	/// <summary>
	/// Store the specified instance to the pool
	/// </summary>
	public void Store( Mesh mesh )
	{
		mesh.Clear( false );
		// Passing false keeps the cleared mesh readable so it can be refilled after reuse.
		mesh.UploadMeshData( false );
		_stack.Push( mesh );
	}

	/// <summary>
	/// Stores many new Mesh instances in this pool.
	/// </summary>
	/// <param name="instanceCount"></param>
	public void Store( int instanceCount )
	{
		for( int i = 0; i < instanceCount; i++ )
		{
			Store( Create() );
		}
	}

	public bool IsEmpty()
	{
		return _stack.Count == 0;
	}
}
}

using System;
using System.Collections.Generic;

namespace Drasario.Common
{
/// <summary>
/// Stack-based pool of resettable objects; objects are reset when stored, not when taken.
/// </summary>
public class ObjectPool< Type > where Type : class, IResetable, new()
{
	Stack<Type> _stack;

	/// <param name="initialPoolSize">Preferably, use a size with multiple of 2</param>
	public ObjectPool( int initialPoolSize )
	{
		_stack = new Stack<Type>( initialPoolSize );
	}

	/// <summary>
	/// Retrieve an instance from the pool, or if this pool is empty, create and return a new instance of Type.
	/// </summary>
	public Type New()
	{
		Type instance;
		if( _stack.Count > 0 )
		{
			instance = _stack.Pop();
		}
		else
		{
			instance = Create();
		}
		
		return instance;
	}

	private Type Create()
	{
		return new Type();
	}

	/// <summary>
	/// Store the specified instance to the pool
	/// </summary>
	public void Store( Type instance )
	{
		// Resetting on store means every object from New is either fresh or already reset.
		instance.Reset();
		_stack.Push( instance );
	}

	/// <summary>
	/// Stores many new instances in this pool.
	/// </summary>
	/// <param name="instanceCount"></param>
	public void Store( int instanceCount )
	{
		for( int i = 0; i < instanceCount; i++ )
		{
			// Fresh instances are pushed without Reset.
			_stack.Push( Create() );
		}
	}

	/// <summary>
	/// Stores many new instances in this pool.
	/// Will initialize them when added to the pool.
	/// </summary>
	public void Store( int instanceCount, Action<Type> initializeAction )
	{
		for( int i = 0; i < instanceCount; i++ )
		{
			var newInstance = Create();
			// The action runs once per instance at creation; reused instances are only reset, not
			// reinitialized.
			initializeAction.Invoke(newInstance);
			_stack.Push( newInstance );
		}
	}

	/// <summary>
	/// Returns true if the pool is empty.
	/// </summary>
	public bool IsEmpty()
	{
		return _stack.Count == 0;
	}

	/// <summary>
	/// Clears this pool.
	/// </summary>
	public void Clear()
	{
		// Drops pooled objects without resetting them; objects handed out are unaffected.
		_stack.Clear();
	}


}
}

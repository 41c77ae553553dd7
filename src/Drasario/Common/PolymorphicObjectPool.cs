using System;
using System.Collections.Generic;

namespace Drasario.Common
{
/// <summary>
/// Pools instances of several concrete subclasses of Type, one stack per concrete class.
/// </summary>
public class PolymorphicObjectPool< Type > where Type : class, IResetable
{
	//ChildType TypeHash/Stack
	private Dictionary< int, Stack< Type > > _stacks;
	private int _initialBufferSize = 5;
	
	/// <param name="initialBufferSize">Preferably, use a size with multiple of 2</param>
	public PolymorphicObjectPool( int initialBufferSize )
	{
		_stacks = new Dictionary<int, Stack<Type>>();
		_initialBufferSize = initialBufferSize;
	}
	
	/// <summary>
	/// Retrieve an instance from the pool, or if this pool is empty, create and return a new instance of Type.
	/// WARNING: This will generate garbage if it needs to instanciate, thus, it should never be used
	/// inside a Update() loop.
	/// </summary>
	public ChildType New< ChildType >() where ChildType : Type, new()
	{	
		// Keyed by the hash code of the requested type; Store keys by the runtime type, so both
		// match only when ChildType is the concrete class.
		int hash = typeof(ChildType).GetHashCode();
		Stack<Type> stack;
		if( _stacks.ContainsKey( hash ) )
		{
			stack = _stacks[hash];
		}
		else
		{
			stack = new Stack<Type>( _initialBufferSize );
			_stacks.Add( hash, stack );
			// The first request for a type prefills its stack with initialBufferSize new
			// instances.
			Store< ChildType >( stack, _initialBufferSize );
		}
		
		ChildType instance;
		if( stack.Count > 0 )
		{
			// The cast holds because each stack only receives instances whose runtime type hashed
			// to this key.
			instance = (ChildType)stack.Pop();
		}
		else
		{
			// Warns on every allocation after the prefilled buffer runs out.
			Logger.LogWarning( GetType().Name, "Pool is empty, create a new " + typeof( ChildType ).Name + " from scratch." );
			instance = Create< ChildType >();
		}
		
		return instance;		
	}
	
	private ChildType Create< ChildType >() where ChildType : Type, new()
	{
		return new ChildType ();
	}
	
	/// <summary>
	/// Store the specified instance to the pool.
	/// </summary>
	/// <param name="instance">The specified instance to be stored.</param>
	/// <typeparam name="ChildType">This in an intermediary type that will be used as a hash
	/// that allows us to diferentiate each type. Most usefull for inheritance.</typeparam>
	public void Store< ChildType >( ChildType instance ) where ChildType : Type
	{
		// The runtime type, not ChildType, picks the stack, so a subclass stored through a base
		// reference goes to its own stack.
		int hash = instance.GetType().GetHashCode();
		if( _stacks.ContainsKey( hash ) )
		{
			_stacks[hash].Push( instance );
		}
		else
		{
			// Instances of a type never requested through New have no stack and are not kept.
			Logger.LogError( GetType().Name, "Cannot store this game object to pool " +  instance.ToString() );
		}
	}
	
	private void Store< ChildType >( Stack< Type > stack, int instanceCount ) where ChildType : Type, new()
	{
		for( int i = 0; i < instanceCount; i++ )
		{
			stack.Push( Create< ChildType >() );
		}
	}
	
	/// <summary>
	/// Returns true if the pool is empty.
	/// </summary>
	public bool IsEmpty()
	{
		// True only when no type has been requested yet; it does not count instances.
		return _stacks.Count == 0;
	}
	
	/// <summary>
	/// Clears this pool.
	/// </summary>
	public void Clear()
	{
		foreach( KeyValuePair< int, Stack< Type > > kv in _stacks )
		{
			kv.Value.Clear();
		}
		
		_stacks.Clear();
	}
}
}

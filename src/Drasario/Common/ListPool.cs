using System.Collections.Generic;

namespace Drasario.Common
{
/// <summary>
/// Stack-based pool of lists; stored lists are emptied but keep their grown capacity.
/// </summary>
public class ListPool<Type>
{
	Stack<List<Type>> _stack;
	int _initialListSize = 1;

	public ListPool( int initialPoolSize )
	{
		_stack = new Stack<List<Type>>( initialPoolSize );
	}

	public ListPool( int initialPoolSize, int initialListSize )
	{
		_stack = new Stack<List<Type>>( initialPoolSize );
		// Used only as the starting capacity for lists created by this pool, never for popped
		// ones.
		_initialListSize = initialListSize;
	}

	/// <summary>
	/// Retrieve an instance from the pool, or if this pool is empty, create and return a new instance of Type.
	/// </summary>
	public List<Type> New()
	{
		List<Type> instance;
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

	/// <summary>
	/// Creates a new empty instance.
	/// </summary>
	private List<Type> Create()
	{
		return new List<Type>( _initialListSize );
	}

	/// <summary>
	/// Store the specified instance to the pool
	/// </summary>
	public void Store( List<Type> instance )
	{
		// Clearing on store means New never has to clear, so popped lists are already empty.
		instance.Clear();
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
			// Fresh lists are already empty, so they skip the clearing done by the other Store
			// overload.
			_stack.Push( Create() );
		}
	}

	public bool IsEmpty()
	{
		return _stack.Count == 0;
	}

	public void Clear()
	{
		// Drops the pooled lists without touching their contents; lists handed out are unaffected.
		_stack.Clear();
	}
}
}

using System.Collections.Generic;

namespace Drasario.Common
{
/// <summary>
/// Stack-based pool of dictionaries; stored dictionaries are emptied but keep their allocated
/// buckets.
/// </summary>
public class DictionaryPool<TKey,TValue>
{
	Stack<Dictionary< TKey,TValue >> _stack;
	int _initialDictionarySize = 1;

	public DictionaryPool( int initialPoolSize )
	{
		_stack = new Stack<Dictionary<TKey,TValue>>( initialPoolSize );
	}

	public DictionaryPool( int initialPoolSize, int initialDictionarySize )
	{
		_stack = new Stack<Dictionary<TKey,TValue>>( initialPoolSize );
		// Used only as the starting capacity for dictionaries created by this pool.
		_initialDictionarySize = initialDictionarySize;
	}

	/// <summary>
	/// Retrieve an instance from the pool, or if this pool is empty, create and return a new instance of Type.
	/// </summary>
	public Dictionary<TKey,TValue> New()
	{
		Dictionary<TKey,TValue> instance;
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
	private Dictionary<TKey,TValue> Create()
	{
		return new Dictionary<TKey,TValue>( _initialDictionarySize );
	}

	/// <summary>
	/// Store the specified instance to the pool
	/// </summary>
	public void Store( Dictionary<TKey,TValue>  instance )
	{
		// Clearing on store keeps the rule that every dictionary returned by New is empty.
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
			// New dictionaries are empty already, so they are pushed without clearing.
			_stack.Push( Create() );
		}
	}

	public bool IsEmpty()
	{
		return _stack.Count == 0;
	}

	public void Clear()
	{
		// Forgets pooled dictionaries only; instances already handed out stay valid for their
		// holders.
		_stack.Clear();
	}
}
}

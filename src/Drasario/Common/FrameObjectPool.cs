/*
 * Hands out objects for one frame from a single static pool per Type/Context pair. The first New
 * call while the Context's manager is enabled creates the pool and registers it with that manager.
 * Calls to _New walk _nextIndex forward, reusing objects from earlier frames and creating more
 * only when the list runs out. Reset rewinds the index so the same objects are handed out again.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Common
{
public class FrameObjectPool< Type, Context > : IFramePool, IResetable, IPoolStats where Type : class, IResetable, new()  where Context : class
{
	private static FrameObjectPool< Type, Context > _instance;
	public static FrameObjectPool< Type, Context > Instance { get { return _instance; } }

	private List<Type> _objects;
	int _nextIndex;
	
	public FrameObjectPool()
	{
		_objects = new List<Type>();
	}
	
	public Type _New()
	{
		if( _nextIndex < _objects.Count )
		{
			Type instance = _objects[_nextIndex++];
			// Reused objects are reset when handed out; newly created ones come straight from the
			// constructor.
			instance.Reset();
			return instance;
		}
		//Increase size
		else
		{
			Type newInstance = new Type();
			_objects.Add( newInstance );
			_nextIndex++;
			return newInstance;
		}
	}
	
	public static Type New( bool frame = true )
	{
		// With frame false or the manager disabled, a plain untracked object is returned and the
		// pool is not touched.
		if( !frame || !FramePoolManager<Context>.Enabled )
			return new Type();
				
        if ( _instance == null )
		{
			_instance = new FrameObjectPool<Type, Context>();
			// Registration lets the manager's Reset and Clear reach this pool.
			FramePoolManager<Context>.Instance.Pools.Add( _instance );
		}
		return _instance._New();
	}
	
    public virtual void Reset()
	{
        // Only the index rewinds; the objects stay in the list for the next frame.
        _nextIndex = 0;
    }

    public virtual void Clear()
    {
        _objects.Clear();
        _nextIndex = 0;
    }
}
}

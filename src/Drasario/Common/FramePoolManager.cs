using System.Collections.Generic;

namespace Drasario.Common
{
/// <summary>
/// Controls all FramePools used in the project.
/// In simple words, use @FrameObjectPool.Reset in the beginning of your frame update (e.g. OnPreRender).
/// 
/// WARNING: Any object retrieved from FramePool's objects are meant to be only used in this frame!
/// Or else, it will be overwritten later, in the next frame! If you need it persistent, DONT USE THIS!!!
/// </summary>
/// <typeparam name="Context"></typeparam>
public class FramePoolManager<Context>
{
	/// <summary>
	/// While false, frame pools allocate plain new objects and arrays instead of pooling them.
	/// </summary>
	public static bool Enabled = false;
	/// <summary>
	/// One manager per Context type, created lazily on first access.
	/// </summary>
	public static FramePoolManager<Context> _instance;
	public static FramePoolManager<Context> Instance
	{
		get
		{
			if( _instance == null )
			{
				_instance = new FramePoolManager<Context>();				
			}
			return _instance;
		}
	}
	
	/// <summary>
	/// Frame pools register here when first used, so Reset and Clear reach every pool of this
	/// context.
	/// </summary>
	public List<IFramePool> Pools = new List<IFramePool>();
	
	/// <summary>
	/// Resets all pools
	/// and makes their objects reusable in this frame.
	/// </summary>
	public void Reset()
	{
		// Rewinds every pool so this frame reuses the objects handed out last frame.
		for( int i = 0 ; i < Pools.Count; i++ )
			Pools[i].Reset();
	}

	public void Clear()
    {
        // Drops all pooled objects, so the next frame reallocates.
        for (int i = 0; i < Pools.Count; i++)
            Pools[i].Clear();
    }
}
}

using System;
using System.Collections.Generic;

namespace Drasario.Common
{
	/// <summary>
	/// Allows retrieving a array ready for use in the current frame. When using this Pool get an array, remember
	/// to NOT STORE IT, since it might be overwritten later, because it's just an item from a frame pool!
	/// </summary>
	/// <typeparam name="Type">The type of the Array we want to create.</typeparam>
	/// <typeparam name="Context">The Context is used to handle this array. It's just a way to differentiate each usage level of this array,
	/// grouping which entities get and release arrays during their execution.</typeparam>
	public class FrameArrayPool< Type, Context > : IFramePool, IResetable, IPoolStats where Context : class
	{
        /// <summary>
        /// Per-size list of arrays plus the index of the next one to hand out this frame.
        /// </summary>
        public class Item
        {
            public List<Type[]> Arrays;
            public int NextIndex;
        }

        /// <summary>
        /// Upper limit used by the shared sizing helper; settable through MaxSize.
        /// </summary>
        private static int _maxSize = MemoryTools.MERGEMESH_MAX_INDEX_SIZE;

        private static FrameArrayPool<Type, Context> _instance;
		public static FrameArrayPool< Type, Context > Instance { get { return _instance; } }

		private Dictionary< int, Item > _arrays;
		/// <summary>
		/// Duplicates the dictionary values so Reset and Clear can loop without enumerating the
		/// dictionary.
		/// </summary>
		private List<Item> _items;

		public static int MaxSize
		{
            get
            {
                return _maxSize;
            }
            set
            {
                _maxSize = value;
            }
        }

        public Dictionary< int, Item> Arrays
		{
			get{ return _arrays; }
		}

        public FrameArrayPool()
        {
            _arrays = new Dictionary< int, Item >();
            _items = new List<Item>();
        }

        /// <summary>
        /// Creates and returns an array from a pool. It has the size specified.
        /// </summary>
        /// <param name="size">This is the Array's size</param>
        public Type[] _New(int size)
        {
            Item item;
            if (!_arrays.TryGetValue(size, out item))
            {
                item = new Item();
                item.Arrays = new List<Type[]>();
                _arrays.Add(size, item);
                // Every new item goes into both collections; the lists stay in step only if items
                // are added here alone.
                _items.Add(item);
            }

            if (item.NextIndex < item.Arrays.Count)
            {
                // Recycled arrays are not cleared, so they still hold last frame's data.
                return item.Arrays[item.NextIndex++];
            }
            else
            {
                var newArray = new Type[size];
                item.Arrays.Add(newArray);
                item.NextIndex++;
                return newArray;
            }
        }

        public static Type[] New(int size)
        {
            // With pooling disabled the array has exactly the requested size and is not reused.
            if (!FramePoolManager<Context>.Enabled)
                return new Type[size];
            // The size is rounded through MemoryTools.NextPowerOfTwoMax, so the array can be
            // longer than requested; use NewFixed for an exact length.
            return _NewFixed(MemoryTools.NextPowerOfTwoMax(size));
        }

        public static Type[] NewFixed(int size)
        {
            if (!FramePoolManager<Context>.Enabled)
                return new Type[size];
            // Exact-size request; every distinct size gets its own list of arrays.
            return _NewFixed(size);
        }

        public static Type[] _NewFixed( int size )
		{
			//Create pool instance
			if( _instance == null )
			{
				_instance = new FrameArrayPool< Type, Context >();
				// Registers with the context's manager on first use so Reset runs each frame.
				FramePoolManager<Context>.Instance.Pools.Add( _instance );
			}

			return _instance._New( size );
		}

		public virtual void Reset()
		{
            for (int i = 0; i < _items.Count; i++)
            {
                // Arrays stay allocated; the next frame hands out the same arrays from the start.
                _items[i].NextIndex = 0;
            }
		}

        public virtual void Clear()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                // Items are removed from both collections below, so the nulled list is never read
                // again.
                item.Arrays.Clear();
                item.Arrays = null;
            }

            _arrays.Clear();
            _items.Clear();
        }

        int GetItemSize()
		{
            return MemoryTools.GetTypeSize<Type>();
		}
	}
}

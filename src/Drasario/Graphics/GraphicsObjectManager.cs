/** 
 * This class tries to handle the management of graphics object to handle initialization, destroy, and different
 * GraphicsObject handling in an efficient and easy way. 
 * To use this class you should inherit from this the TManager, and define your own TGraphicsObject/TGraphicsObjectComponent.
 */

namespace Drasario.Graphics
{
public abstract class GraphicsObjectManager<TManager, TGraphicsObject, TGraphicsObjectComponent>
    where TManager : GraphicsObjectManager<TManager, TGraphicsObject, TGraphicsObjectComponent>, new()
    where TGraphicsObject : struct, IGraphicsObject<TGraphicsObject>
    where TGraphicsObjectComponent : GraphicsObjectComponent<TManager, TGraphicsObject, TGraphicsObjectComponent>
{
    private const int _DefaultSize = 2;
    /// <summary>
    /// Static fields of a generic class exist once per constructed type, so each concrete manager
    /// has its own singleton and storage.
    /// </summary>
    protected static TManager _Instance = null;

    /** All our graphics objects registered in a contiguous array */
    private static TGraphicsObject[] _items = null;
    /// <summary>
    /// Live handles packed in registration order at positions 0 to _itemCount-1, while _items is
    /// indexed by handle, so a handle stays fixed when other objects are removed.
    /// </summary>
    private static int[] _itemHandles = null;
    private static int _itemCount = 0;
    /// <summary>
    /// Stack of unused handles, popped from the end; it empties only when every slot of _items is
    /// taken, which is what makes Register call Resize.
    /// </summary>
    private static int[] _freeHandles = null;
    private static int _freeHandleCount = 0;

    #region Sub class events
    /// <summary>
    /// OnCreate and OnResize receive the new capacity; OnRegister, OnUnregister, OnTransform and
    /// OnModify receive the affected handle.
    /// </summary>
    protected abstract void OnCreate(int size);
    protected abstract void OnDestroy();
    protected abstract void OnResize(int size);
    protected abstract void OnRegister(int handle);
    protected abstract void OnUnregister(int handle);
    protected abstract void OnTransform(int handle);
    protected abstract void OnModify(int handle, ref TGraphicsObject previousState);
    #endregion

    #region Define public API

    public static int Count
    {
        get
        {
            CheckInitialized();
            return _itemCount;
        }
    }

    /// <summary>
    /// Returns a reference into the current _items array; Resize replaces that array, so a
    /// reference kept across a Register that grows storage points at the old copy.
    /// </summary>
    public static ref TGraphicsObject Get(int handle)
    {
        CheckInitialized();
        return ref _items[handle];
    }
    
    /// <summary>
    /// id is a position in the packed list, from 0 to Count-1, not a handle; positions shift down
    /// when an earlier object is unregistered.
    /// </summary>
    public static int GetHandle(int id)
    {
        CheckInitialized();
        return _itemHandles[id]; 
    }

    public static ref TGraphicsObject GetAt(int id)
    {
        CheckInitialized();
        return ref _items[_itemHandles[id]];
    }

    /// <summary>
    /// With the initial stack the first two registrations get handles 0 and 1; the item is stored
    /// before OnRegister so the subclass can read it through Get.
    /// </summary>
    public static int Register(in TGraphicsObject item)
    {
        CheckInitialized();

        if (_freeHandleCount == 0)
            Resize();
        
        int handle = _freeHandles[--_freeHandleCount];
        _itemHandles[_itemCount] = handle;
        _items[handle] = item;

        _itemCount++;

        _items[handle].OnRegistered();
        _Instance.OnRegister(handle);

        return handle;
    }

    /// <summary>
    /// The subclass hook runs first, while the slot still holds the object, then the slot is marked
    /// unregistered and its handle freed; the linear search and shift keep the packed list in order
    /// at O(Count) cost.
    /// </summary>
    public static void Unregister(int handle)
    {
        CheckInitialized();

        // We remove the object from graphics pipeline data.
        _Instance.OnUnregister(handle);

        _items[handle].OnUnregistered();
        _freeHandles[_freeHandleCount++] = handle;

        int foundAtIndex = -1;
        for (int i = 0; i < _itemCount; ++i)
        {
            if (_itemHandles[i] == handle)
            {
                foundAtIndex = i;
                break;
            }
        }

        _itemCount--;
        // Every later entry moves down one, so registration order is kept: handles [0,2,1] with 2
        // removed become [0,1].
        for (int i = foundAtIndex; i < _itemCount; ++i)
        {
            _itemHandles[i] = _itemHandles[i + 1];
        }
    }
    
    /// <summary>
    /// The old value is copied out before it is overwritten so OnModify can compare previous and
    /// new state for the same handle.
    /// </summary>
    public static void Modify(int handle, in TGraphicsObject item)
    {
        CheckInitialized();

        TGraphicsObject previousItem = _items[handle];
        _items[handle] = item;
        _Instance.OnModify(handle, ref previousItem);
    }

    /// <summary>
    /// Takes only the new matrix of item into the slot, then lets the subclass push it.
    /// </summary>
    public static void Transform(int handle, in TGraphicsObject item)
    {
        CheckInitialized();
        _items[handle].LocalToWorldMatrix = item.LocalToWorldMatrix;
        _Instance.OnTransform(handle);
    }

    /// <summary>
    /// Rebuilds only the subclass's data for one handle; the stored object and its handle stay
    /// unchanged.
    /// </summary>
    public static void Refresh(int handle)
    {
        CheckInitialized();
        _Instance.OnUnregister(handle);
        _Instance.OnRegister(handle);
    }

    /// <summary>
    /// Every object is removed from subclass data before Recreate rebuilds it at the current
    /// capacity, then added back in packed-list order.
    /// </summary>
    public static void Refresh()
    {
        CheckInitialized();
        int itemCount = Count;

        for (int i = 0; i < itemCount; ++i)
        {
            _Instance.OnUnregister(GetHandle(i));
        }

        Recreate();

        for (int i = 0; i < itemCount; ++i)
        {
            _Instance.OnRegister(GetHandle(i));
        }
    }

    /// <summary>
    /// Every public entry point calls this, so the first use of any static member constructs the
    /// TManager through its new() constraint.
    /// </summary>
    protected static void CheckInitialized()
    {
        if (_Instance == null)
            _Instance = new TManager();
    }

    #endregion

    #region Constructor and Init

    protected GraphicsObjectManager()
    {
        int size = _DefaultSize;

        // Set before OnCreate so hooks that reach static members find this instance instead of
        // building another; OnCreate runs inside the base constructor, before the subclass
        // constructor body.
        _Instance = this as TManager;

        // Graphics objects.
        _items = new TGraphicsObject[size];
        _itemHandles = new int[size];
        _itemCount = 0;
        for (int i = 0; i < size; ++i)
            _items[i].OnUnregistered();

        _freeHandles = new int[size];
        // For size 2 the stack is [1,0], so pops hand out handles in ascending order.
        for (int i = 0; i < size; ++i)
            _freeHandles[i] = size - i - 1;
        _freeHandleCount = size;

        OnCreate(size);
    }

    ~GraphicsObjectManager()
    {
        OnDestroy();

        // Graphics objects.
        _Instance = null;
        _items = null;
        _itemHandles = null;
        _itemCount = 0;
        _freeHandles = null;
        _freeHandleCount = 0;
    }

    #endregion

    protected static void Recreate()
    {
        // Capacity is kept, so subclass containers are rebuilt at the size of _items without
        // touching stored objects.
        int capacity = _items.Length;

        _Instance.OnDestroy();
        _Instance.OnCreate(capacity);
    }

    private static void Resize()
    {
        int previousCapacity = _items.Length;
        int newCapacity = previousCapacity * 2;

        // Graphics objects.
        {
            {
                TGraphicsObject[] items = new TGraphicsObject[newCapacity];
                for (int i = 0; i < previousCapacity; ++i)
                    items[i] = _items[i];

                _items = items;
            }
         
            for (int i = previousCapacity; i < newCapacity; ++i)
                _items[i].OnUnregistered();

            {
                int[] itemHandles = new int[newCapacity];
                unsafe
                {
                    fixed (void* itemHandlesPtr = &itemHandles[0])
                    fixed (void* _itemHandlesPtr = &_itemHandles[0])
                    {
                        // Only the first _itemCount entries are live, so only they are copied.
                        Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemCpy(itemHandlesPtr, _itemHandlesPtr, _itemCount * Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<int>());
                    }
                }
                _itemHandles = itemHandles;
            }

            {
                // Resize runs only when every existing handle is taken, so the free handles are
                // exactly the new range: going from 2 to 4 the stack becomes [3,2] and pops 2,
                // then 3.
                _freeHandles = new int[newCapacity];
                for (int i = 0; i < previousCapacity; ++i)
                    _freeHandles[i] = newCapacity - i - 1;
                _freeHandleCount = previousCapacity;
            }
        }

        _Instance.OnResize(newCapacity);
    }
}

}

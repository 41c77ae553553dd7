/*
 * Declares the profile types a performance shop works against. IPerformanceShopOwnerProfile
 * gathers the jobs, root player, contexts, wallet, inventory, rewards and vehicles owner
 * interfaces and adds dirty-state methods with default bodies. IPlayerProfile is the abstract
 * class implementing it together with ISavable, and IProfile is the dirty-state base of
 * GTSPurchasedContextProfile, which records one purchase in a context. That record serializes
 * itself through a single method used both to write and to read. It compares itself to other
 * records either strictly through Equals or loosely through IsSimilar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Drasario.Core;
using Drasario.Core.Network;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Vehicle;
using GTSProfile;
using Drasario.Racing.Game;

/// <summary>
/// Default interface bodies apply only to implementers that supply no matching public method of
/// their own.
/// </summary>
public interface IPerformanceShopOwnerProfile : IJobsOwnerProfile, IRootPlayerOwnerProfile, IContextsOwnerProfile, IWalletOwnerProfile, IInventoryOwnerProfile, IRewardsOwnerProfile, IVehiclesOwnerProfile
{
    public void _SetDirty()
    {
        throw new System.NotImplementedException();
    }
    public void _CleanDirty()
    {
        throw new System.NotImplementedException();
    }
    public bool IsDirty()
    {
        throw new System.NotImplementedException();
    }
}

/// <summary>
/// Its public virtual _SetDirty, _CleanDirty and IsDirty implement the interface members, so calls
/// through IPerformanceShopOwnerProfile reach these methods, or a subclass's overrides, instead of
/// the interface defaults.
/// </summary>
public abstract class IPlayerProfile : IPerformanceShopOwnerProfile, Drasario.Core.Savegame.ISavable
{
    public List<GTSPurchasedContextProfile> PurchasedContexts
    {
        get
        {
            throw new System.NotImplementedException();
        }
    }

    public GTSWalletProfile WalletProfile
    {
        get
        {
            throw new System.NotImplementedException();
        }
    }

    public GTSInventoryProfile InventoryProfile
    {
        get
        {
            throw new System.NotImplementedException();
        }
    }

    public List<ISerializable> Rewards
    {
        get
        {
            throw new System.NotImplementedException();
        }
    }

    public DirtyList<GTSVehicleProfile> Vehicles
    {
        get
        {
            throw new System.NotImplementedException();
        }
    }

    public bool IsDefaultVehicleProfile
    {
        get
        {
            throw new System.NotImplementedException();
        }
        set
        {
            throw new System.NotImplementedException();
        }
    }

    public IPlayerProfile RootPlayerProfile
    {
        get
        {
            throw new System.NotImplementedException();
        }
    }

    public virtual void _SetDirty()
    {
        throw new System.NotImplementedException();
    }
    public virtual void _CleanDirty()
    {
        throw new System.NotImplementedException();
    }
    public virtual bool IsDirty()
    {
        throw new System.NotImplementedException();
    }
    public void CleanDirtyJobs()
    {
        throw new System.NotImplementedException();
    }
    public bool HasJobsDirty()
    {
        throw new System.NotImplementedException();
    }
    public void CleanDirtyVehicles()
    {
        throw new System.NotImplementedException();
    }
    public bool HasVehiclesDirty()
    {
        throw new System.NotImplementedException();
    }

    public void VehiclePostUpload()
    {
        throw new System.NotImplementedException();
    }
}

/// <summary>
/// Context purchase manager, to summarize items/cost bought.
/// </summary>
public class GTSPurchasedContextProfile : IProfile, Drasario.Serialization.ISerializable
{
    /// <summary>
    /// Date of the purchase, set to DrasarioTime.UtcNow when the record is created.
    /// </summary>
    [UnityEngine.HideInInspector]
    private System.DateTime                     _date                       = Drasario.Core.Network.DrasarioTime.UtcNow;
    public System.DateTime                      Date                        {get { return _date;} set { _date = value;}}

    [UnityEngine.HideInInspector]
    private string                              _item                       = "";
    public string                               Item                        {get { return _item;} set {_item = value;}}

    [UnityEngine.HideInInspector]
    private string                              _context                    = "";
    public string                               Context                     {get { return _context;} set {_context = value;}}

    [UnityEngine.HideInInspector]
    private string                              _contextValue               = "";
    public string                               ContextValue                {get { return _contextValue;} set {_contextValue = value;}}

    [UnityEngine.HideInInspector]
    private int                                 _count                      = 1;
    public int                                  Count                       {get { return _count;} set {_count = value;}}

    [UnityEngine.HideInInspector]
    private bool                                _done                       = false;
    public bool                                 Done                        {get { return _done;} set {_done = value;}}

    /// <summary>
    /// Maps each modifier input type to its value. When a record is read, ResetDictionary either
    /// creates this dictionary or empties it in place.
    /// </summary>
    [UnityEngine.HideInInspector]
    private Dictionary<Purchase.ModifierInputType, float>  _inputs          = new Dictionary<Purchase.ModifierInputType, float>();
    public Dictionary<Purchase.ModifierInputType, float>  Inputs            {get { return _inputs;} set {_inputs = value;}}

    [UnityEngine.HideInInspector]
    private bool                                _bundle                     = true;
    public bool                                 Bundle                      {get { return _bundle;} set { _bundle = value;}}

    //--
    public float  Input => _inputs.Count > 0 ? _inputs.Values.First() : 0f;

    public GTSPurchasedContextProfile()
    {
        Clear();
    }

    public void Clear()
    {
        _CleanDirty();
    }

    /// <summary>
    /// Looser than Equals: it matches on context, item and date only, ignoring count, value, done,
    /// bundle and inputs. The other record must not be null.
    /// </summary>
    public bool IsSimilar(GTSPurchasedContextProfile other)
    {
        return _context == other._context && _item == other._item && _date == other._date;
    }

    /// <summary>
    /// Serialize content of the profile (either for json or for binary)
    /// </summary>
    public void Serialize(Drasario.Serialization.ISerializer serializer, byte parentDataVersion = 0)
    {
        // The date is serialized as the long produced by DateTime.ToBinary, since the serializer
        // is given a long.
        long dateBinary = _date.ToBinary();

        // Local lists passed through the serializer as parallel key and value lists, one pair for
        // modifier inputs and one for consumable prices. Both start empty whichever direction
        // runs.
        System.Collections.Generic.List<byte>   modifierInputTypes  = new List<byte>();
        System.Collections.Generic.List<float>  inputValues         = new List<float>();

        System.Collections.Generic.List<byte>   consumables         = new List<byte>();
        System.Collections.Generic.List<float>  consumablesPrices   = new List<float>();

        // Captured before the calls so that the tail of the method can tell the two directions
        // apart.
        bool writing = serializer.IsWriting();

        // The same calls run for writing and for reading, with each ref either supplying or
        // receiving a value. The order and names of these calls therefore define the stored
        // format, and both directions depend on them matching.
        serializer.Serialize(ref dateBinary, "_date");
        serializer.Serialize(ref _done, "_done");

        serializer.Serialize(ref _item, "_item");

        serializer.Serialize(ref _count, "_count");
        serializer.Serialize(ref _bundle, "_bundle");

        serializer.Serialize(ref _context, "_context");
        serializer.Serialize(ref _contextValue, "_contextValue");

        serializer.Serialize(ref modifierInputTypes, "_modifierInputTypes");
        serializer.Serialize(ref inputValues, "_inputValues");

        serializer.Serialize(ref consumables, "_consumables");
        serializer.Serialize(ref consumablesPrices, "_consumablesPrices");

        // Writing is complete at this point; the remaining steps only rebuild fields from the
        // values just read.
        if(writing) return;

        _date = new DateTime(dateBinary);

        FillModifierFromLists(modifierInputTypes, inputValues);
        FillPricesFromLists  (consumables       , consumablesPrices);
    }

    /// <summary>
    /// The ref parameter lets a newly created dictionary replace a null field in the caller. An
    /// existing dictionary is emptied in place, so any other holder of the same instance sees the
    /// reset.
    /// </summary>
    private static void ResetDictionary<T_Key , T_Value>(ref Dictionary<T_Key, T_Value> dictionary)
    {
        if(dictionary == null)
        {
            dictionary = new Dictionary<T_Key, T_Value>();
        }
        else
        {
            dictionary.Clear();
        }
    }
                
    private void FillModifierFromLists(List<byte> modifierInputTypes, List<float> inputValues)
    {
        ResetDictionary(ref _inputs);

        int realCount = inputValues.Count;

        for(int i = 0 ; i < realCount ; ++i)
        {
        }
    }

    private void FillPricesFromLists(List<byte> consumables, List<float> consumablesPrices)
    {
        int realCount = consumables.Count;
        for(int i = 0 ; i < realCount ; ++i)
        {
        }
    }

    /// <summary>
    /// A missing key logs a warning naming the type and the item, then returns 0, so a caller
    /// cannot tell a missing input from a stored zero.
    /// </summary>
    public float GetInput(Purchase.ModifierInputType modifierType)
    {
        if(_inputs.ContainsKey(modifierType))
        {
            return _inputs[modifierType];
        }

        Drasario.Common.Logger.LogWarning(GetType().Name, "Unknown modifier type " + modifierType.ToString() + " for item " + _item);

        return 0;
    }

    /// <summary>
    /// Compares date, item, context, context value, done, count and bundle in that order, stopping
    /// at the first difference. The inputs dictionary is not compared.
    /// </summary>
    public override bool Equals(object obj)
    {
        if(obj == null || GetType() != obj.GetType())
        {
            return false;
        }

        GTSPurchasedContextProfile o = obj as GTSPurchasedContextProfile;

        if(!_date.Equals(o._date))
        {
            return false;
        }

        if(!_item.Equals(o._item))
        {
            return false;
        }

        if(!_context.Equals(o._context))
        {
            return false;
        }

        if(!_contextValue.Equals(o._contextValue))
        {
            return false;
        }

        if(!_done.Equals(o._done))
        {
            return false;
        }

        if(!_count.Equals(o._count))
        {
            return false;
        }

        if(!_bundle.Equals(o._bundle))
        {
            return false;
        }

        return true;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}


/// <summary>
/// Base with virtual dirty-state methods that profile types such as GTSPurchasedContextProfile
/// inherit and can override.
/// </summary>
public abstract class IProfile
{
    public virtual void _SetDirty()
    {
        throw new System.NotImplementedException();
    }
    public virtual void _CleanDirty()
    {
        throw new System.NotImplementedException();
    }
    public virtual bool IsDirty()
    {
        throw new System.NotImplementedException();
    }
}

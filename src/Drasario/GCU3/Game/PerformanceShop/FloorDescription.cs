#region Namespace

using Drasario.Core;
using Drasario.Serialization;
using Drasario.Core.FileSystem;
using UnityEngine;
using System;
using Drasario.Core.Purchase;

#endregion

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Class that contains all the floor purchasable properties
    /// </summary>
    [Serializable]
    public class FloorDescription : IPurchasable, IUnique
    {
        #region Implementation of properties

        public UniqueId UniqueId { get { return _uniqueID; } set { _uniqueID = value; } }
        /// <summary>
        /// The name of the floor. Only used in tool, not in game.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; } }

        /// <summary>
        /// The material of the floor.
        /// </summary>
        public int MaterialKey { get { return _materialKey; } set { _materialKey = value; } }

        /// <summary>
        /// The UV offset of the floor.
        /// </summary>
        public Vector2 UVOffset { get { return _uvOffset; } set { _uvOffset = value; } }

        /// <summary>
        /// The clamp ramp applied to the reflection data of the environment
        /// </summary>
        public Vector2 ReflectionRamp { get { return _reflectionRamp; } set { _reflectionRamp = value; } }

        /// <summary>
        /// The blur applied to the reflection data of the environment
        /// </summary>
        public float ReflectionBlur { get { return _reflectionBlur; } set { _reflectionBlur = value; } }

        /// <summary>
        /// The fresnel power of the floor
        /// </summary>
        public float FresnelPow { get { return _fresnelPow; } set { _fresnelPow = value; } }
        #endregion

        
        #region Members

        /// <summary>
        /// Unique ID of the floor.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [DtdSerializeField]
        private UniqueId _uniqueID = UniqueId.Invalid;
        /// <summary>
        /// The name of the floor. Only used in tool, not in game.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [DtdSerializeField]
        private string _name = "";

        /// <summary>
        /// The material of the floor.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [DtdSerializeField]
        private int _materialKey = int.MaxValue;

        /// <summary>
        /// The UV offset of the floor.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [DtdSerializeField]
        private Vector2 _uvOffset = Vector2.zero;

        /// <summary>
        /// The clamp ramp applied to the reflection data of the environment
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [DtdSerializeField]
        private Vector2 _reflectionRamp = Vector2.zero;

        /// <summary>
        /// The blur applied to the reflection data of the environment
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [DtdSerializeField]
        private float _reflectionBlur = 0;
        
        /// <summary>
        /// The fresnel power of the floor
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [DtdSerializeField]
        private float _fresnelPow = 0;
        #endregion
        /// <summary>
        /// Only the id is set here. The other fields keep their defaults, for example MaterialKey
        /// stays int.MaxValue until it is assigned.
        /// </summary>
        public FloorDescription(UniqueId uniqueID)
        {
            UniqueId = uniqueID;
        }

        public FloorDescription() //only serialization
        {
        }

        #region Adapted API

        public override bool Equals(object obj)
        {
            // An exact type match is required, so a derived type never equals a base
            // FloorDescription even with the same fields.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            FloorDescription otherFloorDesc = obj as FloorDescription;

            // Every stored field must match, not just UniqueId. Two entries with the same id but a
            // different name or material count as different floors. Name.Equals throws if either
            // name is null.
            if (!UniqueId.Equals(otherFloorDesc.UniqueId) ||
                !Name.Equals(otherFloorDesc.Name) || 
                !MaterialKey.Equals(otherFloorDesc.MaterialKey) || 
                !UVOffset.Equals(otherFloorDesc.UVOffset) || 
                !ReflectionRamp.Equals(otherFloorDesc.ReflectionRamp) ||
                !ReflectionBlur.Equals(otherFloorDesc.ReflectionBlur) ||
                !FresnelPow.Equals(otherFloorDesc.FresnelPow))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// This keeps the default reference hash while Equals compares field values. Two equal
        /// floors can then hash differently and are not found as one key in a dictionary or set.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion

        #region IPurchasable implementation

        /// <summary> 
        /// Retrieves the item's id.
        /// </summary>
        /// <returns> String representation of the id. </returns>
        public string GetItemId()
        {
            // This string id is the key used for every purchase catalog lookup below. A floor
            // whose UniqueId was never set is looked up under the string of UniqueId.Invalid.
            return _uniqueID.ToString();
        }

        /// <summary> 
        /// Retrieves the item's name.
        /// </summary>
        /// <returns> String representation of the name. </returns>
        public string GetName()
        {
            // Callers get their own copy of the name string.
            return string.Copy(_name);
        }

        /// <summary> 
        /// Retrieves the item's purchase type.
        /// </summary>
        /// <returns> PurchaseType enum value. </returns>
        public PurchaseType GetPurchasableType()
        {
            // Floors are reported to the purchase system as the Color purchase type.
            return PurchaseType.Color;
        }

        /// <summary>
        /// If the item is instant reward, returns the granted xp
        /// </summary>
        /// <returns> The granted xp, 0 if there is none. </returns>
        public uint GetGrantedXP()
        {
            // Outside play mode, or with no database manager, this returns 0 without logging. This
            // lets tools call it safely.
            if (Application.isPlaying && BaseSceneSingleton<DatabaseManager>.HasInstance)
            {
                if (BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<Purchase.PurchaseCatalog>() != null)
                {
                    // Determine reward for XP
                    Reward rewardXP = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<Purchase.PurchaseCatalog>().GetDescription().GetReward(GetItemId(), Purchase.Consumable.XP);
                    if (rewardXP == null)
                    {
                        return 0;
                    }
                    else
                    {
                        // The reward value is cast to uint without a range check.
                        return (uint)rewardXP.Value;
                    }
                }
                else
                {
                    // A missing catalog is logged, then execution falls through to the default of
                    // 0.
                    Drasario.Common.Logger.LogError( this.GetType().Name,"Purchase catalog is null!");
                }
            }
            return 0;
        }

        /// <summary>
        /// Whether or not dealer is in instant reward mode
        /// </summary>
        /// <returns> True if the item is instant reward. </returns>
        public virtual bool IsInstantRewards()
        {
            // Without a running database, the item is treated as not instant reward.
            if (Application.isPlaying && BaseSceneSingleton<DatabaseManager>.HasInstance)
            {
                if (BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<Purchase.PurchaseCatalog>() != null)
                {
                    return BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<Purchase.PurchaseCatalog>().GetDescription().IsInstantRewards(GetItemId());
                }
                else
                {
                    Drasario.Common.Logger.LogError( this.GetType().Name,"Purchase catalog is null!");
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the object's "ConsumableState" to know if it can be purchased with what.
        /// </summary>
        /// <returns>ConsumableState: WithCash (included in CashPack), InGame (Money, XP), or Both (Lucky dice)</returns>
        public ConsumableState GetConsumableState()
        {
            if (Application.isPlaying && BaseSceneSingleton<DatabaseManager>.HasInstance)
            {
                if (BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<Purchase.PurchaseCatalog>() != null)
                {
                    return BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<Purchase.PurchaseCatalog>().GetDescription().GetConsumableState(GetItemId());
                }
                else
                {
                    Drasario.Common.Logger.LogError(this.GetType().Name, "Purchase catalog is null!");
                }
            }
            // When the catalog cannot be reached, the fallback is WithCash, not InGame.
            return ConsumableState.WithCash;
        }

        /// <summary>
        /// Returns the inventory place.
        /// </summary>
        /// <returns>Inventory Place</returns>
        public bool PlaceInInventory()
        {
            if (Application.isPlaying && BaseSceneSingleton<DatabaseManager>.HasInstance)
            {
                if (BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<Purchase.PurchaseCatalog>() != null)
                {
                    return BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<Purchase.PurchaseCatalog>().GetDescription().PlaceInInventory(GetItemId());
                }
                else
                {
                    Drasario.Common.Logger.LogError(this.GetType().Name, "Purchase catalog is null!");
                }
            }

            // When the catalog cannot be reached, the item is not placed in inventory.
            return false;
        }
        #endregion

    }
}

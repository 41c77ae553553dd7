/*
 * Models one vehicle part as a node in a tree, with sub-parts keyed by slot id. Each node holds
 * its catalog type, its chosen part description, its save data and optional graphics. The root
 * constructor builds the whole tree from save data and then applies that data down through the
 * tree. Afterwards, description, visibility, merge, reference and graphics calls recurse from a
 * node into all its sub-parts. A node whose description changes is marked stale. UpdateRefs and
 * UpdateGraphics act only on stale nodes, and a successful graphics update marks the node current
 * again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
public class VehicleActorPart : IDeletable
{
    #region Fields and properties

    private VehiclePartSaveData _partSaveData;
    /// <summary>
    /// Starts true, so a node does no graphics work until SetDescription gives it a new
    /// description.
    /// </summary>
    private bool                _upToDate           = true;
    private bool                _isVisible          = true;
    /// <summary>
    /// Graphics show only while the part is visible and not merged; see RefreshGraphicsVisibility.
    /// </summary>
    private bool                _isMerged;

    private VehiclePart         _vehiclePart;
    private VehiclePartTypeDescription _partType;
    private VehiclePartTypeSubPartSlot _partTypeSubPartSlot;

    private VehicleActorPart              _parentActorPart;
    private VehicleActorPartGraphics      _partGraphics;
    private Dictionary<UniqueId, VehicleActorPart> _subPartsBySlot;

    public bool IsVisible { get => _isVisible; set => _isVisible = value; }
    
    public VehiclePartSaveData PartSaveData =>  _partSaveData;

    public  VehiclePart        VehiclePart        => _vehiclePart;
    public  VehiclePartTypeDescription PartType          => _partType;
    public  VehiclePartTypeSubPartSlot PartTypeSubPartSlot => _partTypeSubPartSlot;

    public  VehicleActorPart              ParentActorPart    => _parentActorPart;
    public  VehicleActorPartGraphics      PartGraphics       => _partGraphics;
    public  Dictionary<UniqueId, VehicleActorPart> SubPartsBySlot     => _subPartsBySlot;
 
    private Action<ResourceEvent, VehicleActorPart> _resourcesUpdatedEvent;

    #endregion

    public event Action<ResourceEvent, VehicleActorPart> ResourcesUpdated
    {
        add    => _resourcesUpdatedEvent += value;
        remove => _resourcesUpdatedEvent -= value;
    }
    #region Constructor and destructor
    /// <summary>
    /// parentPart is null for a root part and set for a sub-part. For a root,
    /// partSaveData.TypeUniqueID is a part type id; for a sub-part it is the id of a slot on the
    /// parent's type.
    /// </summary>
    public VehicleActorPart(VehicleModel vehicleModelDescription, VehiclePartSaveData partSaveData, VehicleActorPart parentPart = null)
    {
        var vehiclePartTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
        _parentActorPart = parentPart;
        if(_parentActorPart == null)
        {
            //The part is not a sub part, so we have to get its type from the catalog
            if(vehiclePartTypeCatalog.Data.HasDescription(partSaveData.TypeUniqueID))
            {
                // If the catalog lacks the type, _partType stays null. The node then gets no
                // graphics and no sub-parts, but save data is still applied.
                _partType = vehiclePartTypeCatalog.Data.GetDescription(partSaveData.TypeUniqueID);
            }

            _partTypeSubPartSlot = null;
        }
        else
        {
            //The part is a sub part so we have to link it to the slot of its parent
            _partTypeSubPartSlot = _parentActorPart.PartType.EligibleSubParts.Slots.Find(slot => slot.UniqueId == partSaveData.TypeUniqueID);
            if(_partTypeSubPartSlot != null)
            {
                _partType = _partTypeSubPartSlot.LinkedType;
            }
            else
            {
                // Returning here leaves the node without graphics or sub-parts, and _partSaveData
                // stays unset.
                Debug.LogError($"[{nameof(VehicleActorPart)}] The part {partSaveData.CurrentPartUniqueID}, sub part of {_parentActorPart.VehiclePart.Name} corresponds to a slot that does not seem to exist in the catalog ! Saved slot UID : {PartSaveData.TypeUniqueID}. Loaded vehicle model : {vehicleModelDescription.Name}");
                return;
            }
        }

        if(_partType != null && _partType.HasGraphics)
        {
            _partGraphics = new VehicleActorPartGraphics(this);
        }
        
        // Sub-parts must exist before ApplySaveData, because ApplySubPartsData applies save data
        // only to children already in _subPartsBySlot.
        CreateSubActorParts(vehicleModelDescription, partSaveData);

        // Only the root applies save data here; sub-parts receive theirs when the root's
        // ApplySaveData recurses into them.
        if(_parentActorPart == null)
        {
            ApplySaveData(vehicleModelDescription, partSaveData);
        }
    }

    public void Delete()
    {
        _partSaveData      = null;
        _vehiclePart       = null;
        _partType          = null;
        _partTypeSubPartSlot = null;
        _parentActorPart   = null;

        if(_partGraphics != null)
        {
            _partGraphics.Delete();
            _partGraphics = null;
        }

        if(_subPartsBySlot != null)
        {
            // Sub-parts are deleted first, and the dictionary is then cleared, so the whole
            // subtree is torn down.
            foreach(var slot in _subPartsBySlot)
            {
                slot.Value.Delete();
            }

            _subPartsBySlot.Clear();
            _subPartsBySlot = null;
        }

        // Dropping the delegate detaches every ResourcesUpdated subscriber.
        _resourcesUpdatedEvent = null;
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Chooses a description for this node from saveData, stores it through SetDescription and then
    /// recurses into sub-parts. The order matters: a sub-part looks up its own description under
    /// the parent's VehiclePart, so the parent's description must be set before the children run.
    /// </summary>
    public void ApplySaveData(VehicleModel vehicleModel, VehiclePartSaveData saveData)
    {
        _partSaveData = saveData;

        VehiclePart newVehiclePart = null;

        if(_parentActorPart == null)
        {
            newVehiclePart = vehicleModel.GetPartDescription(saveData.TypeUniqueID, PartSaveData.CurrentPartUniqueID);
            
            if(newVehiclePart == null)
            {
                Debug.LogError($"[{nameof(VehicleActorPart)}] The part {PartSaveData.CurrentPartUniqueID} was not found in the catalog ! Saved type : {saveData.TypeUniqueID}. Loaded vehicle model : {vehicleModel.Name}");
                Debug.Log($"[{nameof(VehicleActorPart)}] Trying to default that part as model specifies.");
                // A missing root part falls back to a random default for its type rather than
                // staying empty.
                newVehiclePart = vehicleModel.GetRandomDefaultPart(saveData.TypeUniqueID);
            }
        }
        else
        {
            // A saved id equal to int.MaxValue skips the lookup and goes straight to the random
            // default for this slot.
            if(PartSaveData.CurrentPartUniqueID != int.MaxValue)
            {
                newVehiclePart = vehicleModel.FindSubPartDescription(_parentActorPart.VehiclePart, PartSaveData.CurrentPartUniqueID);
            }

            if(newVehiclePart == null)
            {
                newVehiclePart = vehicleModel.GetRandomDefaultSubPart(_parentActorPart.VehiclePart, PartTypeSubPartSlot.UniqueId);
            }
        }
        
        SetDescription(newVehiclePart, true);
        ApplySubPartsData(vehicleModel);
    }

    /// <summary>
    /// Picks, from a flat list of descriptions, the first one whose type matches this node and, for
    /// a sub-part, whose slot matches too. It then recurses into sub-parts with the same list. If
    /// PartType is null, nothing matches.
    /// </summary>
    public void SetDescriptions(VehicleModel vehicleModel, List<VehiclePart> descriptions, bool applyToSave)
    {
        VehiclePart vehiclePart = descriptions.Find(
            desc =>
                PartType != null && desc.PartTypeId == PartType.UniqueId && (PartTypeSubPartSlot == null || desc.SubPartSlotId == PartTypeSubPartSlot.UniqueId));

        // Check the part if it has the right parent attached. Otherwise, create a new description matching the parent part
        if(_parentActorPart != null && (VehiclePart == null || VehiclePart.PartCollection.ParentPart != _parentActorPart.VehiclePart))
        {
            if(vehiclePart == null)
            {
                vehiclePart = vehicleModel.GetRandomDefaultSubPart(_parentActorPart.VehiclePart, PartTypeSubPartSlot.UniqueId);
            }
        }
        else if(vehiclePart == null)
        {
            vehiclePart = VehiclePart;
        }

        SetDescription(vehiclePart, applyToSave);

        if(SubPartsBySlot != null)
        {
            foreach(var slot in SubPartsBySlot)
            {
                slot.Value.SetDescriptions(vehicleModel, descriptions, applyToSave);
            }
        }
    }

    /// <summary>
    /// The node's graphics refresh only when its own flag changes. Sub-parts are always visited, so
    /// a child whose flag differs from the parent's is brought into line.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if(_isVisible != visible)
        {
            _isVisible = visible;
            RefreshGraphicsVisibility();
        }
        
        if(_subPartsBySlot != null)
        {
            // ReSharper disable once UseDeconstruction
            foreach(var slot in _subPartsBySlot)
            {
                slot.Value.SetVisible(visible);
            }
        }
    }

    public void SetMerged(bool merged)
    {
        if(_isMerged != merged)
        {
            _isMerged = merged;
            RefreshGraphicsVisibility();
        }

        if(_subPartsBySlot != null)
        {
            // ReSharper disable once UseDeconstruction
            foreach(var slot in _subPartsBySlot)
            {
                slot.Value.SetMerged(merged);
            }
        }
    }

    public void RemoveNullGraphics()
    {
        if(_partGraphics != null)
        {
            _partGraphics.RemoveNullGraphics();
        }

        if(_subPartsBySlot != null)
        {
            // ReSharper disable once UseDeconstruction
            foreach(var slot in _subPartsBySlot)
            {
                slot.Value.RemoveNullGraphics();
            }
        }
    }

    /// <summary>
    /// Sub-parts are awaited one after another, not in parallel. The result is true if any stale
    /// node in the subtree reported a change.
    /// </summary>
    public async Task<bool> UpdateRefs(VehicleActorPartsResourcesHandler partsResourcesHandler)
    {
        bool modified = false;

        if(_partGraphics != null && !_upToDate)
        {
            // First, look up all used Assets related to this VehiclePart
            modified = await _partGraphics.UpdateRefs(VehiclePart, partsResourcesHandler);
        }

        if(_subPartsBySlot != null)
        {
            // ReSharper disable once UseDeconstruction
            foreach(var slot in _subPartsBySlot)
            {
                modified |= await slot.Value.UpdateRefs(partsResourcesHandler);
            }
        }

        return modified;
    }

    /// <summary>
    /// Subscribers receive PreUpdate before the graphics rebuild and PostUpdate after the
    /// visibility refresh. A node stays stale if its graphics update returns false, so a later call
    /// retries it.
    /// </summary>
    public void UpdateGraphics(Transform parentTransform, PartGraphicsUpdateCoroutineContext context)
    {
        if(_partGraphics != null && !_upToDate)
        {
            FireEvent(ResourceEvent.PreUpdate);

            _upToDate = _partGraphics.UpdateGraphics(parentTransform, context);

            RefreshGraphicsVisibility();

            FireEvent(ResourceEvent.PostUpdate);
        }
        
        if(_subPartsBySlot != null)
        {
            // ReSharper disable once UseDeconstruction
            foreach(var slot in _subPartsBySlot)
            {
                slot.Value.UpdateGraphics(parentTransform, context);
            }
        }
    }
    
    /// <summary>
    /// Appends LODs depth-first, parent before children, into the caller's list.
    /// </summary>
    public void RetrievePartLODs(int lodIndex, ref List<VehicleActorPartLOD> partLods)
    {
        if(_partGraphics != null)
        {
            _partGraphics.RetrievePartLODs(lodIndex, ref partLods);


        }

        if(_subPartsBySlot != null)
        {
            // ReSharper disable once UseDeconstruction
            foreach(var slot in _subPartsBySlot)
            {
                slot.Value.RetrievePartLODs(lodIndex, ref partLods);
            }
        }
    }
    
    public void RetrievePartAnimations(ref List<VehicleActorPartAnimation> partAnimations)
    {
        if(_partGraphics != null)
        {
            _partGraphics.RetrievePartAnimations(ref partAnimations);
        }

        if(_subPartsBySlot != null)
        {
            // ReSharper disable once UseDeconstruction
            foreach(var slot in _subPartsBySlot)
            {
                slot.Value.RetrievePartAnimations(ref partAnimations);
            }
        }
    }

    /// <summary>
    /// Walks up the parent chain of the given part. Example: with root A, child B and grandchild C,
    /// A.IsAncestorOf(C) checks C's parent B, then recurses on B, whose parent is A, so it returns
    /// true. A part is not its own ancestor, and a root argument returns false.
    /// </summary>
    public bool IsAncestorOf(VehicleActorPart VehicleActorPart)
    {
        if(VehicleActorPart.ParentActorPart == this)
        {
            return true;
        }
        
        if (VehicleActorPart.ParentActorPart != null)
        {
            return IsAncestorOf(VehicleActorPart.ParentActorPart);
        }

        return false;
    }

    #endregion

    #region Private methods

    private void CreateSubActorParts(VehicleModel vehicleModel, VehiclePartSaveData partSaveData)
    {
        if(PartType != null && PartType.HasEligibleSubParts)
        {
            // Only slots whose status is FullDescription get an actor part; other slots are
            // skipped.
            List<VehiclePartTypeSubPartSlot> subParts = PartType.EligibleSubParts.Slots.FindAll(slot => slot.SlotStatus == SubPartSlotStatus.FullDescription);

            int subPartsCount = subParts.Count;

            if(subPartsCount > 0)
            {
                _subPartsBySlot = new Dictionary<UniqueId, VehicleActorPart>();

                for(int i = 0; i < subPartsCount; ++i)
                {
                    VehiclePartTypeSubPartSlot subSlot = subParts[i];

                    VehiclePartSaveData subPartSaveData = partSaveData.SubPartsData.Find(typedPart => typedPart.TypeUniqueID == subSlot.UniqueId);

                    // Missing sub-part save data is created and added to the parent's list.
                    // ApplySubPartsData then finds an entry for every slot, and saving keeps every
                    // slot. Two slots sharing an id would make Add throw.
                    if(subPartSaveData == null)
                    {
                        subPartSaveData = new VehiclePartSaveData(subSlot.UniqueId);
                        partSaveData.SubPartsData.Add(subPartSaveData);
                    }
                    
                    VehicleActorPart subActorPart = new VehicleActorPart(vehicleModel, subPartSaveData, this);
                    _subPartsBySlot.Add(subSlot.UniqueId, subActorPart);
                }
            }
        }
    }

    private void FireEvent(ResourceEvent resourceEvent)
    {
        _resourcesUpdatedEvent?.Invoke(resourceEvent, this);
    }
    
    /// <summary>
    /// Only a changed description marks the node stale. With applyToSave, the save data records the
    /// description's id, or UniqueId.Invalid when the description is null.
    /// </summary>
    private void SetDescription(VehiclePart vehiclePart, bool applyToSave)
    {
        if(_vehiclePart != vehiclePart)
        {
            _vehiclePart = vehiclePart;
            _upToDate = false;
        }

        if(applyToSave)
        {
            _partSaveData.CurrentPartUniqueID = _vehiclePart != null ? _vehiclePart.UniqueId : UniqueId.Invalid;
        }
    }

    private void RefreshGraphicsVisibility()
    {
        if(_partGraphics != null)
        {
            _partGraphics.SetVisible(_isVisible && !_isMerged);
        }
    }

    private void ApplySubPartsData(VehicleModel vehicleModelDescription)
    {
        if(SubPartsBySlot != null)
        {
            // ReSharper disable once UseDeconstruction
            foreach(var subPart in SubPartsBySlot)
            {
                subPart.Value.ApplySaveData(vehicleModelDescription, PartSaveData.SubPartsData.Find(partSaveData => partSaveData.TypeUniqueID == subPart.Key));
            }
        }
    }

    #endregion
    
    public enum ResourceEvent
    {
        PreUpdate,
        PostUpdate
    }
}
}

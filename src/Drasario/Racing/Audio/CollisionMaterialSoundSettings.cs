/*
 * A ScriptableObject holding a list of material sounds, which can be read in two ways.
 * GetGroundMaterial does a linear search by GUID and falls back to the shared NO_MATERIALSOUND.
 * PopulateMaterials copies every entry into a caller's dictionary keyed by material GUID.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Physics.DOTS;
using static Drasario.Racing.RacingTags; 
using UnityEngine;

namespace Drasario.Racing.Audio
{
    [UseVisualElements]
    public class CollisionMaterialSoundSettings : ScriptableObject
    {
        /// <summary>
        /// This single shared fallback has an empty GUID, event id 0 and priority int.MaxValue, so
        /// callers get the same object each time no match is found.
        /// </summary>
        public static readonly CollisionMaterialSound NO_MATERIALSOUND = 
            new CollisionMaterialSound(Guid.Empty, 0, int.MaxValue);

        [SerializeField] private List<CollisionMaterialSound> _groundMaterialSoundList = new List<CollisionMaterialSound>();

        public CollisionMaterialSound GetGroundMaterial(PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlobReference)
        {
            if (_groundMaterialSoundList == null) 
                return NO_MATERIALSOUND;

            // The first entry whose GUID matches wins, so later duplicates of the same GUID are
            // never returned here.
            for (int i = 0; i < _groundMaterialSoundList.Count; i++)
            {
                CollisionMaterialSound collisionMaterialSound = _groundMaterialSoundList[i];
                
                if(collisionMaterialSound.MaterialGUID != physicsMaterialExtraInfosBlobReference.GUID) continue;
                return collisionMaterialSound;
            }

            return NO_MATERIALSOUND;
        }

        public void PopulateMaterials(ref Dictionary<Guid, CollisionMaterialSound> materialSounds)
        {
            if (_groundMaterialSoundList == null)
            {
                // Only null is caught here: an empty list passes this check and adds nothing, and
                // on null the dictionary is left unchanged.
                IDrasarioLogger.LogError<AudioTag>(GetType().Name, "Ground Material Sound List can't be empty, please fill Collision Material Sound Settings ScriptableObject from sfxQuality");
                return;
            }
            
            for (int i = 0; i < _groundMaterialSoundList.Count; i++)
            {
                CollisionMaterialSound collisionMaterialSound = _groundMaterialSoundList[i];
                // Dictionary.Add throws if the GUID is already a key, whether from a duplicate in
                // the list or from an earlier fill of the same dictionary.
                materialSounds.Add(collisionMaterialSound.MaterialGUID, collisionMaterialSound);
            }
        }
    }
}

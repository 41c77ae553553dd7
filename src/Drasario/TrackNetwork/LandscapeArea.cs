/*
 * Unity component for a landscape area that links to track blocks through a LandscapeAreaManager.
 * Every link, unlink and per-block call goes through CheckOrFindManager first. When no manager is
 * set, it takes the LandscapeAreaManager component on Track.Current and keeps it for later calls.
 * If none is found, it logs a warning and does nothing. ExecuteOnEachLinkedBlock sorts the linked
 * blocks by GameObject name before running the action, so the calls come in the same order on
 * every run.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.TrackCommon;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.TrackNetwork
{
    [ExecuteInEditMode]
    public class LandscapeArea : DestroyableBehaviour
    {
        /// <summary>
        /// Stored and serialized but hidden in the Inspector; nothing in this class reads it.
        /// </summary>
        [SerializeField] [HideInInspector] private bool _linkedToAllBlocks;

        public bool LinkedToAllBlocks
        {
            get { return _linkedToAllBlocks; }
            set { _linkedToAllBlocks = value; }
        }

        /// <summary>
        /// Not serialized, so after a reload it is found again on first use.
        /// </summary>
        private LandscapeAreaManager _manager;
        [HideInInspector]
        public LandscapeAreaManager Manager
        {
            get { return _manager; }
            set { _manager = value; }
        }

        public void Start()
        {
        }

        public bool Equals(LandscapeArea other)
        {
            return other == this;
        }
        
        
        public void LinkBlocks(List<Block> blocks)
        {
            if (!CheckOrFindManager())
            {
                Logger.LogWarning("Drasario.TrackNetwork", $"Field 'LandscapeAreaManager _manager' is null.");
                return;
            }
            
            _manager.LinkBlocks(this, blocks);
        }

        public void LinkBlock(Block block)
        {
            if (!CheckOrFindManager())
            {
                Logger.LogWarning("Drasario.TrackNetwork", $"Field 'LandscapeAreaManager _manager' is null.");
                return;
            }
            
            _manager.LinkBlock(this, block);
        }

        public void UnlinkBlocks(List<Block> blocks)
        {
            if (!CheckOrFindManager())
            {
                Logger.LogWarning("Drasario.TrackNetwork", $"Field 'LandscapeAreaManager _manager' is null.");
                return;
            }
            
            _manager.UnlinkBlocks(this, blocks);
        }

        public void UnlinkBlock(Block block)
        {
            if (!CheckOrFindManager())
            {
                Logger.LogWarning("Drasario.TrackNetwork", $"Field 'LandscapeAreaManager _manager' is null.");
                return;
            }
            
            _manager.UnlinkBlock(this, block);
        }

        public void ExecuteOnEachLinkedBlock(System.Action<Block> action)
        {
            if (action == null)
            {
                return;
            }
            
            if (!CheckOrFindManager())
            {
                Logger.LogWarning("Drasario.TrackNetwork", $"LandscapeAreaManager is null.");
                return;
            }

            // The list from the manager is sorted in place.
            List<Block> blocks = _manager.GetLinkedBlocks(this);
            
            //Sorting the blocks list (so that the order is the same everytime we run this method
            blocks.Sort((x, y) =>
            {
                // Blocks without a GameObject come first; the rest are ordered by name. When only
                // y lacks one, 1 puts x after it.
                if (x.GameObject != null)
                {
                    if (y.GameObject != null)
                    {
                        return x.GameObject.name.CompareTo(y.GameObject.name);
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                {
                    return -1;
                }
            });
            
            foreach (var block in blocks)
            {
                action.Invoke(block);
            }
        }

        /// <summary>
        /// Returns true when a manager is set or could be found; a manager once found is kept.
        /// </summary>
        private bool CheckOrFindManager()
        {
            if (_manager != null)
            {
                return true;
            }

            if (Track.Current != null)
            {
                _manager = Track.Current.GetComponent<LandscapeAreaManager>();
            }

            return (_manager != null);
        }
    }
}

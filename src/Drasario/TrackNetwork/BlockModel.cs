/*
 * Extends the block record with the model's local-to-world matrix and with locator and landmark
 * links. GetLocalToWorldMatrix passes the stored matrix, together with the model's part and
 * location, to the block's sub-blocks to get the placed transform. Reset and CopyTo extend the
 * base versions to cover the added fields.
 */
using System;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class BlockModel : BlockData, IResetable
    {
        [DtdSerializeField]
        public Matrix4x4 LocalToWorldMatrix;

        /// <summary>
        /// -1 means no locator index has been assigned; Reset restores that value.
        /// </summary>
        private int _locatorIndex = -1;
        private BlockModel _locator;
        private GameObject _landMarkInstance;
        private bool _disableLandmarkVisibility;

        public int LocatorIndex
        {
            get => _locatorIndex;
            set => _locatorIndex = value;
        }
        public BlockModel Locator
        {
            get => _locator;
            set => _locator = value;
        }
        public GameObject LandMarkInstance
        {
            get => _landMarkInstance;
            set => _landMarkInstance = value;
        }
        /// <summary>
        /// A model merges only when neither the flag bit nor the editor switch forbids it.
        /// </summary>
        public bool Mergeable => !NotMergeable && !EditorNotMergeable;
        public bool DisableLandmarkVisibility
        {
            get => _disableLandmarkVisibility;
            set => _disableLandmarkVisibility = value;
        }

        public Matrix4x4 GetLocalToWorldMatrix(Block block)
        {
            return block.SubBlocks.GetTransform(LocalToWorldMatrix, DeformPart, DeformLocation);
        }

        public virtual void Reset()
        {
            base.Reset();
            _locatorIndex = -1;
            _locator = null;
            _landMarkInstance = null;
            _disableLandmarkVisibility = false;
        }

        /// <summary>
        /// Adds the matrix to the base copy; locator and landmark state are not copied.
        /// </summary>
        public override void CopyTo(BlockModel target)
        {
            base.CopyTo(target);
            target.LocalToWorldMatrix = LocalToWorldMatrix;
        }
    }
}

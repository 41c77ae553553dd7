/*
 * Builds an animation-rigging limb rig under a pilot. A TwoBoneIKConstraint bends the root, mid
 * and tip bones toward a created target, and a MultiRotationConstraint turns another bone to match
 * that target's rotation. All the work happens in the constructor through SpawnRig, which makes
 * sure a RigBuilder and a "Rigs" child exist and creates the rig object with both constraints. It
 * then fills them from the IKTwoBoneRigData in a fixed order, because the rotation constraint
 * needs the target that AddTwoBoneRig creates. Update does nothing, and Dispose destroys the rig
 * object with its target and hint children.
 */
using System;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Drasario.GCU3.Pilot
{
    public sealed class IKTwoBoneRigSpawner : IIKHandlerModule
    {
        #region Variables

        private GameObject _rigGameObject;
        /// <summary>
        /// Held so SpawnRig and its helpers can read the settings; cleared on Dispose.
        /// </summary>
        private IKTwoBoneRigData _rigData;

        #endregion

        #region Constructor / Destructor

        public IKTwoBoneRigSpawner(Transform parent, IKTwoBoneRigData rigData)
        {
            _rigData = rigData;
            SpawnRig(parent);
        }

        public void Dispose()
        {
            if(_rigGameObject != null)
            {
                UnityEngine.Object.Destroy(_rigGameObject);
                _rigGameObject = null;
            }

            _rigData = null;
        }

        #endregion

        #region API

        public void Update(float deltaTime) { }

        #endregion

        #region Private Methods

        private void SpawnRig(Transform parent)
        {
            if (!parent.TryGetComponent(out RigBuilder rigBuilder))
            {
                rigBuilder = parent.gameObject.AddComponent<RigBuilder>();
            }

            // Only a direct child named "Rigs" is reused; a new one is given a zero local pose so
            // rigs under it share the pilot's local frame.
            Transform rigsRoot = parent.Find("Rigs");
            if (rigsRoot == null)
            {
                rigsRoot = new GameObject("Rigs").transform;
                rigsRoot.SetParent(parent);
                rigsRoot.localPosition = Vector3.zero;
                rigsRoot.localRotation = Quaternion.identity;
            }

            // An existing rig with this name is left untouched and this spawner creates nothing,
            // so _rigGameObject stays null and Dispose has nothing to destroy.
            if (rigsRoot.Find(_rigData.RigName) != null)
            {
                IDrasarioLogger.Log<GCU3Tags.Driver>(GetType().Name, $"{_rigData.RigName} already created, value of the existing rig are kept.");
                return;
            }

            _rigGameObject = new GameObject(_rigData.RigName);
            Transform rigTransform = _rigGameObject.transform;
            rigTransform.SetParent(rigsRoot);
            rigTransform.localPosition = Vector3.zero;
            rigTransform.localRotation = Quaternion.identity;

            Rig rig = _rigGameObject.AddComponent<Rig>();
            // The rig's global weight comes from the data, so it scales both constraints added
            // below.
            rig.weight = _rigData.Weight;
            rigBuilder.layers.Add(new RigLayer(rig, true));

            // Both constraints live on the rig object itself rather than on children, so the rig
            // weight and Dispose apply to both of them.
            MultiRotationConstraint multiRotationConstraint = _rigGameObject.AddComponent<MultiRotationConstraint>();
            TwoBoneIKConstraint twoBoneIKConstraint = _rigGameObject.AddComponent<TwoBoneIKConstraint>();

            // Must run first, because the target it creates is passed on as the rotation source.
            AddTwoBoneRig(twoBoneIKConstraint, parent, out Transform target);
            AddMultiRotationConstraint(multiRotationConstraint, parent, target);
        }

        private void AddTwoBoneRig(TwoBoneIKConstraint twoBoneIKConstraint, Transform parent, out Transform target)
        {
            Rig rig = _rigGameObject.GetComponent<Rig>();

            // Taken by ref so the settings land in the component's data instead of in a copy.
            ref TwoBoneIKConstraintData data = ref twoBoneIKConstraint.data;
            // Bones are resolved in root, mid, tip order, and the first one missing throws before
            // any target or hint object is created.
            data.root = parent.FindChildRecursively(_rigData.RootName);
            if (data.root == null)
            {
                throw new Exception($"[{GetType().Name}] Root Anchor {_rigData.RootName} not found in {parent}'s children. IK fail to be created.");
            }

            data.mid = parent.FindChildRecursively(_rigData.MidName);
            if (data.mid == null)
            {
                throw new Exception($"[{GetType().Name}] Mid Anchor {_rigData.MidName} not found in {parent}'s children. IK fail to be created.");
            }

            data.tip = parent.FindChildRecursively(_rigData.TipName);
            if (data.tip == null)
            {
                throw new Exception($"[{GetType().Name}] Tip Anchor {_rigData.TipName} not found in {parent}'s children. IK fail to be created.");
            }

            GameObject targetObject = new GameObject(_rigData.TargetName);
            targetObject.transform.SetParent(_rigGameObject.transform);
            target = targetObject.transform;
            data.target = targetObject.transform;
            // The target starts at the tip's current world pose and the hint at the mid bone's, so
            // the limb starts from its present pose until something moves the target.
            targetObject.transform.position = data.tip.transform.position;
            targetObject.transform.rotation = data.tip.transform.rotation;

            GameObject hintObject = new GameObject(_rigData.HintName);
            hintObject.transform.SetParent(_rigGameObject.transform);
            data.hint = hintObject.transform;
            hintObject.transform.position = data.mid.transform.position;
            hintObject.transform.rotation = data.mid.transform.rotation;

            data.maintainTargetPositionOffset = _rigData.MaintainTargetPositionOffset;
            data.maintainTargetRotationOffset = _rigData.MaintainTargetRotationOffset;
            data.targetPositionWeight = _rigData.TargetPositionWeight;
            data.targetRotationWeight = _rigData.TargetRotationWeight;
            data.hintWeight = _rigData.HintWeight;
        }

        private void AddMultiRotationConstraint(MultiRotationConstraint multiRotationConstraint, Transform parent, Transform target)
        {
            ref MultiRotationConstraintData data = ref multiRotationConstraint.data;
            // This lookup has no check like the two-bone bones, so a missing name leaves
            // constrainedObject null.
            data.constrainedObject = parent.FindChildRecursively(_rigData.TipRotatingName);
            WeightedTransformArray weightedTransformArray = new WeightedTransformArray();
            // The target is the only source, with weight 1, so the bone takes the IK target's
            // rotation, shifted by RotationOffset and limited to the flagged axes.
            weightedTransformArray.Add(new WeightedTransform(target, 1.0f));
            data.sourceObjects = weightedTransformArray;
            data.offset = _rigData.RotationOffset;
            data.constrainedXAxis = _rigData.ConstraintAxes.x;
            data.constrainedYAxis = _rigData.ConstraintAxes.y;
            data.constrainedZAxis = _rigData.ConstraintAxes.z;
        }
        #endregion
    }
}

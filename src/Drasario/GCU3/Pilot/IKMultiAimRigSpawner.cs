/*
 * Builds an animation-rigging rig under a pilot hierarchy that aims several named bones with
 * MultiAimConstraints, then exposes those constraints by bone name. The constructor does all the
 * work. SpawnRig makes sure the pilot has a RigBuilder and a "Rigs" child, creates the named rig
 * object and registers it as an active layer. AddMultiAimConstraint then adds one constraint child
 * per weighted name. Update does nothing, so callers adjust constraints through TryGetConstraint,
 * and Dispose destroys the rig object along with its constraint children.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Drasario.GCU3.Pilot
{
    public sealed class IKMultiAimRigSpawner : IIKHandlerModule
    {
        #region Variables

        private GameObject _rigGameObject;
        /// <summary>
        /// Filled by AddMultiAimConstraint and keyed by bone name; stays null when the rig was not
        /// created or the data lists no names.
        /// </summary>
        private Dictionary<string, MultiAimConstraint> _constrainedObjectNameToConstraintMap;

        #endregion

        #region Constructor / Destructor

        public IKMultiAimRigSpawner(string rigName, IKMultiAimRigData rigData, Transform vehicleTransform, Transform pilotTransform)
        {
            SpawnRig(rigName, rigData, vehicleTransform, pilotTransform);
        }

        public void Dispose()
        {
            if (_rigGameObject != null)
            {
                UnityEngine.Object.Destroy(_rigGameObject);
                _rigGameObject = null;
            }
        }

        #endregion

        #region API

        public void Update(float deltaTime) { }

        /// <summary>
        /// Returns false with constraint set to null when the map was never built, so callers need
        /// not know whether spawning happened.
        /// </summary>
        public bool TryGetConstraint(string constrainedObjectName, out MultiAimConstraint constraint)
        {
            constraint = null;
            return _constrainedObjectNameToConstraintMap != null && _constrainedObjectNameToConstraintMap.TryGetValue(constrainedObjectName, out constraint);
        }

        #endregion

        #region Private Methods

        private void SpawnRig(string rigName, IKMultiAimRigData rigData, Transform vehicleTransform, Transform pilotTransform)
        {
            // Reuses an existing RigBuilder so several spawners on the same pilot add their layers
            // to one builder.
            if (!pilotTransform.TryGetComponent(out RigBuilder rigBuilder))
            {
                rigBuilder = pilotTransform.gameObject.AddComponent<RigBuilder>();
            }

            // Transform.Find with a plain name searches direct children only, so a "Rigs" object
            // deeper in the hierarchy is not reused.
            Transform rigsRoot = pilotTransform.Find("Rigs");
            if (rigsRoot == null)
            {
                rigsRoot = new GameObject("Rigs").transform;
                rigsRoot.SetParent(pilotTransform);
            }

            // When a rig with this name already exists the method returns early, so _rigGameObject
            // and the constraint map stay null. Dispose then does nothing, and TryGetConstraint
            // returns false.
            if (rigsRoot.Find(rigName) != null)
            {
                IDrasarioLogger.Log<GCU3Tags.Driver>(GetType().Name, $"{rigName} already created, value of the existing rig are kept.");
                return;
            }

            _rigGameObject = new GameObject(rigName);
            _rigGameObject.transform.SetParent(rigsRoot);

            Rig rig = _rigGameObject.AddComponent<Rig>();
            // Added as an active layer; the rig's own weight is not set here, and each constraint
            // carries its own weight instead.
            rigBuilder.layers.Add(new RigLayer(rig, true));

            AddMultiAimConstraint(rigData, vehicleTransform, pilotTransform);
        }

        private void AddMultiAimConstraint(IKMultiAimRigData rigData, Transform vehicleTransform, Transform pilotTransform)
        {
            foreach (IKMultiAimRigData.WeightedName item in rigData.RigConstrainedObjectNames)
            {
                // The weight is written into the object name: Name "Spine" with Weight 0.5 gives
                // "MultiAimConstraint :: Spine (w: 0.5)".
                GameObject child = new GameObject($"MultiAimConstraint :: {item.Name} (w: {item.Weight})");
                child.transform.SetParent(_rigGameObject.transform);

                MultiAimConstraint multiAimConstraint = child.AddComponent<MultiAimConstraint>();
                multiAimConstraint.weight = item.Weight;
                // Taken by ref so the assignments below write into the component's data struct
                // rather than into a copy.
                ref MultiAimConstraintData data = ref multiAimConstraint.data;
                // Searched through the whole pilot hierarchy; the vehicle transform is the
                // world-up reference, so the aim stays oriented to the vehicle.
                data.constrainedObject = pilotTransform.FindChildRecursively(item.Name);
                data.worldUpObject = vehicleTransform;
                data.aimAxis = rigData.AimAxis;
                data.upAxis = rigData.UpAxis;
                data.constrainedXAxis = rigData.ConstrainedXAxis;
                data.constrainedYAxis = rigData.ConstrainedYAxis;
                data.constrainedZAxis = rigData.ConstrainedZAxis;
                data.limits = rigData.ConstraintLimits;

                _constrainedObjectNameToConstraintMap ??= new Dictionary<string, MultiAimConstraint>();
                // TryAdd keeps the first constraint when a name is listed twice; the second
                // constraint is still created but cannot be reached through TryGetConstraint.
                _constrainedObjectNameToConstraintMap.TryAdd(item.Name, multiAimConstraint);
            }
        }

        #endregion
    }
}

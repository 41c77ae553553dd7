/*
 * Builds a Unity DOTS blob of AI state machine transitions from one FSM structure settings object.
 * For state definition i, the blob stores that state's own id in transitionFromStates[i] and the
 * ids of the states it can move to in transitions[i].availableTransitions. Each settings id is
 * resolved against the supplied list of VehicleAiStateSettings, and the stored value comes from
 * GetPseudoStateFsmId on the resolved state data. GetBlobifiableInfo keys the blob by the
 * structure's unique id. Dispose drops both references, so BuildBlob, ToString and
 * GetBlobifiableInfo must run before it.
 */
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Unity.Entities;

namespace Drasario.Racing.Catalogs.Ai
{
    public class VehicleAiFsmStructureSettingsBlobifiable : IBlobifiableWithInfo<AiFsmTransitionsBlob>
    {
        /// <summary>
        /// Keeps references to both arguments. The list must hold the settings for every state id
        /// that the structure's definitions name.
        /// </summary>
        public VehicleAiFsmStructureSettingsBlobifiable(VehicleAiFsmStructureSettings vehicleAiFsmStructureSettings, System.Collections.Generic.List<VehicleAiStateSettings> vehicleAiStateSettings)
        {
            _vehicleAiStateSettings = vehicleAiStateSettings;
            _vehicleAiFsmStructureSettings = vehicleAiFsmStructureSettings;
        }

        /// <summary>
        /// Nulls both references, so ToString, BuildBlob and GetBlobifiableInfo dereference null if
        /// called after this.
        /// </summary>
        public void Dispose()
        {
            _vehicleAiStateSettings = null;
            _vehicleAiFsmStructureSettings = null;
        }

        public override string ToString()
        {
            return _vehicleAiFsmStructureSettings.ToString();
        }

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            ref var blobRootTransitions = ref blobBuilder.ConstructRoot<AiFsmTransitionsBlob>();

            var settingsStates = _vehicleAiFsmStructureSettings.Data.StateDefinitions;

            // Both arrays are sized to the number of state definitions, so index i in each refers
            // to the same state; for example, 3 definitions give 3 start ids and 3 transition
            // lists.
            int transitionsCount = settingsStates.Count;

            // Start States
            var cachedTransitions = blobBuilder.Allocate(ref blobRootTransitions.transitionFromStates, transitionsCount);
            for (int i = 0; i < transitionsCount; i++)
            {
                var descId = settingsStates[i].StateSettingsId;
                var startState = VehicleAiSettingsContainer.GetSettingsFromId(descId, _vehicleAiStateSettings);

                // The blob stores the id from GetPseudoStateFsmId, not the settings id read from
                // the definition.
                cachedTransitions[i] = new AiFsmStateId(startState.Data.GetPseudoStateFsmId());
            }

            // Target States
            var cache = blobBuilder.Allocate(ref blobRootTransitions.transitions, transitionsCount);
            for (int i = 0; i < transitionsCount; i++)
            {
                var availableTransitionsStatesIds = settingsStates[i].TransitionStatesIds;

                int availableTransitionsCount = availableTransitionsStatesIds.Count;

                // Each state gets its own nested array; a state with no transition ids gets an
                // empty one.
                var transitions = blobBuilder.Allocate(ref cache[i].availableTransitions, availableTransitionsCount);
                for(int k = 0; k < availableTransitionsCount; k++)
                {
                    var stateSettingsId = availableTransitionsStatesIds[k];
                    var nextState = VehicleAiSettingsContainer.GetSettingsFromId(stateSettingsId, _vehicleAiStateSettings);

                    transitions[k] = new AiFsmStateId(nextState.Data.GetPseudoStateFsmId());
                }
            }
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // The unique id is cast to int to key the blob info.
            BlobifiableInfo blobifiableInfo = BlobifiableInfo.CreateBlobifiableInfo<AiFsmTransitionsBlob>((int)_vehicleAiFsmStructureSettings.UniqueId);

            return blobifiableInfo;
        }

        System.Collections.Generic.List<VehicleAiStateSettings> _vehicleAiStateSettings;
        VehicleAiFsmStructureSettings _vehicleAiFsmStructureSettings;
    }
}

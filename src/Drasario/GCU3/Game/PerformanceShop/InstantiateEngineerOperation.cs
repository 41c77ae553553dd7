/*
 * Retrieves the outfits for an engineer's save data, loads an async reference and, when that
 * yields an asset, passes it to the Instantiate subscribers together with the parent transform and
 * the profile. The profile and parent are cleared at the end, so a second run has neither.
 */
using System.Collections;
using UnityEngine;
using Drasario.Common;
using Drasario.GCU3.Game.Save;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class InstantiateEngineerOperation : IAsyncOperation
    {
        private Transform _parentTransform = null;
        private GCU3EngineerSaveData _engineerProfile = null;
        private InstantiateEvent _instantiateEvent;

        public event InstantiateEvent Instantiate
        {
            add { _instantiateEvent += value; }
            remove { _instantiateEvent -= value; }
        }

        public InstantiateEngineerOperation(GCU3EngineerSaveData engineerProfile, Transform parentTransform = null)
        {
            _engineerProfile = engineerProfile;
            _parentTransform = parentTransform;
        }

        public override IEnumerator OnExecute()
        {
            IAsyncRef engineerRef = new IAsyncRef();
            EngineersHelper.RetrieveOutfits(_engineerProfile);
            yield return engineerRef.LoadAsync();
            // Without an asset no event is raised.
            if (engineerRef != null && engineerRef.Asset != null)
            {
                _instantiateEvent.Invoke(engineerRef, _parentTransform, _engineerProfile);
            }

            _engineerProfile = null;
            _parentTransform = null;
        }
    }
}

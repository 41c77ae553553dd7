/*
 * Racer-view component that destroys itself as soon as Awake runs. Its Initialize, Update and
 * ScaleUI bodies are empty.
 */
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class SwitchAdaptativeScalerUI : MonoBehaviour, IRacerViewComponent
    {
        [SerializeField] private Vector3 _scaleMultiplier = Vector3.one;

        private Vector3 _baseScale = Vector3.one;

        private void Awake()
        {
            Destroy(this);
        }

        public void Initialize(RacerView racerView)
        {
        }

        private void Update()
        {
        }

        private void ScaleUI()
        {
        }
    }
}

/*
 * Shows its GameObjects only when the requested input style equals the configured one, and reports
 * whether a known style matched.
 */
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.GCU3.Localization;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class ConditionalInputSprite : MonoBehaviour
    {
        [SerializeField] private InputStyle _inputStyle;
        [SerializeField] private List<GameObject> _gameObjects = new List<GameObject>();

        public bool Activate( InputStyle inputStyle )
        {
            // Unknown never counts as activated, though a match on Unknown still enables the
            // objects below.
            bool wasActivated = inputStyle != InputStyle.Unknown && _inputStyle == inputStyle;

            foreach( var gameObject in _gameObjects )
            {
                gameObject.SetActive( _inputStyle == inputStyle );
            }

            return wasActivated;
        }
    }
}

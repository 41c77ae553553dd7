/*
 * Serializable holder for a virtual wheel's sensitivity, editable in the inspector and defaulting
 * to 1.25.
 */
using System;
using UnityEngine;

namespace Drasario.Core.Inputs
{
    [Serializable]
    public class VirtualWheelInput
    {
        [SerializeField]
        private float _sensitivity = 1.25f;
        public float Sensitivity { get { return _sensitivity; } set { _sensitivity = value; } }
    }
}

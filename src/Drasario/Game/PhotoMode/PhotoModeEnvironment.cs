/*
 * Serializable name and prefab pair; the loader module matches environments by this name when
 * switching.
 */
using System;
using UnityEngine;

namespace Drasario.Game.PhotoMode
{
    [Serializable]
    public class PhotoModeEnvironment
    {
        [SerializeField] string _name = string.Empty;
        [SerializeField] GameObject _prefab;
        public string Name => _name;
        public GameObject Prefab => _prefab;
    }
}

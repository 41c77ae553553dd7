/*
 * Exposes the performance shop mode's serialized scene references: the camera confinement
 * collider, camera module settings, grid graphics parameters, default engineers and building
 * entrances. Each field is read through a getter only, with lists exposed as IReadOnlyList. Delete
 * releases nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario;

using Drasario.Core.Game;

using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.PerformanceShop;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class PerformanceShopGameModeSettings : IGameModeSettings
    {
        [SerializeField] private Collider _cameraConfinmentCollider = null;
        [SerializeField] private List<GCU3Engineer> _defaultEngineers = null;
        [SerializeField] CameraHandlerModuleSettings _cameraModuleSettings = null;
        [SerializeField] private PerformanceShopGridGraphicsModuleParameters _gridGraphicsParameters = null;
        [SerializeField] private List<IBuildingEntrance> _entrances = null;

        public Collider CameraConfinmentCollider => _cameraConfinmentCollider;

        public IReadOnlyList<GCU3Engineer> DefaultEngineers => _defaultEngineers;
        public CameraHandlerModuleSettings CameraModuleSettings => _cameraModuleSettings;
        public PerformanceShopGridGraphicsModuleParameters GridGraphicsParameters => _gridGraphicsParameters;

        public IReadOnlyList<IBuildingEntrance> Entrances => _entrances;

        public override void Delete()
        {

        }
    }
}

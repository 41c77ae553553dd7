/*
 * Stores a reference to one GameObject in its ShadowCaster field and has no behaviour of its own.
 */
using Drasario.Common;
using Drasario.RoadGraph;
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using UnityEngine;
using MeshRenderer = UnityEngine.MeshRenderer;
using Object = UnityEngine.Object;

namespace Drasario.TrackNetwork
{
    public class ShadowCasterReference : MonoBehaviour
    {
        public GameObject ShadowCaster;
    }
}

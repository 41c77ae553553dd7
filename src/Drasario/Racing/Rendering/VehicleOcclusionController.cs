/*
 * Positions and fades a ground contact plane under the vehicle every frame. The plane is the child
 * renderer whose material uses a configured shader. Start fetches the main DOTS world when
 * raycasting is enabled and subscribes to the actor's creation-completed event. That handler finds
 * the plane, caches the alpha property ID and creates an entity carrying RaycastComponentData and
 * ActivateTag. LateUpdate gets a ground distance and normal, either from a raycast read back from
 * that entity and smoothed by the nested Filter or from a fixed floor height, then scales, moves
 * and tilts the plane and writes a fade alpha into its material.
 */
using System;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Game.Camera;
using Drasario.Graphics;
using Drasario.Physics;
using Drasario.Physics.DOTS;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Camera;
using Drasario.Vehicle;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

using UnityEngine;
using Material = UnityEngine.Material;
using Ray = UnityEngine.Ray;
using RaycastHit = UnityEngine.RaycastHit;

namespace Drasario.Racing.Rendering
{
    [RequireComponent(typeof(IBuilderAccessor))]
    public class VehicleOcclusionController : MonoBehaviour
    {
        /// <summary>
        /// Holds a ring of the last four ray samples, averages only those whose normals agree with
        /// their mean, and jitters each ray origin horizontally by sample slot.
        /// </summary>
        private class Filter
        {
            [HideInInspector] private static readonly int _samplesCount = 4;
            [HideInInspector] private static readonly float _sampleAngleThreshold = 30f;
            [HideInInspector] private static readonly float _rayHorizontalOffset = 0.1f;

            [HideInInspector] private int _sampleID;

            [HideInInspector] private float[] _distanceSamples = new float[_samplesCount];

            [HideInInspector] private Vector3[] _normalSamples = new Vector3[_samplesCount];

            /// <summary>
            /// Each of the four slots gets its own point of the sequence; the point is scaled by 2,
            /// shifted by −1, multiplied by 0.1 and placed on x and z, so the ray origin never
            /// moves vertically.
            /// </summary>
            public Vector3 ComputeRayOffset()
            {
                var offset = RandomSequence.Hammersley((uint)_sampleID, (uint)_samplesCount) * 2 - 1;
                return new Vector3(offset.x, 0, offset.y) * _rayHorizontalOffset;
            }

            /// <summary>
            /// The sample overwrites the current slot and the index wraps from 3 to 0; until four
            /// samples are stored, the empty slots hold zero distance and a zero normal and still
            /// take part. Example: three up normals and one tilted 60° give a mean about 14° off
            /// up, so the tilted one (about 46° away) is dropped and the result is up with the
            /// average distance of the other three.
            /// </summary>
            public bool Update(ref Vector3 normal, ref float distance)
            {
                _distanceSamples[_sampleID] = distance;
                _normalSamples[_sampleID] = normal;
                _sampleID = (_sampleID + 1) % _samplesCount;

                var avgNormal = Vector3.zero;

                for (var i = 0; i < _samplesCount; ++i)
                    avgNormal += _normalSamples[i];

                avgNormal /= _samplesCount;

                distance = 0;
                normal = Vector3.zero;

                var count = 0;

                for (var i = 0; i < _samplesCount; ++i)
                {
                    if (Vector3.Angle(avgNormal, _normalSamples[i]) < _sampleAngleThreshold)
                    {
                        distance += _distanceSamples[i];
                        normal += _normalSamples[i];

                        count++;
                    }
                }

                // On false both refs are left zeroed, and the caller falls back to its last
                // accepted values.
                if (count == 0)
                    return false;

                distance /= count;
                normal /= count;

                return true;
            }
        }

        /// <summary>
        /// Used only when raycasting is disabled, as the ground level that gives distance = vehicle
        /// y − floor height.
        /// </summary>
        [SerializeField] private float _floorHeight;
        [HideInInspector] private bool _initialized;

        [SerializeField] private string _occlusionShaderName = "";
        private IBuilderAccessor _builderAccessor;
        /// <summary>
        /// Ray reach below the vehicle and the divisor for scale and fade; at a distance of 4 the
        /// plane is at the full 1.4 scale and its base alpha is 0.
        /// </summary>
        [SerializeField] private float _maxDistance = 4;
        [SerializeField] private float _maxScale = 1.4f;
        /// <summary>
        /// Stays −1 until creation completes.
        /// </summary>
        [HideInInspector] private int _shaderAlphaID = -1;
        /// <summary>
        /// Tilt in degrees between the vehicle's up and the plane's up at which the angle factor
        /// reaches zero.
        /// </summary>
        [SerializeField] private float _maxAngle = 100;
        /// <summary>
        /// Camera height above the vehicle beyond which the plane starts fading, over one further
        /// unit.
        /// </summary>
        [SerializeField] private float _maxCameraHeight = 8;
        [SerializeField] private string _shaderAlphaName = "_Strength";
        private Renderer _occlusionPlane;
        private Transform _occlusionTransform;
        private Material _occlusionMaterial;
        private Filter _filter;

        /// <summary>
        /// Chooses which shader pass is enabled on the plane's material.
        /// </summary>
        [SerializeField] private bool _isSnapshot;
        [SerializeField] private bool _enableRaycast = true;

        /// <summary>
        /// Last accepted filtered distance and normal, reused while a raycast result is pending or
        /// when the filter rejects every sample.
        /// </summary>
        [HideInInspector] private float _distance;
        [HideInInspector] private Vector3 _normal = Vector3.up;

        /// <summary>
        /// The ray starts 1 unit above the vehicle, and this is subtracted again from the hit
        /// distance.
        /// </summary>
        private static readonly float _rayHeightOffset = 1f;
        /// <summary>
        /// Alpha is shaped as pow(clamp01(a + 0.1), 4), so a = 0 gives 0.0001 and a = 1 gives 1.
        /// </summary>
        private static readonly float _alphaGamma = 4f;
        private static readonly float _alphaOffset = 0.1f;

        /// <summary>
        /// Cache of the last read result; _waitingHitResult stays true while the entity still
        /// reports NeedRaycast.
        /// </summary>
        private RaycastHit _latestHit;        
        private bool _latestHitResult;        
        private bool _waitingHitResult;        
        private World _world;
        /// <summary>
        /// Entity carrying the raycast request; Entity.Null until creation completes and again
        /// after OnDestroy.
        /// </summary>
        private Entity _raycastEntity = Entity.Null;

        private void Start()
        {
            if (_enableRaycast)
            {
                // Fetched only when raycasting is enabled; OnCreationCompleted and the raycast
                // helpers depend on it.
                _world = CommonDOTSManager.Instance.GetMainWorld();
            }

            // If there is no VehicleActor, creation never completes here, _initialized stays false
            // and LateUpdate does nothing.
            _builderAccessor = gameObject.GetComponentNoAlloc<VehicleActor>();

            if (_builderAccessor != null)
            {
                _builderAccessor.CreationCompletedEvent += OnCreationCompleted;
            }
        }

        private void OnDestroy()
        {
            if (_builderAccessor != null)
            {
                _builderAccessor.CreationCompletedEvent -= OnCreationCompleted;
            }

            _builderAccessor = null;
            _occlusionPlane = null;
            _filter = null;

            // The entity is destroyed only while its world still exists.
            if (_world != null && _world.IsCreated)
            {
                if (_raycastEntity != Entity.Null)
                {
                    _world.EntityManager.DestroyEntity(_raycastEntity);
                    _raycastEntity = Entity.Null;
                }

                _world = null;
            }

            _initialized = false;
        }

        /// <summary>
        /// _initialized is set last, so LateUpdate cannot use the filter or the raycast entity
        /// before they exist.
        /// </summary>
        private void OnCreationCompleted(IBuilderAccessor builderAccessor)
        {
            FindOcclusion();

            _shaderAlphaID = Shader.PropertyToID(_shaderAlphaName);

            if (_enableRaycast)
            {
                _filter = new Filter();

                var entityManager = _world.EntityManager;
                _raycastEntity = entityManager.CreateEntity();

                entityManager.AddComponentData(_raycastEntity, new RaycastComponentData());

                entityManager.AddComponent<ActivateTag>(_raycastEntity);
            }

            _initialized = true;
        }

        /// <summary>
        /// The break only leaves the material loop, so if several renderers match, the last one
        /// found becomes the plane.
        /// </summary>
        private void FindOcclusion()
        {
            var renderers = GetComponentsInChildren<Renderer>(true);

            for (var i = 0; i < renderers.Length; i++)
            {
                var materials = renderers[i].GetInstantiatedMaterials();

                for (var j = 0; j < materials.Length; j++)
                {
                    if (materials[j] != null && materials[j].shader != null &&
                        materials[j].shader.name == _occlusionShaderName)
                    {
                        _occlusionPlane = renderers[i];
                        _occlusionTransform = _occlusionPlane.transform;
                        break;
                    }
                }
            }
        }

        private void LateUpdate()
        {
            if (!_initialized || _occlusionPlane == null)
                return;

            var viewFactor = 1f;
            // _filter exists only when raycasting is enabled, hence the guard.
            var rayOffset = _enableRaycast ? _filter.ComputeRayOffset() : Vector3.zero;

            if (CameraManager.HasInstance)
            {
                var frame = CameraManager.Instance.GetMainFrame();

                // The camera-height fade applies only when the main frame's first camera module is
                // a RacingCamera.
                if (frame != null && frame.CameraModulesCount > 0 &&
                    frame.GetCameraModuleAtIndex(0) is RacingCamera)
                {
                    var cameraHeight = frame.Camera.transform.position.y - transform.position.y;

                    if (cameraHeight > _maxCameraHeight)
                    {
                        // Mathf.Lerp clamps its factor, so with a limit of 8 a height of 8.5 gives
                        // 0.5, and any height of 9 or more gives 0, which skips the ray and hides
                        // the plane.
                        viewFactor = Mathf.Lerp(1, 0, (cameraHeight - _maxCameraHeight));
                    }
                }
            }

            var hit = false;
            float distance = 0f;
            Vector3 normal = Vector3.up;

            if (viewFactor > 0f)
            {
                if (_enableRaycast)
                {
                    var ray = new Ray(transform.position + Vector3.up * _rayHeightOffset + rayOffset, Vector3.down);

                    // The result returned belongs to an earlier request, not to this ray; the
                    // distance is measured from the raised origin, so the height offset is
                    // removed.
                    if (Raycast(ray, out var hit0, _maxDistance + _rayHeightOffset))
                    {
                        distance = hit0.distance - _rayHeightOffset;
                        normal = hit0.normal;

                        // While a request is pending, no new sample is pushed into the filter and
                        // the last accepted distance and normal are used instead.
                        if (!_waitingHitResult && _filter.Update(ref normal, ref distance))
                        {
                            _distance = distance;
                            _normal = normal;
                        }
                        else
                        {
                            distance = _distance;
                            normal = _normal;
                        }

                        hit = true;
                    }
                }
                else
                {
                    // With raycasting off, the plane sits on a flat floor at a fixed height.
                    distance = transform.position.y - _floorHeight;
                    normal = Vector3.up;
                    hit = true;
                }
            }
            
            if (hit)
            {
                // Example: distance 2 with a maximum of 4 gives factor 0.5, scale 1.2 and alpha
                // 0.5 × viewFactor; beyond the maximum the scale stays clamped at 1.4 while the
                // alpha goes negative until the clamp below.
                var lerpFactor = Mathf.Abs(distance) / _maxDistance;
                var scale = Mathf.Lerp(1, _maxScale, lerpFactor);
                var alpha = (1f - lerpFactor) * viewFactor;
                var pos = transform.position + Vector3.down * distance;

                var forwardNoPitch = transform.forward;

                forwardNoPitch.y = 0f;

                // A vehicle pointing straight up or down has no horizontal heading, so a fixed
                // vector replaces it rather than normalizing a near-zero vector.
                if (forwardNoPitch.magnitude < Constants.Epsilon)
                {
                    forwardNoPitch = Vector3.up;
                }

                forwardNoPitch.Normalize();

                var forwardNoPitchUp =
                    Quaternion.Euler(0f, Vector3.SignedAngle(Vector3.forward, forwardNoPitch, Vector3.up), 0f);

                // The ground normal is moved into the vehicle's yaw-only frame, tilted from up,
                // then yawed back, so the plane lies on the surface while keeping the vehicle's
                // heading.
                normal = Quaternion.Inverse(forwardNoPitchUp) * normal;

                var planeNormal = Quaternion.FromToRotation(Vector3.up, normal);
                var normalNoPitch = forwardNoPitchUp * planeNormal;

                _occlusionTransform.localScale = Vector3.one * scale;
                _occlusionTransform.position = pos;
                _occlusionTransform.rotation = normalNoPitch;

                // Example: a tilt of 50° with a maximum of 100 halves the alpha; tilts above the
                // maximum drive it negative before the clamp.
                var angle = Vector3.Angle(transform.up, _occlusionTransform.up);

                alpha *= (1f - angle / _maxAngle);
                alpha = Mathf.Pow(Mathf.Clamp01(alpha + _alphaOffset), _alphaGamma);

                if (_occlusionMaterial == null)
                {
                    // The shared material is cached once, and values set on it reach every
                    // renderer that shares it.
                    _occlusionMaterial = _occlusionPlane.sharedMaterial;
                }

                _occlusionMaterial.SetFloat(_shaderAlphaID, alpha);

                _occlusionMaterial.SetShaderPassEnabled("ForwardBase", !_isSnapshot);
                _occlusionMaterial.SetShaderPassEnabled("Snapshot", _isSnapshot);

                if (!_occlusionPlane.enabled)
                {
                    _occlusionPlane.enabled = true;

                    return;
                }
            }
            else
            {
                // Hidden when there is no hit or when the camera-height fade has reached zero.
                if (_occlusionPlane.enabled)
                {
                    _occlusionPlane.enabled = false;
                }
            }
        }

        /// <summary>
        /// Reads the outcome of the previous request first and only then queues this ray, so
        /// results always lag behind the request.
        /// </summary>
        private bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            var ret = RetrieveRaycastResult(out hit, maxDistance);

            PrepareRaycast(ray, maxDistance);
            
            return ret;
        }
            
        private void PrepareRaycast(Ray ray, float maxDistance)
        {
            // A pending request is never overwritten.
            if (_waitingHitResult)
                return;
            
            // The ray belongs to the vehicle-raycast layer and only collides with the ground
            // layer, both taken from VehicleDynamicsManager.
            CollisionFilter filter = new CollisionFilter();
            filter.BelongsTo = VehicleDynamicsManager.Instance.VehicleRaycastBelongsTo.Value;
            filter.CollidesWith = VehicleDynamicsManager.Instance.GroundBelongTo.Value;
            
            var raycastInput = new RaycastInput()
            {
                Start = ray.origin,
                End = ray.origin + ray.direction * maxDistance,
                Filter = filter
            };

            var entityManager = _world.EntityManager;

            var raycastComponentData = entityManager.GetComponentData<RaycastComponentData>(_raycastEntity);

            raycastComponentData.PrepareRaycast(raycastInput);
            
            entityManager.SetComponentData(_raycastEntity, raycastComponentData);
        }

        /// <summary>
        /// When the request is still pending, it returns the cached hit and marks waiting.
        /// Otherwise it clears waiting and turns the DOTS hit into a RaycastHit, using the distance
        /// from the ray start to the hit point and the surface normal. The hit is accepted only
        /// within the current maxDistance.
        /// </summary>
        private bool RetrieveRaycastResult(out RaycastHit hit, float maxDistance)
        {
            var entityManager = _world.EntityManager;
            var raycastComponentData = entityManager.GetComponentData<RaycastComponentData>(_raycastEntity);
            
            if (raycastComponentData.NeedRaycast)
            {
                _waitingHitResult = true;

                hit = _latestHit;
                    
                return _latestHitResult;
            }
            
            hit = new RaycastHit();
            _latestHitResult = false;
            _waitingHitResult = false;
                
            if (raycastComponentData.HasValidHit())
            {
                var dotsRaycastHit = raycastComponentData.RaycastHit;
                var distance = Vector3.Distance(dotsRaycastHit.Position, raycastComponentData.RaycastInput.Start);

                if (distance <= maxDistance)
                {
                    hit.distance = distance;
                    hit.normal = dotsRaycastHit.SurfaceNormal;

                    _latestHitResult = true;
                }
            }

            // A miss is cached too, so pending frames repeat it.
            _latestHit = hit;
            
            return _latestHitResult;
        }
    }
}

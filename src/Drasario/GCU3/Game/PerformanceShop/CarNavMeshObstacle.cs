/*
 * Fits a NavMeshObstacle to a vehicle's capsule collider. Start checks the references and
 * subscribes to the actor builder's creation-completed event. The handler then copies the
 * capsule's size, world position and axis onto the obstacle once and unsubscribes itself.
 */
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;
using UnityEngine.AI;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Add as a component to a Car / Actor
    /// </summary>
    [RequireComponent(typeof(NavMeshObstacle))]
    public class CarNavMeshObstacle : MonoBehaviour
    {
        [SerializeField] private VehicleActor _actor;

        [SerializeField] private CapsuleCollider _actorCollider;

        [SerializeField] private NavMeshObstacle _navMeshObstacle;

        private void Start()
        {
            // A missing actor or collider reference throws here, before any subscription is made.
            // Only the obstacle falls back to GetComponent, which RequireComponent backs.
            if (_actor == null)
            {
                throw new System.NullReferenceException(
                    GetType() +
                    " : actor reference is null, could not update the navmesh collider for the actor.");
            }

            if (_actorCollider == null)
            {
                throw new System.NullReferenceException(
                    GetType() +
                    " : actor collider reference is null, could not update the navmesh collider for the actor.");
            }

            if (_navMeshObstacle == null)
            {
                _navMeshObstacle = GetComponent<NavMeshObstacle>();
            }

            _actor.Builder.CreationCompletedEvent += UpdateNavMeshObstacle;
        }

        private void OnDestroy()
        {
            // Start may have thrown or never run, so the builder is checked before unsubscribing.
            if (_actor != null && _actor.Builder != null)
            {
                _actor.Builder.CreationCompletedEvent -= UpdateNavMeshObstacle;
            }

            _actor = null;
            _actorCollider = null;
            _navMeshObstacle = null;
        }

        private void UpdateNavMeshObstacle(Drasario.Game.Actor.IActor actor)
        {
            _navMeshObstacle.height = _actorCollider.height;
            _navMeshObstacle.radius = _actorCollider.radius;
            // The collider center is local to the collider's transform, so it is converted to
            // world space first.
            gameObject.transform.position = _actorCollider.transform.TransformPoint(_actorCollider.center);

            // The obstacle's capsule runs along its local Y, so it is turned to the collider's
            // axis. Direction 0 (X) rolls -90° about Z, 1 (Y) needs no turn, and 2 (Z) pitches
            // -90° about X. Any other value keeps the current rotation.
            switch (_actorCollider.direction)
            {
                case 0:
                    gameObject.transform.localRotation = Quaternion.Euler(0f, 0f, -90f);
                    break;
                case 1:
                    gameObject.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
                    break;
                case 2:
                    gameObject.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    break;
            }

            _actor.Builder.CreationCompletedEvent -= UpdateNavMeshObstacle;
        }
    }
}

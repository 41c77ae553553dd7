/*
 * Rewrites contact normals and separation distances after contacts are created and before
 * Jacobians are built, for contacts involving a dynamic body or a car. OnCreate sets up three
 * component lookups and switches off the Drasario.Vehicle.DOTS ModifyNarrowphaseContactsSystem.
 * OnUpdate refreshes the lookups and schedules one contacts job over the physics world. For each
 * contact point the job runs two passes. The first replaces a manifold's normal with a leaf
 * collider's plane normal at the manifold's first point and keeps the distance scale in a field
 * for its later points. The second flattens steep or vehicle-versus-traffic normals against an
 * averaged vehicle up direction.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;

namespace Drasario.GCU3.Dynamics.System
{
	[UpdateInGroup(typeof(PhysicsSimulationGroup))]
	[UpdateAfter(typeof(PhysicsCreateContactsGroup))] // Update after contacts are created
	[UpdateBefore(typeof(PhysicsCreateJacobiansGroup))] // Update before constraint jacobians are created
	[BurstCompile] // Use Burst for maximum performance
	public partial struct GCU3ModifyNarrowphaseContactsSystem : ISystem
	{
		private ComponentLookup<Drasario.Vehicle.DOTS.VehicleDynamicsComponentData> _vehicleDynamicsComponentDataFromEntityRO;
		private ComponentLookup<Drasario.Vehicle.DOTS.CarDynamicsComponentData> _carDynamicsComponentDataFromEntityRO;
		private ComponentLookup<TrafficDynamicsComponentData> _trafficDynamicsComponentDataFromEntityRO;

		[BurstDiscard]
		public void OnCreate(ref SystemState state)
		{
			_vehicleDynamicsComponentDataFromEntityRO = state.GetComponentLookup<Drasario.Vehicle.DOTS.VehicleDynamicsComponentData>(false);
			_carDynamicsComponentDataFromEntityRO = state.GetComponentLookup<Drasario.Vehicle.DOTS.CarDynamicsComponentData>(false);
			_trafficDynamicsComponentDataFromEntityRO = state.GetComponentLookup<TrafficDynamicsComponentData>(false);

			// Looks up the other contact system and clears its Enabled flag once, at creation;
			// nothing in this file sets it again.
			var drasario_modifyNarrowphaseContactsSystem = state.World.GetExistingSystem<Drasario.Vehicle.DOTS.ModifyNarrowphaseContactsSystem>();
			state.World.Unmanaged.ResolveSystemStateRef(drasario_modifyNarrowphaseContactsSystem).Enabled = false;
		}

		[BurstCompile]
		public void OnDestroy(ref SystemState state) { }

		[BurstCompile]
		public void OnUpdate(ref SystemState state)
		{
			// Without a physics world or simulation singleton there is no contact stream, so the
			// update returns before refreshing the lookups.
			if (!SystemAPI.TryGetSingleton<PhysicsWorldSingleton>(out var physicsWorldSingleton)) { return; }
			if (!SystemAPI.TryGetSingletonRW(out RefRW<SimulationSingleton> simulationSingletonRW)) { return; }

			// Lookups must be refreshed each update before being copied into the job, or they
			// would carry stale type and version data.
			_vehicleDynamicsComponentDataFromEntityRO.Update(ref state);
			_carDynamicsComponentDataFromEntityRO.Update(ref state);
			_trafficDynamicsComponentDataFromEntityRO.Update(ref state);

			var simulationSingleton = simulationSingletonRW.ValueRW;
			if (simulationSingleton.Type == SimulationType.NoPhysics) return;

			var world = physicsWorldSingleton.PhysicsWorld;
			GCU3ModifyNormalsJob modifyNormalsJob = new GCU3ModifyNormalsJob
			{
				World = world,
				VehicleDynamicsComponentDataFromEntityRO = _vehicleDynamicsComponentDataFromEntityRO,
				CarDynamicsComponentDataFromEntityRO = _carDynamicsComponentDataFromEntityRO,
				TrafficDynamicsComponentDataFromEntityRO = _trafficDynamicsComponentDataFromEntityRO,
			};

			// Execute is called per contact point, with each manifold's points visited in order
			// after its header; _distanceScale set at point 0 relies on that order to reach the
			// manifold's later points.
			state.Dependency = modifyNormalsJob.Schedule(simulationSingleton, ref world, state.Dependency);
		}

		[BurstCompile]
		private struct GCU3ModifyNormalsJob : IContactsJob
		{
			// Stores the contact modification distance scale in a temporary variable before it's applied to the contact distance
			private float _distanceScale;

			[ReadOnly]
			internal ComponentLookup<Drasario.Vehicle.DOTS.CarDynamicsComponentData> CarDynamicsComponentDataFromEntityRO;
			[ReadOnly]
			internal ComponentLookup<Drasario.Vehicle.DOTS.VehicleDynamicsComponentData> VehicleDynamicsComponentDataFromEntityRO;
			[ReadOnly]
			internal ComponentLookup<TrafficDynamicsComponentData> TrafficDynamicsComponentDataFromEntityRO;
			[ReadOnly]
			internal PhysicsWorld World;

			[BurstCompile]
			public unsafe void Execute(ref ModifiableContactHeader contactHeader, ref ModifiableContactPoint contactPoint)
			{
				// PhysicsWorld stores dynamic bodies first, so an index below NumDynamicBodies
				// marks a dynamic body.
				bool isBodyADynamic = contactHeader.BodyIndexA < World.NumDynamicBodies;
				bool isBodyBDynamic = contactHeader.BodyIndexB < World.NumDynamicBodies;

				if (isBodyADynamic || isBodyBDynamic)
				{
					// If this is the first contact point in the manifold, add all the contact normals to our running total
					if (contactPoint.Index == 0)
					{
						// Every manifold starts at scale 1, so manifolds the rewrite below
						// does not touch keep their distance unchanged.
						_distanceScale = 1;

						int dynamicBodyIndex = isBodyADynamic ? contactHeader.BodyIndexA : contactHeader.BodyIndexB;
						int staticBodyIndex = isBodyBDynamic ? contactHeader.BodyIndexA : contactHeader.BodyIndexB;
						var dynamicBody = World.Bodies[dynamicBodyIndex];
						var staticBody = World.Bodies[staticBodyIndex];

						// Only composite dynamic bodies are reworked: the dynamic side's collider
						// key picks the leaf that was hit, and for convex or box leaves its first
						// plane normal, rotated by body then child rotation into world space,
						// becomes the manifold normal.
						if (dynamicBody.Collider.Value.CollisionType == CollisionType.Composite)
						{
							dynamicBody.Collider.Value.GetLeaf(isBodyADynamic ? contactHeader.ColliderKeyA : contactHeader.ColliderKeyB, out ChildCollider leaf);
							if (leaf.Collider->Type == ColliderType.Convex || leaf.Collider->Type == ColliderType.Box)
							{
								PolygonCollider* polygonCollider = (PolygonCollider*)leaf.Collider;
								float3 newNormal = math.rotate(math.mul(dynamicBody.WorldFromBody.rot, leaf.TransformFromChild.rot), polygonCollider->Planes[0].Normal);

								// The normal is flipped to face the point one unit above the other
								// body's origin, seen from the contact. Example: contact at
								// (0,0,0), other body at the origin, vec = (0,1,0); a normal of
								// (0,-1,0) gives dot -1 and becomes (0,1,0).
								var vec = (staticBody.WorldFromBody.pos + math.up() - contactPoint.Position);
								if (math.dot(newNormal, vec) < 0)
									newNormal = -newNormal;

								// The scale is the cosine between new and old normals. Example: a
								// 60° turn gives 0.5, so a distance of 0.2 becomes 0.1; a reversed
								// normal makes the scale negative.
								_distanceScale = math.dot(newNormal, contactHeader.Normal);
								contactHeader.Normal = newNormal;
							}
						}
					}

					// Applied to every point of the manifold, point 0 included, using the scale
					// set at that manifold's first point.
					contactPoint.Distance *= _distanceScale;
				}

				var up = math.up();
				// Second pass, run whether or not the first changed anything: it fires for a
				// vehicle touching a traffic entity in either order, or when the normal is more
				// than about 71° from world up (dot below 0.33).
				if ((VehicleDynamicsComponentDataFromEntityRO.HasComponent(contactHeader.EntityA) && TrafficDynamicsComponentDataFromEntityRO.HasComponent(contactHeader.EntityB)) ||
					(VehicleDynamicsComponentDataFromEntityRO.HasComponent(contactHeader.EntityB) && TrafficDynamicsComponentDataFromEntityRO.HasComponent(contactHeader.EntityA)) ||
					(math.dot(up, contactHeader.Normal) < 0.33f))
				{
					var entityA = contactHeader.EntityA;
					var entityB = contactHeader.EntityB;
					float3 averagePosition = float3.zero;
					float3 averageNormal = float3.zero;
					int averageNbr = 0;

					// Each side with both car and vehicle data adds its world-space centre of
					// mass, plus its own up vector when the other side is traffic or vehicle, or
					// else its averaged ground normal turned to point upward.
					if (CarDynamicsComponentDataFromEntityRO.TryGetComponent(entityA, out var carDynamicsA) && VehicleDynamicsComponentDataFromEntityRO.TryGetComponent(entityA, out var vehicleDynamicsComponentDataA))
					{
						var nativeVehicleDynamicsA = vehicleDynamicsComponentDataA.NativeVehicleDynamics;
						averagePosition += math.transform(nativeVehicleDynamicsA.LocalToWorld, nativeVehicleDynamicsA.LocalCenterOfMass);

						if (TrafficDynamicsComponentDataFromEntityRO.HasComponent(entityB) || VehicleDynamicsComponentDataFromEntityRO.HasComponent(entityB))
							averageNormal += nativeVehicleDynamicsA.Up;
						else
						{
							var p = carDynamicsA.NativeCarDynamics.ComputeAverageGround(in nativeVehicleDynamicsA);

							// Seen from bottom, floor normal is wrong
							float3 normalA = p.normal;
							if (normalA.y < 0) normalA = -normalA;

							averageNormal += normalA;
						}

						averageNbr++;
					}

					if (CarDynamicsComponentDataFromEntityRO.TryGetComponent(entityB, out var carDynamicsB) && VehicleDynamicsComponentDataFromEntityRO.TryGetComponent(entityB, out var vehicleDynamicsComponentDataB))
					{
						var nativeVehicleDynamicsB = vehicleDynamicsComponentDataB.NativeVehicleDynamics;
						averagePosition += math.transform(nativeVehicleDynamicsB.LocalToWorld, nativeVehicleDynamicsB.LocalCenterOfMass);

						if (TrafficDynamicsComponentDataFromEntityRO.HasComponent(entityA) || VehicleDynamicsComponentDataFromEntityRO.HasComponent(entityA))
							averageNormal += nativeVehicleDynamicsB.Up;
						else
						{
							var p = carDynamicsB.NativeCarDynamics.ComputeAverageGround(in nativeVehicleDynamicsB);

							// Seen from bottom, floor normal is wrong
							float3 normalB = p.normal;
							if (normalB.y < 0) normalB = -normalB;

							averageNormal += normalB;
						}

						averageNbr++;
					}

					// With no contribution from either side the contact keeps what the first pass
					// produced.
					if (averageNbr >= 1)
					{
						float inv = (1.0f / averageNbr);
						averageNormal *= inv;
						// If two opposite normals cancel, normalizesafe falls back to world up.
						averageNormal = math.normalizesafe(averageNormal, math.up());
						averagePosition *= inv;

						var plane = PlaneFromDirection(averagePosition, averageNormal);

						// Removing the component along the averaged normal keeps only the part of
						// the contact normal lying across the vehicles' up direction.
						var newNormal = Drasario.DOTS.MathUtils.ProjectOnPlane(contactHeader.Normal, averageNormal);

						// A normal nearly parallel to the averaged normal projects to almost zero
						// and cannot be normalized; then position, normal and distance all stay
						// unchanged.
						if (math.lengthsq(newNormal) > 0.000001f) // Security
						{
							contactPoint.Position = plane.Projection(contactPoint.Position);

							newNormal = math.normalize(newNormal);
							// blend at low severity (more likely the chassis is at risk than the wheel is)
							newNormal = math.lerp(newNormal, contactHeader.Normal, 0.1f);

							// Example with averaged normal (0,1,0) and old normal (0.6,0.8,0):
							// projection (1,0,0), blend (0.96,0.08,0), scale 0.576+0.064 = 0.64,
							// multiplied onto any first-pass scale.
							var newDistanceScale = math.dot(newNormal, contactHeader.Normal);

							contactHeader.Normal = newNormal;
							contactPoint.Distance *= newDistanceScale;
						}
					}
				}
			}

			/// <summary>
			/// Plane in normal-and-offset form: points p with dot(up, p) + d = 0 lie on it.
			/// Example: origin (0,2,0) and direction (0,5,0) give up (0,1,0), d = -2, the plane y =
			/// 2.
			/// </summary>
			internal static Plane PlaneFromDirection(float3 origin, float3 direction)
			{
				var up = math.normalize(direction);
				return new Plane(up, -math.dot(up, origin));
			}
		}
	}
}

/*
 * Rewrites contact normals and distances between Unity Physics narrowphase and Jacobian creation,
 * so vehicles sit on terrain the way their collider shape expects. OnUpdate refreshes two
 * component lookups and schedules ModifyNormalsJob over the simulation's contacts. It does nothing
 * if the physics world or simulation singleton is missing, or if the simulation type is NoPhysics.
 * The job handles each contact point in two steps. When either body is dynamic, the normal is
 * rebuilt from the vehicle collider's first face plane. Then, if the resulting normal is steep and
 * car entities are involved, the point is flattened onto a plane through the cars' averaged centre
 * of mass and the normal is projected onto that plane.
 */
using Drasario.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Transforms;

namespace Drasario.Vehicle.DOTS
{
    [BurstCompile]
    [UpdateInGroup(typeof(PhysicsSimulationGroup))]
    [UpdateAfter(typeof(PhysicsCreateContactsGroup))]
    [UpdateBefore(typeof(PhysicsCreateJacobiansGroup))]
    public partial struct ModifyNarrowphaseContactsSystem : ISystem
    {
        private EntityQuery _vehicleQuery;

        private ComponentLookup<VehicleDynamicsComponentData> _dynamicsComponentDataFromEntityRO;
        private ComponentLookup<CarDynamicsComponentData> _carDynamicsComponentDataFromEntityRO;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            _dynamicsComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsComponentData>();
            _carDynamicsComponentDataFromEntityRO = state.GetComponentLookup<CarDynamicsComponentData>();
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Returning early leaves every narrowphase contact unmodified for this step.
            if (!SystemAPI.TryGetSingleton(out PhysicsWorldSingleton physicsWorldSingleton))
            {
                return;
            }

            if (!SystemAPI.TryGetSingletonRW(out RefRW<SimulationSingleton> simulationSingletonRef))
            {
                return;
            }

            // Both lookups are refreshed here so the copies handed to the job are valid for this
            // frame.
            _dynamicsComponentDataFromEntityRO.Update(ref state);
            _carDynamicsComponentDataFromEntityRO.Update(ref state);

            SimulationSingleton simulation = simulationSingletonRef.ValueRW;
            if (simulation.Type == SimulationType.NoPhysics)
            {
                return;
            }

            PhysicsWorld physicsWorld = physicsWorldSingleton.PhysicsWorld;

            ModifyNormalsJob normalsJob = new ModifyNormalsJob
            {
                World = physicsWorld,
                DynamicsComponentDataFromEntityRO = _dynamicsComponentDataFromEntityRO,
                CarDynamicsComponentDataFromEntityRO = _carDynamicsComponentDataFromEntityRO
            };
            // The job is chained on the system's dependency, so it runs after the contacts are
            // produced and before later physics systems read them.
            state.Dependency = normalsJob.Schedule(simulation, ref physicsWorld, state.Dependency);
        }

        

        [BurstCompile]
        private struct ModifyNormalsJob : IContactsJob
        {
            [ReadOnly]
            public ComponentLookup<CarDynamicsComponentData> CarDynamicsComponentDataFromEntityRO;
            [ReadOnly]
            public ComponentLookup<VehicleDynamicsComponentData> DynamicsComponentDataFromEntityRO;
            [ReadOnly]
            public PhysicsWorld World;

            /// <summary>
            /// Holds the factor applied to the contact distance. It is reset to 1 on every call
            /// with a dynamic body, so only an index-0 point can receive a value other than 1.
            /// </summary>
            private float _distanceScale;
            [BurstCompile]
            public unsafe void Execute(ref ModifiableContactHeader contactHeader, ref ModifiableContactPoint contactPoint)
            {
                // Unity Physics stores dynamic bodies first, at indices below NumDynamicBodies;
                // this comparison marks a body as dynamic only when its index is below that count.
                bool isBodyADynamic = contactHeader.BodyIndexA < World.NumDynamicBodies;
                bool isBodyBDynamic = contactHeader.BodyIndexB < World.NumDynamicBodies;
                // Contacts between two static bodies skip this step entirely and go straight to
                // the steep-normal check.
                if (isBodyADynamic || isBodyBDynamic)
                {
                    _distanceScale = 1;
                    // only modify on the first contact point
                    if (contactPoint.Index == 0)
                    {
                        // get the plane from the terrain body, so we modify the contac normal to what we
                        // expect from the terrain mesh
                        int vehicleBodyIndex = isBodyADynamic ? contactHeader.BodyIndexA : contactHeader.BodyIndexB;
                        // With A dynamic and B static, the vehicle is body A and the terrain is
                        // body B; with only B dynamic, the roles swap.
                        int terrainBodyIndex = isBodyBDynamic ? contactHeader.BodyIndexA : contactHeader.BodyIndexB;

                        RigidBody vehicleBody = World.Bodies[vehicleBodyIndex];
                        RigidBody terrainBody = World.Bodies[terrainBodyIndex];

                        // may need to check for triangles too but currently we are using convex all the way
                        if (vehicleBody.Collider.Value.CollisionType == CollisionType.Convex)
                        {
                            //this is a convex hull
                            vehicleBody.Collider.Value.GetLeaf(isBodyADynamic ? contactHeader.ColliderKeyA : contactHeader.ColliderKeyB, out ChildCollider vehicleChildCollider);

                            // Only Convex and Box colliders are polygon colliders, and the pointer
                            // cast below relies on that.
                            if (vehicleChildCollider.Collider->Type == ColliderType.Convex || vehicleChildCollider.Collider->Type == ColliderType.Box)
                            {
                                //this should be true at all times for raycast vehicles but keep the check for safety
                                // we want to adjust our contact normals to face the terrain object
                                PolygonCollider* polygonCollider = (PolygonCollider*)vehicleChildCollider.Collider;
                                // The first face plane normal is taken from child space to world
                                // space by composing the body rotation with the child's rotation.
                                float3 newNormal = math.rotate(math.mul(vehicleBody.WorldFromBody.rot, vehicleChildCollider.TransformFromChild.rot), polygonCollider->Planes[0].Normal);

                                // has to face terrain, should we be using the normal from the body
                                float3 toTerrain = terrainBody.WorldFromBody.pos + new float3(0, 1, 0) - contactPoint.Position;

                                // The normal is flipped when it points away from that target, so
                                // it always faces the terrain.
                                if (math.dot(newNormal, toTerrain) < 0)
                                {
                                    newNormal = -newNormal;
                                }

                                // The scale is the cosine between the new and old normals; a 60
                                // degree change gives 0.5, which halves the contact distance.
                                _distanceScale = math.dot(newNormal, contactHeader.Normal);
                                contactHeader.Normal = newNormal;
                            }
                        }
                    }
                    contactPoint.Distance *= _distanceScale;
                }

                // math.up() is (0,1,0), so this tests the normal's Y component. Normals more than
                // about 71 degrees from vertical, including downward ones, count as steep.
                if (math.dot(math.up(), contactHeader.Normal) < 0.33f)
                {
                    //normal is not flat
                    Entity entityA = contactHeader.EntityA;
                    Entity entityB = contactHeader.EntityB;
                    float3 position = float3.zero;
                    float3 up = float3.zero;
                    int cars = 0;

                    if (CarDynamicsComponentDataFromEntityRO.HasComponent(entityA))
                    {
                        CarDynamicsComponentData carDynamicsComponentData = CarDynamicsComponentDataFromEntityRO[entityA];
                        NativeVehicleDynamics nativeVehicleDynamics = DynamicsComponentDataFromEntityRO[entityA].NativeVehicleDynamics;
                        // This is the car's centre of mass in world space, summed here so it can
                        // be averaged below.
                        position += math.transform(nativeVehicleDynamics.LocalToWorld, nativeVehicleDynamics.LocalCenterOfMass);
                        up += nativeVehicleDynamics.Up;

                        cars++;
                    }
                    if (CarDynamicsComponentDataFromEntityRO.HasComponent(entityB))
                    {
                        CarDynamicsComponentData carDynamicsComponentData = CarDynamicsComponentDataFromEntityRO[entityB];
                        NativeVehicleDynamics nativeVehicleDynamics = DynamicsComponentDataFromEntityRO[entityB].NativeVehicleDynamics;
                        position += math.transform(nativeVehicleDynamics.LocalToWorld, nativeVehicleDynamics.LocalCenterOfMass);
                        up += nativeVehicleDynamics.Up;

                        cars++;
                    }
                    // The count is 0, 1 or 2. Averaging the ups (0,1,0) and (1,0,0) gives
                    // (0.5,0.5,0), which normalises to about (0.707,0.707,0).
                    if (cars > 0)
                    {
                        float invCars = 1f / cars;
                        up *= invCars;
                        up = math.normalize(up);
                        position *= invCars;
                        // The plane passes through the averaged centre of mass, with the averaged
                        // up as its normal.
                        Plane planeUp = PlaneFromDirection(position, up);

                        //project on up plane -> ground is flat
                        contactPoint.Position = planeUp.Projection(contactPoint.Position);

                        // Removing the up component leaves the normal lying in the car's ground
                        // plane before it is normalised.
                        float3 newNormal = (contactHeader.Normal).ProjectOnPlane(up);
                        newNormal = math.normalize(newNormal);

                        // lerp with original plane to blend beween the plane computed with up and the actual contact plane
                        // this is to make sure the car is not twitchy, and reaches an equilibrium
                        newNormal = math.lerp(newNormal, contactHeader.Normal, 0.1f);


                        // Because the lerped normal is not unit length, this dot product reflects
                        // both the angle change and the shortened length.
                        float newDistanceScale = math.dot(newNormal, contactHeader.Normal);

                        contactHeader.Normal = newNormal;
                        contactPoint.Distance *= newDistanceScale;
                    }
                }
            }

            /// <summary>
            /// The returned plane contains origin: with direction (0,2,0) and origin (0,5,0), the
            /// normal is (0,1,0) and the distance is -5, so the dot product plus the distance
            /// equals 0 at the origin.
            /// </summary>
            internal static Plane PlaneFromDirection(float3 origin, float3 direction)
            {
                // Can optimize by assuming normalized direction
                float3 normalHat = math.normalize(direction);
                return new Plane(normalHat, -math.dot(normalHat, origin));
            }
        }
    }
}

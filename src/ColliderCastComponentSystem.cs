using System.Numerics;
using Unity.Burst;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;

using Aabb = Unity.Physics.Aabb;
using Collider = Unity.Physics.Collider;
using Material = Unity.Physics.Material;
using Ray = Unity.Physics.Ray;
using RigidBody = Unity.Physics.RigidBody;

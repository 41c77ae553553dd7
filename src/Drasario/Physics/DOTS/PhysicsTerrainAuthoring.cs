/*
 * Builds a Unity Physics terrain collider from the Unity Terrain's heightmap at Start and puts it
 * on a new entity in the main DOTS world, then removes the GameObject's own TerrainCollider. The
 * entity gets LocalToWorld and LocalTransform from this transform, the collider, the default
 * material extra-info blob and physics world index 0. This component owns the entity and the
 * collider blob and releases both in OnDestroy.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.Physics.DOTS
{
    [RequireComponent(typeof(UnityEngine.Terrain))]
    public class PhysicsTerrainAuthoring : MonoBehaviour
    {
        private Entity _terrainEntity = Entity.Null;

        private BlobAssetReference<Unity.Physics.Collider> _blobAssetReferenceCollider;
        private World _world;

        private void Start()
        {
	        UnityEngine.Terrain terrain = GetComponent<UnityEngine.Terrain>();
	        // The CommonDOTSManager scene singleton is not auto-created, so it must already exist
	        // when Start runs.
	        _world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
	        CreateTerrainColliderEntity(CreateTerrainCollider(terrain));
	        if (TryGetComponent(out UnityEngine.TerrainCollider terrainCollider))
	        {
		        Destroy(terrainCollider);
	        }
        }
        
        private PhysicsCollider CreateTerrainCollider(UnityEngine.Terrain terrain)
        {
	        // GetHeights returns a [row, column] array covering the whole square heightmap, and
	        // the loop flattens it row by row; with a resolution of 3, the value at [1, 2] ends up
	        // at index 1*3+2 = 5.
	        var heights = terrain.terrainData.GetHeights(0, 0,
		        terrain.terrainData.heightmapResolution, terrain.terrainData.heightmapResolution);
	        var nativeArray = new NativeArray<float>(heights.Length, Allocator.Temp);
	        var countRow = heights.GetLength(0);
	        var countColumn = heights.GetLength(1);
	        int loopIndex = 0;
	        for (int loopRow = 0; loopRow < countRow; loopRow++)
	        {
		        for (int loopColumn = 0; loopColumn < countColumn; loopColumn++)
		        {
			        nativeArray[loopIndex] = heights[loopRow, loopColumn];
			        loopIndex++;
		        }
	        }

	        Unity.Physics.Material material = Unity.Physics.Material.Default;
	        // Contacts with the terrain raise collision events.
	        material.CollisionResponse = CollisionResponsePolicy.CollideRaiseCollisionEvents;

	        // Setting every bit of CollidesWith lets the ground collide with all layers;
	        // DynamicsManager supplies the layer it belongs to.
	        CollisionFilter collisionFilter = new CollisionFilter()
	        {
		        BelongsTo = DynamicsManager.Instance.GroundBelongsTo.Value,
		        CollidesWith = ~(uint)0
	        };

	        int2 size = new int2(terrain.terrainData.heightmapResolution, terrain.terrainData.heightmapResolution);
	        _blobAssetReferenceCollider = Unity.Physics.TerrainCollider.Create(nativeArray, 
		        size,
		        terrain.terrainData.heightmapScale,
		        Unity.Physics.TerrainCollider.CollisionMethod.Triangles,
		        collisionFilter,
		        material);

	        // The Temp heights buffer is freed as soon as Create has used it; the blob stays in a
	        // field until OnDestroy disposes it.
	        nativeArray.Dispose();
	        
	        return new PhysicsCollider() {Value = _blobAssetReferenceCollider};
        }

        private void CreateTerrainColliderEntity(PhysicsCollider terrainPhysicsCollider)
        {
	        _terrainEntity = _world.EntityManager.CreateEntity();
	        
	        _world.EntityManager.AddComponentData(_terrainEntity, new LocalToWorld() {Value = transform.localToWorldMatrix});
	        LocalTransform localTransform = new LocalTransform()
	        {
		        Position = transform.position,
		        Rotation = transform.rotation,
		        Scale = 1.0f
	        };
	        _world.EntityManager.AddComponentData(_terrainEntity, localTransform);
	        _world.EntityManager.AddComponentData(_terrainEntity, terrainPhysicsCollider);
	        PhysicsMaterialExtraInfosComponentData physicsMaterialExtraInfosComponentData = new PhysicsMaterialExtraInfosComponentData();
	        physicsMaterialExtraInfosComponentData.Init(
		        SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance.GetDefaultPhysicsMaterialExtraInfosBlob());
	        _world.EntityManager.AddComponentData(_terrainEntity, physicsMaterialExtraInfosComponentData);
	        // Shared component value 0 places the entity in the default physics world.
	        _world.EntityManager.AddSharedComponentManaged(_terrainEntity, default(PhysicsWorldIndex));
        }
        
        private void OnDestroy()
        {
	        // The null check skips removing the entity when Start never set the world; the entity
	        // holding the collider is destroyed before its blob is disposed.
	        _world?.EntityManager.DestroyEntity(_terrainEntity);
	        _world = null;
	        _blobAssetReferenceCollider.Dispose();
        }
    }
}

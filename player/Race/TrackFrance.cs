// The track of the race in France (its scene, Track_France), built in code as the scene file would hold it: a short
// loop on flat ground, a rounded rectangle of some 890 m, with its racing line (the RacingLineDOTSComponent and the
// serialized racing line it holds: gates, links, the main route, waypoints, a zone for each corner and a braking
// point before it) and its ground (a flat terrain, whose collider the game's PhysicsTerrainAuthoring puts in the
// main DOTS world). Art blank.
using System;
using System.Collections.Generic;
using Drasario.RacingLine.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics.Authoring;
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class TrackFrance
    {
        /// <summary>The names of the racing lines' route tags, a bit each (the racing line project settings' route
        /// tags): the main route carries Main, which the route configuration (id 0) names as its main route tags.</summary>
        public static readonly string[] RouteTags = { "Main" };
        public const int MainRouteTags = 1 << 0;

        /// <summary>The project's physics categories that the ground takes part in: the ground's own, which the dynamics
        /// manager gives the ground's collider, and the vehicles' ground rays', which the dynamics managers cast against it.</summary>
        public static readonly PhysicsCategoryTags GroundCategory = new PhysicsCategoryTags { Category00 = true },
            GroundRaysCategory = new PhysicsCategoryTags { Category01 = true };

        /// <summary>The road's half width, on each side of the racing line (its track limits).</summary>
        public const float HalfWidth = 8f;

        private const float CornerRadius = 40f, StraightStep = 20f;
        private const int CornerSteps = 4;

        /// <summary>The loop from the start line, in the middle of the home straight: each section a straight's
        /// length, or a corner's turn (degrees, to the left).</summary>
        private static readonly (float length, float turn)[] Sections =
        {
            (120f, 0f), (0f, -90f), (80f, 0f), (0f, -90f), (240f, 0f), (0f, -90f), (80f, 0f), (0f, -90f), (120f, 0f),
        };

        /// <summary>The racing line's gates in driving order, from the start line (gate 0) around the loop, on the
        /// ground (y 0); the driving direction at each. Gates 12, 24 and 36 are a quarter, half and three quarters
        /// of a lap.</summary>
        public static readonly Vector3[] Gates, Directions;

        /// <summary>The first and the last gate of each corner.</summary>
        private static readonly (int start, int end)[] Corners;

        static TrackFrance()
        {
            var gates = new List<Vector3>();
            var directions = new List<Vector3>();
            var corners = new List<(int, int)>();
            var position = new Vector3(80f, 0f, 0f);
            float heading = 0f;
            foreach ((float length, float turn) in Sections)
            {
                int steps = turn == 0f ? (int)(length / StraightStep) : CornerSteps;
                float turnStep = turn / steps;
                // A step along a straight, or the chord of the corner's arc.
                float step = turn == 0f ? length / steps : 2f * CornerRadius * Mathf.Sin(Mathf.Abs(turnStep) * Mathf.Deg2Rad / 2f);
                if (turn != 0f) corners.Add((gates.Count, gates.Count + steps));
                for (int i = 0; i < steps; i++)
                {
                    gates.Add(position);
                    directions.Add(Direction(heading));
                    position += Direction(heading + turnStep / 2f) * step;
                    heading += turnStep;
                }
            }
            Gates = gates.ToArray();
            Directions = directions.ToArray();
            Corners = corners.ToArray();
        }

        private static Vector3 Direction(float heading) => new Vector3(Mathf.Sin(heading * Mathf.Deg2Rad), 0f, Mathf.Cos(heading * Mathf.Deg2Rad));

        /// <summary>The right of the driving direction at a gate.</summary>
        public static Vector3 Right(int gate) => Vector3.Cross(Vector3.up, Directions[gate]);

        /// <summary>Facing the driving direction at a gate (a car on the grid, a race marker).</summary>
        public static Quaternion Orientation(int gate) => Quaternion.LookRotation(Directions[gate], Vector3.up);

        /// <summary>A point on the ground near a gate: ahead of it along the driving direction (behind when negative)
        /// and to its right (left when negative).</summary>
        public static Vector3 Offset(int gate, float ahead, float right) => Gates[gate] + Directions[gate] * ahead + Right(gate) * right;

        /// <summary>The track's scene: its racing line, and its ground, a flat terrain of 1 km around the loop.</summary>
        public static void Build()
        {
            Add(Obj("RacingLine"), "Drasario.RacingLine.DOTS.RacingLineDOTSComponent", ("_serializedRacingLineContainer", RacingLine()));
            GameObject ground = Obj("Ground");
            ground.transform.position = new Vector3(-500f, 0f, -500f);
            ground.AddComponent<UnityEngine.Terrain>().terrainData = new TerrainData { size = new Vector3(1000f, 600f, 1000f) };
            Add(ground, "Drasario.Physics.DOTS.PhysicsTerrainAuthoring");
            TrackNetworkScene.Build();
        }

        /// <summary>The racing line asset (a SerializedRacingLineContainer), as the racing line editor saves it.</summary>
        public static ScriptableObject RacingLine() => Asset("Drasario.RacingLine.DOTS.SerializedRacingLineContainer",
            ("_version", SerializedRacingLineContainer.CURRENT_VERSION), ("_racingLineData", RacingLineData()),
            ("_routeTagsMetadata", RouteTags), ("_datapointTagsMetadata", new string[0]), ("_zonesTagsMetadata", new string[0]));

        /// <summary>The racing line blob's root, the game's RacingLineBlob (internal to its assembly), field for field.</summary>
        private struct RacingLineBlobRoot
        {
            public int version;
            public RacingLineGates gates;
            public RacingLineGatesLinks gatesLinks;
            public RacingLineGatesWaypoints gatesWaypointsData;
            public RacingLineRoutes routesData;
            public BlobArray<RacingLineZone> zonesData;
            public BlobArray<RacingLineDataPoint> dataPoints;
        }

        /// <summary>The serialized racing line: the blob written as the container reads it back (its header, then
        /// its data). One route, the main one, loops through every link; a gate's up is the world's up.</summary>
        private static unsafe byte[] RacingLineData()
        {
            int count = Gates.Length;
            var builder = new BlobBuilder(Allocator.Temp);
            ref RacingLineBlobRoot root = ref builder.ConstructRoot<RacingLineBlobRoot>();
            root.version = SerializedRacingLineContainer.CURRENT_VERSION;
            BlobBuilderArray<float3> positions = builder.Allocate(ref root.gates.gatesPositions, count);
            BlobBuilderArray<float3> rights = builder.Allocate(ref root.gates.gatesRightDirection, count);
            BlobBuilderArray<float3> ups = builder.Allocate(ref root.gates.gatesUpDirection, count);
            BlobBuilderArray<RacingLineGateLink> links = builder.Allocate(ref root.gatesLinks.links, count);
            BlobBuilderArray<RacingLineGateWaypoints> waypoints = builder.Allocate(ref root.gatesWaypointsData.gatesWaypoints, count);
            for (int i = 0; i < count; i++)
            {
                positions[i] = Gates[i];
                rights[i] = Right(i);
                ups[i] = Vector3.up;
                links[i] = new RacingLineGateLink { currentGate = new RacingLineGateId(i), nextGate = new RacingLineGateId((i + 1) % count) };
                waypoints[i] = new RacingLineGateWaypoints(HalfWidth, HalfWidth, HalfWidth, HalfWidth, 0);
            }

            builder.Allocate(ref root.routesData.Routes, 1)[0] = new RacingLineRoute { fromGateLinkId = new RacingLineGateLinkId(0), toGateLinkId = new RacingLineGateLinkId(count - 1) };
            builder.Allocate(ref root.routesData.RoutesConnections, 1)[0] = new RacingLineRouteConnection { fromRouteId = new RacingLineRouteId(0), toRouteId = new RacingLineRouteId(0) };
            builder.Allocate(ref root.routesData.RouteTags, 1)[0] = new RacingLineRouteTag { Tags = MainRouteTags };

            // A zone for each corner, and a braking point half a link before it.
            BlobBuilderArray<RacingLineZone> zones = builder.Allocate(ref root.zonesData, Corners.Length);
            BlobBuilderArray<RacingLineDataPoint> dataPoints = builder.Allocate(ref root.dataPoints, Corners.Length);
            for (int i = 0; i < Corners.Length; i++)
            {
                (int start, int end) = Corners[i];
                zones[i] = new RacingLineZone { zoneStartGateId = new RacingLineGateId(start), zoneEndGateId = new RacingLineGateId(end % count) };
                dataPoints[i] = new RacingLineDataPoint { gateLinkId = new RacingLineGateLinkId(start - 1), position = (Gates[start - 1] + Gates[start]) / 2f, normal = Vector3.up };
            }

            BlobAssetReference<RacingLineBlobRoot> blob = builder.CreateBlobAssetReference<RacingLineBlobRoot>(Allocator.Persistent);
            builder.Dispose();
            int length = blob.GetLength();
            var data = new byte[sizeof(BlobAssetHeader) + length];
            fixed (byte* bytes = data)
            {
                *(BlobAssetHeader*)bytes = BlobAssetHeader.CreateForSerialize(length, blob.GetHash64());
                Buffer.MemoryCopy(blob.GetUnsafePtr(), bytes + sizeof(BlobAssetHeader), length, length);
            }
            blob.Dispose();
            return data;
        }
    }
}

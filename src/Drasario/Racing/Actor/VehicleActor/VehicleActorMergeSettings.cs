/*
 * Unity asset holding an ordered list of named merge chunks. Each chunk saves its root transform
 * name in the asset, while its resolved RootTransform exists only at runtime and is never saved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
public class VehicleActorMergeSettings : ScriptableObject
{
	[Serializable]
	public class ActorMergeChunk
	{
		[SerializeField]
		private string _chunkName = "Unamed Chunk";
		[SerializeField]
		private string _rootTransformName = string.Empty;
		/// <summary>
		/// NonSerialized, so it is null after loading until runtime code assigns it.
		/// </summary>
		[NonSerialized]
		private Transform _rootTransform;

		public string ChunkName { get => _chunkName; set => _chunkName = value; }
		public string RootTransformName { get => _rootTransformName; set => _rootTransformName = value; }
		public Transform RootTransform { get => _rootTransform; set => _rootTransform = value; }
	}

	[SerializeField]
	private List<ActorMergeChunk> _orderedMergeChunks = new List<ActorMergeChunk>();

	public List<ActorMergeChunk> OrderedMergeChunks => _orderedMergeChunks;
}

}

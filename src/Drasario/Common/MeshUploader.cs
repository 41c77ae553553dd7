using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace Drasario.Common
{
	/// <summary>
	/// The MeshUploader loads a MeshData to a Mesh after a certain delay (TimeSlice).
	/// This can be used to avoid high framerate hikes when dealing with heavy meshes (huge count of vertices).
	/// When the MeshData is loaded to the Mesh a MeshUploaderEvent is casted to inform anyone that is interessed that the Mesh is uploaded.
	/// </summary>
	public class MeshUploader
	{
		/// <summary>
		/// MeshUploadedEvent.
		/// </summary>
		public event Action<Mesh, MeshData, object> MeshUploadedEvent
		{
			// Removing before adding keeps each handler subscribed at most once, so subscribing
			// twice does not raise it twice per upload.
			add
			{
				m_meshUploadedEvent -= value;
				m_meshUploadedEvent += value;
			}
			remove
			{
				m_meshUploadedEvent -= value;
			}
		}

		/// <summary>
		/// IsRuning.
		/// </summary>
		public bool IsRuning
		{
			get
			{
				return m_running;
			}
		}

		/// <summary>
		/// HasPendingMeshes.
		/// </summary>
		public bool HasPendingMeshes
		{
			get
			{
				return m_items.Count > 0;
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public MeshUploader()
		{
			m_items = new List<Item>(64);
		}

		/// <summary>
		/// Start.
		/// </summary>
		public void Start()
		{
			// Guards against a second coroutine, which would drain the queue at twice the rate.
			if (m_running)
				return;
			m_running = true;

			CoroutineManager.Start(UploadCoroutine());
		}

		/// <summary>
		/// Stop.
		/// </summary>
		public void Stop()
		{
			// Only clears the flag. The coroutine exits at its next resume, and queued items stay
			// until Start is called again.
			m_running = false;
		}

		/// <summary>
		/// Adds a MeshData to a given Mesh (with some associated data),
		/// after the TimeSlice when the MeshData has many vertices, immediately otherwise.
		/// </summary>
		public void AddMesh(Mesh mesh, MeshData meshData, object data)
		{
			// Small meshes are uploaded and reported before AddMesh returns, even while the
			// uploader is not running.
			if (meshData.vertices.Length <= VertexCountTimeSliceThreshold)
			{
				meshData.ToMesh(mesh);
				if (m_meshUploadedEvent != null)
					m_meshUploadedEvent(mesh, meshData, data);
			}
			else
				m_items.Add(new Item { Mesh = mesh, MeshData = meshData, Data = data });
		}

		private IEnumerator UploadCoroutine()
		{
			while (m_running)
			{
				if (m_items.Count == 0)
				{
					yield return null;
					continue;
				}

				// Items are uploaded in insertion order, one per frame.
				Item item = m_items[0];
				m_items.RemoveAt(0);

				var meshData = item.MeshData;
				var mesh = item.Mesh;

				meshData.ToMesh(mesh);

				if (m_meshUploadedEvent != null)
					m_meshUploadedEvent(mesh, meshData, item.Data);

				yield return null;
			}
		}

		private struct Item
		{
			public Mesh Mesh;
			public MeshData MeshData;
			public object Data;
		}

		private const int VertexCountTimeSliceThreshold = 10000;

		private List<Item> m_items;
		private bool m_running;

		private Action<Mesh, MeshData, object> m_meshUploadedEvent;
	}
}

/*
 * Plain data holder for a camera's view, projection and camera matrices, its position and its near
 * and far clip distances.
 */
using UnityEngine;

namespace Drasario.Graphics
{
	public class CameraParameters
	{
		public Matrix4x4 cameraMatrix;
		public Matrix4x4 viewMatrix;
		public Matrix4x4 projMatrix;
		public Vector4 position;
		public float zNear;
		public float zFar;
	}
}

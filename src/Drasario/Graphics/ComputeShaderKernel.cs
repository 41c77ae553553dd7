/*
 * Pairs a kernel name, fixed at construction, with a ComputeKernel that TryCreate resolves against
 * a given shader and reports as valid or not.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
	public struct ComputeShaderKernel
	{
		private readonly string _name;
		public ComputeKernel kernel;

		public ComputeShaderKernel(string n)
		{
			_name = n;
			kernel = default;
		}
		
		public static bool TryCreate(ref ComputeShaderKernel kernel, ComputeShader shader)
		{
			kernel.kernel = ComputeKernel.TryCreate(shader, kernel._name);
			return ComputeKernel.IsValid(kernel.kernel);
		}
	}
}

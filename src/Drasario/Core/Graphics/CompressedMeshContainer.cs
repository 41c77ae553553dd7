namespace Drasario.Core.Graphics
{
    using Drasario.Common;
    using UnityEngine;

    /// <summary>
    /// An empty marker component.
    /// </summary>
    public class CompressedMeshContainer : MonoBehaviour
    {
    }
}

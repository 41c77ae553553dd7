/*
 * Describes a part type's animation: the name of the transform holding the animator, a list of
 * transform names, and parameters that each pair a PartAnimatorParameter with an animator
 * parameter name. It only stores and exposes these values.
 */
using Drasario.Serialization;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeAnimation
    {
        [DtdSerializeField]
        private string _animatorTransformName = string.Empty;

        [DtdSerializeField]
        private List<string> _instantiatedAnimatedTransforms = new List<string>();

        [DtdSerializeField]
        private List<VehiclePartTypeAnimatorParameter> _parameters = new List<VehiclePartTypeAnimatorParameter>();

        public string AnimatorTransformName => _animatorTransformName;
        public List<string> InstantiatedAnimatedTransforms => _instantiatedAnimatedTransforms;
        public List<VehiclePartTypeAnimatorParameter> Parameters => _parameters;
    }
}

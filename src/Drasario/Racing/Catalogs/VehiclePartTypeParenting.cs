/*
 * Lists a part type's parenting rules together with its graphic domain, which is Frame by default.
 */
using System.Collections.Generic;
using Drasario.Serialization;
using JetBrains.Annotations;
using UnityEngine.Assertions;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeParenting
    {
        [DtdSerializeField]
        private List<VehiclePartTypeParentingRule> _parentingRules = new List<VehiclePartTypeParentingRule>();
        
        [DtdSerializeField]
        private PartTypeGraphicDomain _graphicDomain = PartTypeGraphicDomain.Frame;

        public List<VehiclePartTypeParentingRule> ParentingRules => _parentingRules;
        public PartTypeGraphicDomain GraphicDomain => _graphicDomain;

        public bool GetCanBeOverriden()
        {
            // Only the first rule is inspected: overriding is allowed when both its hotspot name
            // and its root transform name are empty. An empty rule list throws here.
            return _parentingRules[0].ParentHotspotName == string.Empty && _parentingRules[0].BundleRootTransformName == string.Empty;
        }
    }
}

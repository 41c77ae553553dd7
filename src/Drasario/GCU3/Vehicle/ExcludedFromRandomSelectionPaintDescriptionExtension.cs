/*
 * Extension on vehicle paint descriptions holding one serialized flag, false unless set in data,
 * exposed read-only as IsExcludedFromRandomPaintSelection.
 */
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.Vehicle
{
    public sealed class ExcludedFromRandomSelectionPaintDescriptionExtension : IDescriptionExtension<VehiclePaintsDescription>
    {
        [DtdSerializeField]
        private bool _excludeFromRandomPaintSelection = false;

        public bool IsExcludedFromRandomPaintSelection => _excludeFromRandomPaintSelection;
    }
}

/*
 * Stores a mechanism's id, the id of its input and up to four output ids, filled one by one
 * through AddOuputId.
 */
using System.Runtime.InteropServices;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct MechanismIds
    {
        private int   _id;
        private int4  _outputIds;
        private int   _nbOutputs;
        private int   _inputId;

        internal int Id => _id;
        internal int InputId { get => _inputId; set => _inputId = value; }
        internal int4 OutputIds => _outputIds;

        internal MechanismIds(int id, int inputId)
        {
            // Every output slot starts at -1, so a slot still holding -1 has had no output added.
            _outputIds      = new int4(-1);
            _id             = id;
            _inputId        = inputId;
            _nbOutputs      = 0;
        }

        internal void AddOuputId(int outputId)
        {
            // The next free slot is the _nbOutputs-th slot, so outputs keep the order in which
            // they were added.
            _outputIds[_nbOutputs] = outputId;
            _nbOutputs++;
        }
    }
}

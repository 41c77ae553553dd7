/*
 * Pairs an input and an output ShaftAnchorData. Clone copies values into this instance's own two
 * anchors through their Clone, so the anchor objects are never shared with the source.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    [System.Serializable]
    public class ShaftData : IData
    {
        [DtdSerializeField] ShaftAnchorData _inputShaftAnchorData = new ShaftAnchorData();
        [DtdSerializeField] ShaftAnchorData _outputShaftAnchorData = new ShaftAnchorData();

        public ShaftAnchorData InputShaftAnchorData => _inputShaftAnchorData;
        public ShaftAnchorData OutputShaftAnchorData => _outputShaftAnchorData;

		public virtual void Clone(IData data)
		{
			var shaftData = data as ShaftData;

			_inputShaftAnchorData.Clone(shaftData._inputShaftAnchorData);
			_outputShaftAnchorData.Clone(shaftData._outputShaftAnchorData);
        }
	}
}

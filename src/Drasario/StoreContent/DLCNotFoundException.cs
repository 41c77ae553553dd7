using System;
using Drasario.Common;

namespace Drasario.StoreContent
{
    /// <summary>
    /// The store GUID is not among the DLCs and consumables of the content store parameters.
    /// </summary>
    public class DLCNotFoundException : Exception
    {
        public readonly DrasarioGUID StoreGuid;

        public DLCNotFoundException(DrasarioGUID storeGuid) : base("No DLC or consumable with the GUID " + storeGuid)
        {
            StoreGuid = storeGuid;
        }
    }
}

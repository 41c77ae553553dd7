/*
 * Holds scratch state for one part-graphics update pass: the graphic instances updated, the
 * animated transforms and the warning text gathered so far. Delete empties and nulls each one, so
 * the context can't be reused afterwards.
 */
using System.Collections.Generic;
using System.Text;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
public class PartGraphicsUpdateCoroutineContext : IDeletable
{
    #region Fields and properties

    public List<GameObject>    UpdatedGraphicInstances = new List<GameObject>();

    public List<Transform>     AnimatedTransforms;

    public StringBuilder       WarningMessage          = new StringBuilder();

    #endregion

    #region IDeletable

    public void Delete()
    {
        UpdatedGraphicInstances.Clear();
        UpdatedGraphicInstances = null;

        // AnimatedTransforms has no initializer and may still be null here, hence the
        // null-conditional.
        AnimatedTransforms?.Clear();
        AnimatedTransforms = null;

        WarningMessage.Length = 0;
        WarningMessage = null;
    }

    #endregion
}
}

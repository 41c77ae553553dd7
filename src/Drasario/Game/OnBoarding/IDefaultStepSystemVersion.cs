/*
 * Picks the default version number for a list of step systems. It is either a serialized fixed
 * value or the Version of a randomly chosen list entry. Each strategy also reports whether its
 * choice may be regenerated while not started.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
    public abstract class IDefaultStepSystemVersion
    {
        public abstract int GenerateDefaultVersion(List<IStepSystem> stepSystemList);

        public abstract bool CanBeRegeneratedIfNotStarted();
    }

    // -------------------------------------------------------------------------------------
    /// <summary>
    /// Use a fixed version
    /// </summary>
    public class FixedDefaultStepSystemVersion : IDefaultStepSystemVersion
    {
        //==============
        [DtdSerializeField]
        private int _version = 1;
        //==============

        //==============
        public override int GenerateDefaultVersion(List<IStepSystem> stepSystemList)
        {
            return _version;
        }

        //==============
        public override bool CanBeRegeneratedIfNotStarted()
        {
            return true;
        }
    }

    // -------------------------------------------------------------------------------------
    /// <summary>
    /// Use a random version
    /// </summary>
    public class RandomDefaultStepSystemVersion : IDefaultStepSystemVersion
    {
        //==============
        public override int GenerateDefaultVersion(List<IStepSystem> stepSystemList)
        {
            int versionCount = stepSystemList.Count;

            // An empty list yields -1 instead of a version.
            if (versionCount <= 0)
            {
                return -1;
            }

            // Unity's integer Range excludes the upper bound, so with 3 systems the index is 0, 1
            // or 2.
            int selectedIndex = Random.Range(0, versionCount);

            return stepSystemList[selectedIndex].Version;
        }

        //==============
        public override bool CanBeRegeneratedIfNotStarted()
        {
            // Unlike the fixed variant, a random pick is reported as not regenerable.
            return false;
        }
    }
}

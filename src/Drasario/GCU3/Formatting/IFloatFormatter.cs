/*
 * Abstract base for formatters that write a float into a string reference owned by the caller.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Formatting
{
    [Serializable]
    public abstract class IFloatFormatter
    {
        public abstract void FormatValue(float value, ref string formattedString);
    }
}

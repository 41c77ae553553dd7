/*
 * Abstract ScriptableObject base for post-process settings. A subclass names its kind with a
 * PostProcessSettingsType built from a string's GetHashCode, copies its data to raw memory through
 * CopyData, and mixes weighted inputs through BlendSettings.
 */
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    public abstract class PostProcessSettings : ScriptableObject
    {
        public struct PostProcessSettingsType
        {
            public int hashCode;
        }

        public static PostProcessSettingsType CreateType(string name)
        {
            PostProcessSettingsType ret;
            ret.hashCode = name.GetHashCode();
            return ret;
        }

        public unsafe abstract void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputcount, byte* output);
        public unsafe abstract void CopyData(byte* dest, out int size);
        
        public abstract PostProcessSettingsType GetPostProcessSettingsType();

        public virtual void ResetToDefault()
        {
        }
    }
}

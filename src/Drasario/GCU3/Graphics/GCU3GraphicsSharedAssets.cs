/*
 * Scene singleton that holds shared graphics assets: a list mapping quality preset types to preset
 * objects, two preview framegraphs and an array of device presets. Awake registers the component
 * as the static Instance, so other code can read these assets once it has woken.
 */
using Drasario.Graphics;
using System.Collections.Generic;
using UnityEngine;
using static Drasario.GCU3.Graphics.GCU3GraphicsPreset;

namespace Drasario.GCU3.Graphics
{
    public class GCU3GraphicsSharedAssets : MonoBehaviour
    {
        [System.Serializable]
        public class GraphicsPresetEntry
        {
            public GraphicsQualityPreset PresetType;
            public GCU3GraphicsPreset Preset;
        }

        public List<GraphicsPresetEntry> GraphicsPresets = new List<GraphicsPresetEntry>();
        /// <summary>
        /// Linear search that returns the first entry whose type matches, so a duplicate type later
        /// in the list is never reached; with no match it logs an error and returns null.
        /// </summary>
        public GCU3GraphicsPreset GetGraphicsPreset(GraphicsQualityPreset presetType)
        {
            foreach (var entry in GraphicsPresets)
            {
                if (entry.PresetType == presetType)
                {
                    return entry.Preset;
                }
            }
            Drasario.Common.IDrasarioLogger.LogError<GraphicsLogTag>(nameof(GCU3GraphicsSharedAssets), $": Preset not found for type {presetType.ToString()}");

            return null;
        }

        public Framegraph BuildingPreviewFramegraph;
        public Framegraph VehiclePreviewFramegraph;

        public GCU3GraphicsDevicePreset[] GraphicsDevicePresets;

        private static GCU3GraphicsSharedAssets _Instance;

        public static GCU3GraphicsSharedAssets Instance
        {
            get => _Instance;
        }

        /// <summary>
        /// A later Awake replaces the instance, so the last component to wake is the one returned.
        /// </summary>
        void Awake()
        {
            _Instance = this;
        }
    }
}

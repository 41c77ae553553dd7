/*
 * Turns locator-flagged models into prefab instances: each model takes the prefab and matrix of
 * the block's current locator entry, is added to the block's dynamic sub-blocks and recorded on
 * its locators, and the locator cursor then advances once per model. The work runs only in editor
 * mode and not while lightmaps are being calculated. When an audio manager exists and woosh is
 * enabled, matching audio models are collected into a pooled AudioDeformer, which is deformed
 * after the loop.
 */
using System.Collections;
using Drasario.Common;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class LocatorDeformer : BlockDeformer
    {
        private TrackAudioManager _audioManager;

        /// <summary>
        /// Only locator models are claimed; all other models return false so other deformers can
        /// take them.
        /// </summary>
        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            if (model.IsLocator)
            {
                addModel = true;
                return true;
            }
            return false;
        }

        public override void Create(Track track)
        {
            base.Create(track);
            if (!TrackTools.EditorMode)
            {
                _audioManager = track.GetOrAddComponent<TrackAudioManager>();
            }
        }

        public override IEnumerator Deform(bool fastMode, TrackStreamingElapsedTime streamingElapsedTime)
        {
            // No instances are added outside editor mode or during lightmap calculation.
            if (!TrackTools.EditorMode || Context.CalculateLightmaps)
            {
                yield break;
            }

            if (Models.Count == 0)
            {
                yield break;
            }

            var instances = Block.DynamicSubBlocks;
            var locators = Block.Locators;
            // Woosh needs both an audio manager from Create and the plugin flag; when false,
            // audioDeformer stays null and is never touched.
            var woosh = _audioManager != null;
            woosh     &= TrackPlugin.Proxy.WooshEnabled;

            AudioDeformer audioDeformer = null;

            if (woosh)
            {
                // The pooled audio deformer copies this deformer's block, context, location and
                // part, so its audio models are placed alongside the locator models.
                audioDeformer = FrameObjectPool<AudioDeformer, Track>.New();
                audioDeformer.Block = Block;
                audioDeformer.Context = Context;
                audioDeformer.Location = Location;
                audioDeformer.Part = Part;
                audioDeformer.AudioManager = _audioManager;
            }

            for (var i = 0; i < Models.Count; i++)
            {
                var model = Models[i];
                // A model is skipped if the current entry is not a GameObject asset reference or
                // its asset is null, yet Next still runs, so each model always uses up one locator
                // entry.
                if (locators.GetCurrentModel() is AssetRef<GameObject> prefab)
                {
                    var gameObject = prefab.Asset;
                    if (gameObject != null)
                    {
                        model.LocatorIndex = locators.CurrentLocator;

                        // The model's own matrix times the locator's current matrix gives one
                        // placement, which is used for both the instance and the locator record.
                        var localToWorld = model.LocalToWorldMatrix * locators.GetCurrentMatrix();
                        instances.AddModels(gameObject, model, localToWorld, model);
                        Block.Locators.AddModel(prefab, model, localToWorld);

                        if (woosh)
                        {
                            var audioModel = AudioDeformer.GetAudioModel(model, Block.Track);
                            if (audioModel != null)
                            {
                                var mod = FrameObjectPool<BlockModel, Track>.New();
                                mod._SetGameObject(audioModel);
                                mod.DeformPart = Part;
                                mod.DeformLocation = Location;
                                mod.LocalToWorldMatrix = localToWorld;
                                audioDeformer.Models.Add(mod);
                            }
                        }
                    }
                }
                locators.Next();
            }

            if (woosh)
            {
                audioDeformer.Deform(fastMode, streamingElapsedTime);
            }

            yield break;
        }
    }
}

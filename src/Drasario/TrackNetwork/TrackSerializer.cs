/*
 * Converts a track to and from a byte buffer using a Dtd serializer built with the same fixed
 * settings on both sides. Serializing first starts a deform of the track through CoroutineManager.
 * It then serializes the track component's DtdInstance and logs an error if any non-null external
 * reference was collected. Deserializing adds a TrackComponent without an auto-created instance,
 * fills a new DtdInstance from the buffer and assigns it. It then starts the component in in-game
 * editor mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Dtd;
using Drasario.RoadGraph;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.TrackNetwork
{
    public class TrackSerializer
    {
        public static byte[] InGameSerializeTrack(Track track)
        {
            PreSerializeTrack(track);
            UnityDtdSerializer serializer = new UnityDtdSerializer(false, true, false, 3);

            List<Object> _externalReferences = new List<Object>();

            byte[] result = track.Component.DtdInstance.Serialize(serializer, _externalReferences);

            // A single null entry is tolerated because deserialization supplies exactly one null
            // external reference. Two or more entries, or one non-null entry, are reported.
            if (_externalReferences.Count > 1 || (_externalReferences.Count == 1 && _externalReferences[0] != null))
            {
                Debug.LogError("Track have serialized external references");
            }

            return result;
        }
        
        public static void InGameDeserializeTrack(DtdInstance dtdInstance, byte[] buffer)
        {
            UnityDtdSerializer serializer = new UnityDtdSerializer(false, true, false, 3);
            
            dtdInstance.Compressed = true;

            List< Object > _externalReferences = new List< Object >();
            // This placeholder at index 0 mirrors the one null reference that serialization
            // accepts.
            _externalReferences.Add(null);

            dtdInstance.Deserialize(buffer, serializer, _externalReferences);            
        }
        
        public static Track InGameDeserializeTrack(GameObject gameObject, byte[] buffer)
        {
            // Auto-creation is switched off only around AddComponent so that the component does
            // not build its own instance before the deserialized one is assigned.
            DtdComponent.AutoCreateInstance = false;
            TrackComponent trackComponent = gameObject.AddComponent<TrackComponent>();
            DtdInstance dtdInstance = new DtdInstance(typeof(Track));
            DtdComponent.AutoCreateInstance = true;
       
            InGameDeserializeTrack(dtdInstance,buffer);

            trackComponent.DtdInstance = dtdInstance;
            trackComponent.InGameEditorStart();
            
            return trackComponent.Instance;
        }

        public static void PreSerializeTrack(Track track)
        {
            CoroutineManager.Start(DeformTrackCoroutine(track));
        }
        
        private static IEnumerator DeformTrackCoroutine(Track track)
        {
            DeformContext context = new DeformContext();
            context.CalculateLightmaps = true;
            // The context asks for a synchronous deform with lightmaps and without versioning.
            context.SynchroneDeform = true;
            context.DisableVersionning = true;
            
            int currentFrame = Time.frameCount;
            yield return track.Deformer.DeformCoroutine(context);

            // After deforming, each block drops its GameObject reference.
            for (int i = 0; i < track.Blocks.Count; i++)
            {
                track.Blocks[i].GameObject = null;
            }

            // The error fires when the deform finished on a later frame than it started. The
            // message treats that as the track not being fully deformed when it was saved.
            if (currentFrame != Time.frameCount)
            {
                Debug.LogError("[TrackBuildProcessor] The track was not complety deformed on the save");
            }
        }
    }
}

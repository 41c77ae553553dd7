/*
 * Holds track profiles, each a bundle of feature flags plus a list of component types a track
 * should carry. TrackProfile.UpdateTrack pushes a few flags onto a track and then makes its
 * component set match the list, removing extras and adding missing types. TrackProfileManager
 * keeps a default profile at index 0 and picks a profile for a track by matching the name of the
 * track's root object against each other profile's NameFilter.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Within this file, UpdateTrack applies only UndoRedoEnabled, CompressInEditor,
    /// UnloadMeshEnabled and Components. The other flags are just stored here.
    /// </summary>
    public class TrackProfile
    {
        public TrackProfile()
        {
            _nameFilter = string.Empty;
            _components = new List<Type>();
        }

        /// <summary>
        /// Stays TrackSystem.None until set, and CreateDefault sets it to LinearTrackSystem.Value.
        /// </summary>
        private TrackSystem _actualTrackSystem = TrackSystem.None;
        private string _nameFilter;
        private bool _canMergeMeshes;
        private bool _canMergeMeshesInEditor;
        private bool _canMergeBlocks;
        private bool _haveLightprobes;
        private bool _haveShadowProbes;
        private bool _snapSunOrientation;
        private bool _enabledPools;
        private bool _enabledZoneDeformation;
        private bool _landmarkVisibility;
        private bool _undoRedoEnabled;
        private bool _compressInEditor;

        private bool _nearestBlockContiniousTime;
        private bool _multithreaded;

        private bool _bufferedMeshAllocator;
        private bool _enableShadowCasters;
        private bool _enableInstancing;
        private bool _editableBarriers;
        private bool _unloadMeshEnabled;

        private Type _atlasPackerType;
        /// <summary>
        /// The list order is the order of AddComponent calls, and UpdateComponents adds missing
        /// types in that order.
        /// </summary>
        private List<Type> _components;

        public TrackSystem ActualTrackSystem
        {
            get { return _actualTrackSystem; }
            set { _actualTrackSystem = value; }
        }

        /// <summary>
        /// Starts empty. An empty filter makes FindProfile match any track name that contains "_".
        /// </summary>
        public string NameFilter
        {
            get { return _nameFilter; }
            set { _nameFilter = value; }
        }

        public bool CanMergeMeshes
        {
            get { return _canMergeMeshes; }
            set { _canMergeMeshes = value; }
        }

        public bool CanMergeMeshesInEditor
        {
            get { return _canMergeMeshesInEditor; }
            set { _canMergeMeshesInEditor = value; }
        }

        public bool CanMergeBlocks
        {
            get { return _canMergeBlocks; }
            set { _canMergeBlocks = value; }
        }

        public bool HaveLightprobes
        {
            get { return _haveLightprobes; }
            set { _haveLightprobes = value; }
        }

        public bool HaveShadowProbes
        {
            get { return _haveShadowProbes; }
            set { _haveShadowProbes = value; }
        }

        public bool SnapSunOrientation
        {
            get { return _snapSunOrientation; }
            set { _snapSunOrientation = value; }
        }

        public bool EnabledPools
        {
            get { return _enabledPools; }
            set { _enabledPools = value; }
        }

        public bool EnabledZoneDeformation
        {
            get { return _enabledZoneDeformation; }
            set { _enabledZoneDeformation = value; }
        }

        public bool LandmarkVisibility
        {
            get { return _landmarkVisibility; }
            set { _landmarkVisibility = value; }
        }

        public bool UndoRedoEnabled
        {
            get { return _undoRedoEnabled; }
            set { _undoRedoEnabled = value; }
        }

        public bool CompressInEditor
        {
            get { return _compressInEditor; }
            set { _compressInEditor = value; }
        }

        public bool NearestBlockContiniousTime
        {
            get { return _nearestBlockContiniousTime; }
            set { _nearestBlockContiniousTime = value; }
        }

        public bool Multithreaded
        {
            get { return _multithreaded; }
            set { _multithreaded = value; }
        }

        public bool BufferedMeshAllocator
        {
            get { return _bufferedMeshAllocator; }
            // This setter stores the value it is given.
            set { _bufferedMeshAllocator = value; }
        }

        public bool EnableShadowCasters
        {
            get { return _enableShadowCasters; }
            // This setter stores the value it is given.
            set { _enableShadowCasters = value; }
        }

        public bool EnableInstancing
        {
            get { return _enableInstancing; }
            set { _enableInstancing = value; }
        }

        public bool EditableBarriers
        {
            get { return _editableBarriers; }
            set { _editableBarriers = value; }
        }

        public bool UnloadMeshEnabled
        {
            get { return _unloadMeshEnabled; }
            set { _unloadMeshEnabled = value; }
        }

        public Type AtlasPackerType
        {
            get { return _atlasPackerType; }
            set { _atlasPackerType = value; }
        }

        /// <summary>
        /// Returns the live list, so callers can change it directly.
        /// </summary>
        public List<Type> Components
        {
            get { return _components; }
        }

        /// <summary>
        /// Duplicates are not checked before adding.
        /// </summary>
        public void AddComponent<T>() where T : IComponent
        {
            _components.Add(typeof(T));
        }

        public void UpdateTrack(Track track)
        {
            track.Component.UndoRedoEnabled = UndoRedoEnabled;
            track.Component.DtdInstance.CompressInEditor = CompressInEditor;

            // The static MeshDataCache flag is written only when this profile enables unloading
            // and the track has streaming. It becomes true only in a player build (playing, not
            // editor) with streaming enabled. In every other case the flag keeps its previous
            // value.
            if (UnloadMeshEnabled && track.Streaming != null)
            {
                MeshDataCache.UnloadMeshEnabled = track.Streaming.Enabled && Application.isPlaying && !Application.isEditor;
            }

            UpdateComponents(track);
        }

        /// <summary>
        /// First removes every non-null component whose exact runtime type is not listed, walking
        /// from the end so indices stay valid. It then adds each listed type the track lacks.
        /// Example: with components A and B on the track and a list of B and C, A is removed, B is
        /// kept and C is added. A subclass of a listed type counts as unlisted and is removed.
        /// </summary>
        private void UpdateComponents(Track track)
        {
            List<Type> pending = new List<Type>(Components);
            for (int i = track.ComponentCount - 1; i >= 0; i--)
            {
                IComponent c = track.GetComponent(i);
                if (c != null && !pending.Contains(c.GetType()))
                    track.RemoveComponent(i);
            }

            for (int i = 0; i < pending.Count; i++)
            {
                Type t = pending[i];
                if (track.GetComponent(t) == null)
                    track.AddComponent(t);
            }
        }

        /// <summary>
        /// This is the set shared by every profile built on it, and CreateDefault adds
        /// BreadthTrackVisibility on top.
        /// </summary>
        public void AddDefaultComponents()
        {
            AddComponent<TrackMeshColliders>();
            AddComponent<TrackStreaming>();
            AddComponent<TrackBlocksMerger>();
            AddComponent<TrackDeformer>();
            AddComponent<TrackShadowMeshes>();
            AddComponent<TrackRoadSignage>();
            AddComponent<LandscapeAreaManager>();
            AddComponent<TrackCameraCullingComponent>();
            AddComponent<FramePoolInitializerTrackComponent>();
        }

        /// <summary>
        /// Settings not assigned here keep their field defaults: Multithreaded,
        /// BufferedMeshAllocator and EnableShadowCasters stay false, AtlasPackerType stays null and
        /// NameFilter stays empty.
        /// </summary>
        public static TrackProfile CreateDefault()
        {
            TrackProfile profile = new TrackProfile();

            profile.AddDefaultComponents();
            profile.AddComponent<BreadthTrackVisibility>();
            profile.ActualTrackSystem = LinearTrackSystem.Value;
            profile.CanMergeBlocks = true;
            profile.CanMergeMeshes = true;
            profile.CanMergeMeshesInEditor = false;
            profile.HaveLightprobes = false;
            profile.HaveShadowProbes = true;
            profile.SnapSunOrientation = true;
            profile.EnabledPools = true;
            profile.UndoRedoEnabled = true;
            profile.EnabledZoneDeformation = false;
            profile.LandmarkVisibility = false;
            profile.CompressInEditor = true;
            profile.NearestBlockContiniousTime = true;
            profile.EnableInstancing = true;
            profile.EditableBarriers = true;
            profile.UnloadMeshEnabled = false;
            return profile;
        }
    }

    /// <summary>
    /// Manage the track's profile. The track's profile is a combination of components that enables/disables
    /// specific facilities.
    /// </summary>
    public class TrackProfileManager : TrueSingleton<TrackProfileManager>
    {
        /// <summary>
        /// Index 0 holds the default profile from the constructor. FindProfile never tests it by
        /// name and only returns it as the fallback.
        /// </summary>
        private List<TrackProfile> _profiles;

        /// <summary>
        /// Returns the live list, so profiles added after index 0 take part in name matching.
        /// </summary>
        public List<TrackProfile> Profiles
        {
            get { return _profiles; }
        }

        public TrackProfileManager()
        {
            _profiles = new List<TrackProfile>();
            _profiles.Add(TrackProfile.CreateDefault());
        }

        /// <summary>
        /// Find the track's profile matching the track name's filter. Use the default track profile
        /// if no profile is matching the track's filter.
        /// </summary>
        public TrackProfile FindProfile(Track track)
        {
            // Example: a root named "Circuit_Night" becomes "circuit_night", which matches a
            // profile whose NameFilter is "NIGHT" because "_night" is contained. The first match
            // in list order wins.
            string trackName = track.Transform.root.gameObject.name.ToLower();
            for (int i = 1; i < _profiles.Count; i++)
            {
                TrackProfile p = _profiles[i];
                if (trackName.Contains("_" + p.NameFilter.ToLower()))
                    return p;
            }

            return _profiles[0];
        }
    }
}

/*
 * Builds two track profiles and registers them with the track profile manager; StaticConstructor
 * only runs this setup. The first profile replaces the entry at index 0 of the manager's profile
 * list, and the second is appended after it. Both get the same flag settings and differ in the
 * visibility component they add and in the name filter, which only the second profile sets.
 */
using Drasario.TrackCommon;
using Drasario.TrackNetwork;

namespace Drasario.GCU3.Track
{
    public class GCU3TrackProfiles {
        public static void StaticConstructor() {
            CreateProfiles();
        }

        private static void CreateProfiles() {
            // === Default profile === //
            var defaultProfile = new TrackProfile();
            defaultProfile.AddDefaultComponents();
            defaultProfile.AddComponent<ManuallySelectedStreamedTrackVisibility>();
            defaultProfile.ActualTrackSystem = LinearTrackSystem.Value;
            defaultProfile.CanMergeBlocks = true;
            defaultProfile.CanMergeMeshes = true;
            defaultProfile.CanMergeMeshesInEditor = false;
            defaultProfile.HaveLightprobes = false;
            defaultProfile.HaveShadowProbes = true;
            defaultProfile.SnapSunOrientation = true;
            defaultProfile.EnabledPools = false;
            defaultProfile.UndoRedoEnabled = true;
            defaultProfile.EnabledZoneDeformation = false;
            defaultProfile.LandmarkVisibility = false;
            defaultProfile.CompressInEditor = true;
            defaultProfile.NearestBlockContiniousTime = true;
            defaultProfile.EnableInstancing = false;
            defaultProfile.EditableBarriers = true;
            defaultProfile.UnloadMeshEnabled = false;
            // Assigning index 0 requires the profile list to already have a slot there; the
            // default profile replaces whatever occupied it instead of growing the list.
            TrackProfileManager.Instance.Profiles[0] = defaultProfile;

            // === GCU3 profile === //
            TrackProfile gcu3Profile = CreateProfileGCU3();
            // Add appends, so this profile's position is one past the list's current size, and
            // each call to CreateProfiles appends another instance.
            TrackProfileManager.Instance.Profiles.Add(gcu3Profile);
        }

        /// <summary>
        /// Every flag below repeats the default profile's value, so a change made in one method
        /// does not carry over to the other. The differences are the NameFilter and the visibility
        /// component type.
        /// </summary>
        private static TrackProfile CreateProfileGCU3() {
            var profile = new TrackProfile {
                NameFilter = "MCBTV",
            };
            profile.AddDefaultComponents();
            profile.AddComponent<MultiCameraBreadthTrackVisibility>();
            profile.ActualTrackSystem = LinearTrackSystem.Value;
            profile.CanMergeBlocks = true;
            profile.CanMergeMeshes = true;
            profile.CanMergeMeshesInEditor = false;
            profile.HaveLightprobes = false;
            profile.HaveShadowProbes = true;
            profile.SnapSunOrientation = true;
            profile.EnabledPools = false;
            profile.UndoRedoEnabled = true;
            profile.EnabledZoneDeformation = false;
            profile.LandmarkVisibility = false;
            profile.CompressInEditor = true;
            profile.NearestBlockContiniousTime = true;
            profile.EnableInstancing = false;
            profile.EditableBarriers = true;
            profile.UnloadMeshEnabled = false;

            return profile;
        }
    }
}

/*
 * Maps object names to physics material extra-info templates and keeps a GUID-keyed cache of blobs
 * built from those templates. Each filter entry pairs a list of name substrings with one template,
 * and a separate default template covers names that no filter matches. OnEnable builds the blob
 * cache from the filter list, and OnDisable disposes every blob and drops the cache. The blob
 * getters therefore work only between those two calls. The name lookup and the GUID-to-template
 * lookup scan the serialized list and work at any time.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Physics.DOTS;
using Unity.Mathematics;
using UnityEngine;
using Random = Unity.Mathematics.Random;

namespace Drasario.Physics {
    [UseVisualElements]
    public class PhysicsMaterialExtraInfosSingleton : SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton> {
        public List<PhysicsMaterialExtraInfosColNameFilter> PhysicsMaterialExtraInfosColNameFilter {
            get { return _physicsMaterialsExtraInfosColNameFilters; }
        }

        public PhysicsMaterialExtraInfosTemplate DefaultPhysicsMaterialsExtraTemplate {
            get { return _defaultPhysicsMaterialsExtraTemplate; }
        }


        [SerializeField]
        private PhysicsMaterialExtraInfosTemplate _defaultPhysicsMaterialsExtraTemplate;

        [SerializeField]
        private List<PhysicsMaterialExtraInfosColNameFilter> _physicsMaterialsExtraInfosColNameFilters =
            new List<PhysicsMaterialExtraInfosColNameFilter>();

        /// <summary>
        /// GUID-to-blob cache; it owns the blobs it holds, and ClearDictionnary disposes them.
        /// </summary>
        private Dictionary<Guid, PhysicsMaterialExtraInfosBlob>
            _physicsMaterialExtraInfosBlobDictionnary = new Dictionary<Guid, PhysicsMaterialExtraInfosBlob>();

        protected override void OnEnable() {
            base.OnEnable();
            // A fresh dictionary is needed here because OnDisable leaves the field null.
            _physicsMaterialExtraInfosBlobDictionnary = new Dictionary<Guid, PhysicsMaterialExtraInfosBlob>();
            FillDictionnary();
        }

        protected override void OnDisable() {
            // Blobs are disposed before the field is nulled; nulling first would make
            // ClearDictionnary skip them.
            ClearDictionnary();
            _physicsMaterialExtraInfosBlobDictionnary = null;
            base.OnDisable();
        }

        /// <summary>
        /// Returns the index of the first filter whose template equals the argument under Unity
        /// object equality, or -1 when none does.
        /// </summary>
        public int GetIndexOfTemplate(PhysicsMaterialExtraInfosTemplate physicsMaterialExtraInfosTemplate) {
            int index = -1;
            for (int i = 0; i < _physicsMaterialsExtraInfosColNameFilters.Count; i++) {
                if (_physicsMaterialsExtraInfosColNameFilters[i].PhysicsMaterialExtraInfosTemplate ==
                    physicsMaterialExtraInfosTemplate) {
                    index = i;
                    break;
                }
            }

            return index;
        }
        //去找名字最匹配的物理材质
        public PhysicsMaterialExtraInfosTemplate GetPhysicsMaterialExtraInfos(string filteringName,
            bool useDefaultMaterial = true) {
            // A filter substring counts only if filteringName contains it, ignoring case. Its
            // score is the absolute result of an ordinal, case-insensitive comparison of the whole
            // name with that substring, and the lowest score wins. A substring equal to the whole
            // name scores 0, which nothing can beat. Ties keep the earlier filter, because only a
            // strictly lower score replaces the result. Starting at Int32.MaxValue lets any first
            // match replace the default.
            int currentMinDistance = Int32.MaxValue;
            PhysicsMaterialExtraInfosTemplate result = null;

            // With useDefaultMaterial false and no matching substring, null is returned.
            if (useDefaultMaterial) {
                result = _defaultPhysicsMaterialsExtraTemplate;
            }

            foreach (PhysicsMaterialExtraInfosColNameFilter physicsMaterialExtraInfosColNameFilter in
                     _physicsMaterialsExtraInfosColNameFilters) {
                foreach (string subnames in physicsMaterialExtraInfosColNameFilter.NameFilters) {
                    if (filteringName.Contains(subnames, StringComparison.InvariantCultureIgnoreCase)) {
                        int minDistance = math.abs(System.Globalization.CultureInfo.CurrentCulture.CompareInfo.Compare(
                            filteringName, subnames, System.Globalization.CompareOptions.OrdinalIgnoreCase));
                        if (minDistance < currentMinDistance) {
                            currentMinDistance = minDistance;
                            result = physicsMaterialExtraInfosColNameFilter.PhysicsMaterialExtraInfosTemplate;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Linear scan over the filters, not the blob dictionary, so it works before OnEnable has
        /// run; a filter with a null template is skipped.
        /// </summary>
        public PhysicsMaterialExtraInfosTemplate GetPhysicsMaterialExtraInfosTemplate(Guid guid) {
            foreach (var physicsMaterialExtraInfosColNameFilter in _physicsMaterialsExtraInfosColNameFilters) {
                if (physicsMaterialExtraInfosColNameFilter.PhysicsMaterialExtraInfosTemplate != null &&
                    physicsMaterialExtraInfosColNameFilter.PhysicsMaterialExtraInfosTemplate.GUID == guid)
                    return physicsMaterialExtraInfosColNameFilter.PhysicsMaterialExtraInfosTemplate;
            }

            // Logs a warning and returns null when no filter's template carries this GUID.
            IDrasarioLogger.LogWarning<PhysicsRuntimeTags>($"Template not found {guid}");
            return null;
        }

        /// <summary>
        /// Related to Dots
        /// </summary>
        [Obsolete("Use TryGetPhysicsMaterialExtraInfosBlob instead")]
        public PhysicsMaterialExtraInfosBlob GetPhysicsMaterialExtraInfosBlob(Guid guid) {
            // Unlike the Try variant, a missing GUID is logged as an error and a default blob is
            // returned.
            if (_physicsMaterialExtraInfosBlobDictionnary.TryGetValue(guid, out var blob))
                return blob;
            IDrasarioLogger.LogError<PhysicsRuntimeTags>($"PhysicsMaterial with guid {guid} has not been found");
            return default;
        }

        public bool TryGetPhysicsMaterialExtraInfosBlob(Guid guid,
            out PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob) {
            // On a miss the out value is default and nothing is logged.
            if (_physicsMaterialExtraInfosBlobDictionnary.TryGetValue(guid, out var blob)) {
                physicsMaterialExtraInfosBlob = blob;
                return true;
            }

            physicsMaterialExtraInfosBlob = default;
            return false;
        }


        /// <summary>
        /// The cache is filled only from filter entries, so the default template has a blob only if
        /// some filter also references it. Otherwise the ignored Try result leaves a default blob.
        /// </summary>
        public PhysicsMaterialExtraInfosBlob GetDefaultPhysicsMaterialExtraInfosBlob() {
            TryGetPhysicsMaterialExtraInfosBlob(_defaultPhysicsMaterialsExtraTemplate.GUID, out var blob);
            return blob;
        }

        /// <summary>
        /// Each template is converted to curves before its blob is built, so the blob captures the
        /// converted data. A GUID shared by several filters gets a single blob.
        /// </summary>
        private void FillDictionnary() {
            // Clearing first disposes blobs left from an earlier fill before the cache is rebuilt.
            ClearDictionnary();
            foreach (var physicsMaterialExtraInfosColNameFilter in _physicsMaterialsExtraInfosColNameFilters) {
                // Null entries and entries without a template are skipped.
                if (physicsMaterialExtraInfosColNameFilter != null &&
                    physicsMaterialExtraInfosColNameFilter.PhysicsMaterialExtraInfosTemplate != null) {
                    var physicsMaterialExtraInfosTemplate =
                        physicsMaterialExtraInfosColNameFilter.PhysicsMaterialExtraInfosTemplate;
                    if (_physicsMaterialExtraInfosBlobDictionnary.ContainsKey(physicsMaterialExtraInfosTemplate.GUID))
                        continue;
                    physicsMaterialExtraInfosTemplate.ConvertToCurve();
                    var blob = new PhysicsMaterialExtraInfosBlob(physicsMaterialExtraInfosTemplate.GUID,
                        physicsMaterialExtraInfosTemplate.PhysicsMaterialExtraInfos);
                    _physicsMaterialExtraInfosBlobDictionnary.Add(physicsMaterialExtraInfosTemplate.GUID, blob);
                }
            }
        }

        /// <summary>
        /// Disposes each blob, then empties the dictionary; it does nothing once OnDisable has
        /// nulled the field.
        /// </summary>
        private void ClearDictionnary() {
            if (_physicsMaterialExtraInfosBlobDictionnary != null) {
                foreach (var kvp in _physicsMaterialExtraInfosBlobDictionnary) {
                    kvp.Value.Dispose();
                }

                _physicsMaterialExtraInfosBlobDictionnary.Clear();
            }
        }
    }
}

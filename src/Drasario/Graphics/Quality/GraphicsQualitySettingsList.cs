/*
 * Holds a base list of quality assets plus per-tag override lists, and resolves a quality by type
 * with the overrides taking precedence. GetQuality returns the first asset of the requested type,
 * checking override lists whose tag matches the caller's tag before the base list. GetQualities
 * gathers every asset of that type from all override lists, whatever their tag, followed by the
 * base list.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.Quality
{
    [UseVisualElements]
    [CreateAssetMenu(fileName = "GraphicsQualitySettingsList", menuName = "Drasario/Graphics/SRP/Graphics Quality Settings List", order = 0)]
    public class GraphicsQualitySettingsList : ScriptableObject
    {
        /// <summary>
        /// One override entry: the qualities to prefer when the caller's tag matches this tag.
        /// </summary>
        [System.Serializable]
        private struct TagQualities
        {
            public UserQualityTags tag;
            public List<Common.Quality.Quality> qualities;
        }

        [SerializeField]
        private List<Common.Quality.Quality> _qualities;

        [SerializeField]
        private List<TagQualities> _tagOverrides;

        /// <summary>
        /// Passing null tags, or having no override list, skips straight to the base list.
        /// </summary>
        public t_quality GetQuality<t_quality>(UserQualityTags userQualityTags = null) where t_quality : class, IQuality
        {
            if (userQualityTags != null && _tagOverrides != null)
            {
                for (int tagQualitiesIndex = 0, tagQualitiesCount = _tagOverrides.Count; tagQualitiesIndex < tagQualitiesCount; tagQualitiesIndex++)
                {
                    UserQualityTags currentTag = _tagOverrides[tagQualitiesIndex].tag;
                    // Tags are compared by their user tag's UniqueId and TagSet rather than by
                    // reference, so two distinct UserQualityTags objects with the same user tag
                    // match.
                    if (_tagOverrides[tagQualitiesIndex].qualities != null && userQualityTags.UserTag.UniqueId == currentTag.UserTag.UniqueId && userQualityTags.UserTag.TagSet == currentTag.UserTag.TagSet)
                    {
                        // qualityIndex holds the count and qualityCount runs from 0 up to it, so
                        // entries are tried in list order.
                        for (int qualityIndex = _tagOverrides[tagQualitiesIndex].qualities.Count, qualityCount = 0; qualityCount < qualityIndex; ++qualityCount)
                        {
                            t_quality quality = _tagOverrides[tagQualitiesIndex].qualities[qualityCount] as t_quality;
                            // An override entry whose tag matches but holds no asset of this type
                            // falls through to later entries and then to the base list. For
                            // example, if a tag's overrides hold only a TexturesQuality and
                            // LODBiasQuality is requested, the base list answers.
                            if (quality != null)
                            {
                                return quality;
                            }
                        }
                    }
                }
            }

            if(_qualities != null)
            {
                for (int tagQualitiesIndex = 0, tagQualitiesCount = _qualities.Count; tagQualitiesIndex < tagQualitiesCount; tagQualitiesIndex++)
                {
                    t_quality quality = _qualities[tagQualitiesIndex] as t_quality;
                    if(quality != null)
                    {
                        return quality;
                    }
                }
            }

            // Null when neither source holds an asset castable to t_quality.
            return null;
        }

        /// <summary>
        /// The result lists override entries first, in order, then the base list; an asset listed
        /// in both places appears twice.
        /// </summary>
        public List<t_quality> GetQualities<t_quality>() where t_quality : class, IQuality
        {
            List<t_quality> qualities = new List<t_quality>();
            if (_tagOverrides != null)
            {
                for (int tagQualitiesIndex = 0, tagQualitiesCount = _tagOverrides.Count; tagQualitiesIndex < tagQualitiesCount; tagQualitiesIndex++)
                {
                    if (_tagOverrides[tagQualitiesIndex].qualities != null)
                    {
                        for (int qualityIndex = _tagOverrides[tagQualitiesIndex].qualities.Count, qualityCount = 0; qualityCount < qualityIndex; ++qualityCount)
                        {
                            t_quality quality = _tagOverrides[tagQualitiesIndex].qualities[qualityCount] as t_quality;
                            if (quality != null)
                            {
                                qualities.Add(quality);
                            }
                        }
                    }
                }
            }

            if (_qualities != null)
            {
                for (int tagQualitiesIndex = 0, tagQualitiesCount = _qualities.Count; tagQualitiesIndex < tagQualitiesCount; tagQualitiesIndex++)
                {
                    t_quality quality = _qualities[tagQualitiesIndex] as t_quality;
                    if (quality != null)
                    {
                        qualities.Add(quality);
                    }
                }
            }

            return qualities;
        }

        /// <summary>
        /// Reads only the base list by position and ignores overrides; an index out of range, or a
        /// null list, throws.
        /// </summary>
        public IQuality GetQuality(int index) => _qualities[index];
    }
}

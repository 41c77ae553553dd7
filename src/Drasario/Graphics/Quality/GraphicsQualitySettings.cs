/*
 * Stores named lists of quality assets and forwards a typed quality lookup to the list chosen by
 * index.
 */
using System.Collections.Generic;
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.Quality
{
    [CreateAssetMenu(fileName = "GraphicsQualitySettings", menuName = "Drasario/Graphics/SRP/Graphics Quality Settings", order = 0)]
    public class GraphicsQualitySettings : ScriptableObject
    {
        [System.Serializable]
        public struct GraphicsQualityList
        {
            [SerializeField]
            public string name;
            
            [SerializeField]
            public GraphicsQualitySettingsList qualityList;
        }

        public List<GraphicsQualityList> QualitiesList => _qualitiesList;

        /// <summary>
        /// An index outside _qualitiesList throws. An entry with no list asset assigned yields
        /// null, as does a list holding no quality of the requested type.
        /// </summary>
        public t_quality GetQuality<t_quality>(int qualityListIndex, UserQualityTags userQualityTags = null) where t_quality : class, IQuality
        {
            if(_qualitiesList[qualityListIndex].qualityList != null)
            {
                t_quality quality = _qualitiesList[qualityListIndex].qualityList.GetQuality<t_quality>(userQualityTags);
                if(quality != null)
                {
                    return quality;
                }
            }

            return null;
        }

        /// <summary>
        /// Serialized by Unity and exposed through QualitiesList; the index passed to GetQuality
        /// selects an element here.
        /// </summary>
        [SerializeField]
        List<GraphicsQualityList> _qualitiesList;
    }
}

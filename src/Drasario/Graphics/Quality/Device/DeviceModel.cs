/*
 * Holds one editor-configured device entry: an identifier to look for in a reported model string,
 * a display name, and the tags to turn on when it matches.
 */
using System;
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.Quality.Device
{
    [Serializable]
    public class DeviceModel
    {
        public TagsList TagsWhenIdentified => _tagsWhenIdentified;

        [SerializeField]
        [Tooltip("Identifier of that model, so we can System specs to know if this is the one.")]
        private string _identifier = "";

        [SerializeField]
        [Tooltip("Retail name, only for comfort.")]
        private string _retailName = "";

        [SerializeField]
        [Tooltip("These tags will be activated if this model is identified as the current one")]
        private TagsList _tagsWhenIdentified = new TagsList(true);

        public override string ToString()
        {
            return $"{_identifier} ({_retailName}) = {_tagsWhenIdentified}";
        }

        /// <summary>
        /// Case-insensitive substring test: identifier "sm-g9" matches "SM-G991B". An empty
        /// identifier matches any string, and a null argument throws.
        /// </summary>
        public bool Matches(string deviceModel)
        {
            return deviceModel.ToLower().Contains(_identifier.ToLower());
        }
    }
}

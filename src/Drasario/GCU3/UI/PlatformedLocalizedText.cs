/*
 * Chooses a localization identifier per gaming platform and applies it to the LocalizedTextMeshPro
 * on the same GameObject. Awake caches that component. Start looks up the identifier for the
 * current platform in the platform entries, falls back to the default string, and sets it with
 * SetUniqueId. Failures are logged and leave the text as it was.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.GCU3.Localization;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Serializable]
    public sealed class PlatformLocalizedString
    {
        public GamingPlatform TargetPlatform => _targetPlatform;
        public LocalizedString String => _string;

        /// <summary>
        /// Entries left unchanged in the inspector target UnityEditor.
        /// </summary>
        [SerializeField] private GamingPlatform _targetPlatform = GamingPlatform.UnityEditor;
        [SerializeField] private LocalizedString _string = new LocalizedString();
    }

    [RequireComponent( typeof( LocalizedTextMeshPro ) )]
    public sealed class PlatformedLocalizedTextMeshPro : MonoBehaviour
    {
        [SerializeField] private LocalizedString _defaultString = new LocalizedString();
        [SerializeField] private List<PlatformLocalizedString> _platformStrings = new List<PlatformLocalizedString>();

        private LocalizedTextMeshPro _localizedTextMeshPro;

        public LocalizedString DefaultString => _defaultString;

        private void OnDestroy()
        {
            _localizedTextMeshPro = null;
        }

        private void Awake()
        {
            // RequireComponent ensures the sibling exists, and Awake runs before Start uses it.
            _localizedTextMeshPro = GetComponent<LocalizedTextMeshPro>();
        }

        private void Start()
        {
            ApplyCurrentPlatformString();
        }

        private string ResolveIdentifier( GamingPlatform platform )
        {
            int count = _platformStrings.Count;
            for ( int i = 0; i < count; i++ )
            {
                PlatformLocalizedString entry = _platformStrings[i];
                // The first entry for the platform decides; later entries for the same platform
                // are not considered.
                if ( entry.TargetPlatform != platform ) continue;

                if ( entry.String.Identifier.IsNullOrWhiteSpace() )
                {
                    IDrasarioLogger.LogWarning<GCU3Tags.UI>( nameof( PlatformedLocalizedTextMeshPro ),
                        $"Empty identifier for platform {platform} on {gameObject.name}, falling back to the default one.", this );
                    // A blank identifier on the matching entry falls back to the default instead
                    // of searching further.
                    break;
                }

                return entry.String.Identifier;
            }

            return _defaultString.Identifier;
        }

        private void ApplyCurrentPlatformString()
        {
            string identifier = ResolveIdentifier( GamingPlatformHelper.GetGamingPlatform() );

            // Reached when neither the platform entry nor the default has an identifier.
            if ( identifier.IsNullOrWhiteSpace() )
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>( nameof( PlatformedLocalizedTextMeshPro ),
                    $"No default identifier set on {gameObject.name}, leaving the LocalizedTextMeshPro untouched.", this );
                return;
            }

            // SetUniqueId reports failure through its return value, which is logged here.
            if ( !_localizedTextMeshPro.SetUniqueId( identifier ) )
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>( nameof( PlatformedLocalizedTextMeshPro ),
                    $"Could not apply identifier [{identifier}] on {gameObject.name} : it is missing from the catalog, or the catalog is not loaded yet.", this );
            }
        }
    }
}

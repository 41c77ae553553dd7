/*
 * Turns its GameObject on or off according to the current OrnamentalObjectsQuality; the object is
 * active only when its _objectType bits overlap the quality's enabled bits. It subscribes to
 * QualityManager.TagsChanged in Awake, applies the current quality at once and unsubscribes in
 * OnDestroy. With no QualityManager present at Awake, it never reacts.
 */
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.GCU3.Quality
{
    public class OrnamentalObject : MonoBehaviour
    {
        OrnamentalObjectsQuality _quality;
        [Tooltip("Flags that will restrict which objects types should be active when this quality is the current one")]
        [SerializeField] OrnamentalObjectsTypes _objectType;

        void Awake()
        {
            if (QualityManager.HasInstance)
            {
                QualityManager.Instance.TagsChanged += OnQualityManagerTagsChanged;
                OnQualityManagerTagsChanged();
            }
        }

        void OnDestroy()
        {
            _quality = null;
            if (QualityManager.HasInstance)
            {
                QualityManager.Instance.TagsChanged -= OnQualityManagerTagsChanged;
            }
        }

        void RefreshActivation()
        {
            if (_quality == null)
            {
                return;
            }
            bool newActiveState = _quality.EnabledOrnamentalObjects.HasFlag(_objectType);
            bool activeState = gameObject.activeSelf;
            // SetActive is called only on a change. Deactivating here keeps the TagsChanged
            // subscription, so a later quality change can turn the object back on.
            if (newActiveState != activeState)
            {
                gameObject.SetActive(newActiveState);
            }
        }
        
        void OnQualityManagerTagsChanged()
        {
            var newQuality = QualityManager.GetQuality<OrnamentalObjectsQuality>(null);
            if (newQuality == _quality)
            {
                return;
            }
            // A null quality is stored too, and RefreshActivation then leaves the object in its
            // last state.
            _quality = newQuality;
            RefreshActivation();
        }
    }
}

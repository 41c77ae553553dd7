using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Formatting.ReplacementString;
using Drasario.Core.Localization;
using Drasario.GCU3.Catalogs;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.GCU3.UI.FullscreenDialogue
{
    /// <summary>
    /// Component capable of displaying scripted dialogues
    /// </summary>
    public sealed class ScriptSentenceDisplayer : UIBehaviour
    {
        /// <summary>
        /// Transform under which the speaker asset will be parented
        /// </summary>
        [Tooltip("Transform under which the speaker asset will be parented")]
        [SerializeField]
        private RectTransform _speakerBodyTransform;

        /// <summary>
        /// Transform under which the "props" asset will be parented
        /// </summary>
        [Tooltip("Transform under which the \"props\" asset will be parented")]
        [SerializeField]
        private RectTransform speakerPropsTransform;

        /// <summary>
        /// Text that will be filled with the speaker name
        /// </summary>
        [Tooltip("Text that will be filled with the speaker name")]
        [SerializeField]
        private TextMeshProUGUI _speakerNameText;

        /// <summary>
        /// Text that will be filled with the sentence
        /// </summary>
        [Tooltip("Text that will be filled with the sentence")]
        [SerializeField]
        private TextMeshProUGUI _sentenceText;

        /// <summary>
        /// Gameobject of the NPC's name box
        /// </summary>
        [Tooltip("Gameobject of the NPC's name box")]
        [SerializeField]
        private GameObject _speakerNameBox;

        /// <summary>
        /// Gameobject of the sentence box
        /// </summary>
        [Tooltip("Gameobject of the sentence box")]
        [SerializeField]
        private GameObject _sentenceBox;

        /// <summary>
        /// Images that will be colored with the speaker color
        /// </summary>
        [Tooltip("Images that will be colored with the speaker color")]
        [SerializeField]
        private Image[] _speakerColorImages;

        // The character catalog to get sentences from
        private CharacterCatalog _characterCatalog;
        // The displayed speaker
        private UniqueId _displayedSpeaker = UniqueId.Invalid;
        // Instantiated speaker asset, null if speaker is invalid
        private GameObject _speakerBodyGameObject;
        // Instantiated speaker "props", null if speaker is invalid
        private GameObject _speakerPropsGameObject;

        /// <summary>
        /// The catalog is fetched once here; when it is null, Display still swaps speaker assets
        /// but updates no text or colour.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            // Retrieving catalog (it should be more than initialized at that time)
            _characterCatalog = DatabaseManager.Instance.GetCatalog<CharacterCatalog>();
        }

        protected override void OnDestroy()
        {
            _displayedSpeaker = UniqueId.Invalid;
            UpdateSpeakerBody(null);
            UpdateSpeakerProps(null);
            _characterCatalog = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Displays the given sentence
        /// </summary>
        /// <param name="sentence">Sentence to be displayed</param>
        /// <param name="assetsLoader">Assets loader</param>
        public async Task Display(FullScreenDialogueScriptSentence sentence, FullScreenDialogueAssetsLoader assetsLoader)
        {
            // A null sentence falls back to the invalid speaker, which clears the body and props.
            var wantedSpeaker = sentence?.Speaker ?? UniqueId.Invalid;

            if (_displayedSpeaker != wantedSpeaker)
            {
                // Set before awaiting the loads, so overlapping calls for the same speaker skip a
                // second load.
                _displayedSpeaker = wantedSpeaker;

                var speakerTask = assetsLoader.RetrieveSpeakerBodyAsset(wantedSpeaker);
                var propsTask = assetsLoader.RetrieveSpeakerPropsAsset(wantedSpeaker);
                // Both assets load in parallel, and neither is swapped in until both are ready, so
                // body and props change together.
                await Task.WhenAll(speakerTask, propsTask);
                if (_displayedSpeaker != wantedSpeaker)
                {
                    // A newer sentence with another speaker was requested meanwhile
                    return;
                }
                UpdateSpeakerBody(speakerTask.Result);
                UpdateSpeakerProps(propsTask.Result);
            }

            // Speaker assets are already updated at this point; only texts and colours are
            // skipped.
            if (_characterCatalog == null)
            {
                // Catalog not initialized
                return;
            }

            var characterDescription = _characterCatalog.Data.GetDescription(wantedSpeaker);

            UpdateTexts(characterDescription?.Name, sentence?.Text);
            // White is used when the speaker has no description or no dialogue colour.
            UpdateColors(characterDescription?.CharacterNarrativeDescription?.DialogueColor ?? Color.white);

        }

        // Instantiate provided speaker under hierarchy to be displayed
        // If given speaker is null, old game object is destroyed but a new is not created
        private void UpdateSpeakerBody(GameObject speaker)
        {
            if (_speakerBodyGameObject != null)
            {
                Destroy(_speakerBodyGameObject);
                _speakerBodyGameObject = null;
            }

            if (speaker != null)
            {
                _speakerBodyGameObject = Instantiate(speaker);
                // Parented with worldPositionStays false; falls back to this object's transform
                // when no parent is set.
                _speakerBodyGameObject.transform.SetParent(_speakerBodyTransform ?? transform, false);
            }
        }

        // Instantiate provided props under hierarchy to be displayed
        // If given props is null, old game object is destroyed but a new is not created
        private void UpdateSpeakerProps(GameObject props)
        {
            if (_speakerPropsGameObject != null)
            {
                Destroy(_speakerPropsGameObject);
                _speakerPropsGameObject = null;
            }

            if (props != null)
            {
                _speakerPropsGameObject = Instantiate(props);
                // Same parenting rule as the body, with its own target transform.
                _speakerPropsGameObject.transform.SetParent(speakerPropsTransform ?? transform, false);
            }
        }

        // Updates texts
        private void UpdateTexts(LocalizedString speakerName, ReplaceableLocalizedString dialogueText)
        {
            if (_speakerNameText != null)
            {
                // A null or empty name hides the whole name box rather than showing an empty
                // label.
                if (speakerName != null && !string.IsNullOrEmpty(speakerName.Text))
                {
                    // The name box is toggled only when the name text is assigned.
                    _speakerNameBox.SetActive(true);
                    _speakerNameText.text = speakerName.Text;
                }
                else
                {
                    _speakerNameBox.SetActive(false);
                }
            }

            if (_sentenceText != null)
            {
                var text = dialogueText?.ComputeText();

                // An empty computed sentence still clears the text and hides the sentence box.
                var haveSentence = !string.IsNullOrEmpty(text);
                _sentenceText.text = text;
                _sentenceBox?.SetActive(haveSentence);
            }
        }

        // Updates color
        private void UpdateColors(Color dialogueColor)
        {
            foreach (var img in _speakerColorImages)
            {
                img.color = dialogueColor;
            }
        }
    }
}

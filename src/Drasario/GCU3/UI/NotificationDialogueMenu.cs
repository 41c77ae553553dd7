/*
 * Shows one timed notification line with a speaker name, a speaker color and an instantiated
 * speaker portrait. Initialize fills the texts and colors, loads the portrait through Addressables
 * when the speaker changes, then fires the show event. Update counts the display time down and at
 * zero clears the pending flag and raises DialogueFinished, which NotificationDialogueMenuPlayer
 * uses to move to its next line. The last load handle and the portrait instance are kept between
 * calls so a repeated speaker reuses them, and the handle is released when the menu is destroyed.
 */
using Drasario.Common;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using System;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using UnityEngine.Events;
using Drasario.Core;

namespace Drasario.GCU3.UI
{
	public sealed class NotificationDialogueMenu : IMenu
	{
#region Inspector Parameters
		[Tooltip("Text that holds the sentence of the dialogue")]
		[SerializeField] TextMeshProUGUI _sentenceText;
		[Tooltip("Text that holds the name of the speaker of the dialogue")]
		[SerializeField] TextMeshProUGUI _speakerNameText;
		[Tooltip("Transform under which the speaker asset will be parented")]
		[SerializeField] RectTransform _speakerBodyTransform;
		[Tooltip("Game object of the speaker's name")]
		[SerializeField] GameObject _speakerNameGameObject;
		[Tooltip("Images that will be colored with the speaker color")]
		[SerializeField] Image[] _coloredImages;
		[Tooltip("Unity event called when hiding the dialogue")]
		[SerializeField] UnityEvent _onHide = new UnityEvent();
		[Tooltip("Unity event called when displaying the dialogue")]
		[SerializeField] UnityEvent _onShowAnimation = new UnityEvent();
		[Tooltip("Duration in seconds of the dialogue appearance time")]
		[SerializeField] float _dialogueDuration = 5f;
		[Tooltip("Color that appears when no color is set in the character")]
		[SerializeField] Color _baseColor = Color.gray;
#endregion

#region Properties
		public bool HavePendingMessage => _havePendingMessage;

		/// <summary>
		/// Adding first removes the same delegate, so a handler subscribed again on every
		/// Initialize stays registered once and is called once per finish.
		/// </summary>
		public event Action DialogueFinished
		{
			add 
			{
				_dialogFinishedEvent -= value;
				_dialogFinishedEvent += value;
			}
			remove
			{
				_dialogFinishedEvent -= value;
			}
		}
#endregion

#region Attributes
		bool _havePendingMessage;

		float _dialogueTimer;
		UniqueId lastSpeakerUid = UniqueId.Invalid;

		GameObject _speakerBodyGameObject;

		AsyncOperationHandle<GameObject> _speakerBodyLoadHandle;
#endregion

#region Event
		Action _dialogFinishedEvent;
#endregion

#region Methods
		/// <summary>
		/// HideMenu runs first so the previous line's hide event fires before this one shows, and
		/// the timer starts before the portrait load is awaited, so load time counts against the
		/// display duration.
		/// </summary>
		public async void Initialize(NotificationDialogueRuntimeInfos messageRuntimeInfos)
		{
			HideMenu();
			_havePendingMessage = true;

			_dialogueTimer = _dialogueDuration;

			_sentenceText.text = messageRuntimeInfos.BodyText;

			UniqueId speakerUid = messageRuntimeInfos.CharacterUniqueId;
			// An unknown speaker id gives an anonymous line: empty name, hidden name object, base
			// color, and whatever portrait was shown before is left in place.
			if (!IBuildableCatalog<CharacterCatalog, CharacterCatalogData, CharacterDescription>.TryRetrieveDescription(in speakerUid, out GCU3.Catalogs.CharacterDescription characterDescription))
			{
				_speakerNameText.text = "";

				if(_speakerNameGameObject != null)
					_speakerNameGameObject.SetActive(false);

				ApplyColorToImages(_baseColor);

				ShowAnimation();
				return;
			}

			_speakerNameText.text = characterDescription.Name.Text;

			if(_speakerNameGameObject != null)
				_speakerNameGameObject.SetActive(true);

			Color color = characterDescription.CharacterNarrativeDescription?.DialogueColor ?? _baseColor;
			ApplyColorToImages(color);

			// The portrait is reloaded only when the speaker differs from the last one loaded or
			// the instance is gone, so the same speaker twice in a row keeps the existing object.
			if (characterDescription.CharacterNarrativeDescription != null &&
			    (lastSpeakerUid != characterDescription.UniqueId ||
			     _speakerBodyGameObject == null))
			{
				Task<GameObject> speakerBodyAssetTask = LoadSpeakerBodyAsset(characterDescription);
				await speakerBodyAssetTask;
				UpdateSpeakerBody(speakerBodyAssetTask.Result);
				// Set after UpdateSpeakerBody because that method resets lastSpeakerUid to Invalid
				// when it destroys the old portrait.
				lastSpeakerUid = characterDescription.UniqueId;
			}
			
			ShowAnimation();
		}

		void ApplyColorToImages(Color color)
		{
			foreach (Image coloredImage in _coloredImages)
			{
				coloredImage.color = color;
			}
		}

		Task<GameObject> LoadSpeakerBodyAsset(CharacterDescription characterDescription)
		{
			GCU3.Catalogs.CharacterNarrativeDescription narrativeDescription = characterDescription?.CharacterNarrativeDescription;
			if (narrativeDescription == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>("CharacterNarrativeDescription is null, can't load speaker");
				return null;
			}
			
			// Releasing the previous handle before the field is reused keeps only one portrait
			// asset loaded by this menu at a time.
			if (_speakerBodyLoadHandle.IsValid())
			{
				Addressables.Release(_speakerBodyLoadHandle);
			}

			_speakerBodyLoadHandle = Addressables.LoadAssetAsync<GameObject>(narrativeDescription.PortraitPrefab.RuntimeKey);

			return _speakerBodyLoadHandle.Task;
		}

		void UpdateSpeakerBody(GameObject speaker)
		{
			if (_speakerBodyGameObject != null)
			{
				Destroy(_speakerBodyGameObject);
				_speakerBodyGameObject = null;
				lastSpeakerUid = UniqueId.Invalid;
			}

			if (speaker != null)
			{
				_speakerBodyGameObject = Instantiate(speaker);
				_speakerBodyGameObject.transform.SetParent(_speakerBodyTransform ?? transform, false);
			}
		}

		public void HideMenu()
		{
			_onHide?.Invoke();
		}

		public void ShowAnimation()
		{
			_onShowAnimation?.Invoke();
		}

		public void ForceFinishDialogue()
		{
			FinishDialogue();
		}

		void FinishDialogue()
		{
			_havePendingMessage = false;
			_dialogFinishedEvent?.Invoke();
		}

		/// <summary>
		/// Example: with the default 5 seconds and 0.02 s frames, FinishDialogue runs on about the
		/// 250th frame, and clamping to 0 stops it firing again until Initialize resets the timer.
		/// </summary>
		protected override void Update()
		{
			base.Update();
			if (_dialogueTimer > 0f)
			{
				_dialogueTimer -= Time.deltaTime;
				if (_dialogueTimer <= 0f)
				{
					_dialogueTimer = 0f;
					FinishDialogue();
				}
			}
		}
		
		protected override void OnDestroy()
		{
			_dialogFinishedEvent = default;
			
			if (_speakerBodyLoadHandle.IsValid())
			{
				Addressables.Release(_speakerBodyLoadHandle);
			}
			
			base.OnDestroy();
		}
#endregion
	}
}

/*
 * Unity asset holding four serialized audio source references, one for open and one each for low,
 * medium and high close, exposed as read-only properties.
 */
using UnityEngine;

public class PartSoundPack : ScriptableObject
{
	[SerializeField] private AudioSource _open;
	[SerializeField] private AudioSource _closeLow;
	[SerializeField] private AudioSource _closeMedium;
	[SerializeField] private AudioSource _closeHigh;
	
	[HideInInspector] public AudioSource Open      => _open;
	[HideInInspector] public AudioSource CloseLow  => _closeLow;
	[HideInInspector] public AudioSource CloseMedium  => _closeMedium;
	[HideInInspector] public AudioSource CloseHigh => _closeHigh;
}

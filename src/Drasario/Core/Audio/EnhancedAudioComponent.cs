using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.Audio
{
    /// <summary>
    /// Picks a weighted random AudioSource and random pitch and volume for AudioSoundManager.
    /// _audioSources and _randomWeights are parallel lists and must have the same length.
    /// </summary>
    public class EnhancedAudioComponent : MonoBehaviour
    {
        [SerializeField] private List<AudioSource> _audioSources = new List<AudioSource>();
        public List<AudioSource> AudioSources => _audioSources;
        
        [SerializeField] private List<float> _randomWeights = new List<float>();
        public List<float> RandomWeights => _randomWeights;
        
        [SerializeField] private bool _avoidSameAudioSourceTwice;
        public bool AvoidSameAudioSourceTwice
        {
            get { return _avoidSameAudioSourceTwice; }
            set { _avoidSameAudioSourceTwice = value; }
        }
        
        [SerializeField] private bool _useRandomPitch = true;
        public bool UseRandomPitch
        {
            get { return _useRandomPitch; }
            set { _useRandomPitch = value; }
        }
        
        [SerializeField] private float _lowerRandomPitchRange = 1f;
        public float LowerRandomPitchRange
        {
            get { return _lowerRandomPitchRange; }
            set { _lowerRandomPitchRange = Mathf.Clamp(value, 0f, 3f); }
        }

        [SerializeField] private float _upperRandomPitchRange = 1f;
        public float UpperRandomPitchRange
        {
            get { return _upperRandomPitchRange; }
            set { _upperRandomPitchRange = Mathf.Clamp(value, 0f, 3f); }
        }
        
        [SerializeField] private bool _avoidSamePitchTwice;
        public bool AvoidSamePitchTwice
        {
            get { return _avoidSamePitchTwice; }
            set { _avoidSamePitchTwice = value; }
        }
        
        [SerializeField] private bool _useRandomVolume = true;
        public bool UseRandomVolume
        {
            get { return _useRandomVolume; }
            set { _useRandomVolume = value; }
        }
        
        [SerializeField] private float _lowerRandomVolumeRange;
        public float LowerRandomVolumeRange
        {
            get { return _lowerRandomVolumeRange; }
            // Volume bounds are in decibels from -100 to 0 and are turned into a linear level when
            // read.
            set { _lowerRandomVolumeRange = Mathf.Clamp(value, -100f, 0f); }
        }

        [SerializeField] private float _upperRandomVolumeRange;
        public float UpperRandomVolumeRange
        {
            get { return _upperRandomVolumeRange; }
            set { _upperRandomVolumeRange = Mathf.Clamp(value, -100f, 0f); }
        }
        
        [SerializeField] private bool _avoidSameVolumeTwice;
        public bool AvoidSameVolumeTwice
        {
            get { return _avoidSameVolumeTwice; }
            set { _avoidSameVolumeTwice = value; }
        }

        private AudioSource _lastAudioSourceUsed; 
        private float _lastPitchUsed;
        private float _lastVolumeUsed;

        public AudioSource GetRandomAudioSource()
        {
            // Sort the weights in ascending probability order
            float tempWeight;
            AudioSource tempAudioSource;
            int j;

            for(var i=1; i < _randomWeights.Count; i++)
            {
                for(j=i; j>0 && _randomWeights[j-1] > _randomWeights[j]; j--)
                {
                    tempWeight = _randomWeights[j-1];
                    _randomWeights[j-1] = _randomWeights[j];
                    _randomWeights[j] = tempWeight;
                    
                    tempAudioSource = _audioSources[j-1];
                    _audioSources[j-1] = _audioSources[j];
                    _audioSources[j] = tempAudioSource;
                }
            }
            
            // Add up all the weightings
            var avoidLastSource = _avoidSameAudioSourceTwice && _audioSources.Count > 1;
            var sumOfWeights = 0f;
            for(var i = 0; i < _randomWeights.Count; i++)
            {
                // When avoiding repeats with more than one source, the last used source adds no
                // weight, so it cannot be picked twice in a row.
                if (!avoidLastSource || _audioSources[i] != _lastAudioSourceUsed)
                {
                    sumOfWeights += _randomWeights[i];
                }
            }
            
            // Pick a random number within the range of all weightings
            var randomChoice = Random.Range(0f, sumOfWeights);
            var lastTestedSum = 0f;
            
            // Struggle to find out which choice in we have landed on.
            for(var i=0; i < _randomWeights.Count; i++)
            {
                // Ignore checking weights for options that we don't use
                if (!avoidLastSource || _audioSources[i] != _lastAudioSourceUsed)
                {
                    lastTestedSum += _randomWeights[i];
                    if(randomChoice < lastTestedSum)
                    {
                        if (_avoidSameAudioSourceTwice)
                        {
                            _lastAudioSourceUsed = _audioSources[i];
                        }
                        
                        return _audioSources[i];
                    }
                }
            }

            // Reached when the lists are empty or the sum of weights is zero.
            Debug.LogError("[EnhancedAudioComponent] This isn't supposed to happen.");
            return null;
        }

        public float GetRandomPitch()
        {
            // Calculating this on each call is not efficient but the memory consumption would be too high if we stored it
            var minRange = Mathf.Min(_lowerRandomPitchRange, _upperRandomPitchRange);
            var maxRange = Mathf.Max(_lowerRandomPitchRange, _upperRandomPitchRange);
            
            // To avoid crash, we don't use do while if the min and max are equal
            float newPitch;
            // With equal bounds, a loop that forbids the last value could never end, so the single
            // value is used directly.
            if (minRange != maxRange)
            {
                do
                {
                    newPitch = Random.Range(minRange, maxRange);
                } 
                while (_avoidSamePitchTwice && _lastPitchUsed == newPitch);
            }
            else
            {
                newPitch = minRange;
            }

            if (_avoidSamePitchTwice)
            {
                _lastPitchUsed = newPitch;
            }

            return newPitch;
        }
        
        public float GetRandomVolume()
        {
            // Calculating this on each call is not efficient but the memory consumption would be too high if we stored it
            var minRange = Mathf.Min(_lowerRandomVolumeRange, _upperRandomVolumeRange);
            var maxRange = Mathf.Max(_lowerRandomVolumeRange, _upperRandomVolumeRange);
            
            // To avoid crash, we don't use do while if the min and max are equal
            float newVolumeDB;
            if (minRange != maxRange)
            {
                do
                {
                    newVolumeDB = Random.Range(minRange, maxRange);
                }
                while (_avoidSameVolumeTwice && _lastVolumeUsed == newVolumeDB);
            }
            else
            {
                newVolumeDB = minRange;
            }

            if (_avoidSameVolumeTwice)
            {
                _lastVolumeUsed = newVolumeDB;
            }

            // We need to do this conversion because Unity sliders automatically works with dB values and not linear
            var newVolumeLinear = DbToLinear(newVolumeDB);
            return newVolumeLinear;
        }

        private float LinearToDb(float linearVolume)
        {
            return Mathf.Log(linearVolume) * 20f;
        }
        
        private float DbToLinear(float dBVolume)
        {
            return Mathf.Pow(10f, dBVolume / 20f);;
        }
    }
}

/*
 * Defines a track component that plays a child Animation, and an optional ParticleSystem, when the
 * main vehicle comes within a set distance. Start registers it with the track's
 * TrackAnimationManager through a nested spline agent. The agent's UpdateDistance starts playback,
 * and the manager's per-frame UpdateTrigger call stops it once nothing is playing, then hides it
 * and marks it finished according to its flags. Restart rewinds everything and returns the trigger
 * to its start state.
 */
using Drasario.RoadGraph;
using System;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [AddComponentMenu("TrackNetwork/TrackAnimationTrigger(TrackNetwork)")]
    public class TrackAnimationTrigger : MonoBehaviour
    {
        [SerializeField]
        [HideInInspector]
        bool _hideAtEnd = true;

        [SerializeField]
        [HideInInspector]
        bool _playOnce = true;

        [SerializeField]
        [Tooltip("Distance in meters")]
        float _distance = 0;

        [SerializeField]
        [HideInInspector]
        bool _visibleOnStart = false;

        /// <summary>
        /// _finished blocks any further start until Restart; _playing is true from StartPlay until
        /// StopPlay.
        /// </summary>
        TriggerAgent _agent;
        Animation _animation;
        ParticleSystem _particles;
        bool _finished;
        bool _playing;

        /// <summary>
        /// Spline agent standing for this trigger: its position is the trigger's transform and its
        /// radius is Distance.
        /// </summary>
        public class TriggerAgent : SplineAgent
        {
            private TrackAnimationTrigger _trigger;

            public TriggerAgent(TrackAnimationTrigger trigger)
            {
                _trigger = trigger;
            }

            public override Vector3 GetPosition()
            {
                return _trigger.transform.position;
            }

            public override float GetRadius()
            {
                return _trigger.Distance;
            }

            public override bool IsStatic
            {
                get
                {
                    return _trigger.gameObject.isStatic;
                }
            }

            /// <summary>
            /// Starts playback when the reported distance is below Distance plus how far the
            /// vehicle moves in one smoothed frame, velocity times smoothDeltaTime. With Distance
            /// 20, 30 m/s and 0.02 s the threshold is 20.6, so a distance of 20.5 starts it.
            /// Nothing starts if the velocity is unavailable, or while the trigger is playing or
            /// finished.
            /// </summary>
            public override void UpdateDistance(float distance)
            {
                if(!_trigger._finished && !_trigger._playing)
                {
                    var timeFactor = 1f / Time.smoothDeltaTime;

                    float velocity;
                    if (TrackCommon.TrackPlugin.Proxy.GetMainVehicleLongitudinalVelocity(out velocity))
                    {
                        var frameDistance = _trigger.Distance + (velocity / timeFactor);
                        if (distance < frameDistance)
                        {
                            _trigger.StartPlay();
                        }
                    }
                }
            }
        }

        [HideInInspector]
        public float Distance
        {
            get
            {
                return _distance;
            }
            set
            {
                _distance = value;
            }
        }

        public bool VisibleOnStart
        {
            get
            {
                return _visibleOnStart;
            }
            set
            {
                _visibleOnStart = value;
            }
        }

        public bool HideAtEnd
        {
            get
            {
                return _hideAtEnd;
            }
            set
            {
                _hideAtEnd = value;
            }
        }

        public bool PlayOnce
        {
            get
            {
                return _playOnce;
            }
            set
            {
                _playOnce = value;
            }
        }

        public TriggerAgent Agent
        {
            get
            {
                return _agent;
            }
        }

        /// <summary>
        /// Registers only when a current track, its TrackAnimationManager and a child Animation
        /// (inactive included) all exist; otherwise _agent stays null and the trigger never plays.
        /// The object is hidden only after registering, and the manager still polls it while it is
        /// inactive.
        /// </summary>
        void Start()
        {
            var track = Track.Current;
            if (track == null)
            {
                return;
            }

            var animationManager = track.GetComponent<TrackAnimationManager>();
            if(animationManager == null)
            {
                return;
            }

            _animation = this.GetComponentInChildren<Animation>(true);
            _particles = this.GetComponentInChildren<ParticleSystem>(true);
            if(_animation == null)
            {
                return;
            }

            _agent = new TriggerAgent(this);
            animationManager.AddTrigger(this);

            if(!_visibleOnStart)
            {
                this.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Called by the manager on race restart: rewinds the animation and replays it if it plays
        /// automatically, stops the particles and replays them if they play on awake, then resets
        /// visibility and both flags.
        /// </summary>
        public void Restart()
        {
            if (_animation != null)
            {
                //Restart animation
                TrackAnimationManager.RewindAnimation(_animation);
                if (_animation.playAutomatically)
                {
                    _animation.Play();
                }
            }

            if (_particles != null)
            {
                //Restart particle systems
                _particles.Stop();
                if (_particles.main.playOnAwake)
                {
                    _particles.Play();
                }
            }

            this.gameObject.SetActive(_visibleOnStart);
            _finished = false;
            _playing = false;
        }

        /// <summary>
        /// Only ends playback; starting is done by the agent. While playing, StopPlay runs on the
        /// first poll where UpdatePlay finds nothing playing.
        /// </summary>
        public void UpdateTrigger()
        {
            //PlayOnce check
            if (_finished)
            {
                return;
            }

            if(_playing)
            {
                if(!UpdatePlay())
                {
                    StopPlay();
                }
            }
        }

        void StartPlay()
        {
            _playing = true;

            this.gameObject.SetActive(true);
            _animation.Play();
            if (_particles != null)
            {
                _particles.Play();
            }
        }

        /// <summary>
        /// With HideAtEnd the effects are stopped and the object hidden; with PlayOnce the trigger
        /// stays finished until Restart, otherwise the agent can start it again.
        /// </summary>
        void StopPlay()
        {
            //HideOnEnd check
            if (_hideAtEnd)
            {
                if (_animation != null)
                {
                    _animation.Stop();
                }
                if (_particles != null)
                {
                    _particles.Stop();
                }

                this.gameObject.SetActive(false);
            }

            if(_playOnce)
            {
                _finished = true;
            }

            _playing = false;
        }

        /// <summary>
        /// True while the animation or the particles still play. Equals(null) is true for a
        /// destroyed Unity object, so destroyed components count as stopped.
        /// </summary>
        bool UpdatePlay()
        {
            if(_animation != null)
            {
                if(!_animation.Equals(null))
                {
                    if(_animation.isPlaying)
                    {
                        return true;
                    }
                }
            }

            if (_particles != null)
            {
                if (!_particles.Equals(null))
                { 
                    if(_particles.isPlaying)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}

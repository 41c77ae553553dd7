using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// 진통 재생을 위한 기본 원본입니다.
    /// </summary>
    public abstract class IVibrationSource
    {
        IVibrationController _controller;
        VibrationData _data;
        /// <summary>
        /// This can be null after Destroy. Subclasses replace it in their constructors.
        /// </summary>
        VibrationControlDesc _currentDescription;
        bool _isPaused;
        bool _isKilled;
        bool _isLoop;
        float _priority;
        int _indexEngine;
        float _amplitudeFactor;

        /// <summary>
        /// 진동 제어장치를 가져옵니다.
        /// </summary>
        public IVibrationController Controller { get { return _controller; } }
        /// <summary>
        /// 진동 데이터를 가져옵니다.
        /// </summary>
        public VibrationData Data { get { return _data; } }
        /// <summary>
        /// 진동의 현재 상태를 가져옵니다.
        /// </summary>
        public VibrationControlDesc CurrentDescription
        {
            get { return _currentDescription; }
            protected set { _currentDescription = value; }
        }
        /// <summary>
        /// 진동의 우선도를 가져옵니다.
        /// </summary>
        public float Priority { get { return _priority; } }
        /// <summary>
        /// 현재 일시정지 상태인지 확인합니다.
        /// </summary>
        public bool IsPaused { get { return _isPaused; } }
        /// <summary>
        /// 진동 엔진 인덱스를 가져옵니다.
        /// </summary>
        public int IndexEngine { get { return _indexEngine; } }
        /// <summary>
        /// 진동의 크기를 설정하거나 가져옵니다.
        /// </summary>
        public float AmplitudeFactor { get { return _amplitudeFactor; } set { _amplitudeFactor = value; } }

        /// <summary>
        /// A negative value means no fade-out is pending. Zero or more is the time left before the
        /// source is marked killed.
        /// </summary>
        float _currentTimeBeforeStop = -1.0f;

        /// <summary>
        /// 진동 소스를 구축합니다.
        /// </summary>
        /// <param name="controller">진동 신호를 보낼 객체(진동 제어자)</param>
        /// <param name="indexEngine">진동의 순번(몇번째 진동 제어 엔진인지)</param>
        /// <param name="data">진동의 데이터</param>
        /// <param name="amplitudeFactor">진동 세기</param>
        /// <param name="isLoop">반복 재생 여부</param>
        public IVibrationSource(IVibrationController controller, int indexEngine, VibrationData data, float amplitudeFactor, bool isLoop)
        {
            // A null data argument throws here, because Priority is read from it on the next line.
            _data = data;
            _priority = data.Priority;
            _indexEngine = indexEngine;
            _controller = controller;
            _isLoop = isLoop;
            _amplitudeFactor = amplitudeFactor;
        }
        /// <summary>
        /// 진동 소스를 파괴합니다.
        /// </summary>
        public virtual void Destroy()
        {
            _controller = null;
            _data = null;
            if (_currentDescription != null)
            {
                _currentDescription.SetZero();
                _currentDescription = null;
            }
        }

        /// <summary>
        /// 진동의 진행도를 확인합니다.
        /// </summary>
        /// <param name="deltaTime"></param>
        public virtual void Update(float deltaTime)
        {
            // Counts down a fade-out that Stop started. When it reaches zero the source is marked
            // killed and the timer goes back to idle.
            if (_currentTimeBeforeStop >= 0.0f)
            {
                _currentTimeBeforeStop -= deltaTime;
                if (_currentTimeBeforeStop <= 0.0f)
                {
                    _isKilled = true;
                    _currentTimeBeforeStop = -1.0f;
                }
            }
        }

        /// <summary>
        /// 진동 재생을 일시정지 합니다.
        /// </summary>
        public virtual void Pause()
        {
            _isPaused = true;
        }
        /// <summary>
        /// 일시정지중인 진동을 재개합니다.
        /// </summary>
        public virtual void Resume()
        {
            _isPaused = false;
        }

        /// <summary>
        /// 현재 진동을 완전히 죽입니다.
        /// </summary>
        public virtual void Kill()
        {
            _isKilled = true;
        }

        /// <summary>
        /// 현재 진동을 멈춥니다. (감쇄시간동안 진폭이 감소함)
        /// </summary>
        /// <param name="fadeOut">감쇄시간</param>
        public virtual void Stop(float fadeOut = 1.0f)
        {
            // Only a source that is playing starts a fade-out, so calling Stop again does not
            // restart the timer.
            if (IsPlay())
            {
                _currentTimeBeforeStop = fadeOut;
            }
        }
        /// <summary>
        /// 진동이 살아있는지 확인합니다.
        /// </summary>
        /// <returns></returns>
        public virtual bool IsAlive() { return !_isKilled; }

        /// <summary>
        /// 진동이 재생중인지 확인합니다.
        /// </summary>
        /// <returns>재생 중인지 여부</returns>
        public virtual bool IsPlay()
        {
            // A source that is fading out is alive but no longer counts as playing.
            if (IsAlive() && _currentTimeBeforeStop < 0.0f)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 진동의 반복 재생이 가능한지 확인합니다.
        /// </summary>
        /// <returns>반복 재생 가능 여부</returns>
        public virtual bool IsLoop() { return _isLoop || (Data && Data.IsLoop); }

        public virtual void Reset()
        {
            // Only the killed flag is cleared. A pending fade-out timer is left as it is.
            _isKilled = false;
        }

        public virtual void SetPitch(float pitch)
        {
        }

        public override string ToString()
        {
            return $"Name({Data.name}), Engine({IndexEngine}), Priority({Priority}), Loop({IsLoop()})";
        }
    }
}

/*
 * Groups vibration sources so callers can pause, resume, stop, kill or retune them together and
 * ask whether any of them is still alive or playing. Each call walks the list in the order sources
 * were added and forwards to each one. The queries return true as soon as one source matches, and
 * false for an empty list.
 */
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// 복수의 진통 소스 그룹화하여 처리합니다.
    /// </summary>
    public sealed class VibrationHandler : IDeletable
    {
        /// <summary>
        /// Sources are kept in the order they were added; duplicates are allowed, and each entry
        /// receives every call once.
        /// </summary>
        List<IVibrationSource> _listSource = new List<IVibrationSource>();

        public void Delete()
        {
            if (_listSource != null)
            {
                _listSource.Clear();
                // After Delete the list is null and every other method dereferences it, so Delete
                // must be the last call.
                _listSource = null;
            }
        }
        public void AddVibrationSource(IVibrationSource vibrationSource) { _listSource.Add(vibrationSource); }
        /// <summary>
        /// Returns the first source's data that is not null, or null when the list is empty or no
        /// source has data.
        /// </summary>
        public VibrationData GetData()
        {
            int length = _listSource.Count;
            for (int i = 0; i < length; i++)
            {
                if (_listSource[i].Data != null)
                {
                    return _listSource[i].Data;
                }
            }
            return null;
        }
        /// <summary>
        /// 진동을 죽입니다.
        /// </summary>
        public void Kill()
        {
            int length = _listSource.Count;
            for (int i = 0; i < length; i++)
            {
                _listSource[i].Kill();
            }
            // The list is cleared after killing, so later calls no longer reach these sources.
            Clear();
        }

        /// <summary>
        /// 진통 소스들을 지웁니다.
        /// </summary>
        public void Clear()
        {
            _listSource.Clear();
        }

        /// <summary>
        /// 진동을 일시정지 합니다.
        /// </summary>
        public void Pause()
        {
            int length = _listSource.Count;
            for (int i = 0; i < length; i++)
            {
                _listSource[i].Pause();
            }
        }

        /// <summary>
        /// 일시정지한 진통을 다시 재개 합니다.
        /// </summary>
        public void Resume()
        {
            int length = _listSource.Count;
            for (int i = 0; i < length; i++)
            {
                _listSource[i].Resume();
            }
        }

        /// <summary>
        /// 진동을 멈춥니다.
        /// </summary>
        public void Stop(float fadeout = 1.0f)
        {
            int length = _listSource.Count;
            for (int i = 0; i < length; i++)
            {
                // In the base Stop, sources that are already dead or already fading ignore this
                // call.
                _listSource[i].Stop(fadeout);
            }
        }

        /// <summary>
        /// 실행중인 진동이 있는지 확인합니다.
        /// </summary>
        /// <returns>진동의 실행 여부</returns>
        public bool IsAlive()
        {
            int length = _listSource.Count;
            for (int i = 0; i < length; i++)
            {
                if (_listSource[i].IsAlive())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 진동이 실행중인지 판단합니다.
        /// </summary>
        /// <returns>진동 실행 여부</returns>
        public bool IsPlay()
        {
            int length = _listSource.Count;
            for (int i = 0; i < length; i++)
            {
                if (_listSource[i].IsPlay())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 진동 소스들의 진폭을 설정합니다.
        /// </summary>
        /// <param name="amplitude">진폭 (0.0f ~ 1.0f)</param>
        public void SetAmplitude(float amplitude)
        {
            int length = _listSource.Count;
            for (int i = 0; i < length; i++)
            {
                // Written straight to each source; CurveVibrationSource zeroes its output when
                // this value is 0.
                _listSource[i].AmplitudeFactor = amplitude;
            }
        }
        
        /// <summary>
        /// 진동 소스들의 피치값을 설정합니다.
        /// </summary>
        /// <param name="value"></param>
        public void SetPitch(float value)
        {
            int length = _listSource.Count;
            for (int i = 0; i < length; i++)
            {
                // Only sources that override SetPitch react; the base SetPitch does nothing, and
                // TimeVibrationSource keeps that version.
                _listSource[i].SetPitch(value);
            }
        }
    }
}

/*
 * Plays vibration sampled from a FileVibrationData file: Update asks the file to fill
 * CurrentDescription at the current sample index, then advances that index by elapsed time times
 * the sampling rate and both pitch factors. When looping, the index wraps inside the header's loop
 * window, or over the whole file when no valid window is given. When not looping, IsAlive ends the
 * source once the index passes the sample count.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    public sealed class FileVibrationSource : IVibrationSource
    {
        /// <summary>
        /// Header values for a vibration file; this class reads only the sampling rate, sample
        /// count, loop flag and loop positions.
        /// </summary>
        public sealed class FileInfo
        {
            public uint metaDataSize;
            public ushort formatId;

            public ushort samplingRate;
            public uint dataSize;
            public int sampleLength;

            public bool isLoop;
            public uint loopStartPosition;
            public uint loopEndPosition;
            public uint loopInterval;
        }

        FileVibrationData _dataFile;
        /// <summary>
        /// A fractional sample position lets small per-frame advances add up; it is truncated to an
        /// int when sampled.
        /// </summary>
        float _curSample;
        float _pitch = 1.0f;

        public FileVibrationSource(IVibrationController controller, int indexEngine, FileVibrationData data, float amplitudeFactor, bool loop, float pitchFactor) : base(controller, indexEngine, data, amplitudeFactor, loop)
        {
            VibrationControlDesc desc = new VibrationControlDesc();
            CurrentDescription = desc;
            _dataFile = data;
            _pitch = pitchFactor;
        }

        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);

            if (IsAlive())
            {
                if (_dataFile != null && _dataFile.FileInfo != null)
                {
                    // A property cannot be passed by ref, so the description goes through a local
                    // and is then written back.
                    VibrationControlDesc desc = CurrentDescription;
                    _dataFile.FillDesc((int)_curSample, AmplitudeFactor, ref desc);
                    CurrentDescription = desc;
                    // Example: deltaTime 0.02 at 1000 samples per second with both pitches at 1
                    // advances the position by 20 samples.
                    _curSample += deltaTime * _dataFile.FileInfo.samplingRate * _dataFile.Pitch * _pitch;

                    if (IsLoop())
                    {
                        uint loopStart = _dataFile.FileInfo.loopStartPosition;
                        uint loopEnd = _dataFile.FileInfo.loopEndPosition;
                        if (loopEnd <= loopStart)
                        {
                            // Without a loop window in the header the whole file is looped.
                            loopStart = 0;
                            loopEnd = (uint)Mathf.Max(0, _dataFile.FileInfo.sampleLength);
                        }
                        if (loopEnd > loopStart && _curSample >= loopEnd)
                        {
                            // Example: with a window from 100 to 200 and a position of 230, 100 +
                            // 130 % 100 = 130, so the overshoot is kept.
                            _curSample = loopStart + (_curSample - loopStart) % (loopEnd - loopStart);
                        }
                    }
                }
                else
                {
                    Common.IDrasarioLogger.LogError<CoreTags.Inputs.Vibrations>("Vibration", "Bad file for data" + Data.name, null);
                    CurrentDescription.SetZero();
                }
            }
            else
            {
                CurrentDescription.SetZero();
            }
        }

        public override bool IsAlive()
        {
            if (!IsLoop())
            {
                if (_dataFile == null || _dataFile.FileInfo == null || _curSample >= _dataFile.FileInfo.sampleLength || _pitch == 0.0f)
                {
                    return false;
                }
            }
            return base.IsAlive();
        }

        public override bool IsLoop()
        {
            // A file flagged as looping in its header loops even if the source was created with
            // loop off.
            return base.IsLoop() || (_dataFile != null && _dataFile.FileInfo != null && _dataFile.FileInfo.isLoop);
        }

        public override void Reset()
        {
            _curSample = 0;
            _dataFile = null;
            base.Reset();
        }

        public override void SetPitch(float pitch)
        {
            _pitch = pitch;
        }
    }
}

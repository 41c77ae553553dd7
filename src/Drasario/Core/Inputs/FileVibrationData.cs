using System;
using System.IO;
using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// A vibration recorded as samples in a file under the streaming assets. The file is a header
    /// (meta size, format, sampling rate, then loop start and end for a looping file and the loop
    /// interval when the meta size is 16), the data size in bytes, then four bytes a sample:
    /// low amplitude, low frequency, high amplitude, high frequency (amplitudes 0 to 255).
    /// </summary>
    [CreateAssetMenu(menuName = "Drasario/Vibrations/File vibration")]
    public class FileVibrationData : VibrationData
    {
        private const int SAMPLE_SIZE = 4;
        private const uint LOOP_META_SIZE = 12;
        private const uint LOOP_INTERVAL_META_SIZE = 16;

        [SerializeField] private string _fileName = string.Empty;
        [SerializeField] private float _pitch = 1f;

        [NonSerialized] private FileVibrationSource.FileInfo _fileInfo;
        [NonSerialized] private byte[] _samples;

        /// <summary>Path of the file under the streaming assets.</summary>
        public string FileName => _fileName;
        public float Pitch => _pitch;

        /// <summary>Null until the file was loaded.</summary>
        public FileVibrationSource.FileInfo FileInfo => _fileInfo;

        public override void Load()
        {
            if (_fileInfo != null || string.IsNullOrEmpty(_fileName))
            {
                return;
            }

            string path = Path.Combine(Application.streamingAssetsPath, _fileName);
            if (!File.Exists(path))
            {
                Common.IDrasarioLogger.LogError<CoreTags.Inputs.Vibrations>("Vibration", "No vibration file at " + path);
                return;
            }

            try
            {
                Read(File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                Common.IDrasarioLogger.LogError<CoreTags.Inputs.Vibrations>("Vibration", "Bad vibration file " + path + ": " + e.Message);
                _fileInfo = null;
                _samples = null;
            }
        }

        /// <summary>
        /// Reads the file's content; throws on a truncated file.
        /// </summary>
        public void Read(byte[] content)
        {
            using (var reader = new BinaryReader(new MemoryStream(content)))
            {
                var info = new FileVibrationSource.FileInfo();
                info.metaDataSize = reader.ReadUInt32();
                info.formatId = reader.ReadUInt16();
                info.samplingRate = reader.ReadUInt16();
                if (info.metaDataSize >= LOOP_META_SIZE)
                {
                    info.isLoop = true;
                    info.loopStartPosition = reader.ReadUInt32();
                    info.loopEndPosition = reader.ReadUInt32();
                }
                if (info.metaDataSize >= LOOP_INTERVAL_META_SIZE)
                {
                    info.loopInterval = reader.ReadUInt32();
                }
                info.dataSize = reader.ReadUInt32();
                byte[] samples = reader.ReadBytes((int)info.dataSize);
                if (samples.Length < info.dataSize)
                {
                    throw new EndOfStreamException("The samples end before the data size.");
                }
                info.sampleLength = (int)(info.dataSize / SAMPLE_SIZE);
                _samples = samples;
                _fileInfo = info;
            }
        }

        /// <summary>
        /// Sets the description to the sample at that index, scaled by the factor; past the end it
        /// is silent.
        /// </summary>
        public void FillDesc(int sample, float amplitudeFactor, ref VibrationControlDesc desc)
        {
            if (desc == null)
            {
                desc = new VibrationControlDesc();
            }
            if (_fileInfo == null || _samples == null || sample < 0 || sample >= _fileInfo.sampleLength)
            {
                desc.SetZero();
                return;
            }

            int offset = sample * SAMPLE_SIZE;
            desc.Fill(_samples[offset] / 255f, _samples[offset + 1], _samples[offset + 2] / 255f, _samples[offset + 3], amplitudeFactor);
        }
    }
}

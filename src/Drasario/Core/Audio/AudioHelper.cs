using System;
using System.IO;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.Audio
{
    public static class AudioHelper
    {
        private const string WAVE_EXTENSION = ".wav";

        /// <summary>
        /// From https://stackoverflow.com/questions/36968339/get-audioclip-raw-data
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="leftChannel"></param>
        /// <param name="rightChannel"></param>
        /// <returns></returns>
        public static bool ReadRawData(string filename, out float[] leftChannel, out float[] rightChannel)
        {
            leftChannel = rightChannel = null;

            // A bit hackish but we want to support multiple format, so we check if the extension is set and is wave's
            if (!filename.EndsWith(WAVE_EXTENSION))
            {
                filename += WAVE_EXTENSION;
            }

            try
            {
                using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader reader = new BinaryReader(fs);

                    // chunk 0
                    int chunkID = reader.ReadInt32();
                    int fileSize = reader.ReadInt32();
                    int riffType = reader.ReadInt32();


                    // chunk 1
                    int fmtID = reader.ReadInt32();
                    // The 18 case carries a 2 byte extra-size field; other sizes besides 16 are
                    // not skipped, so later reads would be misaligned.
                    int fmtSize = reader.ReadInt32(); // bytes for this chunk (expect 16 or 18)

                    // 16 bytes coming...
                    int fmtCode = reader.ReadInt16();
                    int channels = reader.ReadInt16();
                    int sampleRate = reader.ReadInt32();
                    int byteRate = reader.ReadInt32();
                    int fmtBlockAlign = reader.ReadInt16();
                    int bitDepth = reader.ReadInt16();

                    if (fmtSize == 18)
                    {
                        // Read any extra values
                        int fmtExtraSize = reader.ReadInt16();
                        reader.ReadBytes(fmtExtraSize);
                    }

                    // chunk 2
                    int dataID = reader.ReadInt32();
                    // Assumes the data chunk comes right after fmt; any other chunk in between is
                    // read as if it were data.
                    int bytes = reader.ReadInt32();

                    // DATA!
                    byte[] byteArray = reader.ReadBytes(bytes);

                    int bytesForSamp = bitDepth / 8;
                    // e.g. 16-bit, 4000 bytes gives 2000 samples, interleaved across channels.
                    int samps = bytes / bytesForSamp;

                    float[] values = null;
                    switch (bitDepth)
                    {
                        // 32-bit samples are taken as IEEE floats; 32-bit integer PCM would be
                        // misread.
                        case 32:
                            values = new float[samps];
                            Buffer.BlockCopy(byteArray, 0, values, 0, bytes);
                            break;
                        case 16:
                            Int16[] int16Buffer = new Int16[samps];
                            Buffer.BlockCopy(byteArray, 0, int16Buffer, 0, bytes);
                            // Dividing by 32768 maps -32768..32767 to -1..about 0.99997.
                            values = Array.ConvertAll(int16Buffer, e => e / 32768f);
                            break;
                        default:
                            if (bitDepth == 64)
                            {
                                double[] double64Buffer = new double[samps];
                                Buffer.BlockCopy(byteArray, 0, double64Buffer, 0, bytes);
                                values = Array.ConvertAll(double64Buffer, e => (float)e);
                            }
                            else
                            {
                                return false; // unknown
                            }
                            break;
                    }

                    switch (channels)
                    {
                        case 1:
                            leftChannel = values;
                            rightChannel = null;
                            return true;
                        case 2:
                            // Interleaved L,R pairs; an odd sample count drops the last sample.
                            int sliceSize = samps / 2;
                            leftChannel = new float[sliceSize];
                            rightChannel = new float[sliceSize];
                            int i = 0;
                            for (int j = 0; j < sliceSize; ++j)
                            {
                                leftChannel[j] = values[i++];
                                rightChannel[j] = values[i++];
                            }
                            return true;
                        default:
                            return false; // unknown
                    }
                }
            }
            catch (Exception e)
            {
                IDrasarioLogger.LogError<CoreTags>($"Failed to load {filename} - Exception {e}");
                return false;
            }
        }

        /// <summary>
        /// Creates an envelope curve for audio data. The resulting curve is not 100% accurate with the original audio data, but gives a pretty good representation of it
        /// stackoverflow.com/q/52042489
        /// </summary>
        /// <param name="channel">The audio channel to analyse</param>
        /// <param name="numberEnvelopPoints">The number of points contained in the envelope curve animation. Must be at least 2</param>
        /// <param name="frequency">Sampling frequency of the audio clip</param>
        /// <param name="sampleSize">Size (number of samples) of audio data</param>
        /// <param name="animationCurve">The resulting envelop curve</param>
        /// <param name="threshold">Minimal amplitude value for the sound sample. Anything bellow this value will be consider silence</param>
        /// <returns>True if curve was created successfully</returns>
        public static bool CreateEnvelopCurve(float[] channel, int numberEnvelopPoints, float frequency, int sampleSize, out AnimationCurve animationCurve, float threshold = 0.05f)
        {
            animationCurve = null;

            if (numberEnvelopPoints < 2)
            {
                IDrasarioLogger.LogError<CoreTags>("Number of envelop points has to be at least 2");
                return false;
            }

            // Determining how big a sample slide should be to get the correct amount of envelope points
            int sampleDelta = Mathf.CeilToInt(sampleSize / (float)numberEnvelopPoints);

            // Buffer for all envelop points
            Keyframe[] keyframes = new Keyframe[numberEnvelopPoints + 1];

            for (int i = 0; i < numberEnvelopPoints; ++i)
            {
                int sampleIndex = Mathf.Min(i * sampleDelta, sampleSize - 1);
                float envelopPointTime = sampleIndex / frequency;

                // This may seem a bit complicated but need to handle the case where the slice size extends passed the sample size 
                int actualSliceSize = (((i + 1) * sampleDelta) > sampleSize ? sampleSize : ((i + 1) * sampleDelta)) - sampleIndex;

                // Determining the maximum volume from n samples
                float envelopPointVolume = Mathf.Abs(channel[sampleIndex]);
                for (int j = 1; j < actualSliceSize; ++j)
                {
                    float value = Mathf.Abs(channel[sampleIndex + j]);
                    envelopPointVolume = value > envelopPointVolume ? value : envelopPointVolume;
                }
                if (envelopPointVolume < threshold)
                {
                    envelopPointVolume = 0;
                }

                // Assigning the envelop point time and volume to the animation curve
                keyframes[i] = new Keyframe(envelopPointTime, envelopPointVolume);
            }

            // An extra closing key at the last sample's time repeats the final volume so the curve
            // covers the whole clip.
            keyframes[numberEnvelopPoints] = new Keyframe((sampleSize - 1) / frequency, keyframes[numberEnvelopPoints - 1].value);

            animationCurve = new AnimationCurve(keyframes);
            return true;
        }
    }
}

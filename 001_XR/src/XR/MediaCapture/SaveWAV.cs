/*
 * Converts Unity audio clips to 16-bit PCM WAV bytes in memory and builds trimmed copies of clips.
 * ConvertToWAV reserves the header, writes the samples, then writes the header over the reserved
 * bytes. The trim methods read interleaved samples, cut quiet samples at the start, the end or
 * both, and create a new clip from what remains.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace XR.MediaCapture
{
    public static class SaveWav
    {
        private const int HEADER_SIZE = 44;

        public static Stream ConvertToWAV(AudioClip clip)
        {     
            MemoryStream stream = new MemoryStream();
            // The 44 zero bytes hold the header's place; the header is written last because its
            // size field depends on the final stream length.
            stream.Write(new byte[HEADER_SIZE], 0, HEADER_SIZE);
            ConvertAndWrite(stream, clip);
            WriteHeader(stream, clip);
            // Rewound so the caller reads from the first header byte.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        public static AudioClip TrimSilence(AudioClip clip, float min)
        {
            float[] samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);

            return TrimSilence(new List<float>(samples), min, clip.channels, clip.frequency, false);
        }

        public static AudioClip TrimEndSilence(AudioClip clip, float min)
        {
            float[] samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);

            return TrimSilence(new List<float>(samples), min, clip.channels, clip.frequency, true);
        }

        private static AudioClip TrimSilence(List<float> samples, float min, int channels, int hz, bool endOnly)
        {
            return TrimSilence(samples, min, channels, hz, false, endOnly);
        }

        private static AudioClip TrimSilence(List<float> samples, float min, int channels, int hz, bool stream, bool endOnly)
        {
            int i;

            if (!endOnly)
            {
                // Finds the first sample louder than min. With two channels and the first loud
                // sample at index 5, RemoveRange cuts 4 values, which is two whole frames.
                for (i = 0; i < samples.Count; i++)
                {
                    if (Mathf.Abs(samples[i]) > min)
                    {
                        break;
                    }
                }
            
                // When every sample is below the threshold, i equals Count and the whole list is
                // removed. The cut starts at a whole sample frame, so channels stay in order.
                samples.RemoveRange(0, i - i % channels);
            }
            
            if (samples.Count > 0)
            {
                // The backward scan stops at index 441, so at least 442 samples stay. The last loud
                // sample found at i is kept.
                for (i = samples.Count - 1; i > 441; i--)
                {
                    if (Mathf.Abs(samples[i]) > min)
                    {
                        break;
                    }
                }
                // The kept part ends at the end of a whole sample frame.
                i += channels - 1 - i % channels;

                // With two channels and the last loud sample at index 8, i becomes 9, so values 0
                // to 9 stay, which is five frames.
                if (samples.Count > i + 1)
                {
                    samples.RemoveRange(i + 1, samples.Count - i - 1);
                }
            }

            if (samples.Count > 0)
            {
                // The clip length is given in sample frames, so the interleaved count is divided by the channel count.
                AudioClip clip = AudioClip.Create("TempClip", samples.Count / channels, channels, hz, stream);
                clip.SetData(samples.ToArray(), 0);
                return clip;
            }

            // Null only when nothing remains, as when start trimming finds no sample louder than
            // min.
            return null;
        }

        private static void ConvertAndWrite(Stream fileStream, AudioClip clip)
        {
            // An empty clip writes no data, leaving a header-only file.
            if (clip.samples > 0)
            {
                // Floats from -1 to 1 scale to 16-bit values: 0.5 times 32767 is 16383.5, which
                // the cast truncates to 16383.
                const int maxVal = 32767;
                float[] samples = new float[clip.samples * clip.channels];

                clip.GetData(samples, 0);

                Int16[] intData = new Int16[samples.Length];
                Byte[] bytesData = new Byte[samples.Length * 2];

                for (int i = 0; i < samples.Length; i++)
                {
                    intData[i] = (Int16)(samples[i] * maxVal);
                    // BitConverter uses the machine's byte order; WAV data is little-endian, so
                    // the two match on little-endian machines.
                    byte[] byteArr = BitConverter.GetBytes(intData[i]);
                    byteArr.CopyTo(bytesData, i * 2);
                }

                fileStream.Write(bytesData, 0, bytesData.Length);
            }
        }

        private static void WriteHeader(Stream fileStream, AudioClip clip)
        {
            int hz = clip.frequency;
            int channels = clip.channels;
            int samples = clip.samples;

            fileStream.Seek(0, SeekOrigin.Begin);

            Byte[] RIFF = Encoding.UTF8.GetBytes("RIFF");
            fileStream.Write(RIFF, 0, 4);

            // Length minus the 8 bytes of the RIFF tag and this field. One second of 44100 Hz mono
            // gives 88200 data bytes, 88244 in total and 88236 here. Only the first four of the
            // long's eight bytes are written.
            Byte[] chunkSize = BitConverter.GetBytes(fileStream.Length - 8);
            fileStream.Write(chunkSize, 0, 4);

            Byte[] WAVE = Encoding.UTF8.GetBytes("WAVE");
            fileStream.Write(WAVE, 0, 4);

            Byte[] fmt = Encoding.UTF8.GetBytes("fmt ");
            fileStream.Write(fmt, 0, 4);

            // 16 is the size of the PCM fmt chunk body, and format 1 below marks uncompressed PCM.
            Byte[] subChunk1 = BitConverter.GetBytes(16);
            fileStream.Write(subChunk1, 0, 4);

            UInt16 audioFormat = 1;
            Byte[] audioFormatBytes = BitConverter.GetBytes(audioFormat);
            fileStream.Write(audioFormatBytes, 0, 2);

            // channels is an int, so only its first two bytes are written.
            Byte[] numChannels = BitConverter.GetBytes(channels);
            fileStream.Write(numChannels, 0, 2);

            Byte[] sampleRate = BitConverter.GetBytes(hz);
            fileStream.Write(sampleRate, 0, 4);

            // Bytes per second at two bytes per sample: 44100 Hz stereo gives 176400.
            Byte[] byteRate = BitConverter.GetBytes(hz * channels * 2);
            fileStream.Write(byteRate, 0, 4);

            UInt16 blockAlign = (ushort) (channels * 2);
            fileStream.Write(BitConverter.GetBytes(blockAlign), 0, 2);

            UInt16 bps = 16;
            Byte[] bitsPerSample = BitConverter.GetBytes(bps);
            fileStream.Write(bitsPerSample, 0, 2);

            Byte[] datastring = Encoding.UTF8.GetBytes("data");
            fileStream.Write(datastring, 0, 4);

            // Size of the sample data in bytes, matching what ConvertAndWrite wrote.
            Byte[] subChunk2 = BitConverter.GetBytes(samples * channels * 2);
            fileStream.Write(subChunk2, 0, 4);
        }
    }
}

// Stand-in for the FragLabs.Audio.Codecs Opus wrapper (a P/Invoke binding of the native libopus),
// with only the members BroadcastManager calls. The encoding is handed to the NuGet package
// Concentus, a managed Opus codec.
using System;
using Concentus;

namespace FragLabs.Audio.Codecs
{
    public static class Opus
    {
        public enum Application
        {
            Voip = 2048,
            Audio = 2049,
            Restricted_LowLatency = 2051
        }
    }

    public class OpusEncoder : IDisposable
    {
        // the largest Opus packet (RFC 6716)
        private const int nMaxPacketSize = 1275;

        private IOpusEncoder encoder;

        public int InputSamplingRate { get; private set; }
        public int InputChannels { get; private set; }

        public int Bitrate
        {
            get { return encoder.Bitrate; }
            set { encoder.Bitrate = value; }
        }

        public static OpusEncoder Create(int inputSamplingRate, int inputChannels, Opus.Application application)
        {
            return new OpusEncoder
            {
                encoder = OpusCodecFactory.CreateEncoder(inputSamplingRate, inputChannels, (Concentus.Enums.OpusApplication)application),
                InputSamplingRate = inputSamplingRate,
                InputChannels = inputChannels
            };
        }

        /* bytes of 16-bit PCM in the given number of frames */
        public int FrameByteCount(int frameCount)
        {
            return frameCount * InputChannels * 2;
        }

        /* encodes length bytes of 16-bit little-endian PCM; the packet is the first encodedLength bytes */
        public byte[] Encode(byte[] inputPcmSamples, int sampleLength, out int encodedLength)
        {
            short[] pcm = new short[sampleLength / 2];
            Buffer.BlockCopy(inputPcmSamples, 0, pcm, 0, pcm.Length * 2);
            byte[] packet = new byte[nMaxPacketSize];
            encodedLength = encoder.Encode(pcm, pcm.Length / InputChannels, packet, packet.Length);
            return packet;
        }

        public void Dispose()
        {
            encoder = null;
        }
    }

    public class OpusDecoder : IDisposable
    {
        private IOpusDecoder decoder;

        public void Dispose()
        {
            decoder = null;
        }
    }
}

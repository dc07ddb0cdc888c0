// Stand-in for vvvv's audio engine (VL.Audio): its settings and open output channels; it plays no sound.
using System;

namespace VL.Audio
{
    public class AudioEngineSettings
    {
        int sampleRate = 44100;
        int bufferSize = 512;

        public event EventHandler SampleRateChanged;
        public event EventHandler BufferSizeChanged;

        public int SampleRate { get => sampleRate; set { sampleRate = value; SampleRateChanged?.Invoke(this, EventArgs.Empty); } }
        public int BufferSize { get => bufferSize; set { bufferSize = value; BufferSizeChanged?.Invoke(this, EventArgs.Empty); } }
    }

    public class AudioEngine
    {
        public AudioEngineSettings Settings { get; } = new AudioEngineSettings();
        public int CurrentOpenOutputChannels { get; set; }
    }

    public static class AudioService
    {
        public static AudioEngine Engine { get; } = new AudioEngine();
    }
}

// Stand-in for Unity's audio: AudioClip, AudioSource, the reverb and low-pass filters and the
// Microphone. There is no 3D mixing and no DSP; the host hears clip data times volume.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        public readonly int samples;
        public readonly int channels;
        public readonly int frequency;
        /// <summary>
        /// A streamed clip's callback; the host pulls what it plays through it.
        /// </summary>
        public readonly PCMReaderCallback reader;
        private readonly MicrophoneDevice device;
        private readonly float started;

        private AudioClip(string name, int samples, int channels, int frequency, PCMReaderCallback reader,
            MicrophoneDevice device)
        {
            this.name = name;
            this.samples = samples;
            this.channels = channels;
            this.frequency = frequency;
            this.reader = reader;
            this.device = device;
            started = Time.unscaledTime;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback)
        {
            return new AudioClip(name, lengthSamples, channels, frequency, pcmreadercallback, null);
        }

        internal static AudioClip Record(MicrophoneDevice device, int lengthSec, int frequency)
        {
            return new AudioClip(device.name, lengthSec * frequency, device.channels, frequency, null, device);
        }

        /// <summary>
        /// How many samples per channel the recording has taken since it started.
        /// </summary>
        internal int Recorded()
        {
            return (int)Math.Round((Time.unscaledTime - started) * frequency);
        }

        /// <summary>
        /// Reads the looping recording from offsetSamples on, interleaved and wrapping. Each slot
        /// holds the latest sample recorded into it, or silence if none was yet.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            int recorded = Recorded();
            for (int i = 0; i < data.Length; i++)
            {
                int slot = (offsetSamples + i / channels) % samples;
                int sample = slot + (recorded - 1 - slot) / samples * samples;
                data[i] = recorded <= slot || device.sound == null
                    ? 0f
                    : device.sound(started + sample / (float)frequency, i % channels);
            }
            return true;
        }
    }

    public enum AudioRolloffMode
    {
        Linear
    }

    public sealed class AudioSource : Behaviour
    {
        private float level = 1f;
        public float spatialBlend;
        public float reverbZoneMix = 1f;
        public bool bypassEffects;
        public bool bypassListenerEffects;
        public bool bypassReverbZones;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public bool loop;
        public AudioClip clip;
        public bool isPlaying;

        /// <summary>
        /// Holds 0..1; a value outside is clamped, as in the engine.
        /// </summary>
        public float volume
        {
            get { return level; }
            set { level = Mathf.Clamp01(value); }
        }

        public void Play()
        {
            isPlaying = true;
        }
    }

    public enum AudioReverbPreset
    {
        User
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset;
        public float dryLevel;
        public float room;
        public float roomHF;
        public float roomLF;
        public float decayTime;
        public float decayHFRatio;
        public float reflectionsLevel;
        public float reflectionsDelay;
        public float reverbLevel;
        public float reverbDelay;
        public float diffusion;
        public float density;
        public float hfReference;
        public float lfReference;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
    }

    public static class Microphone
    {
        public static string[] devices
        {
            get
            {
                List<string> names = new List<string>();
                foreach (MicrophoneDevice device in Client.current.microphones)
                    names.Add(device.name);
                return names.ToArray();
            }
        }

        /// <summary>
        /// A null name is the first device. Returns null when there is no such device.
        /// </summary>
        private static MicrophoneDevice Find(string deviceName)
        {
            foreach (MicrophoneDevice device in Client.current.microphones)
                if (deviceName == null || device.name == deviceName)
                    return device;
            return null;
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            MicrophoneDevice device = Find(deviceName);
            if (device == null)
                return null;
            AudioClip clip = AudioClip.Record(device, lengthSec, frequency);
            Client.current.recordings[device.name] = clip;
            return clip;
        }

        public static int GetPosition(string deviceName)
        {
            MicrophoneDevice device = Find(deviceName);
            AudioClip clip;
            if (device == null || !Client.current.recordings.TryGetValue(device.name, out clip))
                return 0;
            return clip.Recorded() % clip.samples;
        }

        public static void End(string deviceName)
        {
            MicrophoneDevice device = Find(deviceName);
            if (device != null)
                Client.current.recordings.Remove(device.name);
        }
    }
}

// Stand-in for the engine's audio and asset bundles. Nothing is heard: clips hold real sample
// buffers, sources keep their settings and track play time on Time.time; a bundle is read from a
// plain-text list of the assets it holds, each loaded as a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioClipLoadType { DecompressOnLoad, Streaming }

    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioClipLoadType loadType { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>A silent clip of lengthSamples frames, each of channels interleaved samples.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency must be positive.");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Copies data.Length samples from frame offsetSamples on, wrapping past the end to the start.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0 || offsetSamples < 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(offsetSamples * channels + i) % _data.Length];
            return true;
        }

        /// <summary>Writes data into the clip from frame offsetSamples on, wrapping past the end to the start.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0 || offsetSamples < 0) return false;
            for (int i = 0; i < data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            return true;
        }
    }

    /// <summary>
    /// Keeps its settings and a play head that moves with Time.time at frequency × pitch samples a
    /// second (backwards for a negative pitch). A clip played without loop stops when the head leaves it.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private bool _playing, _loop;
        private double _head;      // play head in sample frames at _since
        private float _since;
        private float _pitch = 1f;
        private float _oneShotsUntil;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float pitch
        {
            get => _pitch;
            set { Settle(); _pitch = value; }
        }

        /// <summary>Turning loop off lets the current round finish.</summary>
        public bool loop
        {
            get => _loop;
            set { Settle(); _loop = value; }
        }

        private double Head() => _playing && clip != null ? _head + (Time.time - _since) * (double)clip.frequency * _pitch : _head;

        /// <summary>Moves the anchor to now, and marks a clip that ran out as stopped.</summary>
        private void Settle()
        {
            if (_playing && !ClipPlaying) { _playing = false; _head = 0; }
            _head = _loop && clip != null ? timeSamples : Head();
            _since = Time.time;
        }

        private bool ClipPlaying => _playing && clip != null && (_loop || (Head() >= 0 && Head() < clip.samples));

        public bool isPlaying => ClipPlaying || Time.time < _oneShotsUntil;

        public int timeSamples
        {
            get
            {
                if (clip == null || (_playing && !ClipPlaying)) return 0;
                double h = Head();
                if (_loop) h %= clip.samples;
                if (h < 0) h += clip.samples;
                return Math.Min((int)h, clip.samples - 1);
            }
            set { Settle(); _head = value; }
        }

        /// <summary>Restarts from the beginning if already playing, else starts from the set timeSamples.</summary>
        public void Play()
        {
            Settle();
            if (_playing) _head = 0;
            _playing = true;
            _since = Time.time;
        }

        public void Stop()
        {
            _playing = false;
            _head = 0;
            _oneShotsUntil = 0f;
        }

        /// <summary>Plays the clip once alongside whatever else plays; it counts as playing for its length.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            float end = _pitch == 0f ? float.PositiveInfinity : Time.time + clip.length / Mathf.Abs(_pitch);
            _oneShotsUntil = Mathf.Max(_oneShotsUntil, end);
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class AssetBundle : Object
    {
        private readonly List<Object> _assets = new();

        /// <summary>Null when there is no such file.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            AssetBundle bundle = new() { name = Path.GetFileName(path) };
            // The stand-in's own format for art it does not have: one "<Type> <name>" per line, Type GameObject, Texture2D or AudioClip.
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                string assetName = parts[1].Trim();
                Object asset = parts[0] switch
                {
                    "GameObject" => Prefab(assetName),
                    "Texture2D" => new Texture2D(256, 256) { name = assetName },
                    "AudioClip" => Silence(assetName),
                    _ => null,
                };
                if (asset is not null) bundle._assets.Add(asset);
            }
            return bundle;
        }

        /// <summary>
        /// A blank rigged model: an empty object with an animator, kept out of the scene, as a prefab asset
        /// is: no query finds it and no scene load removes it.
        /// </summary>
        private static GameObject Prefab(string assetName)
        {
            GameObject go = new(assetName);
            go.AddComponent<Animator>();
            Engine.Live.Remove(go);
            return go;
        }

        private static AudioClip Silence(string assetName) => AudioClip.Create(assetName, 44100, 1, 44100, false);

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().Where(a => a != null).ToArray();
    }
}

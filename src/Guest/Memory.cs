/*
 * Keeps a rolling history of each remote player's avatar poses and voice audio, recorded only in
 * multiplayer and only while a GuestAI is current or the Trip level is above 0.04. Update creates
 * one Track per remote avatar and calls Listen on every frame, which copies newly played voice
 * samples into the track's ring through Store. Every Step seconds, Update also snapshots the
 * avatar's transforms into a Frame. Frames and voice samples share one timeline, Time.time
 * multiplied by Rate, so Recall and Reversed can use Cut to fetch the audio matching any span of
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pridedex.Guest
{
    internal class Memory : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened Memory becomes the instance.
        /// </summary>
        public static Memory Instance { get; private set; }

        // The root is kept in world space, every part relative to its parent.
        internal class Frame
        {
            /// <summary>
            /// Time.time at capture; Cut multiplies it by Rate to find the voice samples recorded
            /// at the same moment.
            /// </summary>
            public float Time;
            public Vector3 Pos;
            public Quaternion Rot;
            /// <summary>
            /// Indexed like Track.Parts. Index 0 stays default because Parts[0] is the visuals root
            /// itself, whose world pose is already held in Pos and Rot.
            /// </summary>
            public Vector3[] P;
            public Quaternion[] R;
        }

        /// <summary>
        /// All history for one remote avatar: pose frames trimmed to Keep seconds, and a voice ring
        /// holding VoiceSeconds of audio at Rate.
        /// </summary>
        internal class Track
        {
            public PlayerAvatar Player;
            /// <summary>
            /// Collected once, when the track is created. If any of these transforms is later
            /// destroyed, Update adds no more frames to this track.
            /// </summary>
            public Transform[] Parts;
            public readonly List<Frame> Frames = new List<Frame>();
            /// <summary>
            /// Ring of 16000 × 150 = 2,400,000 mono samples; absolute sample index f is stored at f
            /// % Length.
            /// </summary>
            public readonly short[] Voice = new short[Rate * VoiceSeconds];
            /// <summary>
            /// Absolute index one past the last written sample, on the Time.time × Rate timeline.
            /// Zero means nothing has been stored yet.
            /// </summary>
            public long VoiceHead;
            /// <summary>
            /// The voice clip seen by the previous Listen, and the sample position in it up to
            /// which data has already been copied. A different clip forces a resync.
            /// </summary>
            public AudioClip Clip;
            public int ReadPos;
        }

        /// <summary>
        /// Entries are removed only by Clear; tracks whose player has gone are skipped through the
        /// null checks in Update and Recall.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, Track> _tracks = new Dictionary<PlayerAvatar, Track>();
        private float _next;
        /// <summary>
        /// Scratch buffer for Store, reallocated only when the interleaved size count × channels
        /// changes.
        /// </summary>
        private float[] _buffer = new float[0];

        /// <summary>
        /// Ten pose frames per second, so Keep allows roughly 1500 frames per track.
        /// </summary>
        private const float Step = 0.1f;
        private const float Keep = 150f;
        private const int Rate = 16000;

        private void Awake() => Instance = this;

        public void Clear()
        {
            _tracks.Clear();
        }

        public static Transform[] PartsOf(PlayerAvatar pa)
        {
            // Includes inactive children, with the visuals root first, capped at 220 transforms to
            // bound the per-frame copy in Update.
            return pa.playerAvatarVisuals.GetComponentsInChildren<Transform>(true).Take(220).ToArray();
        }

        private void Update()
        {
            bool watching = Trip.Instance != null && Trip.Instance.Level > 0.04f;
            if ((GuestAI.Current == null && !watching) || !SemiFunc.IsMultiplayer())
            {
                return;
            }

            foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
            {
                if (player == null || player.isLocal || player.playerAvatarVisuals == null)
                {
                    continue;
                }

                if (!_tracks.TryGetValue(player, out Track track))
                {
                    track = new Track { Player = player, Parts = PartsOf(player) };
                    _tracks[player] = track;
                }

                // Voice is read on every Update rather than every Step, so the span played since
                // the last read stays well under half the clip; larger jumps are discarded by
                // Listen.
                Listen(track);
            }

            if (Time.time < _next)
            {
                return;
            }

            // From here on, the code runs at most once per Step; all tracks are sampled in the
            // same pass.
            _next = Time.time + Step;

            foreach (Track track in _tracks.Values)
            {
                if (track.Player == null || track.Player.isDisabled)
                {
                    continue;
                }

                // A destroyed part compares equal to null in Unity, and copying from it would
                // throw.
                if (track.Parts.Any(p => p == null))
                {
                    continue;
                }

                Transform root = track.Player.playerAvatarVisuals.transform;
                Frame frame = new Frame
                {
                    Time = Time.time,
                    Pos = root.position,
                    Rot = root.rotation,
                    P = new Vector3[track.Parts.Length],
                    R = new Quaternion[track.Parts.Length]
                };

                // Starts at 1 because index 0 is the root, already captured in world space above.
                for (int i = 1; i < track.Parts.Length; i++)
                {
                    frame.P[i] = track.Parts[i].localPosition;
                    frame.R[i] = track.Parts[i].localRotation;
                }

                track.Frames.Add(frame);
                // Frames are appended in time order, so trimming from the front drops exactly
                // those older than Keep seconds.
                while (track.Frames.Count > 0 && Time.time - track.Frames[0].Time > Keep)
                {
                    track.Frames.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Copies only the samples the voice source has played since the last call, treating the
        /// source clip as a looping ring, and timestamps them on the shared timeline.
        /// </summary>
        private void Listen(Track t)
        {
            PlayerVoiceChat vc = t.Player.voiceChatFetched ? t.Player.voiceChat : null;
            AudioSource src = vc != null ? vc.audioSource : null;
            AudioClip clip = src != null ? src.clip : null;
            if (clip == null || !src.isPlaying)
            {
                t.Clip = null;
                return;
            }

            try
            {
                int lookAhead = clip.frequency / 33; // the playback decoder straddles ~30ms into the live edge
                // At 48000 Hz the look-ahead is 1454 samples; the modulo wraps the read point
                // around the end of the looping clip.
                int playHead = (src.timeSamples + lookAhead) % clip.samples;

                // A new or changed clip only sets the baseline; nothing is stored until the next
                // call.
                if (clip != t.Clip)
                {
                    t.Clip = clip;
                    t.ReadPos = playHead;
                    return;
                }

                // Distance travelled around the ring. For example, with a 48000-sample clip,
                // ReadPos 47000 and playHead 1000, the result is (1000 − 47000 + 48000) % 48000 =
                // 2000.
                int fresh = (playHead - t.ReadPos + clip.samples) % clip.samples;
                // No progress, or more than half the clip at once, is treated as a jump or stall,
                // so the read point is resynced without storing anything.
                if (fresh <= 0 || fresh > clip.samples / 2)
                {
                    t.ReadPos = playHead;
                    return;
                }

                // Splits the read at the clip's end. In the example above, the first part is
                // min(2000, 48000 − 47000) = 1000 samples from 47000, and the remaining 1000 come
                // from 0.
                int first = Math.Min(fresh, clip.samples - t.ReadPos);
                long frameNow = (long)(Time.time * Rate);
                // Each part is stamped with the time it began playing. At 48 kHz with frameNow
                // 160000, the parts land at 160000 − 666 = 159334 and 160000 − 333 = 159667, one
                // after the other.
                Store(t, clip, t.ReadPos, first, frameNow - (long)fresh * Rate / clip.frequency);
                if (fresh > first)
                {
                    Store(t, clip, 0, fresh - first, frameNow - (long)(fresh - first) * Rate / clip.frequency);
                }

                t.ReadPos = playHead;
            }
            catch (Exception)
            {
                // Dropping the clip makes the next call resync instead of storing from a stale
                // position.
                t.Clip = null;
            }
        }

        /// <summary>
        /// Writes count source samples, starting at from, into the ring at timeline index at. The
        /// audio is resampled to Rate, and silence fills any gap.
        /// </summary>
        private void Store(Track t, AudioClip clip, int from, int count, long at)
        {
            int channels = clip.channels;
            if (_buffer.Length != count * channels)
            {
                _buffer = new float[count * channels];
            }

            // On failure, nothing is written and VoiceHead is left unchanged.
            if (!clip.GetData(_buffer, from))
            {
                return;
            }

            // Source samples converted to Rate; for example, 1000 samples at 48000 Hz give 1000 ×
            // 16000 / 48000 = 333.
            int newFrames = (int)((long)count * Rate / clip.frequency);
            // Small timing jitter must not leave holes or overlaps. The first write, or one more
            // than 3200 samples (0.2 s) past the head, jumps to its own stamp; anything else,
            // including a stamp behind the head, appends directly at VoiceHead.
            long anchor = at > t.VoiceHead + 3200 || t.VoiceHead == 0 ? at : t.VoiceHead;
            // Zeroes the skipped gap as silence, but never more than one ring length, since older
            // slots would be overwritten anyway.
            for (long f = Math.Max(t.VoiceHead, anchor - t.Voice.Length); f < anchor; f++)
            {
                t.Voice[f % t.Voice.Length] = 0;
            }

            for (int f = 0; f < newFrames; f++)
            {
                // Nearest-lower source sample; only the first channel of interleaved data is used,
                // so the stored voice is mono.
                int src = (int)((long)f * clip.frequency / Rate);
                // Clamped to ±1 and scaled by 32000, which Cut divides back out.
                t.Voice[(anchor + f) % t.Voice.Length] = (short)(Mathf.Clamp(_buffer[src * channels], -1f, 1f) * 32000);
            }

            t.VoiceHead = anchor + newFrames;
        }

        /// <summary>
        /// Picks a replay clip of length seconds. Over 10 random tries it keeps the span that
        /// scores best on movement and loudness, and returns its frames together with the matching
        /// voice.
        /// </summary>
        public bool Recall(float length, out Track track, out List<Frame> frames, out AudioClip voice)
        {
            track = null;
            frames = null;
            voice = null;

            // A track qualifies only with more than length + 12 seconds of frames; for a length of
            // 10, that means more than 220 frames.
            List<Track> candidates = _tracks.Values.Where(t => t.Player != null && t.Frames.Count > (length + 12f) / Step).ToList();
            if (candidates.Count == 0)
            {
                return false;
            }

            float best = -1f;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Track t = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                int need = (int)(length / Step);
                // Random.Range with int bounds excludes the maximum. Subtracting 100 keeps the
                // newest ~10 s out of reach, and the Max(1, …) clamp allows only start 0 when the
                // history is short.
                int start = UnityEngine.Random.Range(0, Mathf.Max(1, t.Frames.Count - need - 100));
                List<Frame> cut = t.Frames.GetRange(start, Mathf.Min(need, t.Frames.Count - start));

                float travel = 0f;
                for (int i = 1; i < cut.Count; i++)
                {
                    // Each step's contribution is capped at 1 unit, so teleports do not dominate
                    // the distance.
                    travel += Mathf.Min(1f, Vector3.Distance(cut[i].Pos, cut[i - 1].Pos));
                }

                float[] audio = Cut(t, cut[0].Time, cut[cut.Count - 1].Time, out float loud);
                // Movement counts up to 10 points; loudness is weighted by 300, so a mean
                // amplitude of 0.02 is worth 6 points.
                float score = Mathf.Min(travel, 10f) + loud * 300f;
                // A tie keeps the earlier pick. Since every score is at least 0, the first attempt
                // always beats the initial −1.
                if (score <= best)
                {
                    continue;
                }

                best = score;
                track = t;
                frames = cut;
                // The clip of a lower-scoring attempt is not handed out, so it goes.
                if (voice != null) UnityEngine.Object.Destroy(voice);
                voice = null;
                // Quiet spans return their frames with no voice clip.
                if (loud > 0.002f)
                {
                    voice = AudioClip.Create("sch_p", audio.Length, 1, Rate, false);
                    voice.SetData(audio, 0);
                }
            }

            // True whenever any candidate existed.
            return track != null;
        }

        /// <summary>
        /// Ring length in seconds, equal to Keep, so voice and pose history cover the same span.
        /// </summary>
        private const int VoiceSeconds = 150;

        /// <summary>
        /// Returns the last seconds of a player's voice, played backwards. Returns null when there
        /// is no track, not enough timeline, or the span is too quiet.
        /// </summary>
        public AudioClip Reversed(PlayerAvatar player, float seconds)
        {
            // VoiceHead is an absolute timeline index, so this requires at least seconds × Rate of
            // elapsed timeline.
            if (!_tracks.TryGetValue(player, out Track t) || t.VoiceHead < seconds * Rate)
            {
                return null;
            }

            float now = Time.time;
            float[] cut = Cut(t, now - seconds, now, out float loud);
            // Mean absolute amplitude below 0.006 counts as silence.
            if (loud < 0.006f)
            {
                return null;
            }

            Array.Reverse(cut);
            AudioClip clip = AudioClip.Create("sch_pr", cut.Length, 1, Rate, false);
            clip.SetData(cut, 0);
            return clip;
        }

        /// <summary>
        /// Copies the samples between two Time.time values, as floats in −1..1, and reports
        /// loudness as the mean absolute value over the whole span.
        /// </summary>
        private static float[] Cut(Track t, float from, float to, out float loud)
        {
            long a = (long)(from * Rate);
            long b = (long)(to * Rate);
            // From 10.0 s to 12.5 s gives a = 160000, b = 200000 and 40000 samples; an empty or
            // reversed span still yields one sample.
            float[] cut = new float[Math.Max(1, (int)(b - a))];
            double e = 0;
            for (int i = 0; i < cut.Length; i++)
            {
                long f = a + i;
                // Samples before zero, not yet written, or already overwritten in the ring stay 0
                // and lower the loudness.
                if (f < 0 || f >= t.VoiceHead || f < t.VoiceHead - t.Voice.Length)
                {
                    continue;
                }

                cut[i] = t.Voice[f % t.Voice.Length] / 32000f;
                e += Math.Abs(cut[i]);
            }

            loud = (float)(e / cut.Length);
            return cut;
        }
    }
}

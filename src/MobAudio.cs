/*
 * Loads four replacement WAV clips, either from embedded resources or from a sounds folder beside
 * the assembly, and plays them through short-lived positioned audio objects. It also decides which
 * other audio is stopped or blocked. PreloadUserSounds must run first because it sets the ready
 * flag; while that flag is false, every silencing and blocking path does nothing and original
 * sounds stay audible. OriginalMobAudioSilencer, attached to a mob root, clears non-footstep
 * sources under it on attach, on enable and about every 0.2 s. It records their clip instance ids
 * in a shared set so the static block checks can recognise those clips later. MobSpawnAnnouncement
 * sends a label notice one frame after spawn or enable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FanRunnerTestClone
{
    internal static class MobAudio
    {
        /// <summary>
        /// Set only by PreloadUserSounds, and true only when all four clips were decoded.
        /// </summary>
        private static bool _replacementSoundsReady;
        /// <summary>
        /// Decoded clips keyed by file name, ignoring case, filled by GetClip on first success;
        /// only the four names used by PreloadUserSounds and the Play methods ever reach it.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// File names whose load threw once; GetClip returns null for them without retrying, and
        /// nothing here clears the set.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unity instance ids of clips removed from original sources by the silencer;
        /// IsRecordedOriginalMobClip looks them up.
        /// </summary>
        private static readonly HashSet<int> OriginalMobClipIds = new HashSet<int>();

        internal static bool ReplacementSoundsReady { get { return _replacementSoundsReady; } }

        /// <summary>
        /// A clip counts as a replacement either by the CreeperRunner_ name prefix that
        /// DecodePcm16Wav gives it, or by being the very object held in the cache; the loop scans
        /// at most four entries.
        /// </summary>
        internal static bool IsReplacementClip(AudioClip clip)
        {
            if (clip == null) return false;

            if (!string.IsNullOrEmpty(clip.name) && clip.name.StartsWith("CreeperRunner_", StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (AudioClip loaded in Clips.Values)
                if (loaded != null && ReferenceEquals(loaded, clip))
                    return true;

            return false;
        }

        internal static void RecordOriginalMobClip(AudioClip clip)
        {
            // Replacement and footstep clips are never recorded, so they cannot later be blocked
            // as originals.
            if (clip == null || IsReplacementClip(clip) || OriginalMobAudioSilencer.IsFootstepClipName(clip.name)) return;
            try { OriginalMobClipIds.Add(clip.GetInstanceID()); } catch { }
        }

        internal static bool IsRecordedOriginalMobClip(AudioClip clip)
        {
            // Replacement and footstep clips return false before the id lookup.
            if (clip == null || IsReplacementClip(clip) || OriginalMobAudioSilencer.IsFootstepClipName(clip.name)) return false;
            try { return OriginalMobClipIds.Contains(clip.GetInstanceID()); }
            catch { return false; }
        }

        /// <summary>
        /// The marker component added by Play identifies replacement sources; such sources hold no
        /// clip because they play through PlayOneShot, so the clip name cannot identify them.
        /// </summary>
        internal static bool IsReplacementSource(AudioSource source)
        {
            return source != null && source.GetComponent<CreeperRunnerReplacementAudioSource>() != null;
        }

        /// <summary>
        /// Each GetClip runs as its own statement rather than inside one &amp;&amp; chain, so one
        /// failed file does not stop the others from loading and being cached.
        /// </summary>
        internal static void PreloadUserSounds()
        {
            bool creeperFuse = GetClip("creeper_fuse.wav") != null;
            bool creeperExplode = GetClip("creeper_explosion.wav") != null;
            bool skeletonShoot = GetClip("skeleton_shot.wav") != null;
            bool enderDragonAttack = GetClip("ender_dragon_attack.wav") != null;

            // Fail-open rule: one missing clip leaves the flag false, which turns off
            // PrepareSources, ShouldBlockPlayback and ShouldBlockAudio.
            _replacementSoundsReady = creeperFuse && creeperExplode && skeletonShoot && enderDragonAttack;

            if (_replacementSoundsReady)
                Debug.Log("[CreeperRunner/Audio] All four user replacement WAVs loaded and allow-listed. Original mob audio filtering is enabled; footsteps remain allowed.");
            else
                Debug.LogError("[CreeperRunner/Audio] One or more user replacement WAVs did not load. Audio filtering is FAIL-OPEN: original mob sounds will remain audible rather than muting all audio.");
        }

        internal static void PlayCreeperFuse(Vector3 position)
        {
            Play("creeper_fuse.wav", position, 0.92f);
        }

        internal static void PlayCreeperExplosion(Vector3 position)
        {
            Play("creeper_explosion.wav", position, 0.90f);
        }

        internal static void PlaySkeletonShot(Vector3 position)
        {
            Play("skeleton_shot.wav", position, 0.92f);
        }

        internal static void PlayEnderDragonAttack(Vector3 position)
        {
            Play("ender_dragon_attack.wav", position, 0.9f);
        }

        /// <summary>
        /// Each call builds its own GameObject carrying the marker component, so the silencer and
        /// the block checks skip it; errors are only logged, never thrown to the caller.
        /// </summary>
        private static void Play(string fileName, Vector3 position, float volume)
        {
            try
            {
                AudioClip clip = GetClip(fileName);
                if (clip == null) return;

                GameObject go = new GameObject("CreeperRunner_ReplacementAudio");
                go.transform.position = position;
                go.AddComponent<CreeperRunnerReplacementAudioSource>();
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                // The clip stays null because playback goes through PlayOneShot, whose volume
                // argument is clamped to 0..1 and scales the source volume of 1.
                source.clip = null;
                source.volume = 1.0f;
                // Mostly 3D sound: 0.85 spatial blend, logarithmic rolloff between 6 and 75 units,
                // and no Doppler shift.
                source.spatialBlend = 0.85f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 6f;
                source.maxDistance = 75f;
                source.dopplerLevel = 0f;
                source.PlayOneShot(clip, Mathf.Clamp01(volume));

                // Example: a 1.8 s clip keeps the object alive for 2.3 s, and a zero-length clip
                // still gets 0.6 s.
                UnityEngine.Object.Destroy(go, Mathf.Max(clip.length, 0.1f) + 0.5f);
                Debug.Log("[CreeperRunner/Audio] Playing user replacement sound " + clip.name + " at " + position.ToString("F1") + ".");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CreeperRunner/Audio] Could not play " + fileName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Resolution order is cache hit, then known failure, then embedded resource, then file on
        /// disk, then decode. Any exception marks the name as failed, so later calls return null
        /// without touching resources or disk again.
        /// </summary>
        private static AudioClip GetClip(string fileName)
        {
            AudioClip cached;
            // A cached clip that Unity has destroyed compares equal to null, so it falls through
            // and is loaded again.
            if (Clips.TryGetValue(fileName, out cached) && cached != null)
                return cached;

            if (Failed.Contains(fileName))
                return null;

            try
            {
                Assembly assembly = typeof(MobAudio).Assembly;
                string[] names = assembly.GetManifestResourceNames();
                string suffix = ".sounds." + fileName;
                string resourceName = null;
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i].EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ||
                        (names[i].EndsWith(fileName, StringComparison.OrdinalIgnoreCase) && names[i].IndexOf(".sounds.", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        resourceName = names[i];
                        break;
                    }
                }

                byte[] bytes;
                if (resourceName != null)
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null)
                            throw new IOException("Could not open embedded resource " + resourceName);

                        using (MemoryStream ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                    }
                }
                else
                {
                    string baseDir = Path.GetDirectoryName(assembly.Location) ?? string.Empty;
                    string packageFile = Path.Combine(baseDir, "assets", "sounds", fileName);
                    if (!File.Exists(packageFile))
                        throw new FileNotFoundException("Neither embedded resource nor package sound file was found: " + suffix, packageFile);
                    bytes = File.ReadAllBytes(packageFile);
                }

                // Decoding returns null for a well-formed but unsupported format and throws for a
                // corrupt file; both cases end in the catch below and mark the name failed.
                AudioClip clip = DecodePcm16Wav(fileName, bytes);
                if (clip == null)
                    throw new InvalidDataException("Unsupported WAV format for " + fileName + "; expected PCM 16-bit.");

                Clips[fileName] = clip;
                Debug.Log("[CreeperRunner/Audio] Loaded replacement sound " + fileName + " (" + clip.length.ToString("F2") + " s).");
                return clip;
            }
            catch (Exception e)
            {
                Failed.Add(fileName);
                Debug.LogWarning("[CreeperRunner/Audio] Replacement sound unavailable " + fileName + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Walks the RIFF chunks from byte 12, keeping the last fmt and data chunk seen, then
        /// accepts only uncompressed 16-bit mono or stereo at 8000 Hz or more. Samples are
        /// interleaved shorts scaled by 1/32768, so -32768 maps to -1.0 and 32767 to about 0.99997.
        /// </summary>
        private static AudioClip DecodePcm16Wav(string clipName, byte[] bytes)
        {
            // 44 bytes is the smallest header: 12 for RIFF/WAVE, 8+16 for a minimal fmt chunk and
            // 8 for the data chunk header.
            if (bytes == null || bytes.Length < 44 || ReadFourCc(bytes, 0) != "RIFF" || ReadFourCc(bytes, 8) != "WAVE")
                throw new InvalidDataException("Invalid RIFF/WAVE header.");

            ushort audioFormat = 0;
            ushort channels = 0;
            ushort bitsPerSample = 0;
            int sampleRate = 0;
            int dataOffset = -1;
            int dataSize = 0;

            int offset = 12;
            while (offset + 8 <= bytes.Length)
            {
                string id = ReadFourCc(bytes, offset);
                uint size32 = BitConverter.ToUInt32(bytes, offset + 4);
                // Sizes above int.MaxValue are rejected before the cast, so the bounds check below
                // works on non-negative ints.
                if (size32 > int.MaxValue)
                    throw new InvalidDataException("WAV chunk is too large.");

                int size = (int)size32;
                int chunkDataOffset = offset + 8;
                // The long addition keeps offset plus size from overflowing int before it is
                // compared with the file length.
                if (chunkDataOffset < 0 || size < 0 || (long)chunkDataOffset + size > bytes.Length)
                    throw new InvalidDataException("WAV chunk extends beyond the file.");

                if (id == "fmt ")
                {
                    if (size < 16) throw new InvalidDataException("WAV fmt chunk is too short.");
                    // Fields at +0, +2, +4 and +14 are the format tag, channel count, sample rate
                    // and bits per sample; byte rate and block align at +8 and +12 are not read.
                    audioFormat = BitConverter.ToUInt16(bytes, chunkDataOffset);
                    channels = BitConverter.ToUInt16(bytes, chunkDataOffset + 2);
                    sampleRate = BitConverter.ToInt32(bytes, chunkDataOffset + 4);
                    bitsPerSample = BitConverter.ToUInt16(bytes, chunkDataOffset + 14);
                }
                else if (id == "data")
                {
                    dataOffset = chunkDataOffset;
                    dataSize = size;
                }

                // Chunks are padded to even length, so an odd size skips one extra byte; a 9-byte
                // chunk at offset 12 puts the next header at 12+8+9+1 = 30.
                offset = chunkDataOffset + size + (size & 1);
            }

            // Format tag 1 is PCM; a missing fmt chunk leaves format 0 and a missing data chunk
            // leaves dataOffset at -1, and both give null.
            if (audioFormat != 1 || bitsPerSample != 16 || channels < 1 || channels > 2 || sampleRate < 8000 || dataOffset < 0 || dataSize < 2)
                return null;

            // Frames are whole samples per channel: 10001 data bytes in stereo give 5000 shorts
            // and 2500 frames, and the trailing odd byte is dropped.
            int sampleFrames = (dataSize / 2) / channels;
            if (sampleFrames <= 0) return null;

            float[] samples = new float[sampleFrames * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                short pcm = BitConverter.ToInt16(bytes, dataOffset + i * 2);
                samples[i] = pcm / 32768f;
            }

            // The CreeperRunner_ prefix is what IsReplacementClip checks by name; a clip Unity
            // cannot fill is destroyed before the throw.
            AudioClip clip = AudioClip.Create("CreeperRunner_" + Path.GetFileNameWithoutExtension(clipName), sampleFrames, channels, sampleRate, false);
            if (clip == null || !clip.SetData(samples, 0))
            {
                if (clip != null) UnityEngine.Object.Destroy(clip);
                throw new InvalidOperationException("Unity could not create or populate AudioClip.");
            }
            return clip;
        }

        /// <summary>
        /// Reads four bytes as ASCII, such as "RIFF" or "fmt "; the callers compare chunk ids
        /// case-sensitively.
        /// </summary>
        private static string ReadFourCc(byte[] bytes, int offset)
        {
            return System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
        }
    }

    /// <summary>
    /// Empty marker component; its presence is all that IsReplacementSource tests.
    /// </summary>
    internal sealed class CreeperRunnerReplacementAudioSource : MonoBehaviour
    {
    }

    /// <summary>
    /// Sits on a mob root and strips non-footstep audio from every AudioSource beneath it,
    /// including inactive ones. It also holds the static checks that decide whether a play request
    /// is blocked.
    /// </summary>
    internal sealed class OriginalMobAudioSilencer : MonoBehaviour
    {
        /// <summary>
        /// Uses unscaled time, so the 0.2 s rescan keeps running when the time scale is slowed or
        /// zero.
        /// </summary>
        private float _nextScan;
        private int _blockedOrStoppedCount;

        private void Awake()
        {
            PrepareSources(true);
            _nextScan = Time.unscaledTime + 0.20f;
        }

        /// <summary>
        /// Runs again on each re-enable; on first activation Awake and OnEnable both run, and the
        /// repeated pass finds nothing left to change on sources already cleared.
        /// </summary>
        private void OnEnable()
        {
            PrepareSources(true);
            _nextScan = Time.unscaledTime + 0.20f;
        }

        /// <summary>
        /// Rescans about every 0.2 s to catch sources added, or clips reassigned, after attach.
        /// </summary>
        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 0.20f;
            PrepareSources(false);
        }

        /// <summary>
        /// Skips replacement sources and footstep audio, records the original clip id, then turns
        /// off autoplay, stops playback, removes the clip and clears looping. Each change adds one,
        /// so a playing, looping, autoplay source with a clip counts 4. Only initial passes with
        /// changes are logged.
        /// </summary>
        private void PrepareSources(bool initial)
        {
            if (!MobAudio.ReplacementSoundsReady)
                return;

            AudioSource[] sources = GetComponentsInChildren<AudioSource>(true);
            int preparedOrMuted = 0;
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = sources[i];
                if (source == null) continue;
                if (MobAudio.IsReplacementSource(source) || MobAudio.IsReplacementClip(source.clip)) continue;
                if (IsFootstepAudio(source, source.clip)) continue; // no isolation for footsteps/boot step audio

                // Recorded before the clip is cleared below, because afterwards the source no
                // longer holds it.
                MobAudio.RecordOriginalMobClip(source.clip);

                if (source.playOnAwake)
                {
                    source.playOnAwake = false;
                    preparedOrMuted++;
                }
                if (source.isPlaying)
                {
                    source.Stop();
                    preparedOrMuted++;
                }
                if (source.clip != null)
                {
                    source.clip = null; // The modded creature still exists; we only remove its original sound payload.
                    preparedOrMuted++;
                }
                if (source.loop)
                {
                    source.loop = false;
                    preparedOrMuted++;
                }
            }

            _blockedOrStoppedCount += preparedOrMuted;
            if (initial && preparedOrMuted > 0)
                Debug.Log("[CreeperRunner/Audio] Cleared/stopped original non-footstep audio on " + gameObject.name + ". Changed=" + preparedOrMuted + ", sources=" + sources.Length + ".");
        }

        /// <summary>
        /// Tests the requested clip, or the source's own clip when none is given. Footsteps pass,
        /// recorded originals are blocked anywhere, and any other audio is blocked only when the
        /// source sits under a silencer.
        /// </summary>
        internal static bool ShouldBlockPlayback(AudioSource source, AudioClip requestedClip)
        {
            if (source == null) return false;
            if (!MobAudio.ReplacementSoundsReady) return false;

            AudioClip effectiveClip = requestedClip != null ? requestedClip : source.clip;
            if (IsFootstepAudio(source, effectiveClip)) return false;

            if (MobAudio.IsRecordedOriginalMobClip(effectiveClip)) return true;
            if (source.GetComponentInParent<OriginalMobAudioSilencer>() == null) return false;

            // Inside a known mod mob subtree, unknown audio is suppressed so a new or renamed sound cannot sneak past.
            return true;
        }

        /// <summary>
        /// Lowercases the value and tests substrings, so names such as "BootLight_02" or
        /// "Creeper_Step" both count as footsteps.
        /// </summary>
        internal static bool IsFootstepClipName(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string v = value.ToLowerInvariant();
            return v.Contains("footstep") || v.Contains("foot step") || v.Contains("foot_step")
                || v.Contains("step")
                || v.Contains("bootlight") || v.Contains("boot_light") || v.Contains("boot-light")
                || v.Contains("bootheavy") || v.Contains("boot_heavy") || v.Contains("boot-heavy");
        }

        /// <summary>
        /// Name-based fallback for clips that were never recorded: footstep names are excluded
        /// first, then any marker substring in the lowercased name marks the clip as original.
        /// </summary>
        internal static bool IsOriginalModMobClipName(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string n = value.ToLowerInvariant();
            if (n.StartsWith("creeprunner_", StringComparison.OrdinalIgnoreCase)) return false;
            if (IsFootstepClipName(n)) return false;

            string[] markers =
            {
                "entity.witch", "entity.wandering_trader.drink_potion", "witch.", "witch_", "witch ", "enemy witch", "enemywitch",
                "enemy bomb thrower", "enemybombthrower", "bomb thrower", "bombthrower",
                "entity.creeper", "creeper.", "creeper_", "creeper ", "enemy creeper", "enemycreeper",
                "enemy runner", "enemyrunner", "runner.", "runner_", "runner ",
                "entity.skeleton", "skeleton.", "skeleton_", "skeleton ", "enemy hunter", "enemyhunter", "huntsman",
                "hunter.", "hunter_", "hunter ",
                "entity.enderdragon", "enderdragon", "ender dragon", "oogly", "enemy ogre", "enemyogre", "ogre."
            };

            for (int i = 0; i < markers.Length; i++)
                if (n.Contains(markers[i])) return true;

            return false;
        }

        /// <summary>
        /// Combined check in a fixed order: replacements and footsteps pass, then recorded ids
        /// block, then the subtree rule in ShouldBlockPlayback, then the name markers. While the
        /// ready flag is false it never blocks.
        /// </summary>
        internal static bool ShouldBlockAudio(AudioSource source, AudioClip clip)
        {
            if (!MobAudio.ReplacementSoundsReady) return false;

            if (MobAudio.IsReplacementSource(source) || MobAudio.IsReplacementClip(clip)) return false;
            if (IsFootstepAudio(source, clip)) return false;
            if (MobAudio.IsRecordedOriginalMobClip(clip)) return true;
            if (ShouldBlockPlayback(source, clip)) return true;
            return clip != null && IsOriginalModMobClipName(clip.name);
        }

        /// <summary>
        /// When a clip exists, only its name decides; the source and GameObject names count only
        /// when there is no clip.
        /// </summary>
        private static bool IsFootstepAudio(AudioSource source, AudioClip clip)
        {
            if (clip != null) return IsFootstepClipName(clip.name);
            if (source == null) return false;
            return IsFootstepClipName(source.name) || (source.gameObject != null && IsFootstepClipName(source.gameObject.name));
        }

        /// <summary>
        /// Reuses an existing silencer instead of adding a second one, and runs an initial pass at
        /// once so sources are cleared without waiting for LateUpdate.
        /// </summary>
        internal static void Attach(GameObject mobRoot)
        {
            if (mobRoot == null) return;
            OriginalMobAudioSilencer silencer = mobRoot.GetComponent<OriginalMobAudioSilencer>();
            if (silencer == null) silencer = mobRoot.AddComponent<OriginalMobAudioSilencer>();
            silencer.PrepareSources(true);
        }
    }

    /// <summary>
    /// Shows a label notice one frame after the object is enabled or given a label; each new
    /// schedule cancels any pending one, so an enable followed by a label set yields one notice.
    /// </summary>
    internal sealed class MobSpawnAnnouncement : MonoBehaviour
    {
        [SerializeField]
        private string _mobLabel;
        /// <summary>
        /// Handle of the pending one-frame delay; null when none is waiting.
        /// </summary>
        private Coroutine _pendingNotice;

        internal static void Attach(GameObject target, string mobLabel)
        {
            if (target == null || string.IsNullOrEmpty(mobLabel)) return;

            MobSpawnAnnouncement announcement = target.GetComponent<MobSpawnAnnouncement>();
            if (announcement == null) announcement = target.AddComponent<MobSpawnAnnouncement>();
            announcement.SetMobLabel(mobLabel);
        }

        private void OnEnable()
        {
            ScheduleNotice();
        }

        private void OnDisable()
        {
            // Stopping the pending delay means a mob disabled before the next frame shows no
            // notice.
            if (_pendingNotice != null)
            {
                StopCoroutine(_pendingNotice);
                _pendingNotice = null;
            }
        }

        private void SetMobLabel(string label)
        {
            _mobLabel = label;
            // While inactive the label is only stored, and OnEnable schedules the notice later.
            if (isActiveAndEnabled) ScheduleNotice();
        }

        private void ScheduleNotice()
        {
            if (string.IsNullOrEmpty(_mobLabel) || !isActiveAndEnabled) return;
            if (_pendingNotice != null) StopCoroutine(_pendingNotice);
            _pendingNotice = StartCoroutine(ShowAfterSpawn());
        }

        private System.Collections.IEnumerator ShowAfterSpawn()
        {
            // After one frame the handle is cleared first, since this coroutine is ending; the
            // notice goes out only if the component is still active and still has a label.
            yield return null;
            _pendingNotice = null;
            if (isActiveAndEnabled && !string.IsNullOrEmpty(_mobLabel))
                Plugin.ShowMobSpawnAnnouncement(_mobLabel);
        }
    }
}

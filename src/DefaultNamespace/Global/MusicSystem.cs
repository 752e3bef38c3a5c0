using System.Collections.Generic;
using UnityEngine;

namespace DefaultNamespace.Global
{
    /// <summary>Each value names its clip in Resources.</summary>
    public enum SoundId
    {
        FenceRepaired,
        FenceCrackedHit,
        FenceStrainedHit,
        WeaponStrike,
        FenceBreak,
        GameStart,
        ZombieCrowdHurt,
        ZombieCrowdDeath,
        ZombieCrowdGrowl,
        Thud
    }

    /// <summary>
    /// Plays the sound effects through one AudioSource. The first call creates the object that
    /// holds it, as ZombieDamagePopups does for its pool.
    /// </summary>
    public sealed class MusicSystem : MonoBehaviour
    {
        private static MusicSystem _instance;
        private readonly Dictionary<SoundId, AudioClip> _clips = new();
        private AudioSource _source;

        public static void PlaySfx(SoundId sound) => PlaySfx(sound, false);

        /// <summary>With interrupt, any effect still sounding is cut off first.</summary>
        public static void PlaySfx(SoundId sound, bool interrupt) => Play(sound, interrupt);

        /// <summary>Returns the clip's length in seconds, 0 when it is missing.</summary>
        public static float PlayTimedSfx(SoundId sound)
        {
            AudioClip clip = Play(sound, false);
            return clip != null ? clip.length : 0f;
        }

        private static AudioClip Play(SoundId sound, bool interrupt)
        {
            if (_instance == null)
            {
                var root = new GameObject("Music system");
                _instance = root.AddComponent<MusicSystem>();
                _instance._source = root.AddComponent<AudioSource>();
            }

            if (!_instance._clips.TryGetValue(sound, out AudioClip clip))
                _instance._clips[sound] = clip = Resources.Load<AudioClip>(sound.ToString());
            if (interrupt) _instance._source.Stop();
            _instance._source.PlayOneShot(clip);
            return clip;
        }
    }
}

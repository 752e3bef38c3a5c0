/*
 * Checks MusicSystem playback through "Sound:" log lines: each SoundId plays once in enum order
 * through a single AudioSource, and PlayTimedSfx returns a length. Passing true when playing the
 * start sound stops whatever is still playing first.
 */
using System;
using System.Linq;
using DefaultNamespace.Global;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MusicSystemTests
    {
        [Fact]
        public void EachSoundPlaysItsClipThroughOneSource()
        {
            Engine.StartPlaySession();
            foreach (SoundId sound in Enum.GetValues<SoundId>()) MusicSystem.PlaySfx(sound);
            Assert.Equal(Enum.GetNames<SoundId>().Select(n => "Sound: " + n), Engine.LogLines);
            Assert.Single(UnityEngine.Object.FindObjectsByType<AudioSource>());
            // The zombie crowd death sound is expected to report 0.25 s.
            Assert.Equal(0.25f, MusicSystem.PlayTimedSfx(SoundId.ZombieCrowdDeath), 3);
        }

        [Fact]
        public void StartSoundCutsOffWhatIsStillSounding()
        {
            Engine.StartPlaySession();
            MusicSystem.PlaySfx(SoundId.Thud);
            MusicSystem.PlaySfx(SoundId.GameStart, true);
            // "Sound stopped" comes between the two plays, so the stop happens before the start
            // sound.
            Assert.Equal(new[] { "Sound: Thud", "Sound stopped", "Sound: GameStart" }, Engine.LogLines);
        }
    }
}

/*
 * Runs the loaded game scene and checks zombie waves, their timing, spawn points and alive caps.
 * It also covers pausing, navigation rebuilds and disabling the manager, finale spawns and
 * settings, zombie damage and death, and a player walking with held keys to repair a broken fence.
 * Spawns are recorded by polling every Zombie each frame at 60 frames per simulated second and
 * grouping them into waves by time gaps.
 */
using System.Collections.Generic;
using System.Linq;
using DefaultNamespace;
using DefaultNamespace.Global;
using Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Tests
{
    public class GameTests
    {
        /// <summary>
        /// The lookup runs anew on each use, so the array holds only zombies present at that
        /// moment; destroyed ones drop out.
        /// </summary>
        private static Zombie.Zombie[] Zombies => Object.FindObjectsByType<Zombie.Zombie>();

        /// <summary>Runs the game and notes each zombie as it appears: when, and at which point's height.</summary>
        private static List<(float time, float y)> RunNotingSpawns(float seconds, out int mostAlive)
        {
            // Zombies already present seed the set, so only new ones are noted. HashSet.Add
            // returns true only on a first sighting.
            var seen = new HashSet<Zombie.Zombie>(Zombies);
            var spawns = new List<(float, float)>();
            mostAlive = 0;
            // About 60 frames per simulated second, each one Engine.Frame step.
            for (int frame = 0; frame < seconds * 60; frame++)
            {
                Engine.Frame();
                foreach (Zombie.Zombie zombie in Zombies.Where(seen.Add)) spawns.Add((Time.time, zombie.transform.position.y));
                // Tracks the peak number of zombies alive at once, not the total spawned.
                mostAlive = Mathf.Max(mostAlive, Zombies.Length);
            }
            return spawns;
        }

        /// <summary>
        /// A spawn less than 1 s after the previous one joins the current wave, otherwise it opens
        /// a new one. For example, times 0, 0.35, 0.7 and 15 give waves of three and one.
        /// </summary>
        private static List<List<(float time, float y)>> Waves(List<(float time, float y)> spawns)
        {
            var waves = new List<List<(float, float)>>();
            foreach (var spawn in spawns)
                if (waves.Count > 0 && spawn.time - waves[^1][^1].Item1 < 1f) waves[^1].Add(spawn);
                else waves.Add(new List<(float, float)> { spawn });
            return waves;
        }

        [Fact]
        public void WavesComeFromTheThreePointsInTurnWithTheStartSoundAndTheCap()
        {
            Engine.StartPlaySession();
            GameScene.Load();
            // Nothing in the first 4.9 s logs the start sound, but it has played once by 45 s.
            var spawns = RunNotingSpawns(4.9f, out _);
            Assert.Equal(0, Play.Sounds("GameStart"));
            spawns.AddRange(RunNotingSpawns(40.1f, out int mostAlive));

            var waves = Waves(spawns);
            Assert.InRange(waves[0][0].time, 0f, 0.1f);
            Assert.All(waves.Take(2), wave => Assert.InRange(wave.Count, 3, 4));
            // Zip pairs each spawn with the one before it. Spawns within a wave come 0.34 to 0.37
            // s apart, and wave starts 13 to 17.1 s apart.
            Assert.All(waves, wave => Assert.All(wave.Skip(1).Zip(wave), pair => Assert.InRange(pair.First.time - pair.Second.time, 0.34f, 0.37f)));
            Assert.All(waves.Skip(1).Zip(waves), pair => Assert.InRange(pair.First[0].time - pair.Second[0].time, 13f, 17.1f));
            // i % 3 - 1 gives -1, 0, 1 in turn, so the rounded spawn heights must cycle -3, 0, 3
            // across the three points.
            Assert.Equal(spawns.Select((_, i) => (i % 3 - 1) * 3f), spawns.Select(s => (float)System.Math.Round(s.y)));
            // At most 11 zombies are alive at any point over the 45 s.
            Assert.Equal(11, mostAlive);
            Assert.Equal(1, Play.Sounds("GameStart"));
        }

        [Fact]
        public void SavedShipsBringBiggerFasterWavesAndPenaltiesAddTen()
        {
            Engine.StartPlaySession();
            GameManager manager = GameScene.Load();
            // With 5 saved ships, the first wave has 6 or 7 zombies and the next comes 10 to 14.1
            // s later.
            manager.SetSavedShips(5);
            var waves = Waves(RunNotingSpawns(22f, out int mostAlive));

            Assert.InRange(waves[0].Count, 6, 7);
            Assert.InRange(waves[1][0].time - waves[0][0].time, 10f, 14.1f);
            // Each penalty request adds exactly ten pending spawns, and the peak alive count then
            // reaches 16.
            manager.RequestPenaltyWave();
            int pending = manager.PendingSpawns;
            manager.RequestPenaltyWave();
            Assert.Equal(pending + 10, manager.PendingSpawns);
            RunNotingSpawns(10f, out mostAlive);
            Assert.Equal(16, mostAlive);
        }

        [Fact]
        public void NothingSpawnsWhilePausedRebuildingOrDisabledAndFinaleZombiesScatter()
        {
            Engine.StartPlaySession();
            GameManager manager = GameScene.Load();
            var navigation = Object.FindFirstObjectByType<RuntimeNavMesh2D>();
            // With time scale 0, frames still run but no spawn happens.
            Time.timeScale = 0f;
            Assert.Empty(RunNotingSpawns(1f, out _));
            Time.timeScale = 1f;
            Engine.Run(0.1f);
            // A rebuild requested every frame keeps navigation busy, so only the zombie from the
            // first 0.1 s exists. Spawning resumes once the requests stop.
            for (int frame = 0; frame < 60; frame++)
            {
                navigation.RequestRebuild();
                Engine.Frame();
            }
            Assert.Single(Zombies);
            RunNotingSpawns(1f, out _);
            Assert.InRange(Zombies.Length, 3, 4);

            // Indices 3 and -1 give null, while index 1 gives a zombie scattered within x -15 to
            // -10.5 and y -1.8 to 1.8.
            Assert.Null(manager.SpawnFinaleZombie(3));
            Assert.Null(manager.SpawnFinaleZombie(-1));
            Vector2 scattered = manager.SpawnFinaleZombie(1).transform.position;
            Assert.InRange(scattered.x, -15f, -10.5f);
            Assert.InRange(scattered.y, -1.8f, 1.8f);

            // A disabled manager spawns nothing for 20 s, and spawning returns within 1 s of
            // enabling it.
            manager.enabled = false;
            Assert.Empty(RunNotingSpawns(20f, out _));
            manager.enabled = true;
            Assert.NotEmpty(RunNotingSpawns(1f, out _));
        }

        [Fact]
        public void AWrongSetupOrAnOffMeshSpawnPointIsReportedAndSpawnsNothing()
        {
            Engine.StartPlaySession();
            GameManager manager = GameScene.Load();
            // Assigning only two of the scene's spawn points makes the manager log an error and
            // spawn nothing.
            var points = Object.FindObjectsByType<Transform>().Where(t => t.name == "Spawn point").Take(2).ToList();
            Engine.SetSerialized(manager, "ZombieSpawnPoints", points);
            Assert.Empty(RunNotingSpawns(2f, out _));
            Assert.Contains(Engine.LogLines, line => line.StartsWith("Error: GameManager: assign"));

            Engine.StartPlaySession();
            GameScene.Load();
            // Moving one point to y 20, off the mesh, logs the 0.3-unit distance message and stops
            // all spawns.
            Object.FindObjectsByType<Transform>().First(t => t.name == "Spawn point").position = new Vector3(-9f, 20f);
            Assert.Empty(RunNotingSpawns(2f, out _));
            Assert.Contains(Engine.LogLines, line => line.Contains("is not within 0.3 units of the NavMesh"));
        }

        [Fact]
        public void ZombiesTakeDamageShowNumbersFromOnePoolAndDie()
        {
            Engine.StartPlaySession();
            GameScene.Load();
            Engine.Run(1f);
            Zombie.Zombie zombie = Zombies[0];
            int died = 0;
            Zombie.Zombie.Died += () => died++;

            // Damage below one point adds up: 0.4 and 0.4 leave health at 10, and the third 0.4
            // makes 1.2, taking one point to 9.
            zombie.ApplyDamage(0.4f);
            zombie.ApplyDamage(0.4f);
            Assert.Equal(10, zombie.Model.Health);
            zombie.ApplyDamage(0.4f);
            Assert.Equal(9, zombie.Model.Health);
            TextMesh number = Object.FindObjectsByType<TextMesh>().Single(t => t.name == "Amount");
            Assert.Equal("1", number.text);
            // The first popup reads "1" with a green channel near 0.85.
            Assert.Equal(0.85f, number.color.g, 2);
            // A hurt sound right after the last one is held back. After 0.7 s a second one plays,
            // and there are two popup objects.
            zombie.ApplyDamage(1f);
            Assert.Equal(1, Play.Sounds("ZombieCrowdHurt"));
            Engine.Run(0.7f);
            zombie.ApplyDamage(1f);
            Assert.Equal(2, Play.Sounds("ZombieCrowdHurt"));
            Assert.Equal(2, Engine.AllObjects.Count(go => go.name == "Damage popup"));

            // Health 9 loses 1, then 1 more after 0.7 s, leaving 7. So 50 damage shows "7", not
            // 50, and health stops at 0.
            zombie.ApplyDamage(50f);
            Assert.Equal(0, zombie.Model.Health);
            Assert.Equal("7", Object.FindObjectsByType<TextMesh>().Last(t => t.name == "Amount").text);
            Assert.Equal(0.69f, Object.FindObjectsByType<TextMesh>().Last(t => t.name == "Amount").color.g, 2);
            Assert.Equal(1, died);
            // A dead zombie is Idle with collider and agent off and plays its death animation. It
            // is gone 0.4 s later, while the single popup parent stays.
            Assert.Equal(Zombie.Zombie.BehaviourState.Idle, zombie.State);
            Assert.False(zombie.GetComponent<Collider2D>().enabled || zombie.GetComponent<NavMeshAgent>().enabled);
            Assert.Equal(1, Play.Sounds("ZombieCrowdDeath"));
            Assert.True(zombie.GetComponent<Zombie.ZombieAnimator>().IsPlaying);
            Engine.Run(0.4f);
            Assert.True(zombie == null);
            Assert.Single(Engine.AllObjects, go => go.name == "Zombie damage popups");
        }

        [Fact]
        public void FinaleControlsSetSpeedDamageAndStopPlayerAttacks()
        {
            Engine.StartPlaySession();
            GameScene.Load();
            Player player = Object.FindFirstObjectByType<Player>();
            player.transform.position = new Vector3(-5f, 0f);
            Engine.Run(0.2f);
            Zombie.Zombie zombie = Zombies[0];
            zombie.StartMoveToPlayer();
            // Waits up to 8 s for the chasing zombie to start its attack animation.
            for (int frame = 0; frame < 60 * 8 && !zombie.GetComponent<Zombie.ZombieAnimator>().IsPlaying; frame++) Engine.Frame();
            Assert.Equal(Zombie.Zombie.BehaviourState.ChasingPlayer, zombie.State);
            Assert.True(zombie.GetComponent<Zombie.ZombieAnimator>().IsPlaying);
            // Turning player attacks off stops the animation at once.
            zombie.SetPlayerAttacksEnabled(false);
            Assert.False(zombie.GetComponent<Zombie.ZombieAnimator>().IsPlaying);

            // ConfigureFinale sets agent speed 3, damage 12 and a 0.35 s attack gap, and turns
            // player attacks off.
            zombie.ConfigureFinale(3f, 12);
            Assert.False(zombie.PlayerAttacksEnabled);
            Assert.Equal(3f, zombie.GetComponent<NavMeshAgent>().speed);
            Assert.Equal((12, 0.35f), (zombie.Model.DamageStrength, zombie.Model.TimeBetweenAttacks));
            // A negative finale speed gives agent speed 0.
            zombie.SetFinaleSpeed(-1f);
            Assert.Equal(0f, zombie.GetComponent<NavMeshAgent>().speed);
        }

        [Fact]
        public void InTheGameAPlayerRepairsABrokenFenceUntilItStandsAgain()
        {
            Engine.StartPlaySession();
            GameScene.Load();
            Fence[] fences = Object.FindObjectsByType<Fence>();
            Fence broken = null;
            // Waits up to 20 s of play for any fence to break.
            for (int frame = 0; frame < 60 * 20 && broken == null; frame++)
            {
                Engine.Frame();
                broken = fences.FirstOrDefault(f => f.IsDestroyed);
            }
            Assert.NotNull(broken);

            Player player = Object.FindFirstObjectByType<Player>();
            // Holds s or w until the player is within 0.1 of the fence's height, then a until x is
            // at most 1.5.
            Engine.HeldKeys.Add(broken.transform.position.y < 0f ? "s" : "w");
            while (Mathf.Abs(player.transform.position.y - broken.transform.position.y) > 0.1f) Engine.Frame();
            Engine.HeldKeys.Clear();
            Engine.HeldKeys.Add("a");
            while (player.transform.position.x > 1.5f) Engine.Frame();
            Engine.HeldKeys.Clear();
            FenceRepair repair = broken.GetComponent<FenceRepair>();
            // After 1 s the repair is running with its bar. After 4 s more the fence stands with
            // its body enabled.
            Engine.Run(1f);
            Assert.True(repair.IsRepairing && repair.HealthBarVisible);
            Engine.Run(4f);
            Assert.False(broken.IsDestroyed);
            Assert.True(broken.Body.enabled);
        }
    }
}

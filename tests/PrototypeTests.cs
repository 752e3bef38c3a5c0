/*
 * Drives the zombie prototype end to end through a simulated frame loop and asserts on scene
 * objects, sounds, on-screen text and log lines. Every test first calls StartPrototype, which
 * opens a play session, adds ZombiePrototype to a new object and runs one frame. Fences and
 * Zombies query the scene again on each access and sort by name, so every read sees current
 * objects in a stable order. RunUntilABreak then advances frames until exactly one fence is
 * destroyed.
 */
using System.Linq;
using DefaultNamespace;
using DefaultNamespace.Global;
using UnityEngine;
using Xunit;
using static Zombie.Zombie.BehaviourState;

namespace Tests
{
    public class PrototypeTests
    {
        private static void StartPrototype()
        {
            Engine.StartPlaySession();
            new GameObject("Zombie prototype").AddComponent<ZombiePrototype>();
            Engine.Frame();
        }

        private static Fence[] Fences => Object.FindObjectsByType<Fence>().OrderBy(f => f.name).ToArray();
        private static Zombie.Zombie[] Zombies => Object.FindObjectsByType<Zombie.Zombie>().OrderBy(z => z.name).ToArray();
        private static Player Player => Object.FindFirstObjectByType<Player>();

        private static Fence RunUntilABreak()
        {
            // Stops at the first frame in which any fence is destroyed, or after 60 * 20 = 1200
            // frames; if none broke, or two broke in the same frame, Single below throws and the
            // test fails.
            for (int frame = 0; frame < 60 * 20 && !Fences.Any(f => f.IsDestroyed); frame++) Engine.Frame();
            return Fences.Single(f => f.IsDestroyed);
        }

        [Fact]
        public void TheMiddleFenceBreaksFirstAndTheHordeComesThroughTheGap()
        {
            StartPrototype();
            Fence broken = RunUntilABreak();
            // Fence 2 is the weakest fence: the restart test expects healths 60, 15, 60 in name
            // order.
            Assert.Equal("Fence 2", broken.name);
            // The zombie that landed the breaking blow is already chasing the player.
            Assert.Equal(ChasingPlayer, broken.LastAttacker.State);
            Zombie.Zombie[] waiting = Zombies.Where(z => z.State == Waiting).ToArray();
            Assert.True(waiting.Length >= 3);
            // Apart from the waiting group and the breaker, every zombie has switched straight to
            // chasing.
            Assert.All(Zombies.Except(waiting).Where(z => z != broken.LastAttacker), z => Assert.Equal(ChasingPlayer, z.State));

            // The 1.9 s and 0.2 s runs bracket a hold of roughly two seconds: waiting zombies stay
            // put through 1.9 s and all are chasing by 2.1 s.
            Engine.Run(1.9f);
            Assert.All(waiting, z => Assert.Equal(Waiting, z.State));
            Engine.Run(0.2f);
            Assert.All(Zombies, z => Assert.Equal(ChasingPlayer, z.State));
            Engine.Run(8f);
            // After 8 more seconds every zombie is past x = 3, so the whole horde has gone through
            // the gap.
            Assert.All(Zombies, z => Assert.True(z.transform.position.x > 3f));
            // The on-screen counters read 0 attacking, 0 waiting and 6 chasing, which matches the
            // six zombies the prototype starts with.
            Assert.Contains("Атакуют: 0   Ждут: 0   Преследуют: 6", GUI.Screen);
            Assert.Contains("Ограждение 2: ПРОЛОМ", GUI.Screen);
            Assert.DoesNotContain(Engine.LogLines, line => line.StartsWith("Exception"));
        }

        [Fact]
        public void ButtonsSpawnMoveThePlayerAndRestart()
        {
            StartPrototype();
            // Each click is followed by one frame so the button's effect is applied before the
            // asserts.
            GUI.Click("Создать зомби");
            Engine.Frame();
            // The prototype starts with six zombies, so the spawned one is named "Zombie 7".
            Zombie.Zombie added = Zombies.Single(z => z.name == "Zombie 7");
            Assert.Equal(new Vector3(-5f, -1.7f), added.transform.position);
            Engine.Run(3f);
            Assert.Equal(AttackingFence, added.State);

            // Two clicks of the move button place the player at x = 3 and then at x = 7.
            GUI.Click("Переместить игрока");
            Engine.Frame();
            Assert.Equal(3f, Player.transform.position.x);
            GUI.Click("Переместить игрока");
            Engine.Frame();
            Assert.Equal(7f, Player.transform.position.x);

            GUI.Click("Начать заново");
            Engine.Frame();
            Assert.Equal(new[] { 60, 15, 60 }, Fences.Select(f => f.Model.Health));
            Assert.Equal(6, Zombies.Length);
            // Restart must rebuild the actors without leaving a second container object behind.
            Assert.Single(Engine.AllObjects, go => go.name == "Prototype actors");
            Assert.Equal(6f, Player.transform.position.x);
            Engine.HeldKeys.Add("a");
            Engine.Run(2f);
            // Holding "a" for 2 s moves the player from x = 6 to 0.15 + 0.325 + 0.015 = 0.49,
            // compared to 3 decimal places.
            Assert.Equal(0.15f + 0.325f + 0.015f, Player.transform.position.x, 3);
        }

        [Fact]
        public void ZombiesHoldStillWhileTheMeshUpdatesAndGoForAReachableFenceAfterARestore()
        {
            StartPrototype();
            Fence broken = RunUntilABreak();
            var navigation = Object.FindFirstObjectByType<RuntimeNavMesh2D>();
            Vector3[] before = Zombies.Select(z => z.transform.position).ToArray();
            // The break triggers a navigation mesh rebuild, which is still running one frame
            // later, and no zombie moves while it runs.
            Assert.True(navigation.IsUpdating);
            Engine.Frame();
            Assert.True(navigation.IsUpdating);
            Assert.Equal(before, Zombies.Select(z => z.transform.position));

            // Moving every zombie to x = -3, keeping its y, puts the whole horde back on the fence
            // side before the gap is closed.
            foreach (Zombie.Zombie zombie in Zombies) zombie.transform.position = new Vector3(-3f, zombie.transform.position.y);
            // Repairing by 15 restores the fence from 0 to its starting health.
            broken.Repair(15);
            Assert.False(broken.IsDestroyed);
            Engine.Run(2.5f);
            // With the gap closed, every zombie moves to or attacks a fence instead of chasing.
            Assert.All(Zombies, z => Assert.Contains(z.State, new[] { MovingToFence, AttackingFence }));
            Engine.Run(3f);
            Assert.True(broken.IsDestroyed);
            // The repaired fence breaks again and reports 2 as its destruction order.
            Assert.Equal(2, broken.DestructionOrder);
        }

        [Fact]
        public void AZombieThroughTheGapHitsThePlayerOnItsCooldown()
        {
            StartPrototype();
            // The player is placed near the gap so that a zombie coming through reaches it
            // quickly.
            Player.transform.position = new Vector3(0.6f, 0f);
            RunUntilABreak();
            Assert.Equal(0, Play.Sounds("Thud"));
            Assert.Equal(100, Player.Model.Health);

            // Waits at most 120 frames for the first hit; each hit plays a "Thud" and takes 5
            // health.
            for (int frame = 0; frame < 120 && Play.Sounds("Thud") == 0; frame++) Engine.Frame();
            Assert.Equal(95, Player.Model.Health);
            Engine.Run(1.4f);
            // Within 1.4 s the cooldown allows two more hits, so there are three hits in all and
            // health is 100 - 3 * 5 = 85.
            Assert.Equal(3, Play.Sounds("Thud"));
            Assert.Equal(85, Player.Model.Health);
        }
    }
}

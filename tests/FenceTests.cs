/*
 * Checks the Fence component on its own: sprite stages as health falls, throttled hit sounds, a
 * single break, and repair back to standing. It also checks that a fence only stands again when
 * nothing is in its way. MakeFence sets cracked and splintered sprites through
 * Engine.SetSerialized; the other tests use Play.Fence. Results are read from the fence model,
 * component flags, object names in the scene, and "Sound:" log lines.
 */
using System.Linq;
using DefaultNamespace;
using DefaultNamespace.Global;
using NavMeshPlus.Components;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FenceTests
    {
        /// <summary>
        /// Both sprites are set before Initialize(30), so the fence has them from the start. The
        /// out parameters let the test compare the renderer's sprite by reference.
        /// </summary>
        private static Fence MakeFence(Vector2 position, out SpriteRenderer sprite, out Sprite cracked, out Sprite splintered)
        {
            GameObject go = Play.Square("Fence", position, new Vector2(0.3f, 1.6f));
            sprite = go.GetComponent<SpriteRenderer>();
            Fence fence = go.AddComponent<Fence>();
            Engine.SetSerialized(fence, "crackedSprite", cracked = Play.Sprite());
            Engine.SetSerialized(fence, "splinteredSprite", splintered = Play.Sprite());
            fence.Initialize(30);
            return fence;
        }

        [Fact]
        public void DamageShowsStagesThrottlesHitSoundsAndBreaksOnce()
        {
            Engine.StartPlaySession();
            Fence fence = MakeFence(Vector2.zero, out SpriteRenderer sprite, out Sprite cracked, out Sprite splintered);
            Sprite intact = sprite.sprite;
            int destroyed = 0;
            fence.OnFenceDestroyed.AddListener(_ => destroyed++);
            Engine.Frame();

            // 9 damage leaves 21 health, which is not low enough for the cracked stage, so the
            // intact sprite stays.
            fence.ApplyDamage(9, null);
            Assert.Equal(21, fence.Model.Health);
            Assert.Same(intact, sprite.sprite);
            Assert.Equal(1, Play.Sounds("WeaponStrike"));
            // A hit on another fence and a second hit on this one straight after add no sound
            // lines. The single "Sound:" line shows hit sounds are held back across all fences,
            // not per fence.
            Play.Fence(new Vector2(2f, 0f)).ApplyDamage(1, null);
            fence.ApplyDamage(1, null);
            // At 20 of 30 health the cracked sprite is shown.
            Assert.Same(cracked, sprite.sprite);
            Assert.Equal(1, Engine.LogLines.Count(line => line.StartsWith("Sound:")));
            // After 0.15 s a hit sounds again. At 10 health the splintered sprite and the
            // cracked-hit sound are expected.
            Engine.Run(0.15f);
            fence.ApplyDamage(10, null);
            Assert.Same(splintered, sprite.sprite);
            Assert.Equal(1, Play.Sounds("FenceCrackedHit"));

            // 50 damage overshoots zero, and a further hit on the broken fence must not raise the
            // destroyed event or break sound a second time.
            fence.ApplyDamage(50, null);
            fence.ApplyDamage(5, null);
            Assert.True(fence.IsDestroyed);
            Assert.Equal(1, destroyed);
            Assert.Equal(1, Play.Sounds("FenceBreak"));
            Assert.False(sprite.enabled);
            Assert.False(fence.Body.enabled);
            // A broken fence is left out of navigation mesh builds, so paths can pass through the
            // gap.
            Assert.True(fence.GetComponent<NavMeshModifier>().ignoreFromBuild);
            Assert.Contains(Engine.AllObjects, go => go.name == "Fence break particles");
            // The break particle object is gone within 1.5 s.
            Engine.Run(1.5f);
            Assert.DoesNotContain(Engine.AllObjects, go => go.name == "Fence break particles");
        }

        [Fact]
        public void ABrokenFenceRepairedToFullStandsAgain()
        {
            Engine.StartPlaySession();
            var navigation = new GameObject("Navigation").AddComponent<RuntimeNavMesh2D>();
            Fence fence = Play.Fence(Vector2.zero);
            fence.SetNavigation(navigation);
            int restored = 0;
            fence.OnFenceRestored.AddListener(_ => restored++);
            // The first 0.1 s lets the navigation finish its first bake. The second confirms the
            // rebuild after the break has finished before repair starts.
            Engine.Run(0.1f);
            fence.ApplyDamage(30, null);
            Engine.Run(0.1f);
            Assert.False(navigation.IsUpdating);

            // Repairing 29 of 30 leaves the fence broken. Only the next repair, which reaches full
            // health, makes it stand again: body, sprite and mesh inclusion return, dust appears,
            // a rebuild starts and the restored event fires once.
            fence.Repair(29);
            Assert.True(fence.IsDestroyed);
            fence.Repair(5);
            Assert.False(fence.IsDestroyed);
            Assert.True(fence.Body.enabled && fence.GetComponent<SpriteRenderer>().enabled);
            Assert.False(fence.GetComponent<NavMeshModifier>().ignoreFromBuild);
            Assert.Contains(Engine.AllObjects, go => go.name == "Fence restore dust");
            Assert.True(navigation.IsUpdating);
            Assert.Equal(1, restored);
        }

        [Fact]
        public void RestoreWaitsForZombiesAndPushesPlayersClearOnlyWhenFree()
        {
            Engine.StartPlaySession();
            Fence fence = Play.Fence(Vector2.zero);
            fence.ApplyDamage(30, null);
            // The zombie box overlaps the fence and keeps it from standing even at full health.
            GameObject zombie = Play.Square("Zombie", new Vector2(0.1f, 0.5f), new Vector2(0.6f, 0.6f));
            zombie.AddComponent<Zombie.Zombie>();
            fence.Repair(30);
            Engine.Frame();
            Assert.True(fence.IsDestroyed);
            // Object.Destroy takes effect at the end of the frame, so one frame removes the zombie
            // and the next lets the fence stand.
            Object.Destroy(zombie);
            Engine.Frame();
            Engine.Frame();
            Assert.False(fence.IsDestroyed);

            Player player = Play.Player(new Vector2(0f, 0f));
            fence.ApplyDamage(30, null);
            // The crate just right of the player blocks pushing the player clear, so the fence
            // stays down and the player stays at x 0.
            Play.Square("Crate", new Vector2(0.6f, 0f), new Vector2(0.3f, 0.3f)).AddComponent<BoxCollider2D>();
            fence.Repair(30);
            Engine.Frame();
            Assert.True(fence.IsDestroyed);
            Assert.Equal(0f, player.transform.position.x);

            Object.Destroy(Engine.AllObjects.Single(go => go.name == "Crate"));
            Engine.Frame();
            Engine.Frame();
            Assert.False(fence.IsDestroyed);
            // Once free, the player is pushed right of the fence. The fence's half width of 0.15
            // plus a 0.06 gap puts the player's left edge at 0.21.
            Assert.Equal(0.15f + 0.06f, player.GetComponent<BoxCollider2D>().bounds.min.x, 3);
        }

        [Fact]
        public void RepairNeverHealsPastMaxHealth()
        {
            Engine.StartPlaySession();
            Fence fence = MakeFence(Vector2.zero, out _, out _, out _);
            fence.ApplyDamage(3, null);
            // 3 damage then a repair of 5 stops at the maximum of 30. A second repair at full
            // health plays no sound.
            fence.Repair(5);
            Assert.Equal(30, fence.Model.Health);
            Assert.Equal(1, Play.Sounds("FenceRepaired"));
            fence.Repair(5);
            Assert.Equal(1, Play.Sounds("FenceRepaired"));
        }
    }
}

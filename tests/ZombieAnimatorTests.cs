/*
 * Tests ZombieAnimator on a bare square sprite object stepped by the simulated frame loop.
 * MakeAnimator builds the object inactive, adds the animator through GameScene.AddAnimator and
 * reads the first entry of the private "styles" array by reflection. It then activates the object
 * and runs one frame. Frames takes a sprite strip out of that style by field name, so the tests
 * can compare the renderer's current sprite against walk, attack and death frames.
 */
using System;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;
using Zombie;

namespace Tests
{
    public class ZombieAnimatorTests
    {
        private static ZombieAnimator MakeAnimator(out SpriteRenderer sprite, out object style)
        {
            GameObject go = Play.Square("Zombie", Vector2.zero, Vector2.one, active: false);
            sprite = go.GetComponent<SpriteRenderer>();
            ZombieAnimator animator = GameScene.AddAnimator(go);
            // Reads the non-public instance field "styles" by name and takes element 0; renaming
            // that field or changing its type breaks these tests at run time.
            style = ((Array)typeof(ZombieAnimator).GetField("styles", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(animator)).GetValue(0);
            go.SetActive(true);
            Engine.Frame();
            return animator;
        }

        /// <summary>
        /// Reads a public field of the style, such as "walk", "attack" or "death", as a sprite
        /// array.
        /// </summary>
        private static Sprite[] Frames(object style, string strip) => (Sprite[])style.GetType().GetField(strip).GetValue(style);

        [Fact]
        public void WalksFacesAndIdles()
        {
            Engine.StartPlaySession();
            ZombieAnimator animator = MakeAnimator(out SpriteRenderer sprite, out object style);
            Sprite[] walk = Frames(style, "walk");
            Assert.Same(walk[0], sprite.sprite);

            var seen = new System.Collections.Generic.HashSet<Sprite>();
            // Moves left by 0.03 each frame for 40 frames, and the animator picks walk frames from
            // that movement.
            for (int i = 0; i < 40; i++)
            {
                animator.transform.position += new Vector3(-0.03f, 0f);
                Engine.Frame();
                seen.Add(sprite.sprite);
            }
            // At least six distinct sprites are shown, all from the walk strip, and moving left
            // sets flipX.
            Assert.True(seen.Count >= 6 && seen.All(walk.Contains));
            Assert.True(sprite.flipX);
            // A single step to the right clears flipX again.
            animator.transform.position += new Vector3(0.03f, 0f);
            Engine.Frame();
            Assert.False(sprite.flipX);
            Engine.Run(0.1f);
            // After 0.1 s without movement the sprite settles back on the first walk frame.
            Assert.Same(walk[0], sprite.sprite);
        }

        [Fact]
        public void AttackImpactsAtItsEndCancelsAndDeathCompletes()
        {
            Engine.StartPlaySession();
            ZombieAnimator animator = MakeAnimator(out SpriteRenderer sprite, out object style);
            int impacts = 0, completions = 0;

            // Attacking toward negative x flips the sprite and starts on the first attack frame.
            animator.PlayAttack(new Vector2(-2f, 0f), () => impacts++);
            Assert.Same(Frames(style, "attack")[0], sprite.sprite);
            Assert.True(sprite.flipX);
            // The impact callback fires once, at the end of the clip: not yet at 0.3 s, fired by
            // 0.35 s, and playback has stopped by then.
            Engine.Run(0.3f);
            Assert.Equal(0, impacts);
            Engine.Run(0.05f);
            Assert.Equal(1, impacts);
            Assert.False(animator.IsPlaying);

            animator.PlayAttack(new Vector2(2f, 0f), () => impacts++);
            // Cancelling returns to the first walk frame, and the cancelled attack's impact never
            // fires.
            animator.CancelAttack();
            Assert.False(animator.IsPlaying);
            Assert.Same(Frames(style, "walk")[0], sprite.sprite);
            Engine.Run(0.5f);
            Assert.Equal(1, impacts);

            animator.PlayDeath(() => completions++);
            // CancelAttack does not interrupt a death clip, which keeps playing.
            animator.CancelAttack();
            Assert.True(animator.IsPlaying);
            Assert.Same(Frames(style, "death")[0], sprite.sprite);
            // Death completion follows the same timing as the attack: not at 0.3 s, done by 0.35
            // s.
            Engine.Run(0.3f);
            Assert.Equal(0, completions);
            Engine.Run(0.05f);
            Assert.Equal(1, completions);
        }
    }
}

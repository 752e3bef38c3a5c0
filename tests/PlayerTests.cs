/*
 * Checks Player movement through CharacterMotor2D with held keys. It covers speed and diagonal
 * limit, stopping at layer-8 obstacles with a small gap and sliding along them, driving from an
 * assigned input asset, and approach-direction checks. MakePlayer keeps the object inactive until
 * an optional asset is set, then sets the obstacle mask and runs one frame.
 */
using System.Collections.Generic;
using DefaultNamespace;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    public class PlayerTests
    {
        private const int ObstacleLayer = 8;

        private static Player MakePlayer(Vector2 position, InputActionAsset actions = null)
        {
            // Kept inactive so the input asset is in place before the Player starts.
            GameObject go = Play.Square("Player", position, new Vector2(0.65f, 0.85f), active: false);
            var player = go.AddComponent<Player>();
            if (actions != null) Engine.SetSerialized(player, "inputActions", actions);
            go.SetActive(true);
            player.ConfigureObstacleLayers(1 << ObstacleLayer);
            Engine.Frame();
            return player;
        }

        private static Collider2D Wall(Vector2 position, Vector2 size, int layer = ObstacleLayer)
        {
            GameObject go = Play.Square("Wall", position, size);
            go.layer = layer;
            return go.AddComponent<BoxCollider2D>();
        }

        /// <summary>
        /// Each character is held as its own key for the given time, then all keys are released.
        /// The player's total movement is returned.
        /// </summary>
        private static Vector3 Hold(Player player, string keys, float seconds)
        {
            Engine.HeldKeys.Clear();
            foreach (char key in keys) Engine.HeldKeys.Add(key.ToString());
            Vector3 start = player.transform.position;
            Engine.Run(seconds);
            Engine.HeldKeys.Clear();
            return player.transform.position - start;
        }

        [Fact]
        public void WasdMovesAtSpeedWithDiagonalClampedOnItsPlane()
        {
            Engine.StartPlaySession();
            Player player = MakePlayer(Vector2.zero);
            // The player starts at z 3, and the test expects movement to put it back on z 0.
            player.transform.position = new Vector3(0f, 0f, 3f);

            Vector3 moved = Hold(player, "d", 1f);
            Assert.Equal(4f, moved.x, 1);
            Assert.Equal(0f, player.transform.position.z);
            // Diagonal movement keeps speed 4 rather than 4√2 ≈ 5.66, so each axis moves about
            // 2.83.
            moved = Hold(player, "wd", 1f);
            Assert.Equal(4f, moved.magnitude, 1);
            Assert.True(moved.x > 2.5f && moved.y > 2.5f);
        }

        [Fact]
        public void ObstaclesStopTheBodyASkinShortAndItSlidesAlong()
        {
            Engine.StartPlaySession();
            Player player = MakePlayer(Vector2.zero);
            Collider2D fence = Wall(new Vector2(1.5f, 0f), new Vector2(0.3f, 6f));
            Wall(new Vector2(-1.5f, 0f), new Vector2(0.3f, 6f), layer: 0);
            var motor = player.GetComponent<CharacterMotor2D>();
            var body = player.GetComponent<BoxCollider2D>();

            Hold(player, "d", 1f);
            // The wall's left edge is 1.5 - 0.15 = 1.35, so the body stops at 1.335, a 0.015 gap
            // short.
            Assert.Equal(fence.bounds.min.x - 0.015f, body.bounds.max.x, 3);
            Assert.True(motor.IsBlockedBy(fence));
            // Holding w and d against the wall slides the player over 1 unit up in 0.5 s while x
            // barely moves.
            Vector3 slid = Hold(player, "wd", 0.5f);
            Assert.True(slid.y > 1f);
            Assert.InRange(slid.x, 0f, 0.01f);
            Assert.True(body.bounds.max.x < fence.bounds.min.x);

            // The layer-0 wall spans x -1.65 to -1.35 and is not an obstacle, so the body passes
            // through it to below -1.6.
            Hold(player, "a", 1f);
            Assert.False(motor.IsBlockedBy(fence));
            Assert.True(body.bounds.min.x < -1.6f);
        }

        [Fact]
        public void AnAssignedAssetDrivesThroughACopy()
        {
            Engine.StartPlaySession();
            var map = new InputActionMap("Player");
            map.AddAction("Move", InputActionType.Value).AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow").With("Right", "<Keyboard>/rightArrow");
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            Engine.SetSerialized(asset, "maps", new List<InputActionMap> { map });
            Player player = MakePlayer(Vector2.zero, asset);

            // The asset binds only the arrow keys, so d moves nothing, while rightArrow moves 2
            // units in 0.5 s. The asset's own map stays disabled.
            Assert.Equal(0f, Hold(player, "d", 0.5f).x);
            Engine.HeldKeys.Add("rightArrow");
            Engine.Run(0.5f);
            Assert.Equal(2f, player.transform.position.x, 1);
            Assert.False(asset.FindActionMap("Player").enabled);
        }

        [Fact]
        public void ApproachDirectionNeedsAClearObstacleTargetInReach()
        {
            Engine.StartPlaySession();
            Player player = MakePlayer(Vector2.zero);
            var motor = player.GetComponent<CharacterMotor2D>();
            Collider2D fence = Wall(new Vector2(1f, 0f), new Vector2(0.3f, 2f));
            Collider2D floor = Wall(new Vector2(0f, -1f), new Vector2(0.3f, 0.3f), layer: 0);

            // The body's right edge is 0.325 and the fence's left edge is 0.85, a 0.525 gap. A
            // reach of 1 covers it, but 0.3 does not.
            Assert.True(motor.TryGetApproachDirection(fence, 1f, out Vector2 direction));
            Assert.Equal(Vector2.right, direction);
            Assert.False(motor.TryGetApproachDirection(fence, 0.3f, out _));
            // A collider on layer 0 is not an obstacle target.
            Assert.False(motor.TryGetApproachDirection(floor, 1f, out _));
            // A thin wall at x 0.6 between the player and the fence blocks the approach.
            Wall(new Vector2(0.6f, 0f), new Vector2(0.1f, 2f));
            Assert.False(motor.TryGetApproachDirection(fence, 1f, out _));
        }
    }
}

/*
 * Checks that a FenceRepair added to a fence heals it while a player stands near. Each test starts
 * a fresh play session and builds fences and a player through the Play helpers. It then damages
 * fences and advances time with Engine.Frame and Engine.Run. Finally it checks fence health, the
 * health bar's "HP" and "Hammer" parts, and the logged sound lines.
 */
using System.Linq;
using DefaultNamespace;
using DefaultNamespace.Global;
using NavMeshPlus.Components;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class FenceRepairTests
    {
        /// <summary>
        /// Builds a standard 30-health fence through Play.Fence and adds FenceRepair to the same
        /// GameObject, so the repair component and the Fence share one object.
        /// </summary>
        private static FenceRepair Repairable(Vector2 position) => Play.Fence(position).gameObject.AddComponent<FenceRepair>();

        /// <summary>
        /// Finds the bar object by the repair object's name plus " Health", then one named child.
        /// The true argument includes inactive children, so "Hammer" is found even while hidden.
        /// Single throws on zero or several matches.
        /// </summary>
        private static Transform Bar(FenceRepair repair, string part) =>
            Engine.AllObjects.Single(go => go.name == repair.name + " Health").GetComponentsInChildren<Transform>(true).Single(t => t.name == part);

        [Fact]
        public void RepairsFivePerHalfSecondWithBarAndHammer()
        {
            Engine.StartPlaySession();
            FenceRepair repair = Repairable(Vector2.zero);
            Fence fence = repair.GetComponent<Fence>();
            // The player stands 0.7 units to the right of the fence, which this test expects to be
            // within repair reach.
            Play.Player(new Vector2(0.7f, 0f));
            fence.ApplyDamage(15, null);

            // 15 damage leaves 15 health, and after one frame health is 20. So the first repair of
            // 5 comes on the frame repair starts, not after a wait.
            Engine.Frame();
            Assert.Equal(20, fence.Model.Health);
            Assert.True(repair.IsRepairing && repair.HealthBarVisible);
            Assert.True(Bar(repair, "Hammer").gameObject.activeSelf);
            // 0.45 s after the first repair, health is unchanged. After 0.1 s more it has risen,
            // which pins the interval near half a second.
            Engine.Run(0.45f);
            Assert.Equal(20, fence.Model.Health);
            Engine.Run(0.1f);
            Assert.Equal(25, fence.Model.Health);
            // At 25 of 30 health an exact bar would be 68 × 25/30 ≈ 56.7 wide. The range 47.6 to
            // 57.8 leaves room for the width still moving toward that value.
            Assert.InRange(((RectTransform)Bar(repair, "HP")).sizeDelta.x, 68f * 0.7f, 68f * 0.85f);
            Engine.Run(0.5f);
            Assert.Equal(30, fence.Model.Health);
            Assert.Equal(3, Play.Sounds("FenceRepaired"));
            Assert.True(repair.HealthBarVisible);
            // At full health the bar stays briefly, then is hidden within the next 0.3 s.
            Engine.Run(0.3f);
            Assert.False(repair.HealthBarVisible);
        }

        [Fact]
        public void BarFollowsHealthAwayFromThePlayerAndHidesAtZero()
        {
            Engine.StartPlaySession();
            FenceRepair repair = Repairable(Vector2.zero);
            Fence fence = repair.GetComponent<Fence>();
            // The player stands 5 units away, out of reach, so health stays at 15 and the hammer
            // stays off.
            Play.Player(new Vector2(5f, 0f));
            fence.ApplyDamage(15, null);
            Engine.Run(1f);

            Assert.Equal(15, fence.Model.Health);
            Assert.True(repair.HealthBarVisible);
            // 15 of 30 is half, so the HP width is 34 of 68, and its colour is expected halfway
            // between the two given colours.
            Assert.Equal(34f, ((RectTransform)Bar(repair, "HP")).sizeDelta.x, 0);
            Color expected = Color.Lerp(new Color32(164, 85, 65, 255), new Color32(146, 153, 101, 255), 0.5f);
            Assert.Equal(expected.g, Bar(repair, "HP").GetComponent<Image>().color.g, 2);
            Assert.False(Bar(repair, "Hammer").gameObject.activeSelf);
            Assert.Equal(1.05f, Bar(repair, repair.name + " Health").position.y, 2);
            // A second 15 brings health to zero, and the bar is hidden at once.
            fence.ApplyDamage(15, null);
            Engine.Frame();
            Assert.False(repair.HealthBarVisible);
        }

        [Fact]
        public void OnlyTheNearestReachableFenceIsRepairedAndTheCooldownStaysWithThePlayer()
        {
            Engine.StartPlaySession();
            // This fence has no FenceRepair and stands between the player at x 0.7 and the fence
            // "behind" at x -0.5.
            Fence between = Play.Fence(Vector2.zero);
            Fence near = Repairable(new Vector2(1.3f, 0f)).GetComponent<Fence>();
            Fence above = Repairable(new Vector2(0.7f, 1.6f)).GetComponent<Fence>();
            Fence behind = Repairable(new Vector2(-0.5f, 0f)).GetComponent<Fence>();
            Play.Player(new Vector2(0.7f, 0f));
            foreach (Fence fence in new[] { near, above, behind }) fence.ApplyDamage(5, null);

            Engine.Frame();
            // Only the nearest fence, 0.6 units away, is healed on the first frame. The other two
            // stay at 25, so each repair touches one fence.
            Assert.Equal(new[] { 30, 25, 25 }, new[] { near.Model.Health, above.Model.Health, behind.Model.Health });
            // The fence above is next, but health is still 25 at 0.3 s and 30 by 0.55 s. The
            // half-second wait carries over from the previous repair.
            Engine.Run(0.3f);
            Assert.Equal(25, above.Model.Health);
            Engine.Run(0.25f);
            Assert.Equal(30, above.Model.Health);
            Engine.Run(1f);
            Assert.Equal(25, behind.Model.Health);
            // Breaking the fence in between clears the way, and "behind" is healed within 0.6 s.
            between.ApplyDamage(30, null);
            Engine.Run(0.6f);
            Assert.Equal(30, behind.Model.Health);
        }
    }
}

/*
 * Checks the health rules of Entity and the spawn health roll of ZombieSO directly, with no scene
 * and, for Entity, no frame loop.
 */
using System.Linq;
using DefaultNamespace.Entity;
using UnityEngine;
using Xunit;
using Zombie;

namespace Tests
{
    public class RulesTests
    {
        [Fact]
        public void DamageClampsAndRaisesDeathOncePerDeath()
        {
            var entity = new Entity { MaxHealth = 10, Health = 10 };
            int deaths = 0;
            entity.DeathEvent.AddListener(() => deaths++);

            // Zero and negative damage leave health unchanged at 10.
            entity.Damage(0);
            entity.Damage(-3);
            Assert.Equal(10, entity.Health);
            // Overkill damage clamps at 0 instead of going negative.
            entity.Damage(25);
            Assert.Equal(0, entity.Health);
            entity.Damage(5);
            // Damage to an entity already at 0 does not raise death a second time.
            Assert.Equal(1, deaths);

            // SetHealth clamps to the range 0 to MaxHealth: 40 becomes 10 and -2 becomes 0.
            entity.SetHealth(40);
            Assert.Equal(10, entity.Health);
            entity.SetHealth(-2);
            Assert.Equal(0, entity.Health);
            entity.SetHealth(3);
            entity.Damage(3);
            // Bringing health back to 3 and then damaging it to 0 leaves the death count at 2.
            Assert.Equal(2, deaths);
        }

        [Fact]
        public void SpawnHealthIsClampedToMaxHealth()
        {
            Engine.StartPlaySession(7);
            var settings = ScriptableObject.CreateInstance<ZombieSO>();
            settings.MaxHealth = 10;
            settings.Health = 15;
            // A fixed Health of 15 is capped at MaxHealth 10, and a Health of 0 rolls as 1.
            Assert.Equal(10, settings.RollSpawnHealth());
            settings.Health = 0;
            Assert.Equal(1, settings.RollSpawnHealth());

            settings.RandomizeSpawnHealth = true;
            Assert.Equal(10, settings.RollSpawnHealth());
            settings.SpawnHealthRange = new Vector2Int(3, 5);
            var rolls = Enumerable.Range(0, 200).Select(_ => settings.RollSpawnHealth()).Distinct().OrderBy(h => h);
            // Across 200 rolls in the range (3, 5), the results are exactly 3, 4 and 5, so both
            // bounds are inclusive.
            Assert.Equal(new[] { 3, 4, 5 }, rolls);
        }
    }
}

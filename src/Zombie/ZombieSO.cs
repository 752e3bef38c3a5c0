/*
 * Stores tunable zombie settings as an asset. RollSpawnHealth returns either the fixed Health or a
 * random value from SpawnHealthRange, both kept within 1 to MaxHealth.
 */
using UnityEngine;

namespace Zombie
{
    [CreateAssetMenu(menuName = "Lighthouse Keeper/Zombie Settings", fileName = "ZombieSettings")]
    public class ZombieSO : ScriptableObject
    {
        [Min(1)]
        public int MaxHealth = 10;
        [Min(1)]
        public int Health = 10;
        public Vector2Int SpawnHealthRange = new(21, 40);
        public bool RandomizeSpawnHealth;
        [Min(0f)]
        public float Speed = 1.8f;
        [Min(1)]
        public int Damage = 5;
        [Min(0.01f)]
        public float TimeBetweenAttacks = 0.65f;

        public int RollSpawnHealth()
        {
            if (!RandomizeSpawnHealth)
            {
                return Mathf.Clamp(Health, 1, Mathf.Max(1, MaxHealth));
            }

            int low = Mathf.Clamp(SpawnHealthRange.x, 1, Mathf.Max(1, MaxHealth));
            // Example: a range of (21, 40) with MaxHealth 10 clamps low to 10 and high to 10, so
            // every roll is 10.
            int high = Mathf.Clamp(SpawnHealthRange.y, low, Mathf.Max(low, MaxHealth));
            // The integer Random.Range excludes its upper bound, so +1 makes high reachable.
            return Random.Range(low, high + 1);
        }
    }
}

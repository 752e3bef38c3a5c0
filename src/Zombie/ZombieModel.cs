/*
 * Holds a zombie's health from its Entity base, plus the damage it deals and the delay between its
 * attacks, all set by the constructor.
 */
using DefaultNamespace.Entity;

namespace Zombie
{
    public class ZombieModel : Entity
    {
        public int DamageStrength;
        public float TimeBetweenAttacks;
        
        public ZombieModel(int maxHealth, int health, int damageStrength, float timeBetweenAttacks)
        {
            MaxHealth = maxHealth;
            Health = health;
            DamageStrength = damageStrength;
            TimeBetweenAttacks = timeBetweenAttacks;
        }
    }
}

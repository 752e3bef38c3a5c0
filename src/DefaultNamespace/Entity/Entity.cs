/*
 * Holds integer hit points within 0..MaxHealth. Damage lowers them and raises DeathEvent when they
 * reach zero. SetHealth only clamps the value.
 */
using UnityEngine;
using UnityEngine.Events;

namespace DefaultNamespace.Entity
{
    public interface IDamageable { void ApplyDamage(float damage); }

    public class Entity
    {
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public UnityEvent DeathEvent { get; set; } = new UnityEvent();

        /// <summary> Урон снижает ОЗ, оставаясь в пределах 0..MaxHealth. </summary>
        public void Damage(int damage)
        {
            // Skipping entities already at zero and non-positive damage means DeathEvent fires
            // only on the hit that takes Health from above zero to zero.
            if (Health <= 0 || damage <= 0) return;
            Health = Mathf.Clamp(Health - damage, 0, MaxHealth);
            if (Health == 0) DeathEvent?.Invoke();
        }

        public void SetHealth(int health)
        {
            Health = Mathf.Clamp(health, 0, MaxHealth);
        }
    }
}

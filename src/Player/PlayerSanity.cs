using System;
using Husk.Core;
using Husk.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.Player
{
    /// <summary>
    /// The player's sanity as gameplay, not as a readout.
    ///
    /// Sanity is the bar beside health. When it is empty, health AND stamina are
    /// held at SanityTuning.capWhenEmpty of full and stay held until sanity is
    /// back above empty.
    ///
    /// Every player also gets a LoganSanity component, added here.
    /// </summary>
    [RequireComponent(typeof(PlayerHealth))]
    public class PlayerSanity : MonoBehaviour
    {
        private PlayerHealth health;
        private PlayerController controller;
        private SanityTuning tuning;

        /// <summary>
        /// Far in the past, so SecondsSinceLoss starts large before any loss.
        /// </summary>
        private float lastLossAt = -999f;

        /// <summary>The bar. Full until something changes it.</summary>
        public SanityMeter Value { get; private set; }

        public SanityTuning Tuning
        {
            get { return tuning; }
        }

        /// <summary>Raised whenever sanity goes down through Lose, with how much.</summary>
        public event Action<float> Lost;

        /// <summary>Seconds since sanity last went down (a large number when it
        /// never has) - the reader side of a cool-down.</summary>
        public float SecondsSinceLoss
        {
            // Unscaled time, so the cool-down keeps running while game time is slowed or paused.
            get { return Time.unscaledTime - lastLossAt; }
        }

        private void Awake()
        {
            health = GetComponent<PlayerHealth>();
            controller = GetComponent<PlayerController>();
            tuning = SanityTuning.Load();

            Value = new SanityMeter(tuning.maxSanity);

            // Every player has it, not only the one that spawned it.
            if (GetComponent<LoganSanity>() == null)
            {
                gameObject.AddComponent<LoganSanity>();
            }
        }

        private void Update()
        {
            // Without an enabled health component, neither cap is touched.
            if (health == null || !health.enabled)
            {
                return;
            }

            // The caps health and stamina currently sit under, from sanity.
            float cap = Value.CapFor(tuning.capWhenEmpty);

            // The caps are written only when they change. Setting a cap can cut what is in hand.
            if (health.Value != null && !Mathf.Approximately(health.Value.Cap, cap))
            {
                health.Value.Cap = cap;
            }

            if (controller != null && !Mathf.Approximately(controller.StaminaCap, cap))
            {
                controller.StaminaCap = cap;
            }
        }

        /// <summary>Takes sanity away and raises Lost with how much actually went.</summary>
        public void Lose(float amount)
        {
            if (amount <= 0f || DebugCheats.Invincible)
            {
                return;
            }

            // This is less than amount near empty and 0 when already empty. A loss of 0 neither
            // raises Lost nor restarts the cool-down.
            float actual = Value.Lose(amount);
            if (actual <= 0f)
            {
                return;
            }

            lastLossAt = Time.unscaledTime;
            Lost?.Invoke(actual);
        }

        /// <summary>Takes sanity away without raising Lost or restarting the
        /// cool-down. The caller decides the amount.</summary>
        public void Drain(float amount)
        {
            if (amount <= 0f || DebugCheats.Invincible)
            {
                return;
            }

            Value.Lose(amount);
        }

        public void Restore(float amount)
        {
            Value.Restore(amount);
        }

        public void RestoreAll()
        {
            Value.RestoreAll();
        }
    }
}

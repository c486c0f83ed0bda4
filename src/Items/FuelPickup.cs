using UnityEngine;
using Husk.Core;
using Husk.UI;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;

namespace Husk.Items
{
    /// <summary>A can of lighter fluid: taking it refills part of the lighter and uses the can up.</summary>
    public class FuelPickup : MonoBehaviour, IInteractable
    {
        [Tooltip("How much of a full lighter this can gives back. Set from ItemsTuning when the can is placed.")]
        [Range(0f, 1f)]
        public float refillFraction = 0.5f;

        public string Prompt => "E: take lighter fluid";

        public void Interact()
        {
            // In a co-op run the take goes through CoopRun instead of pouring here.
            if (CoopRun.Instance != null) { CoopRun.Instance.AskToTake(this); return; }
            Use(LocalPlayer.Lighter);
        }

        /// <summary>Pour the can into the given lighter, then remove the can.</summary>
        public void Use(LighterController lighter)
        {
            // With no lighter, the can stays in the world.
            if (lighter == null) return;
            // For example, a refillFraction of 0.5 with Max 100 asks for 50.
            lighter.Fuel.Refill(lighter.Fuel.Max * refillFraction);
            Destroy(gameObject);
        }
    }
}

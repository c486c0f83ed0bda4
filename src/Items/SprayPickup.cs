using Husk.Core;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using UnityEngine;

namespace Husk.Items
{
    public class SprayPickup : MonoBehaviour, IInteractable
    {
        [Tooltip("Seconds of spray in this can. Set from ItemsTuning when the can is placed.")]
        public float seconds = 10f;

        public string Prompt => "E: take the spray can";

        public void Interact()
        {
            // In a shared game the host is asked first.
            if (CoopRun.Instance != null)
            {
                // The can stays until the host answers, so two players cannot both take it.
                CoopRun.Instance.AskToTake(this);
                return;
            }
            Use(LocalPlayer.Lighter);
        }

        /// <summary>The spray goes into the lighter and the can out of the level.</summary>
        public void Use(LighterController lighter)
        {
            // Without a lighter the can stays in the level and its spray is kept.
            if (lighter == null)
            {
                return;
            }
            lighter.AddSpray(seconds);
            // The spray is added before the can is destroyed, so the seconds are never lost.
            Destroy(gameObject);
        }
    }
}

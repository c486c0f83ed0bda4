using Husk.Core;
using UnityEngine;

namespace Husk.Cards
{
    /// <summary>
    /// A seat at the table: its number and where the player sits. Using it asks the table to sit down.
    /// </summary>
    public class CardChair : MonoBehaviour, IInteractable
    {
        [Tooltip("The seat's number at the table (0 to 3).")]
        public int seat;
        [Tooltip("Where the seated player's feet go, facing the table.")]
        public Transform sitPoint;

        /// <summary>Says why when there is no sitting down, or invites it when there is.</summary>
        public string Prompt
        {
            get
            {
                var t = CardTable.Instance;
                if (t == null) return "";
                // WhyNotSit gives null when this seat can be taken, and a reason to show
                // otherwise.
                var why = t.WhyNotSit(seat);
                return why != null ? why : Texts.T("E: sit down to play blackjack");
            }
        }

        public void Interact()
        {
            var t = CardTable.Instance;
            if (t != null) t.AskToSit(seat);
        }
    }
}

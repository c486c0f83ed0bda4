using UnityEngine;
using Husk.Core;
using Husk.Net;

namespace Husk.Items
{
    /// <summary>An item lying somewhere. Taking one hands it to the game and removes it from the world.</summary>
    public class ItemPickup : MonoBehaviour, IInteractable
    {
        [Tooltip("Which of the eight items this is.")]
        public ItemId id;

        public string Prompt
        {
            get
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.Catalog == null)
                {
                    // Untranslated fallback for when no game or catalog is loaded.
                    return "E: take";
                }
                return Texts.F("E: take {0}", gm.Catalog.The(id));
            }
        }

        public void Interact()
        {
            // Checked first, so full hands send nothing to the host either.
            if (!PlayerHands.RoomFor(BagThing.Item(id)))
            {
                return;
            }
            // In a coop match the host decides who has it now.
            if (CoopRun.Instance != null)
            {
                // The pickup is not destroyed here; what happens to it waits on the host's answer.
                CoopRun.Instance.AskToTake(PickupKind.Item, (int)id);
                return;
            }
            if (GameManager.Instance == null)
            {
                return;
            }
            // The pickup goes only once the item has really been collected.
            if (GameManager.Instance.CollectItem(id))
            {
                Destroy(gameObject);
            }
        }
    }
}

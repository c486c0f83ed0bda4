/*
 * Holds the words for each collectible item in one Unity asset, and builds the player-facing text
 * from them. Each lookup finds an item's ItemInfo by id with a linear scan. It takes that entry's
 * asset text, or the id's name when the entry or its text is missing, and passes it as the
 * fallback to Texts.Get under a key from KeyOf. DoorSays and EndingText walk the items array in
 * order, so the array order decides which door messages appear and the order of the ending's
 * lines.
 */
using System;
using System.Text;
using UnityEngine;
using Husk.Core;

namespace Husk.Items
{
    /// <summary>
    /// Serializable lets Unity save and edit each ItemInfo inline inside the catalog asset's array.
    /// </summary>
    [Serializable]
    public class ItemInfo
    {
        /// <summary>
        /// Info matches on this field alone, so if two entries share an id, only the first one is
        /// ever used.
        /// </summary>
        public ItemId id;
        [Tooltip("Shown in the prompt (\"E: take the hammer\") and as the title of the card.")]
        public string displayName;
        [Tooltip("What appears on screen when the item is picked up: what it is and what it is for.")]
        [TextArea(3, 8)]
        public string foundText;
        [Tooltip("What the front door says while this item is still missing. Keep it to two or three words. Leave empty to say nothing.")]
        public string doorSays;
        [Tooltip("One line of the ending, telling how this item was used to get out.")]
        [TextArea(1, 3)]
        public string usedText;
    }

    /// <summary>All eight items: what each is called, what it says when found, and what it does at the door.
    /// One asset holds the whole set rather than one per item, so the words live in one place.</summary>
    [CreateAssetMenu(menuName = "HUSK/Item Catalog", fileName = "ItemCatalog")]
    public class ItemCatalog : ScriptableObject
    {
        /// <summary>
        /// This initializer gives a newly created asset its default set. The rag's usedText is
        /// empty, so EndingText writes no line for it.
        /// </summary>
        public ItemInfo[] items = new ItemInfo[]
        {
            new ItemInfo { id = ItemId.Hammer, displayName = "claw hammer",
                foundText = "A claw hammer with a taped handle.\n\nGrandpa nailed boards across the front door from the inside before they left. This will pull them.",
                doorSays = "Nailed shut", usedText = "The nails come out of the boards one by one." },
            new ItemInfo { id = ItemId.BoltCutters, displayName = "bolt cutters",
                foundText = "Long-handled bolt cutters from the tool wall, jaws spotted with rust.\n\nThere is a chain looped through the handles of the front door.",
                doorSays = "Chained", usedText = "The chain parts and drops." },
            new ItemInfo { id = ItemId.Key, displayName = "front door key",
                foundText = "A heavy iron key on a loop of baling twine. The teeth are worn bright.\n\nIt fits the deadbolt on the front door.",
                doorSays = "Locked", usedText = "The key turns in the deadbolt." },
            new ItemInfo { id = ItemId.WhiskyBottle, displayName = "whisky bottle",
                foundText = "A bottle of rye, two thirds full. Walt's, by the dust on it.\n\nStrong enough to burn. With something for a wick it would carry a flame a long way into dry corn.",
                doorSays = "Corn packed outside", usedText = "The whisky goes over the rag, and the rag into the wall of corn beyond the door. It burns back like paper." },
            new ItemInfo { id = ItemId.Rag, displayName = "rag",
                foundText = "A dish rag, stiff and dry.\n\nSoaked in something strong it would make a wick.",
                doorSays = "No wick to carry a flame", usedText = "" },
            new ItemInfo { id = ItemId.Lantern, displayName = "oil lantern",
                foundText = "A storm lantern with oil still in it. The glass is cracked but whole.\n\nA lighter will not last out there. This will.",
                doorSays = "Too dark out there", usedText = "You light the lantern from the last of the flame." },
            new ItemInfo { id = ItemId.FieldMap, displayName = "field map",
                foundText = "A feed-store calendar page with a map drawn on the back in pencil: the house, the pump house, the fence line, and a way marked through the rows, north past the grain bins, to the old airstrip.\n\nWithout it, every direction out there is corn.",
                doorSays = "No way through the field", usedText = "The map says north past the grain bins. You go north." },
            new ItemInfo { id = ItemId.Note, displayName = "note",
                foundText = "on the back, in pencil:\n\nKids, we had to leave early. Im sorry. Phone is out.\nGrandpa boarded and chained the front door. The key is put away safe.\nIf that corn gets up against the house, burn it back. It does not like fire.\nDont go in the field at night without a light. Take Grandpas map, the rows all look the same.\nIf a soldier tells you to go back, go back.\nLove, Grandma Ruth",
                doorSays = "Something left unread", usedText = "Grandma Ruth wrote that the corn does not like fire. You remember that." },
        };

        /// <summary>
        /// Returns the first entry whose id matches, or null when none does. Name and The then fall
        /// back to the id's name, and FoundText falls back to an empty string.
        /// </summary>
        public ItemInfo Info(ItemId id)
        {
            foreach (ItemInfo i in items)
            {
                if (i.id == id)
                {
                    return i;
                }
            }
            return null;
        }

        /// <summary>The item's own words from the asset, overlaid by Texts.Get from a language file.
        /// The keys are item.&lt;id&gt;.name / .the / .found / .door / .used, all built by KeyOf.</summary>
        public string Name(ItemId id)
        {
            ItemInfo info = Info(id);
            // For example, with no entry for ItemId.Key this fallback is "Key", looked up under
            // "item.key.name".
            string v = info != null && !string.IsNullOrEmpty(info.displayName) ? info.displayName : id.ToString();
            return Texts.Get(KeyOf(id, "name"), v);
        }

        public string The(ItemId id)
        {
            ItemInfo info = Info(id);
            // The article is part of the fallback only. A language-file entry under .the replaces
            // the whole phrase, article included.
            string v = "the " + (info != null && !string.IsNullOrEmpty(info.displayName) ? info.displayName : id.ToString());
            return Texts.Get(KeyOf(id, "the"), v);
        }

        public string FoundText(ItemId id)
        {
            ItemInfo info = Info(id);
            return info != null ? Texts.Get(KeyOf(id, "found"), info.foundText) : "";
        }

        /// <summary>The language-file key for one of an item's words: "item." + the lowercased id + "." + part.</summary>
        public static string KeyOf(ItemId id, string part)
        {
            // The lowercasing uses the invariant culture, so keys stay the same on every machine
            // locale. For example, KeyOf(ItemId.BoltCutters, "door") gives
            // "item.boltcutters.door".
            return "item." + id.ToString().ToLowerInvariant() + "." + part;
        }

        /// <summary>What the front door says while it is locked, built from up to three of the items still missing.
        /// If every item is in hand it says to open it.</summary>
        public string DoorSays(Func<ItemId, bool> has)
        {
            StringBuilder sb = new StringBuilder();
            // parts counts the messages written so far and is capped at three. missing counts
            // every item not in hand.
            int parts = 0;
            int missing = 0;
            foreach (ItemInfo i in items)
            {
                if (has(i.id))
                {
                    continue;
                }
                // An item counts as missing before its doorSays is checked. A missing item with an
                // empty doorSays still keeps the door from saying "E: open", even though it adds
                // no words.
                missing++;
                // For example, with the hammer, bolt cutters, key and lantern missing, the door
                // builds "Nailed shut. Chained. Locked." The lantern is counted but not shown.
                if (!string.IsNullOrEmpty(i.doorSays) && parts < 3)
                {
                    if (parts > 0)
                    {
                        sb.Append(". ");
                    }
                    sb.Append(Texts.Get(KeyOf(i.id, "door"), i.doorSays));
                    parts++;
                }
            }
            if (missing == 0)
            {
                return "E: open";
            }
            if (parts == 0)
            {
                // This is reached only when every missing item has an empty doorSays.
                return Texts.T("Something is still missing");
            }
            // ". " goes between messages and one final period closes the text, so no message
            // should end with its own period.
            return sb.Append('.').ToString();
        }

        /// <summary>The ending line by line: one short sentence per item that has one.</summary>
        public string EndingText()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ItemInfo i in items)
            {
                if (!string.IsNullOrEmpty(i.usedText))
                {
                    if (sb.Length > 0)
                    {
                        // The newline goes only between lines, so the text has no trailing newline
                        // and is empty when no item has usedText.
                        sb.Append('\n');
                    }
                    sb.Append(Texts.Get(KeyOf(i.id, "used"), i.usedText));
                }
            }
            return sb.ToString();
        }
    }
}

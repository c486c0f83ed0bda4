using Husk.Core;
using UnityEngine;

namespace Husk.UI
{
    /// <summary>
    /// Plain-language descriptions of each character, for someone choosing among them.
    /// Deliberately written as behaviour rather than implementation.
    /// </summary>
    public static class CharacterTraits
    {
        public static string Describe(string id)
        {
            switch (id)
            {
                case "logan":
                    // Tuning is read on every call, so the text follows the current values. Metres
                    // are rounded to a whole number for display.
                    var t = Player.LoganTuning.Current;
                    return Texts.F(
                        "Logan, the Gentleman: more than {0} m from everyone his sanity comes back, but alone too long it drains until he finds the others. Looking at paintings calms him. At full sanity he sees what glows through walls for a while. At empty he cannot speak, and soon loses his mind and hurts anyone close, until a friend trades him a cigarette or a drink.",
                        Mathf.RoundToInt(t.aloneMetres));

                // Unknown ids give null, so callers must handle a missing description.
                default:
                    return null;
            }
        }
    }
}

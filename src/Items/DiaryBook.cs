/*
 * A ScriptableObject asset, made from the editor's asset menu, that holds the farm diary as one
 * text per page. Text picks a page by index, clamping it into range. It then hands Texts.Get a key
 * built from the one-based page number, along with the page's stored text. With no pages at all it
 * returns an empty string without calling Texts.
 */
using UnityEngine;
using Husk.Core;

namespace Husk.Items
{
    /// <summary>The farm diary, a page at a time: the harvest, the soldiers, the corn and the last night before leaving.</summary>
    [CreateAssetMenu(menuName = "HUSK/Diary Book", fileName = "DiaryBook")]
    public class DiaryBook : ScriptableObject
    {
        /// <summary>
        /// TextArea gives each page an inspector box between 8 and 16 lines tall. These seven pages
        /// are only the defaults, and an asset can replace them. Order matters because index i is
        /// read under the key diary.page{i+1`}`. Inserting or reordering pages shifts which key
        /// each page text is looked up under.
        /// </summary>
        [TextArea(8, 16)]
        public string[] pages =
        {
            // The harvest, and the first strangeness
            "August 18, 1973\n\nWalt says two hundred bushels an acre if the weather holds. Nobody in the county has seen the like.\n\nOnly the patch by the pump house bothers me. It came up a week after the rest and it is already taller. The leaves there don't turn with the wind the way the others do.\n\nArmy trucks on the county road again last night, four of them, canvas backs, no headlights. Going toward the Pruitt place. Walt says it's the Guard on maneuvers. At two in the morning.",
            "August 25\n\nWalt cut the pump house patch on Thursday, right down to stubble. Friday morning it stood as high as my shoulder. He cut it again and burned the stalks in the yard. This morning it is back.\n\nBiscuit will not go past the clothesline. Ten years that dog has chased every rabbit on this place, and now he lies under the porch and shakes.\n\nThe Pruitts have sold out. Forty years on that farm and gone in a week, and Dale wouldn't look me in the eye. There is a fence going up all the way round their section, and men in uniform who don't wave.",
            // The soldiers
            "September 1\n\nHelicopters in the night, low over the field, no lights. The whole house shook with it.\n\nWalt went out with the flashlight after. He came in white and sat at the table a long while. He says someone was standing at the end of a row, tall and thin, taller than any man, and when he put the light on it, it was not there. Then it was nearer.\n\nThere are stalks in the root cellar. Three of them, up through the dirt floor by the back shelves, pale as candles. There is no light down there. I asked him how a thing grows with no light. He did not answer me.",
            "September 6\n\nA soldier came to the door this morning. Young, polite, a boy really. He asked had we seen anything unusual in our fields. I said what kind of unusual. He said anything at all, ma'am, and wrote down what Walt told him without blinking.\n\nHe said weather research. He said stay off the section road past the Pruitt line. He would not say for how long.\n\nI rang my sister after. The line clicked and hummed, and a man's voice was reading out numbers, very calm, over and over. Then something under it, breathing slow. I hung up.",
            "September 9\n\nGreen lights over the Pruitt place after supper. No sound at all. They hung there and went out all at once, like a lamp turned down.\n\nOn the radio, between stations, a man repeating something about the roads. Walt turned it off before I could hear it properly.\n\nThe corn was up against the cellar window this morning. It was not there last night.\n\nWalt says we leave for Arizona Monday, not after harvest like we planned. He has not wanted to go anywhere in thirty years. I did not argue.",
            // The last page, to the kids; and below, what the night was like
            "September 10\n\nThe kids are still coming out to camp on the fifteenth. I can't reach any of them, the phone is dead now, not even the humming. Walt says let them come. It's their weekend, and the soldiers will have it all cleared up by then.\n\nHe boarded the front door from the inside and put the chain on it. Nobody comes in that way while we're gone, he says, family uses the kitchen door. He put the key away somewhere and wouldn't tell even me.\n\nI am leaving the children a note. I am leaving his lighter and his lantern where they can find them.",
            "September 10, late\n\nI cannot sleep.\n\nSomething walked the length of the porch just now. Slow and heavy. It stopped at the front door, the boarded one, and stood there like it was listening. Biscuit did not bark. Biscuit is under our bed.\n\nIt went away toward the field. The corn closed behind it without a sound.\n\nWe leave at first light. I will write to the children from Phoenix and tell them not to come. I pray the letter is quicker than they are.\n\nI will not write in this book again in this house."
        };

        /// <summary>The page at index, clamped to the pages there are; empty if there are none.</summary>
        public string Text(int index)
        {
            // This guard must come before the clamp. With no pages, the upper bound would be -1,
            // and Mathf.Clamp(0, 0, -1) returns -1. The pages[-1] lookup would then throw.
            if (pages == null || pages.Length == 0) return "";
            // Out-of-range indices land on the nearest end instead of failing. With seven pages,
            // index -3 gives 0 and key diary.page1, and index 10 gives 6 and key diary.page7. A
            // caller stepping past either end keeps getting the first or last page.
            int i = Mathf.Clamp(index, 0, pages.Length - 1);
            // Keyed per page, so each page can be translated.
            return Texts.Get($"diary.page{i + 1}", pages[i]);
        }
    }
}

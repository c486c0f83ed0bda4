using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// The language a game is played in. This is the one list of them: where it is chosen,
    /// where it is offered, and how an unknown value becomes a known one.
    /// </summary>
    public static class Languages
    {
        public const string English = "en";

        // What is offered, in the order it is offered.
        public static readonly string[] Codes = { "en", "es", "pt", "ru" };
        /// <summary>
        /// Index for index with Codes; the two arrays must keep the same length and order.
        /// </summary>
        public static readonly string[] Names = { "English", "Español", "Português", "Русский" };

        /// <summary>
        /// What this computer's own language says, for the first run; a language that is
        /// not offered is English.
        /// </summary>
        public static string FromSystem(SystemLanguage language)
        {
            switch (language)
            {
                case SystemLanguage.Spanish:
                    return "es";
                case SystemLanguage.Portuguese:
                    return "pt";
                case SystemLanguage.Russian:
                    return "ru";
                default:
                    return English;
            }
        }

        /// <summary>The offering order's number for a code, or -1 for none.</summary>
        public static int IndexOf(string code)
        {
            for (int i = 0; i < Codes.Length; i++)
            {
                // Exact, case-sensitive match; Clean lower-cases the code before calling this.
                if (Codes[i] == code)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A code that is not offered is an English game.
        /// </summary>
        public static string Clean(string code)
        {
            // Null, blank or " ES " becomes "es"; "fr" becomes "en".
            code = (code ?? "").Trim().ToLowerInvariant();
            return IndexOf(code) >= 0 ? code : English;
        }
    }
}

using System;
using System.Text;

namespace Husk.Core
{
    /// The rules behind playtester codes, kept apart so the tests can run them: how a typed code is
    /// cleaned, what the website's answer means for the stored record, and what the Game menu says.
    public static class PlaytesterRules
    {
        public const int MaxTyped = 24;
        public const int MinCode = 8;
        public const int MaxCode = 32;

        /// Upper-case letters and digits only, so a code typed any way - with spaces, lower case, without
        /// the dashes - is asked for as the one that was handed out.
        public static string Normalize(string typed)
        {
            if (string.IsNullOrEmpty(typed)) return "";
            var sb = new StringBuilder(typed.Length);
            foreach (var ch in typed)
            {
                var u = char.ToUpperInvariant(ch);
                // ASCII letters and digits only; "husk-ab12 cd34" becomes "HUSKAB12CD34".
                if ((u >= 'A' && u <= 'Z') || (u >= '0' && u <= '9')) sb.Append(u);
            }
            return sb.ToString();
        }

        /// Whether this is long enough, and not too long, to be a code. Anything else is not sent to the
        /// website to be told so.
        public static bool LooksLikeACode(string typed)
        {
            int length = Normalize(typed).Length;
            // Measured after cleaning, so dashes and spaces do not count toward 8–32.
            return length >= MinCode && length <= MaxCode;
        }

        /// Whether a key being typed belongs in the box at all. Dashes stay, so a code can be read back
        /// with them; anything else that cannot be part of one does not.
        public static bool Typeable(char c)
        {
            // Spaces are let in too; both are removed by Normalize before anything is sent.
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                || c == '-' || c == ' ';
        }

        /// What the server said. Separate so the tests can say what a PC is told in each case without a
        /// server.
        public static PlaytesterAnswer ReadAnswer(bool ok, bool answeredOk, bool playtester, string reason)
        {
            // A failed request and a reply with ok false are both treated as no answer, never as a
            // no.
            if (!ok || !answeredOk) return PlaytesterAnswer.NoAnswer;
            if (playtester) return PlaytesterAnswer.Yes;
            if (reason == "taken-back") return PlaytesterAnswer.TakenBack;
            if (reason == "unknown") return PlaytesterAnswer.Unknown;
            // Any other reason is not a clear no, so it counts as no answer.
            return PlaytesterAnswer.NoAnswer;
        }

        /// What a record is after a typed code was checked. A code the site does not know and one that was
        /// taken back are not kept, so they are never asked about again. No answer leaves the record as it was.
        public static PlaytesterRecord AfterCheck(PlaytesterRecord before, string typed, PlaytesterAnswer answer, string name)
        {
            string code = Normalize(typed);
            switch (answer)
            {
                case PlaytesterAnswer.Yes: return new PlaytesterRecord { Code = code, Name = name ?? "", Status = PlaytesterStatus.Yes };
                // The status is kept so the menu can explain the no, but the code is dropped.
                case PlaytesterAnswer.Unknown: return new PlaytesterRecord { Code = "", Name = "", Status = PlaytesterStatus.Unknown };
                case PlaytesterAnswer.TakenBack: return new PlaytesterRecord { Code = "", Name = "", Status = PlaytesterStatus.TakenBack };
                default: return before;
            }
        }

        public static PlaytesterRecord Cleared => PlaytesterRecord.Nothing;

        /// Asked once when the game starts, so a taken-back code is found out for what it is. Only a
        /// stored yes with a code is asked about.
        public static bool WantsRecheck(PlaytesterRecord record)
            => record.Status == PlaytesterStatus.Yes && !string.IsNullOrEmpty(record.Code);

        public static PlaytesterRecord AfterRecheck(PlaytesterRecord before, PlaytesterAnswer answer, string name)
        {
            switch (answer)
            {
                case PlaytesterAnswer.Yes:
                    // An empty name from the site keeps the stored one.
                    before.Name = string.IsNullOrEmpty(name) ? before.Name : name;
                    return before;
                case PlaytesterAnswer.TakenBack:
                case PlaytesterAnswer.Unknown:
                    // On a recheck an unknown code counts as taken back, since it was once a yes.
                    return new PlaytesterRecord { Code = "", Name = "", Status = PlaytesterStatus.TakenBack };
                default:
                    return before;
            }
        }

        /// The line shown on the Game menu.
        public static string StatusLine(PlaytesterRecord record)
        {
            switch (record.Status)
            {
                case PlaytesterStatus.Yes:
                    return string.IsNullOrEmpty(record.Name) ? "Playtester: yes" : Texts.Wire("Playtester: yes ({0})", record.Name);
                case PlaytesterStatus.Unknown: return "Playtester: no (that code is not known)";
                case PlaytesterStatus.TakenBack: return "Playtester: no (that code was taken back)";
                default: return "Playtester: no (no code on this PC)";
            }
        }

        public const string NoAnswerLine = "Could not reach the website. Try again in a while.";
        public const string NotACodeLine = "That is not a code: it looks like HUSK-XXXX-XXXX.";
    }
}

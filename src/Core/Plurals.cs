using System;

namespace Husk.Core
{
    /// Number agreement for translated text.
    ///
    /// A selector `[[n|one|few|many]]` in a string picks one of its phrases by the value of the n-th
    /// argument. With three phrases the Russian rule picks (<see cref="RussianForm"/>), with two the
    /// English one (1 / other), so the same form can be written in every language.
    public static class Plurals
    {
        static readonly string[] EnglishWords = { "no", "one", "two", "three", "four", "five", "six",
            "seven", "eight", "nine", "ten", "eleven", "twelve" };

        /// 0 = one, 1 = a few, 2 = many. CLDR's integer-operand rules, which is all counts are.
        public static int RussianForm(long n)
        {
            // Negative counts take the form of their size; Math.Abs throws OverflowException for
            // long.MinValue.
            n = Math.Abs(n);
            long mod10 = n % 10, mod100 = n % 100;
            // 1, 21 and 101 give 0; 11 does not.
            if (mod10 == 1 && mod100 != 11) return 0;
            // 2–4 and 22–24 give 1; 12–14 fall through to 2, as do 5–9, 0 and 11.
            if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return 1;
            return 2;
        }

        /// Picks the phrase out of `one|a few|many`; a selector with a single phrase always gives that one.
        public static string Pick(long n, string[] forms)
        {
            if (forms == null || forms.Length == 0) return "";
            // Any phrases after the third are never picked.
            if (forms.Length >= 3) return forms[RussianForm(n)];
            // Only 1 and -1 take the first phrase; 0 takes the second.
            if (forms.Length == 2) return Math.Abs(n) == 1 ? forms[0] : forms[1];
            return forms[0];
        }

        /// The count a `[[i|…]]` selector refers to, whichever way it is held: a number, a numeric
        /// string, or a number word in English or translated.
        public static bool TryCount(object value, out long n)
        {
            n = 0;
            if (value == null) return false;
            switch (value)
            {
                case int i: n = i; return true;
                case long l: n = l; return true;
                case short s: n = s; return true;
                case byte b: n = b; return true;
                case uint u: n = u; return true;
                // Fractions are floored after taking the size, so -2.7 counts as 2.
                case float f: n = (long)Math.Floor(Math.Abs(f)); return true;
                case double d: n = (long)Math.Floor(Math.Abs(d)); return true;
            }
            string text = value.ToString().Trim();
            // Numeric strings such as " 12 " are read after trimming.
            if (long.TryParse(text, out n)) return true;
            // A count may arrive as a word, in English or already translated.
            for (int i = 0; i < EnglishWords.Length; i++)
                if (string.Equals(text, EnglishWords[i], StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, Core.Texts.T(EnglishWords[i]), StringComparison.OrdinalIgnoreCase)) { n = i; return true; }
            return false;
        }

        /// Expands every `[[i|a|b|c]]` in <paramref name="format"/> against the argument it refers to,
        /// using that argument's own value to pick a phrase. Used wherever the text is drawn rather
        /// than at the moment the argument was interpolated - see Texts.Wire. Anything that is not a
        /// well-formed selector is left exactly as it was.
        public static string Apply(string format, object[] args)
        {
            // With no selector the same string comes back untouched.
            if (string.IsNullOrEmpty(format) || format.IndexOf("[[", StringComparison.Ordinal) < 0) return format;
            var sb = new System.Text.StringBuilder(format.Length);
            int i = 0;
            while (i < format.Length)
            {
                int open = format.IndexOf("[[", i, StringComparison.Ordinal);
                int close = open < 0 ? -1 : format.IndexOf("]]", open + 2, StringComparison.Ordinal);
                // An unclosed "[[" and the rest of the text are copied as written.
                if (open < 0 || close < 0) { sb.Append(format, i, format.Length - i); break; }
                sb.Append(format, i, open - i);
                // The first "]]" closes the selector, so "[[0|one|few|many]]" splits into "0",
                // "one", "few", "many".
                var parts = format.Substring(open + 2, close - open - 2).Split('|');
                if (parts.Length >= 2 && int.TryParse(parts[0], out int argIndex)
                    && args != null && argIndex >= 0 && argIndex < args.Length && TryCount(args[argIndex], out long n))
                {
                    var forms = new string[parts.Length - 1];
                    Array.Copy(parts, 1, forms, 0, forms.Length);
                    sb.Append(Pick(n, forms));
                }
                else sb.Append(format, open, close + 2 - open);
                i = close + 2;
            }
            return sb.ToString();
        }
    }
}

using System;
using System.Text;

namespace Husk.Player
{
    /// <summary>
    /// The typing challenge to escape, as pure maths, so it can be checked
    /// without a scene.
    ///
    /// A line is typed against the clock. When the clock runs out, the player
    /// still escapes if enough of the line is right (<see cref="PassShare"/>).
    /// </summary>
    public class TypingChallenge
    {
        /// <summary>The buttons a pad run is made of.</summary>
        public const string PadButtons = "ABXY";

        /// <summary>The letter keys of an English keyboard, in the same order as
        /// the letters on the same keys of a Russian one (<see cref="JcukenKeys"/>).</summary>
        private const string QwertyKeys = "qwertyuiop[]asdfghjkl;'zxcvbnm,.`" +
            "QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>~";

        /// <summary>
        /// This matches QwertyKeys index for index. Both strings must keep the same length and
        /// order, or FromQwerty returns the wrong letter.
        /// </summary>
        private const string JcukenKeys = "йцукенгшщзхъфывапролджэячсмитьбюё" +
            "ЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮЁ";

        private readonly StringBuilder typed = new StringBuilder();

        public string Target { get; }
        public string Typed { get { return typed.ToString(); } }
        public float TimeLimit { get; }
        public float Elapsed { get; private set; }
        public float SecondsLeft { get { return Math.Max(0f, TimeLimit - Elapsed); } }
        public float TimeFraction { get { return TimeLimit > 0f ? SecondsLeft / TimeLimit : 0f; } }
        public int Mistakes { get; private set; }
        public EscapeOutcome Outcome { get; private set; }

        /// <summary>How much of the line has to be right when the clock runs
        /// out, from 0 to 1. All of it by default.</summary>
        public float PassShare { get; set; } = 1f;

        /// <summary>True when at least <see cref="PassShare"/> of the line is
        /// right letter by letter (always true for an empty line).</summary>
        public bool EnoughIsRight
        {
            // One ten-thousandth is taken off before rounding up, so a product a hair above a
            // whole number does not demand one more letter. With PassShare 0.5 and 7 letters, 4
            // must be right.
            get { return Target.Length == 0 || RightLetters >= Math.Ceiling(Math.Max(0f, Math.Min(1f, PassShare)) * Target.Length - 1e-4); }
        }

        public bool IsRunning { get { return Outcome == EscapeOutcome.Running; } }

        /// <summary>True when a wrong letter is taken into the typed text and
        /// counted as a mistake; false when it is refused, counted as a mistake
        /// and costs <see cref="SecondsPerRefusedMistake"/>.</summary>
        public bool WrongLettersGoIn { get; }

        /// <summary>True when letters that do not match in case still count as
        /// right.</summary>
        public bool IgnoreCase { get; }

        /// <summary>The letters that are right so far, counted in from the start.</summary>
        public int RightSoFar
        {
            get
            {
                int n = 0;
                while (n < typed.Length && Same(typed[n], Target[n])) n++;
                return n;
            }
        }

        /// <summary>The letters that are right where they stand, counted per
        /// letter rather than per unbroken run.</summary>
        public int RightLetters
        {
            get
            {
                int n = 0;
                // With target "cat" and typed "xat", RightSoFar is 0 and RightLetters is 2.
                for (int i = 0; i < typed.Length && i < Target.Length; i++)
                {
                    if (Same(typed[i], Target[i])) n++;
                }
                return n;
            }
        }

        /// <summary>How much of the line is right - for the progress read.
        /// Counted as the unbroken run from the start.</summary>
        public float Progress
        {
            // Progress counts the unbroken run, while passing on time-out counts single letters,
            // so the bar can read lower than what passes.
            get { return Target.Length > 0 ? (float)RightSoFar / Target.Length : 1f; }
        }

        /// <summary>Seconds added to the clock for each refused letter. Zero
        /// unless a game sets it.</summary>
        public float SecondsPerRefusedMistake { get; }

        public TypingChallenge(string line, float timeLimit, bool wrongLettersGoIn = true,
                               bool ignoreCase = true, float secondsPerRefusedMistake = 0f)
        {
            Target = Tidy(line);
            // At least 0.1 s, so TimeFraction never divides by zero.
            TimeLimit = Math.Max(0.1f, timeLimit);
            WrongLettersGoIn = wrongLettersGoIn;
            IgnoreCase = ignoreCase;
            SecondsPerRefusedMistake = Math.Max(0f, secondsPerRefusedMistake);

            // An empty line is escaped at once. Type and Tick then do nothing.
            if (Target.Length == 0) Outcome = EscapeOutcome.Escaped;
        }

        /// <summary>A random run of pad buttons, at least one long - never the
        /// same button twice running, so every press changes something.</summary>
        public static string ButtonRun(int length, Random random)
        {
            // A length below 1 is treated as 1. The first previous is a space, which is never a
            // button, so the first pick is never redrawn.
            var run = new System.Text.StringBuilder(Math.Max(1, length));
            char previous = ' ';
            for (int i = 0; i < Math.Max(1, length); i++)
            {
                char next;
                do { next = PadButtons[random.Next(PadButtons.Length)]; } while (next == previous);
                run.Append(next);
                previous = next;
            }
            return run.ToString();
        }

        public void Type(char c)
        {
            if (!IsRunning) return;

            // Backspace removes the last letter in either mode but does not take back a mistake
            // already counted.
            if (c == '\b')
            {
                if (typed.Length > 0) typed.Length--;
                return;
            }

            // Backspace is itself a control character, so it must be handled before this line.
            if (char.IsControl(c)) return;

            // Typed quotes, dashes and no-break spaces are made plain the same way the target line
            // was.
            c = TidyLetter(c);

            if (!WrongLettersGoIn)
            {
                // A wrong letter is not taken in; it counts as a mistake and
                // may cost time.
                int right = RightSoFar;
                // In this mode typed only ever holds a right prefix, so RightSoFar is its length.
                // Each letter is checked against the next wanted one.
                if (right < Target.Length && Same(c, Target[right]))
                {
                    typed.Append(c);
                }
                else
                {
                    Mistakes++;
                    // The penalty goes onto Elapsed, so one refused letter can end the run at
                    // once.
                    Elapsed += SecondsPerRefusedMistake;
                    CheckTime();
                }
            }
            else
            {
                // The wrong letter goes into the text and is wrong there.
                if (typed.Length >= Target.Length) return;
                if (!Same(c, Target[typed.Length])) Mistakes++;
                typed.Append(c);
            }

            // Finishing is not about mistakes: what matters is whether
            // everything that was typed is right.
            if (typed.Length == Target.Length && RightSoFar == Target.Length)
            {
                Outcome = EscapeOutcome.Escaped;
            }
        }

        /// <summary>Types text a character at a time, so feeding a whole phrase at
        /// once goes through exactly the same checking as typing it.</summary>
        public void Type(string text)
        {
            foreach (char c in text) Type(c);
        }

        public void Tick(float dt)
        {
            if (!IsRunning || dt <= 0f) return;
            Elapsed += dt;
            CheckTime();
        }

        void CheckTime()
        {
            if (!IsRunning) return;
            if (Elapsed >= TimeLimit)
            {
                // When the clock runs out, a run with enough of it right still
                // escapes.
                Outcome = EnoughIsRight ? EscapeOutcome.Escaped : EscapeOutcome.Failed;
            }
        }

        public LetterState StateOf(int i)
        {
            if (i < 0 || i >= typed.Length) return LetterState.Waiting;
            return Same(typed[i], Target[i]) ? LetterState.Right : LetterState.Wrong;
        }

        /// <summary>Whether a typed character counts as the wanted one - after
        /// the keyboard mapping and folding, and by case too unless
        /// <see cref="IgnoreCase"/>.</summary>
        bool Same(char typed, char wanted)
        {
            // The wanted letter is passed along, so the keyboard mapping applies only where a
            // Cyrillic letter is expected.
            typed = Fold(FromQwerty(typed, wanted));
            wanted = Fold(wanted);
            if (!IgnoreCase) return typed == wanted;
            return char.ToLowerInvariant(typed) == char.ToLowerInvariant(wanted);
        }

        /// <summary>When a Cyrillic letter is wanted and an English key was
        /// typed, the Russian letter on that same key. Anything else stands as
        /// it came.</summary>
        public static char FromQwerty(char typed, char wanted)
        {
            // The Cyrillic block is U+0400 to U+04FF. A typed character at 128 or above is left as
            // it is.
            if (typed >= 128 || wanted < '\u0400' || wanted > '\u04FF') return typed;
            int key = QwertyKeys.IndexOf(typed);
            return key < 0 ? typed : JcukenKeys[key];
        }

        /// <summary>Folds a character for comparing: ё to е, Ё to Е, and a
        /// letter with accents to its plain ASCII letter where there is one.</summary>
        public static char Fold(char c)
        {
            if (c < 128) return c;
            if (c == '\u0451') return '\u0435';
            if (c == '\u0401') return '\u0415';

            // FormD splits the base letter from its combining marks, so 'é' yields 'e'. A letter
            // whose base is not ASCII stays as it is.
            string decomposed = c.ToString().Normalize(NormalizationForm.FormD);
            if (decomposed.Length <= 0 || decomposed[0] >= 128) return c;
            return decomposed[0];
        }

        /// <summary>
        /// The clock for a line this many letters long:
        /// <paramref name="baseSeconds"/> plus <paramref name="secondsPerLetter"/>
        /// per letter, never more than <paramref name="maxSeconds"/> (when that
        /// is set and not below the minimum) and never less than
        /// <paramref name="minSeconds"/>.
        /// </summary>
        public static float TimeFor(int letters, float baseSeconds, float secondsPerLetter,
                                    float minSeconds, float maxSeconds)
        {
            // With 20 letters, base 5, 0.5 per letter, minimum 8 and maximum 12, the sum is 15,
            // capped to 12. A maximum of 0 or below, or under the minimum, means no ceiling.
            float value = baseSeconds + secondsPerLetter * Math.Max(0, letters);
            if (maxSeconds > 0f && maxSeconds >= minSeconds) value = Math.Min(value, maxSeconds);
            return Math.Max(minSeconds, value);
        }

        /// <summary>
        /// What a line is cleaned to before it is typed: angle brackets dropped,
        /// the ellipsis spelled as three dots, typographer's quotes and dashes
        /// made plain, whitespace runs made one space, control characters
        /// dropped and the ends trimmed.
        /// </summary>
        public static string Tidy(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";

            var sb = new StringBuilder(line.Length);
            bool lastWasSpace = false;
            // The ellipsis is replaced before the loop because one character becomes three.
            string spoken = line.Replace("…", "...");

            for (int i = 0; i < spoken.Length; i++)
            {
                char c = spoken[i];
                if (c == '<' || c == '>') continue;

                // Any whitespace, tabs and newlines included, becomes a plain space here, so runs
                // of it collapse to one space.
                char next = char.IsWhiteSpace(c) ? ' ' : TidyLetter(c);
                if (char.IsControl(next)) continue;
                if (next == ' ')
                {
                    if (lastWasSpace) continue;
                    lastWasSpace = true;
                }
                else lastWasSpace = false;

                sb.Append(next);
            }

            // Collapsing can leave one space at each end; Trim removes it.
            return sb.ToString().Trim();
        }

        static char TidyLetter(char c)
        {
            switch (c)
            {
                case '‘':
                case '’':
                case '‛':
                case '′':
                    return '\'';
                case '“':
                case '”':
                case '‟':
                case '″':
                    return '"';
                case '–':
                case '—':
                case '−':
                    return '-';
                case '\u00a0':
                    return ' ';
                default:
                    return c;
            }
        }
    }
}

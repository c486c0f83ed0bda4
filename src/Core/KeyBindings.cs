using System;
using System.Collections.Generic;
using System.Text;

namespace Husk.Core
{
    /// <summary>
    /// What every button does, and which button does it.
    /// </summary>
    public static class KeyBindings
    {
        /// <summary>Bumped on any change here, so the input router can notice.</summary>
        public static int Version { get; private set; }

        /// <summary>What the last change said, for the settings to show; "" for nothing.</summary>
        public static string Notice { get; private set; }

        /// <summary>
        /// One row of Table. Keyboard and Pad are the default paths; a Pad of "" means the key
        /// starts with no gamepad button.
        /// </summary>
        public struct Info
        {
            public GameKey Key;
            public string Words;      // look this up through Texts.T
            public string Keyboard;
            public string Pad;

            public Info(GameKey key, string words, string keyboard, string pad)
            {
                Key = key;
                Words = words;
                Keyboard = keyboard;
                Pad = pad;
            }
        }

        // One row per thing done with a button, in the order shown in the settings. The
        // defaults are the long-standing keys.
        public static readonly Info[] Table = new Info[]
        {
            new Info(GameKey.Forward, "Walk forward", "<Keyboard>/w", ""),
            new Info(GameKey.Back, "Back up a step", "<Keyboard>/s", ""),
            new Info(GameKey.Left, "Move left", "<Keyboard>/a", ""),
            new Info(GameKey.Right, "Move right", "<Keyboard>/d", ""),
            new Info(GameKey.Sprint, "Run", "<Keyboard>/shift", "<Gamepad>/leftStickPress"),
            new Info(GameKey.Crouch, "Crouch", "<Keyboard>/ctrl", "<Gamepad>/buttonEast"),
            new Info(GameKey.Lighter, "Light the lighter", "<Mouse>/leftButton", "<Gamepad>/leftTrigger"),
            new Info(GameKey.Burn, "Burn the corn", "<Mouse>/rightButton", "<Gamepad>/rightTrigger"),
            new Info(GameKey.Interact, "Open, pick up, help up", "<Keyboard>/e", "<Gamepad>/buttonSouth"),
            new Info(GameKey.Bag, "Open the bag", "<Keyboard>/tab", "<Gamepad>/leftShoulder"),
            new Info(GameKey.Use, "Use what is in your hand", "<Keyboard>/f", "<Gamepad>/buttonWest"),
            new Info(GameKey.PutAway, "Put it in the bag", "<Keyboard>/q", "<Gamepad>/dpad/up"),
            new Info(GameKey.Drop, "Drop it", "<Keyboard>/x", "<Gamepad>/dpad/down"),
            new Info(GameKey.RadioPrevious, "Radio: back", "<Keyboard>/1", ""),
            new Info(GameKey.RadioRewind, "Radio: rewind", "<Keyboard>/2", ""),
            new Info(GameKey.RadioPlay, "Radio: play", "<Keyboard>/3", ""),
            new Info(GameKey.RadioPause, "Radio: pause", "<Keyboard>/4", ""),
            new Info(GameKey.RadioStop, "Radio: stop", "<Keyboard>/5", ""),
            new Info(GameKey.RadioFastForward, "Radio: forward", "<Keyboard>/6", ""),
            new Info(GameKey.RadioNext, "Radio: next", "<Keyboard>/7", ""),
            new Info(GameKey.RadioTuneDown, "Radio: tune down", "<Keyboard>/8", ""),
            new Info(GameKey.RadioTuneUp, "Radio: tune up", "<Keyboard>/9", ""),
            new Info(GameKey.PushToTalk, "Push to talk", "<Keyboard>/b", "<Gamepad>/rightShoulder"),
            new Info(GameKey.Yuki, "Ask Yuki", "<Keyboard>/y", "<Gamepad>/dpad/left"),
            new Info(GameKey.Trade, "Trade", "<Keyboard>/r", "<Gamepad>/dpad/right"),
            new Info(GameKey.Lamp, "Miner's lamp", "<Keyboard>/l", "<Gamepad>/rightStickPress"),
            new Info(GameKey.Map, "Map", "<Keyboard>/m", "<Gamepad>/select"),
            new Info(GameKey.Jump, "Jump", "<Keyboard>/space", "<Gamepad>/buttonNorth"),
            new Info(GameKey.WatchFriend, "Watch a friend", "<Keyboard>/rightArrow", ""),
            new Info(GameKey.OwnEyes, "Your own eyes", "<Keyboard>/leftArrow", ""),
        };

        // Only what has been changed: anything left out is asked of Table.
        private static readonly Dictionary<GameKey, string> keyboard = new Dictionary<GameKey, string>();
        private static readonly Dictionary<GameKey, string> pad = new Dictionary<GameKey, string>();

        // Button paths with a name of their own, looked up through Texts.T.
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "<Keyboard>/escape", "Esc" },
            { "<Keyboard>/slash", "/" },
            { "<Keyboard>/backslash", "\\" },
            { "<Keyboard>/backquote", "`" },
            { "<Keyboard>/quote", "'" },
            { "<Keyboard>/semicolon", ";" },
            { "<Keyboard>/comma", "," },
            { "<Keyboard>/period", "." },
            { "<Keyboard>/minus", "-" },
            { "<Keyboard>/equals", "=" },
            { "<Keyboard>/leftBracket", "[" },
            { "<Keyboard>/rightBracket", "]" },
            { "<Mouse>/leftButton", "Left click" },
            { "<Mouse>/rightButton", "Right click" },
            { "<Mouse>/middleButton", "Middle click" },
            { "<Mouse>/backButton", "Mouse back" },
            { "<Mouse>/forwardButton", "Mouse forward" },
            { "<Gamepad>/buttonSouth", "A" },
            { "<Gamepad>/buttonEast", "B" },
            { "<Gamepad>/buttonWest", "X" },
            { "<Gamepad>/buttonNorth", "Y" },
            { "<Gamepad>/leftShoulder", "LB" },
            { "<Gamepad>/rightShoulder", "RB" },
            { "<Gamepad>/leftTrigger", "LT" },
            { "<Gamepad>/rightTrigger", "RT" },
            { "<Gamepad>/leftStickPress", "LS" },
            { "<Gamepad>/rightStickPress", "RS" },
            { "<Gamepad>/dpad/up", "D-pad up" },
            { "<Gamepad>/dpad/down", "D-pad down" },
            { "<Gamepad>/dpad/left", "D-pad left" },
            { "<Gamepad>/dpad/right", "D-pad right" },
            { "<Gamepad>/select", "View" },
            { "<Gamepad>/start", "Menu" },
        };

        // The buttons a rebind can capture, by their control names; the pad's Menu button stays pause.
        public static readonly string[] PadButtons =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
            "leftTrigger", "rightTrigger", "leftStickPress", "rightStickPress",
            "dpad/up", "dpad/down", "dpad/left", "dpad/right", "select",
        };
        public static readonly string[] MouseButtons = { "leftButton", "rightButton", "middleButton", "backButton", "forwardButton" };

        /// <summary>
        /// Every GameKey handed to the lookups below needs a row in Table, or this throws.
        /// </summary>
        private static Info InfoOf(GameKey key)
        {
            foreach (var row in Table)
            {
                if (row.Key == key)
                {
                    return row;
                }
            }

            throw new ArgumentException("No row in KeyBindings.Table for " + key);
        }

        /// <summary>What a key sounds like in a sentence.</summary>
        public static string Words(GameKey key)
        {
            return Texts.T(InfoOf(key).Words);
        }

        /// <summary>The keyboard key path, whether it is the default or one changed here.</summary>
        public static string KeyPath(GameKey key)
        {
            // An override wins even when it is "", which is how a button cleared on purpose stays
            // cleared.
            return keyboard.TryGetValue(key, out var path) ? path : InfoOf(key).Keyboard;
        }

        /// <summary>The gamepad button path, whether it is the default or one changed here.</summary>
        public static string PadPath(GameKey key)
        {
            return pad.TryGetValue(key, out var path) ? path : InfoOf(key).Pad;
        }

        /// <summary>The keyboard key in words, or "" if it has none.</summary>
        public static string Key(GameKey key) => NameOf(KeyPath(key));

        /// <summary>The gamepad button in words, or "" if it has none.</summary>
        public static string Pad(GameKey key) => NameOf(PadPath(key));

        /// <summary>True once anything differs from the table above.</summary>
        public static bool AnyChanged => keyboard.Count > 0 || pad.Count > 0;

        /// <summary>
        /// Whether a key works on the gamepad at all. A gamepad walks the player around
        /// with the stick, so the walking keys have no gamepad button.
        /// </summary>
        public static bool CanUsePad(GameKey key)
        {
            // Bind refuses any gamepad button for these four keys.
            return key != GameKey.Forward && key != GameKey.Back && key != GameKey.Left && key != GameKey.Right;
        }

        /// <summary>
        /// Whether a keyboard key has been set somewhere on purpose, rather than left to the
        /// long-standing one.
        /// </summary>
        public static bool HasKeyOverride(GameKey key)
        {
            return keyboard.ContainsKey(key);
        }

        /// <summary>True for a gamepad button.</summary>
        public static bool IsPad(string path)
        {
            // Null is never a gamepad path, and the prefix is matched in any case.
            return path != null && path.StartsWith("<Gamepad>/", StringComparison.OrdinalIgnoreCase);
        }

        // Things no button may be left to. Escape pauses and backs out of a menu; K is the
        // debug mode; Menu on a gamepad is pause as well; and the mouse movement is the look.
        /// <summary>True, and says why, for a button that may not be given away.</summary>
        public static bool IsReserved(string path, out string why)
        {
            why = "";
            // Null reads as "" and matches nothing; lower-casing makes "<Keyboard>/Escape"
            // reserved as well.
            switch ((path ?? "").ToLowerInvariant())
            {
                case "<keyboard>/escape":
                    why = "Esc is always pause and back.";
                    return true;

                case "<keyboard>/k":
                    why = "K is kept for debug mode.";
                    return true;

                case "<gamepad>/start":
                    why = "The Menu button is always pause.";
                    return true;

                case "<mouse>/delta":
                case "<mouse>/position":
                case "<mouse>/scroll":
                    why = "The mouse's movement is the look.";
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Gives a key a button. Any other key that had that button is given the changed
        /// key's old one in exchange.
        /// </summary>
        /// <returns>True if it was given; false if it was one of the buttons that can not be.</returns>
        public static bool Bind(GameKey key, string path)
        {
            // Tidied first so that "<Keyboard>/leftShift" is seen as the same button as the
            // table's "<Keyboard>/shift" in the clash check below.
            path = Tidy(path);
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            string why;
            if (IsReserved(path, out why))
            {
                Notice = why;
                return false;
            }

            // Which side changes, keyboard or gamepad, comes from the new path, not from the key.
            bool padPath = IsPad(path);
            if (padPath && !CanUsePad(key))
            {
                Notice = "Walking on a gamepad is always the left stick.";
                return false;
            }

            Func<GameKey, string> side = padPath ? (Func<GameKey, string>)PadPath : KeyPath;
            string old = side(key);
            // Asking for the button the key already has changes nothing and leaves Version alone,
            // but still counts as given.
            if (Same(old, path))
            {
                Notice = "";
                return true;
            }

            Notice = "";
            // A swap: whoever held the new button takes the changed key's old one. For example,
            // giving Interact Ctrl moves Crouch onto E. If more than one row held it, each gets the
            // old button and Notice keeps only the last.
            foreach (var row in Table)
            {
                if (row.Key == key || !Same(side(row.Key), path))
                {
                    continue;
                }

                // The old button can be "" on the gamepad side, which leaves the other key with no
                // button there.
                Set(row.Key, padPath, old);
                Notice = Texts.F(
                    "{0} was used for \"{1}\", which is now on {2}.",
                    NameOf(path),
                    Texts.T(row.Words),
                    string.IsNullOrEmpty(old) ? Texts.T("no button") : NameOf(old));
            }

            Set(key, padPath, path);
            // Version moves only when a button actually changed.
            Version++;
            return true;
        }

        private static void Set(GameKey key, bool padPath, string path)
        {
            var row = InfoOf(key);
            var dict = padPath ? pad : keyboard;
            // A key set back to its default loses its override, so Save leaves it out and
            // AnyChanged can turn false again.
            if (Same(path, padPath ? row.Pad : row.Keyboard))
            {
                dict.Remove(key);
            }
            else
            {
                dict[key] = path ?? "";
            }
        }

        /// <summary>Puts every button back the way it was the first time the game ran.</summary>
        public static void ResetAll()
        {
            // Nothing to reset means no Version bump, so the router is not made to re-read.
            if (keyboard.Count == 0 && pad.Count == 0)
            {
                return;
            }

            keyboard.Clear();
            pad.Clear();
            Notice = "";
            Version++;
        }

        private static bool Same(string a, string b)
        {
            // Null and "" count as the same button, and case is ignored.
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Left and right Shift, Ctrl and Alt count as one key each, so both read with the
        /// same wording; anything else is only trimmed. Blank is null.
        /// </summary>
        public static string Tidy(string path)
        {
            // Blank becomes null, which Bind turns down.
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            path = path.Trim();
            switch (path.ToLowerInvariant())
            {
                case "<keyboard>/leftshift":
                case "<keyboard>/rightshift":
                    return "<Keyboard>/shift";

                case "<keyboard>/leftctrl":
                case "<keyboard>/rightctrl":
                    return "<Keyboard>/ctrl";

                case "<keyboard>/leftalt":
                case "<keyboard>/rightalt":
                    return "<Keyboard>/alt";

                default:
                    return path;
            }
        }

        // One string, so a player's setup can be stored like any other setting: a changed
        // button is "Crouch=<Keyboard>/x;pad.Lighter=<Gamepad>/buttonNorth;", and a button
        // changed back to its own is simply left out.
        public static string Save()
        {
            // Rows go in Table order, keyboard before gamepad, so the same setup always saves to
            // the same string.
            var sb = new StringBuilder();

            foreach (var row in Table)
            {
                if (keyboard.TryGetValue(row.Key, out var kb))
                {
                    sb.Append(row.Key).Append('=').Append(kb).Append(';');
                }

                if (pad.TryGetValue(row.Key, out var pb))
                {
                    // A cleared gamepad button saves as "pad.Lighter=;", with nothing after the '='.
                    sb.Append("pad.").Append(row.Key).Append('=').Append(pb).Append(';');
                }
            }

            return sb.ToString();
        }

        public static void Load(string saved)
        {
            // Load replaces everything. Null or "" leaves every key on its default, and Version is
            // still bumped.
            keyboard.Clear();
            pad.Clear();
            Notice = "";

            if (!string.IsNullOrEmpty(saved))
            {
                foreach (var pair in saved.Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    // Skips pieces with no '=' or no name, including the empty piece after the
                    // final ';'.
                    if (eq <= 0)
                    {
                        continue;
                    }

                    string name = pair.Substring(0, eq).Trim();
                    string path = pair.Substring(eq + 1).Trim();

                    // The "pad." prefix is matched with its case.
                    bool padLine = name.StartsWith("pad.", StringComparison.Ordinal);
                    if (padLine)
                    {
                        name = name.Substring(4);
                    }

                    // Enum.TryParse also accepts numbers such as "99"; IsDefined drops those that
                    // name no GameKey.
                    if (!Enum.TryParse(name, out GameKey key) || !Enum.IsDefined(typeof(GameKey), key))
                    {
                        continue;
                    }

                    // A line that says nothing is a pad button that was cleared on purpose;
                    // saving one writes exactly that line.
                    if (padLine && path.Length == 0)
                    {
                        if (InfoOf(key).Pad != null)
                        {
                            pad[key] = "";
                        }

                        continue;
                    }

                    path = Tidy(path);
                    // A line whose path is on the other side from its prefix is dropped, e.g.
                    // "Crouch=<Gamepad>/buttonNorth".
                    if (path == null || IsReserved(path, out _) || IsPad(path) != padLine)
                    {
                        continue;
                    }

                    // Set drops a value equal to the default, so a saved default leaves no
                    // override.
                    Set(key, padLine, path);
                }

                // Lines are set one by one without Bind's swap, so clashes can only be checked
                // once all are read.
                RemoveClashes();
            }

            Version++;
        }

        // A file this version did not write could give one button to two keys; that side
        // is then put back to its defaults.
        private static void RemoveClashes()
        {
            // Each side is checked on its own; a clash on one resets only that side.
            foreach (bool padPath in new[] { false, true })
            {
                Func<GameKey, string> side = padPath ? (Func<GameKey, string>)PadPath : KeyPath;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool clash = false;
                foreach (var row in Table)
                {
                    string p = side(row.Key);
                    // Empty paths never clash, since several keys may have no gamepad button.
                    if (!string.IsNullOrEmpty(p) && !seen.Add(p))
                    {
                        clash = true;
                    }
                }

                if (clash)
                {
                    (padPath ? pad : keyboard).Clear();
                }
            }
        }

        /// <summary>
        /// A button path as someone with a keyboard in hand reads it: a known name if it has
        /// one, otherwise the tail of the path in words.
        /// </summary>
        public static string NameOf(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            // Names is matched with the exact case of the path.
            if (Names.TryGetValue(path, out string known))
            {
                return Texts.T(known);
            }

            int slash = path.LastIndexOf('/');
            string last = slash >= 0 ? path.Substring(slash + 1) : path;
            // A single-letter tail such as "e" reads as "E".
            if (last.Length == 1)
            {
                return last.ToUpperInvariant();
            }

            if (last.StartsWith("numpad", StringComparison.OrdinalIgnoreCase))
            {
                // "numpad5" reads as "Num 5".
                return "Num " + last.Substring(6);
            }

            // "f5" or "f12" reads as "F5" or "F12".
            if (last.Length <= 3 && (last[0] == 'f' || last[0] == 'F'))
            {
                return last.ToUpperInvariant();
            }

            // "leftSquareBracket" reads as "Left Square Bracket"
            var sb = new StringBuilder();
            for (int i = 0; i < last.Length; i++)
            {
                char c = last[i];
                if (i == 0)
                {
                    sb.Append(char.ToUpperInvariant(c));
                    continue;
                }

                // Each capital starts a new word.
                if (char.IsUpper(c))
                {
                    sb.Append(' ');
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        // The tables above are statics, which keep their rows across a step back from Play, so
        // a button changed in one play sitting would be the button pressed from then on unless
        // the game is run fresh.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Version is bumped rather than zeroed, so a listener holding the last value still
            // sees a change.
            keyboard.Clear();
            pad.Clear();
            Notice = "";
            Version++;
        }
    }
}

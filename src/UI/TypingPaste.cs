using System;
using System.Text;
using Husk.Core;
using Husk.Items;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.UI;

/// <summary>Pasting into the text boxes: ctrl+V or shift+Insert types the clipboard into the box that has the keys.</summary>
public static class TypingPaste
{
    public const char CtrlV = '\u0016';
    public const int Longest = 2000;

    /// <summary>The clipboard in place of the real one, for tests. Null for the real clipboard.</summary>
    public static string TestClipboard;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { TestClipboard = null; lastPasteAt = -1f; lastBox = null; }

    // The box that pasted last, so one press seen twice does not paste twice into it.
    static object lastBox;

    /// <summary>What the clipboard holds, tidied for the box: line endings folded, the ends cut, control characters gone, tabs turned to spaces, and new lines folded to one space where the box holds a single line.</summary>
    public static string Clean(string clip, bool oneLine)
    {
        if (string.IsNullOrEmpty(clip)) return "";
        // "\r\n" is folded first so it becomes one newline, not two: "a\r\nb" becomes "a\nb".
        var folded = clip.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        var text = new StringBuilder(Math.Min(folded.Length, Longest));
        var space = false;
        foreach (var character in folded)
        {
            // Output stops at Longest characters, whatever is left.
            if (text.Length >= Longest) break;
            if (character == '\n')
            {
                // In a one-line box, a run of newlines becomes a single space: "a\n\nb" becomes "a
                // b". In a multi-line box every newline is kept.
                if (oneLine) { if (!space) text.Append(' '); } else text.Append('\n');
                space = true;
                continue;
            }
            space = false;
            // A tab becomes one space; any other control character is dropped.
            if (character == '\t') text.Append(' ');
            else if (!char.IsControl(character)) text.Append(character);
        }
        // Trimmed again, since a cut at Longest can end on a space.
        return text.ToString().Trim();
    }
    /// <summary>The two chords: ctrl+V, and shift+Insert.</summary>
    public static bool KeysPressed()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null) return false;
        var control = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
        var shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
        return (control && keyboard.vKey.wasPressedThisFrame) || (shift && keyboard.insertKey.wasPressedThisFrame);
    }
    const float doubleGuard = 0.200f;
    static float lastPasteAt = -1f;
    /// <summary>Types the clipboard into the box, characters going in exactly as if typed. What it typed is returned, for a test that cannot read a clipboard of its own.</summary>
    public static string Paste(object box, Action<char> type, bool oneLine)
    {
        if (type == null) return "";
        // A second paste into the same box within the guard is the same press seen twice.
        var now = Time.realtimeSinceStartup;
        // Boxes are compared by reference, so a different box pastes at once. Real time is used,
        // so the guard works while the game is paused.
        if (box == lastBox && now - lastPasteAt < doubleGuard) return "";
        lastBox = box;
        lastPasteAt = now;
        // A non-null TestClipboard overrides the system clipboard.
        var textToPaste = Clean(TestClipboard ?? GUIUtility.systemCopyBuffer, oneLine);
        foreach (var character in textToPaste) type(character);
        return textToPaste;
    }
    /// <summary>Forgets the last paste, so the next one always goes in.</summary>
    public static void Forget() { lastBox = null; lastPasteAt = -1f; }
    /// <summary>Reads the keys this frame, and pastes for the box that has them.</summary>
    public static void Poll(object box, bool typing, Action<char> type, bool oneLine)
    {
        if (typing && KeysPressed()) Paste(box, type, oneLine);
    }
}

using System;
using System.Collections.Generic;
using Husk.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.Player
{
/// <summary>
/// A caught player is held and must type a line, or press a run of gamepad buttons, before the time runs out. Getting at least <see cref="EscapeTuning.passShare"/> of it right breaks them free; otherwise they are hurt with the catcher's damage and cause.
/// </summary>
public class CatchEscape : MonoBehaviour
{
    private PlayerHealth health;
    private InputReader input;

    private EscapeTuning tuning;
    /// <summary>
    /// Loaded on first use. Load itself also caches, so every CatchEscape shares one asset.
    /// </summary>
    public EscapeTuning Tuning => tuning != null ? tuning : tuning = EscapeTuning.Load();

    /// <summary>The challenge holding this player, or null when nothing is holding them.</summary>
    public TypingChallenge Challenge { get; private set; }
    /// <summary>
    /// Challenge is kept after it stops running, so its outcome can still be read. IsHeld is false
    /// from then on.
    /// </summary>
    public bool IsHeld => Challenge is { IsRunning: true };

    /// <summary>Which challenge this hold is: true for the run of gamepad presses, false for a sentence to type.</summary>
    public bool UsingGamepad { get; private set; }

    /// <summary>How the last hold ended.</summary>
    public EscapeOutcome LastOutcome { get; private set; }

    /// <summary>Seconds since the last hold ended, in unscaled time.</summary>
    public float SecondsSinceEnded => Time.unscaledTime - endedAt;

    /// <summary>Whether the player broke free recently enough that nothing can catch them again yet.</summary>
    public bool InGrace => Time.time < graceUntil;

    /// <summary>The catcher this hold came from, or null.</summary>
    private ICatcher catcher;
    /// <summary>What the player is hurt with if the time runs out.</summary>
    private float damage;
    private DeathCause cause;

    /// <summary>The last line shown, so the next pick can skip it.</summary>
    private string lastLine;
    private static readonly System.Random random = new System.Random();

    /// <summary>
    /// -999 puts a new component out of grace. SecondsSinceEnded is then large, so BlocksKeys
    /// starts false.
    /// </summary>
    private float graceUntil = -999f;
    private float endedAt = -999f;

    // ----- the one that is shown right now ---------------------------------------------------------------------

    public static CatchEscape Showing { get; private set; }
    public static bool AnyHeld => Showing != null && Showing.IsHeld;
    /// <summary>Whether other key handlers should ignore keys right now. Stays true for a moment after the hold ends, so the letters typed in the hold do not also act on the world.</summary>
    public static bool BlocksKeys => AnyHeld || (Showing != null && Showing.SecondsSinceEnded < KeyBlockAfterwards);
    /// <summary>How long keys stay blocked after a hold ends.</summary>
    private const float KeyBlockAfterwards = 0.25f;

    /// <summary>Raised when a hold starts, for the HUD.</summary>
    public static event Action<CatchEscape> Caught;
    /// <summary>The bool is the same <c>escaped</c> sent to <see cref="ICatcher.OnEscapeEnded"/>.</summary>
    public static event Action<CatchEscape, bool> Ended;

    /// <summary>
    /// The static events are cleared too, so handlers from a previous play session are never
    /// raised.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Showing = null;
        Caught = null;
        Ended = null;
    }

    /// <summary>
    /// The way catchers take a player: they ask, and act on the answer.
    /// </summary>
    public static CatchResult TryCatch(PlayerHealth victim, ICatcher by, float damage, DeathCause cause)
    {
        if (victim == null) return CatchResult.NotUsed;
        var esc = victim.GetComponent<CatchEscape>();
        // The component is added on the player the first time it is caught.
        if (esc == null) esc = victim.gameObject.AddComponent<CatchEscape>();
        return esc.Begin(by, damage, cause);
    }

    /// <summary>
    /// Puts this player into a typing challenge. <c>blowDamage</c> and <c>blowCause</c> are what <see cref="PlayerHealth.Damage"/> gets called with if the time runs out.
    /// </summary>
    public CatchResult Begin(ICatcher by, float blowDamage, DeathCause blowCause)
    {
        // NotUsed, not Slipped: the catcher is told this rule is off.
        if (!Tuning.typingEscape) return CatchResult.NotUsed;

        if (health == null) health = GetComponent<PlayerHealth>();
        if (health != null && !health.enabled) return CatchResult.Slipped;

        // Online the game is not paused for the player: close any open reading and resume before the hold starts.
        if (GameManager.Online && GameManager.Instance != null && !IsHeld && !InGrace)
        {
            GameManager.Instance.CloseReading();
            GameManager.Instance.Resume();
        }

        // Only while the game is playing, so the player can read the line they are about to be shown.
        if (IsHeld || InGrace || !GameManager.IsPlaying) return CatchResult.Slipped;
        if (health != null && health.Value != null && health.Value.IsDead) return CatchResult.Slipped;

        // Once the player is escaping the level, no new challenge starts.
        if (GameManager.Instance != null && GameManager.Instance.IsEscaping) return CatchResult.Slipped;

        // Kept for Finish, which uses them only if the time runs out.
        catcher = by;
        damage = blowDamage;
        cause = blowCause;

        // Which kind of challenge this is is decided once, when the catch happens, by whichever device was used more recently.
        UsingGamepad = GamepadWasUsedLast();
        if (UsingGamepad)
            Challenge = new TypingChallenge(TypingChallenge.ButtonRun(Tuning.padButtons, random), Tuning.TimeForButtons(), false, true, Tuning.padSecondsPerMistake) { PassShare = Tuning.passShare };
        else
        {
            // lastLine holds the line before translation, because Pick compares it against the
            // untranslated list.
            lastLine = EscapeSentences.Pick(EscapeSentences.Load().sentences, lastLine, random);
            // Tidied after translating, so the time is worked out from the length of the line
            // actually shown.
            string line = TypingChallenge.Tidy(Texts.T(lastLine));
            Challenge = new TypingChallenge(line, Tuning.TimeForLine(line.Length), true, Tuning.ignoreCase, 0f) { PassShare = Tuning.passShare };
        }
        LastOutcome = EscapeOutcome.Running;

        if (input == null) input = GetComponent<InputReader>();
        if (input != null) input.SetHeld(true);
        Listen(true);

        // Showing is the most recently caught player. OnDisable clears it only if it is still this
        // one.
        Showing = this;
        Caught?.Invoke(this);
        return CatchResult.Held;
    }

    /// <summary>
    /// One typed character. The keyboard path normally reaches this through the text-input listener; this is also what the tests call.
    /// </summary>
    public void Submit(char c)
    {
        // Characters are only taken while playing. Online, Update keeps ticking the clock
        // regardless.
        if (!IsHeld || !GameManager.IsPlaying) return;
        Challenge.Type(c);
        if (!Challenge.IsRunning) Finish();
    }

    /// <summary>Several at once, each as <see cref="Submit(char)"/>.</summary>
    public void Submit(string text)
    {
        foreach (char c in text) Submit(c);
    }

    private void Update()
    {
        if (!IsHeld) return;
        // Paused offline: the hold waits. Online the game keeps running, and so does the hold.
        if (!GameManager.IsPlaying && !GameManager.Online) return;

        var pad = Gamepad.current;
        if (UsingGamepad && pad != null)
        {
            // A south, B east, X west, Y north. `wasPressedThisFrame` rather than polling, so holding a button down does not count for several prompts at once.
            if (pad.buttonSouth.wasPressedThisFrame) Submit('A');
            if (pad.buttonEast.wasPressedThisFrame) Submit('B');
            if (pad.buttonWest.wasPressedThisFrame) Submit('X');
            if (pad.buttonNorth.wasPressedThisFrame) Submit('Y');
            // One of these presses may have ended the hold. Finish has then already run, so no
            // tick follows.
            if (!IsHeld) return;
        }

        Challenge.Tick(Time.deltaTime);
        if (!Challenge.IsRunning) Finish();
    }

    /// <summary>What decides the outcome, once the <see cref="Challenge"/> has finished.</summary>
    private void Finish()
    {
        bool escaped = Challenge.Outcome == EscapeOutcome.Escaped;
        LastOutcome = Challenge.Outcome;
        // Unscaled, so the key block after the hold runs even when the time scale is 0.
        endedAt = Time.unscaledTime;
        // The keyboard is dropped before the callbacks, so no further characters reach Submit.
        Listen(false);
        if (input != null) input.SetHeld(false);

        // Grace is only given for breaking free. It is measured in scaled time, unlike endedAt.
        if (escaped) graceUntil = Time.time + Tuning.graceSeconds;

        // Got free: no hit. Ran out of time: hurt with the catcher's damage and cause, or, without a PlayerHealth, <see cref="GameManager.BeginDeath"/>.
        if (!escaped && health != null) health.Damage(damage, cause);
        else if (!escaped && GameManager.Instance != null) GameManager.Instance.BeginDeath(cause);

        // Cleared before the call, so a new hold begun from inside OnEscapeEnded keeps its own
        // catcher.
        var by = catcher;
        catcher = null;
        by?.OnEscapeEnded(this, escaped);

        Ended?.Invoke(this, escaped);
    }

    /// <summary>Called by the HUD once a verdict has been shown for long enough, or by a test.</summary>
    public void Release()
    {
        // Also after the challenge has ended, so the HUD can put its verdict away.
        if (Challenge == null) return;
        // Unlike ending the challenge, this is not a verdict to leave on screen: it
        // is being called because the hold itself is over, and the HUD should be
        // back to playing rather than showing a box after it has.
        Challenge = null;
        catcher = null;
        Listen(false);
        if (input != null) input.SetHeld(false);
    }

    private void OnDisable()
    {
        // A hold does not outlive this component: a scene change or removal ends it.
        Release();
        if (Showing == this) Showing = null;
    }

    // ----- listening to the keyboard ------------------------------------------------
    // Event-based rather than polling every key: <see cref="Keyboard.onTextInput"/> gives the character actually typed with the current layout and modifiers, which is what a "type this phrase" prompt means.

    private Keyboard listeningTo;

    private void Listen(bool on)
    {
        // Always unsubscribes first. Calling with true twice never adds OnText twice, and it
        // follows a change of Keyboard.current.
        if (listeningTo != null) listeningTo.onTextInput -= OnText;
        listeningTo = null;
        // With no keyboard, characters can only come through Submit.
        if (on && Keyboard.current != null)
        {
            listeningTo = Keyboard.current;
            listeningTo.onTextInput += OnText;
            // A <see cref="Gamepad"/> is read by polling in <see cref="Update"/>, because its buttons have no text to send.
        }
    }

    private void OnText(char c) => Submit(c);

    /// <summary>Whether the gamepad has reported events more recently than the keyboard and the mouse, at the moment the escape starts. A mouse counts with the keyboard.</summary>
    private static bool GamepadWasUsedLast()
    {
        var pad = Gamepad.current;
        if (pad == null) return false;

        // A device that is missing counts as time 0.
        double keyboardOrMouseAt = Math.Max(Keyboard.current != null ? Keyboard.current.lastUpdateTime : 0, Mouse.current != null ? Mouse.current.lastUpdateTime : 0);
        // A tie goes to the keyboard.
        return pad.lastUpdateTime > keyboardOrMouseAt;
    }
}

/// <summary>
/// <c>Assets/Resources/EscapeSentences.asset</c> holds the lines <see cref="CatchEscape"/> picks from for a caught player to type.
/// </summary>
[CreateAssetMenu(menuName = "HUSK/Escape Sentences", fileName = "EscapeSentences")]
public class EscapeSentences : ScriptableObject
{
    [Tooltip("One line per entry. A line is picked at random each time you are caught, never the same one twice in a row.")]
    [TextArea(1, 3)]
    public System.Collections.Generic.List<string> sentences = new System.Collections.Generic.List<string>(Defaults);

    private static EscapeSentences loaded;

    /// <summary>
    /// The starting lines of a new asset, and the lines used when none of the asset's are usable.
    /// </summary>
    public static readonly string[] Defaults =
    {
        "The kettle is still warm, but they left days ago.",
        "Someone set the table for one more than us.",
        "The corn is listening at the windows tonight.",
        "Grandmother's clock ticks backwards after dark.",
        "Do not answer when it calls you by your name.",
        "The scarecrow was facing the other way this morning.",
        "Every photograph in the hall has one more face.",
        "The telephone rings, but nobody is on the line.",
        "I counted the stairs twice and got different numbers.",
        "Keep the light lit and do not look behind you."
    };

    /// <summary>The line to type this time. <paramref name="previous"/> is what the last hold was from, so two in a row do not come up the same.</summary>
    public static string Pick(IList<string> lines, string previous, System.Random random)
    {
        // Lines that are blank once tidied are left out.
        var pool = new List<string>();
        if (lines != null)
            foreach (var s in lines)
                if (!string.IsNullOrWhiteSpace(TypingChallenge.Tidy(s))) pool.Add(s);

        if (pool.Count == 0) pool.AddRange(Defaults);
        // Remove takes out one matching entry. With a single usable line, or duplicates in the
        // list, the same line can come up again.
        if (pool.Count > 1 && previous != null) pool.Remove(previous);
        return pool[random.Next(pool.Count)];
    }

    public static EscapeSentences Load()
    {
        // Cached in a static that ResetStatics does not clear, so it persists between plays while
        // the domain stays loaded.
        if (loaded == null) loaded = Resources.Load<EscapeSentences>("EscapeSentences");
        // Without the asset the defaults above still apply.
        if (loaded == null) loaded = CreateInstance<EscapeSentences>();
        return loaded;
    }
}

/// <summary>
/// <c>Assets/Resources/EscapeTuning.asset</c>: the settings of the typing escape.
/// </summary>
[CreateAssetMenu(menuName = "HUSK/Escape Tuning", fileName = "EscapeTuning")]
public class EscapeTuning : ScriptableObject
{
    [Tooltip("Untick to go back to the old rule: a creature that catches you hits you at once, with no chance to type your way out.")]
    public bool typingEscape = true;

    [Header("Time to type a line (keyboard)")]
    [Tooltip("Seconds you get before counting the letters: time to read the line.")]
    [Min(0f)] public float baseSeconds = 3f;
    [Tooltip("Seconds added for every letter in the line. 0.3 is a calm 40 words a minute; lower is harder.")]
    [Min(0.05f)] public float secondsPerLetter = 0.3f;
    [Tooltip("Never less than this many seconds, however short the line.")]
    [Min(1f)] public float minSeconds = 8f;
    [Tooltip("Never more than this many seconds, however long the line.")]
    [Min(1f)] public float maxSeconds = 22f;
    [Tooltip("Tick so that capital letters do not matter (\"a\" counts for \"A\").")]
    public bool ignoreCase = true;
    /// <summary>
    /// Applies to both the typed line and the gamepad run, since both challenges are given it.
    /// </summary>
    [Tooltip("When the time runs out, you still break free if at least this share of the letters is typed right (owner, 2026-11-22: 50 percent). 1 = the whole line.")]
    [Range(0.1f, 1f)] public float passShare = 0.5f;

    [Header("Gamepad (a run of A / B / X / Y presses instead of typing)")]
    [Tooltip("How many buttons in the run.")]
    [Range(3, 16)] public int padButtons = 8;
    [Tooltip("Seconds allowed for each button.")]
    [Min(0.2f)] public float padSecondsPerButton = 0.9f;
    [Tooltip("Seconds lost for each wrong button.")]
    [Min(0f)] public float padSecondsPerMistake = 0.6f;

    [Header("After breaking free")]
    [Tooltip("For this many seconds after you break free, nothing can catch you again.")]
    [Min(0f)] public float graceSeconds = 6f;

    private static EscapeTuning loaded;

    /// <summary>Time for a line <paramref name="letters"/> long under these settings.</summary>
    public float TimeForLine(int letters) =>
        TypingChallenge.TimeFor(letters, baseSeconds, secondsPerLetter, minSeconds, maxSeconds);

    /// <summary>Time for the whole gamepad run, never less than one second.</summary>
    public float TimeForButtons() => Mathf.Max(1f, padButtons * padSecondsPerButton);

    public static EscapeTuning Load()
    {
        if (loaded == null) loaded = Resources.Load<EscapeTuning>("EscapeTuning");
        // Without one (a stray scene, a test) the defaults above still apply.
        if (loaded == null) loaded = CreateInstance<EscapeTuning>();
        return loaded;
    }
}
}

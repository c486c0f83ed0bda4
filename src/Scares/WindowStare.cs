using System;
using Husk.Audio;
using Husk.Figure;
using Husk.Player;
using UnityEngine;

namespace Husk.Scares
{
/// <summary>
/// The window scare: when the player stares at a window long enough, a still copy of the figure stands on the lawn in front of it for a while.
///
/// How it works:
///
/// * Every window pane has an invisible blocker on it. One raycast along the camera's sight finds whether a window is the nearest thing being looked at.
/// * After the stare has lasted long enough, and the cooldown, the quiet time and the chance allow it, a copy of the figure's body is stood outside the window, facing in, and removed again after a set time.
/// </summary>
public class WindowStare : MonoBehaviour
{
    // ----- setting up. One of these is made the first time a game starts. ------------------
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { instance = null; Shown = 0; }

    /// <summary>
    /// SubsystemRegistration runs before this, so instance is cleared first and a fresh object is
    /// made on every play. The null check keeps a second one from being made.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void MakeOne()
    {
        if (instance != null) return;
        var go = new GameObject("Window Stare (scare)");
        // Kept across scene loads, so the stare count and the window cooldown carry from one scene
        // to the next.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<WindowStare>();
    }

    static WindowStare instance;

    /// <summary>
    /// When set, the next finished stare shows a figure without the cooldown, quiet time and chance checks.
    /// </summary>
    public static bool ForceNext;

    /// <summary>How many of these have been shown, for tests.</summary>
    public static int Shown { get; private set; }

    /// <summary>The copy currently shown, if any.</summary>
    public static GameObject Copy => instance == null ? null : instance.copy;

    private readonly WindowStareRules rules = new WindowStareRules();
    private readonly System.Random random = new System.Random();

    private GameObject copy;
    private float copyGoneAt;
    private AudioClip stinger;

    /// <summary>The name of the invisible blocker on a window, so a window can be told apart from a floor or a wall.</summary>
    public const string BlockerName = "Window Blocker (invisible)";

    private ScareDirector director;
    private float nextDirectorLook;
    private PlayerController eyesOf;
    private Camera eyesSeen;

    private void Update()
    {
        // The copy goes once its time is up.
        if (copy != null && Time.time >= copyGoneAt)
        {
            // Destroy takes effect at the end of the frame. Clearing copy now lets the stare count
            // start again on this same frame.
            Destroy(copy);
            copy = null;
        }

        var player = LocalPlayer.Controller;
        if (director == null && Time.time >= nextDirectorLook)
        {
            // While no director is found, the scene search runs at most once a second, not every
            // frame.
            nextDirectorLook = Time.time + 1f;
            director = FindAnyObjectByType<ScareDirector>();
        }
        var tuning = director != null ? director.Tuning : null;

        // No player, no tuning, not playing, or a copy already shown: the stare count starts over.
        if (player == null || tuning == null || !Husk.Core.GameManager.IsPlaying || copy != null)
        {
            // Passing false resets both the stare time and the fired flag, so a stare that was cut
            // short counts from zero again.
            rules.Look(false, Time.deltaTime);
            return;
        }

        // The camera is found inside the player, and looked up again only when the player changes.
        if (player != eyesOf)
        {
            eyesOf = player;
            eyesSeen = player.GetComponentInChildren<Camera>();
        }
        var eyes = eyesSeen;
        var window = eyes != null ? WindowInView(eyes, tuning.windowStareReach) : null;
        // A pane centred at or above windowHighestY never counts as a stare.
        bool staring = window != null && window.bounds.center.y < tuning.windowHighestY;

        // windowAfterOtherScareSeconds since any scare, windowCooldownSeconds between windows, windowChance of it happening at all.
        // Nothing before quietStartSeconds of the run unless forced.
        float quietFor = director.RunSeconds < tuning.quietStartSeconds && !ForceNext ? 0f : director.SecondsSinceLastScare;
        // Look is true only on the one frame a stare crosses the threshold. Allowed, and its
        // random draw, run only on that frame, so a refused stare does not try again until the
        // player looks away.
        if (rules.Look(staring, Time.deltaTime, tuning.windowStareSeconds) && (ForceNext || rules.Allowed(Time.time, quietFor, tuning, random)))
        {
            // Cleared even when Show fails, so a force is used up by one finished stare.
            ForceNext = false;
            if (Show(window, eyes.transform.position, tuning))
            {
                // The cooldown and the director's note start only when a copy actually appeared.
                rules.Fired(Time.time);
                director.NoteOutsideScare();
            }
        }
    }

    // ----- the check --------------------------------------------------------------------------------------------------------------

    private static readonly RaycastHit[] hits = new RaycastHit[8];

    /// <summary>
    /// Which window the camera is looking at, if any. Anything else in the way (a wall, a door, a figure) wins, because that is what is actually being looked at.
    /// </summary>
    private static Collider WindowInView(Camera eyes, float reach)
    {
        // The hits are not sorted by distance, so the loop below picks the nearest. Beyond 8 hits
        // the rest are dropped. Triggers are ignored, so the blocker must be a solid collider.
        int n = Physics.RaycastNonAlloc(eyes.transform.position, eyes.transform.forward, hits, reach, ~0, QueryTriggerInteraction.Ignore);
        Collider window = null;
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            // Skips colliders on the player, since the camera sits inside them.
            if (hits[i].collider.GetComponentInParent<PlayerController>() != null) continue;   // the player's own colliders never count
            // When two hits are the same distance, the first one found is kept.
            if (hits[i].distance >= best) continue;
            best = hits[i].distance;
            window = hits[i].collider;
        }
        // Only the nearest hit counts, and only if its name matches BlockerName exactly.
        return window != null && window.name == BlockerName ? window : null;
    }

    // ----- putting one outside ----------------------------------------------------------------------------------------------------

    private bool Show(Collider window, Vector3 eye, ScareTuning tuning)
    {
        // The copy is of the figure's "Body" only, so no second figure with its behaviour is made.
        var figure = FindAnyObjectByType<FigureDirector>(FindObjectsInactive.Include);
        var mesh = figure != null ? figure.transform.Find("Body") : null;
        if (mesh == null) return false;

        var c = window.bounds.center;
        // Flattened to the horizontal, from the eye through the pane. The copy then stands on the
        // far side from the player.
        var facing = c - eye;
        facing.y = 0f;
        if (facing.sqrMagnitude < 0.0001f) return false;   // looking straight up or down at it; no direction to stand in
        facing.Normalize();

        // Out on the lawn, beyond the pane, with the ground found downward so a figure on a slope or a ledge does not float.
        var stand = c + facing * tuning.windowStandOff;
        // The ray starts 2 above the stand point and is 8 long, so ground is found from 2 above to
        // 6 below it.
        if (Physics.Raycast(stand + Vector3.up * 2f, Vector3.down, out var down, 8f, ~0, QueryTriggerInteraction.Ignore))
            stand.y = down.point.y;
        else
            stand.y = c.y - 1.4f;   // nothing underneath: about where the ground below a window would be

        // Turned by -facing so it looks back toward where the player stood.
        copy = Instantiate(mesh.gameObject, stand, Quaternion.LookRotation(-facing, Vector3.up));
        copy.name = "Face at the window";

        // Every renderer switched on and every collider removed, so the copy is seen and blocks nothing.
        foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = true;
            // Child objects of the source may be inactive, so each renderer's object is switched
            // on as well.
            r.gameObject.SetActive(true);
        }
        foreach (var col in copy.GetComponentsInChildren<Collider>(true)) Destroy(col);

        copy.SetActive(true);   // the source may be switched off in its scene
        var anim = copy.GetComponentInChildren<Animator>();
        if (anim != null)
        {
            anim.enabled = true;
            anim.SetFloat("Speed", 0f);
            anim.SetInteger("Pose", 0);
        }

        // For example, windowShowSeconds 5 shown at time 100 is removed on the first frame at or
        // after 105.
        copyGoneAt = Time.time + tuning.windowShowSeconds;
        Shown++;

        // Built once and kept for every later window.
        if (stinger == null) stinger = ProceduralAudio.Stinger("WindowStinger", 977);
        OneShotAudio.Play(stinger, c, 0.9f, 1f, 12f, 0f, 1f, SoundKind.Effects);
        return true;
    }
}
}

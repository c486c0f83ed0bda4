using System;

namespace Husk.Scares
{
/// <summary>
/// The decisions behind WindowStare, without Unity in them, so that the test file can drive them.
///
/// Two clocks are used and they are not the same thing: <c>secondsSinceAnyScare</c> is how long it has been since any scare at all, and the window's own cooldown is between windows.
/// </summary>
public class WindowStareRules
{
    private float lookedFor;
    private bool firedThisLook;
    /// <summary>
    /// Starting at negative infinity makes now minus lastShownAt infinite, so the first window
    /// always passes the cooldown.
    /// </summary>
    private float lastShownAt = float.NegativeInfinity;

    /// <summary>
    /// Call every frame. Returns true the one frame the player has now stared long enough.
    /// Looking away at all restarts the count, so a <em>glance</em> never does it.
    /// </summary>
    public bool Look(bool looking, float dt, float seconds = 1f)
    {
        if (!looking) { lookedFor = 0f; firedThisLook = false; return false; }

        // Fires only on the frame that crosses the threshold. With seconds 1 and frames of 0.4:
        // 0.8 then 1.2 returns true once, and later frames stay false.
        float before = lookedFor;
        lookedFor += dt;
        // The time keeps growing after firing, but the flag keeps it to one true per stare.
        if (firedThisLook) return false;

        // The caller supplies the threshold.
        if (before < seconds && lookedFor >= seconds)
        {
            firedThisLook = true;
            return true;
        }
        return false;
    }

    /// <param name="secondsSinceAnyScare">How long it has been since any scare at all.</param>
    public bool Allowed(float now, float secondsSinceAnyScare, ScareTuning tuning, Random random)
    {
        if (now - lastShownAt < tuning.windowCooldownSeconds) return false;
        if (secondsSinceAnyScare < tuning.windowAfterOtherScareSeconds) return false;
        // A windowChance of 0 never passes. A chance of 1 or more always passes, because
        // NextDouble is below 1.
        return random.NextDouble() < tuning.windowChance;
    }

    /// <param name="now"><c>Time.time</c>, or a fake clock in a test.</param>
    public void Fired(float now) => lastShownAt = now;
}
}

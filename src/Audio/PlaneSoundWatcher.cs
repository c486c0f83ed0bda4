using UnityEngine;
using Husk.Core;
using Husk.Items;
using Husk.Net;
using Husk.World;

namespace Husk.Audio
{
    /// <summary>
    /// Watches the Cessna's repair while it happens, so that what the whole
    /// pilot team does to it is heard where it is: a small, metallic
    /// clicking among the green parts. The start and the take-off are heard
    /// where the plane is, out loud, from each client's own game state: the
    /// plane's state and the players' own statuses in the run already reach
    /// everyone (PlaneRules, NetPlayer).
    ///
    /// It watches the plane a run holds (GameManager.Plane), so a run that
    /// began without the plane (a standalone test world) has no plane, and
    /// this does nothing there.
    /// </summary>
    public class PlaneSoundWatcher : MonoBehaviour
    {
        public static PlaneSoundWatcher Instance { get; private set; }

        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad, so the instance is cleared and then
        /// made afresh each play session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Instance = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void MakeWhenTheGameStarts() => Ensure();

        public static PlaneSoundWatcher Ensure()
        {
            // A destroyed watcher compares equal to null, so it is made again.
            if (Instance != null) return Instance;
            var watcher = new GameObject("Plane Sound Watcher");
            DontDestroyOnLoad(watcher);
            Instance = watcher.AddComponent<PlaneSoundWatcher>();
            return Instance;
        }

        /// <summary>Forgets the plane seen, so the next one is taken as it is.</summary>
        public void ForgetThePlane()
        {
            seen = null;
        }

        void Update()
        {
            var game = GameManager.Instance;
            var plane = game != null ? game.Plane : null;
            // No run and no plane is a plane not seen, whatever the cues
            // last read.
            if (plane == null)
            {
                // Stops the repair loop if the plane vanished mid-repair.
                if (holding) { holding = false; PlaneSounds.RepairHeld(false, Vector3.zero); }
                seen = null;
                return;
            }
            // A new plane is only recorded this frame; nothing plays for its earlier state.
            if (plane != seen) { TakeAsItIs(game, plane); return; }
            // Nobody to hear it: nothing to play.
            if (!SomeoneCanHear()) return;
            // Only where the plane is seen.
            var at = WherePlaneIs();
            // The teammates' own work on it, heard the way the owner's is.
            var parts = plane.PartsFitted;
            var seats = plane.SeatsFound;
            // The counts are left alone while nobody can hear, so work done then is heard as one
            // click once someone can. Several parts in one frame also make one click.
            if ((parts > this.parts || seats > this.seats) && at != null) PlaneSounds.PartFitted(at.Value);
            this.parts = parts;
            this.seats = seats;
            // The click of the repair, heard wherever the plane is.
            var hand = !plane.IsRepaired && plane.Repairer != ulong.MaxValue;
            // A Repairer of ulong.MaxValue means no one holds the repair. Stopping is sent even
            // with no place to play at.
            if (hand != holding)
            {
                holding = hand;
                if (at != null || !holding) PlaneSounds.RepairHeld(holding, at ?? Vector3.zero);
            }
            if (plane.IsRepaired && !repaired)
            {
                repaired = true;
                // The engine start is scheduled only when the plane's place is known,
                // EngineStartsAfter seconds after delivery.
                if (at != null) { PlaneSounds.RepairFinished(at.Value); engineAt = Time.time + EngineStartsAfter; }
            }
            if (engineAt >= 0f && Time.time >= engineAt)
            {
                engineAt = -1f;
                if (at != null && !tookOff) PlaneSounds.EngineStart(at.Value, false);
            }
            if (!tookOff && TakeOffHasHappened(game, plane))
            {
                tookOff = true;
                // A take-off cancels an engine start still pending.
                engineAt = -1f;
                if (holding) { holding = false; PlaneSounds.RepairHeld(false, at ?? Vector3.zero); }
                if (at != null) PlaneSounds.FlyOut(at.Value, game.IsEscaping);
            }
        }

        /// <summary>Takes a plane as it is now, without its history: its
        /// parts already fitted when it arrives (or a seat already found)
        /// is done work, not new work to be heard.</summary>
        void TakeAsItIs(GameManager game, PlaneRules plane)
        {
            // The old plane's repair loop is stopped before the new plane is taken.
            if (holding) PlaneSounds.RepairHeld(false, Vector3.zero);
            seen = plane;
            parts = plane.PartsFitted;
            seats = plane.SeatsFound;
            repaired = plane.IsRepaired;
            holding = !repaired && plane.Repairer != ulong.MaxValue;
            // A plane first seen during the escape has already left, so no fly-out plays for it.
            tookOff = game.IsEscaping;
            engineAt = -1f;
            if (!holding) return;
            var at = WherePlaneIs();
            // When the loop can't play now, holding stays false, so a later Update that can hear
            // and place it starts the loop.
            if (at != null && SomeoneCanHear()) PlaneSounds.RepairHeld(true, at.Value);
            else holding = false;
        }

        /// <summary>The take-off has happened when the run is escaping, or,
        /// online with a flyable plane and players aboard, when any player's
        /// status in the run says Escaped.</summary>
        bool TakeOffHasHappened(GameManager game, PlaneRules plane)
        {
            if (game.IsEscaping) return true;
            if (!GameManager.Online || !plane.CanFly || plane.Aboard.Count == 0
                || Time.unscaledTime < nextPlayersLookAt) return false;
            // The player scan runs at most four times a second.
            nextPlayersLookAt = Time.unscaledTime + 0.25f;
            foreach (var nb in FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
                if (nb.State == RunPlayerState.Escaped) return true;
            return false;
        }

        Vector3? WherePlaneIs()
        {
            // Searched for at most once a second while missing; a destroyed station reads as null
            // and is searched for again.
            if (station == null && Time.unscaledTime >= nextStationLookAt)
            {
                nextStationLookAt = Time.unscaledTime + 1f;
                station = FindAnyObjectByType<CessnaStation>();
            }
            return station != null ? station.transform.position : (Vector3?)null;
        }

        /// <summary>A camera with its ears up, cached for a second.</summary>
        bool SomeoneCanHear()
        {
            // A listener that appears or goes away is noticed up to a second late.
            if (Time.unscaledTime >= nextListenerLookAt)
            {
                nextListenerLookAt = Time.unscaledTime + 1f;
                hasListener = Ears.Active() != null;
            }
            return hasListener;
        }

        PlaneRules seen;
        int parts, seats;
        bool repaired, holding, tookOff;
        CessnaStation station;
        float nextStationLookAt, nextPlayersLookAt, nextListenerLookAt;
        bool hasListener;
        /// <summary>
        /// Below zero means no engine start is pending.
        /// </summary>
        float engineAt = -1f;
        public const float EngineStartsAfter = 1.2f;
    }
}

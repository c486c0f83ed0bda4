using System;

namespace Husk.World
{
    /// <summary>
    /// What the guards do as you get closer (0.29.26).
    ///
    /// Once a car is allowed through (0.29.25), the corn checks that it comes
    /// back — and until now that was silent: someone went up the farm road and
    /// the only record was a number going up. Now the guards SAY IT. In English,
    /// quietly, getting angrier each time the player comes back.
    ///
    /// This is pure: per-frame calls take the clock and the distance, and it
    /// returns what it said. Nothing here knows where the sound goes.
    /// </summary>
    public class CheckpointWarnings
    {
        public CheckpointWarnings(CheckpointTuning tuning, Random random)
        {
            t = tuning;
            // With no Random given, an unseeded one is made, so lines and gaps differ between
            // runs; pass a seeded one for repeatable results.
            this.random = random ?? new Random();
        }

        /// <summary>How many times the player has come within shouting range —
        /// each return after the first makes the guards ANGRIER.</summary>
        public int Visits { get; private set; }
        public struct Shout
        {
            public SoldierLine line;
            /// <summary>0.34.8: HOW LOUDLY (0 whisper to 1 full voice), following
            /// the same anger the words use.</summary>
            public float heat;
        }

        private readonly CheckpointTuning t;
        private readonly Random random;

        private bool inside;
        private float nextShoutAt;
        private float shotDueAt = -1f;
        private bool shotGivenThisVisit;
        private SoldierLine lastLine;

        /// <summary>One per frame. Returns what the guards shouted now, or nothing.</summary>
        public Shout Tick(float now, float distance)
        {
            bool near = distance <= t.shoutWithin;

            // Entering counts a visit only on crossing shoutWithin from outside. Being inside is
            // forgotten only beyond forgetBeyond, so hovering at the edge between the two
            // distances does not add visits.
            if (near && !inside)
            {
                inside = true;
                Visits++;
                nextShoutAt = now + t.firstShoutDelay;
                shotDueAt = -1f;
                // Each new visit may earn its own warning shot.
                shotGivenThisVisit = false;
            }
            else if (!near && distance > t.forgetBeyond)
            {
                inside = false;
                shotDueAt = -1f;
            }

            // The due shot is checked before the range test below. A car already beyond
            // forgetBeyond has had the shot cancelled above.
            if (shotDueAt >= 0f && now >= shotDueAt)
            {
                shotDueAt = -1f;
                // Not shot: already away. The one last warning stands as the
                // warning it was.
                if (distance <= t.lastWarningWithin)
                {
                    // 0.34.8: the line in the words; the SOUND is the sharp crack.
                    return new Shout { line = SoldierLine.WarningShot, heat = 1f };
                }
            }

            // The default Shout is returned when out of range or before the next line is due.
            if (!near || now < nextShoutAt) return default;

            int level = Level(distance);
            SoldierLine line = Pick(level);
            // The next line is due a random time between x and y seconds on; for example, with (3,
            // 6) it is 3 to 6 s later.
            nextShoutAt = now + t.secondsBetweenShouts.x
                + (float)random.NextDouble() * (t.secondsBetweenShouts.y - t.secondsBetweenShouts.x);

            // The shot is armed by the first last warning of a visit only. Later last warnings in
            // the same visit do not push it back.
            if (line == SoldierLine.LastWarning && !shotGivenThisVisit)
            {
                shotGivenThisVisit = true;
                shotDueAt = now + t.shotAfterLastWarningSeconds;
            }

            // Heat is level / 3: 0, 0.33, 0.67 or 1.
            lastLine = line;
            // 0.34.8: the same anger that picks the words here sets the heat of the voice.
            return new Shout { line = line, heat = level / 3f };
        }

        /// <summary>Seconds until the shot, or negative if there is none due.</summary>
        public float SecondsUntilShot(float now) => shotDueAt < 0f ? -1f : shotDueAt - now;

        /// <summary>0 to 3 by how close the player is, raised by the anger
        /// gained from earlier visits, never above 3.</summary>
        public int Level(float distance)
        {
            int ring = distance <= t.lastWarningWithin ? 3
                : distance <= t.angryWithin ? 2
                : distance <= t.closerWithin ? 1 : 0;
            // The first visit adds no anger. With angrierPerVisit 1 and mostExtraAnger 2, a third
            // visit adds 2, so ring 1 already reads as 3.
            int anger = Math.Min((Math.Max(0, Visits - 1)) * t.angrierPerVisit, t.mostExtraAnger);
            return Math.Min(3, ring + anger);
        }

        private SoldierLine Pick(int level)
        {
            // Each level has a few lines to choose from so four visits in a row
            // are not the same sentence back to him.
            var pool = level switch
            {
                0 => new[] { SoldierLine.Halt, SoldierLine.RoadClosed },
                1 => new[] { SoldierLine.TurnBack, SoldierLine.BackUp, SoldierLine.GetInside },
                2 => new[] { SoldierLine.TurnBackAngry, SoldierLine.GoHome, SoldierLine.TurnBack },
                _ => new[] { SoldierLine.LastWarning },
            };
            var line = pool[random.Next(pool.Length)];
            // This steps past the previous line so it is not said twice running. The single-line
            // pool at level 3 always repeats.
            if (line == lastLine && pool.Length > 1)
                line = pool[(Array.IndexOf(pool, line) + 1) % pool.Length];
            return line;
        }

        /// <summary>
        /// 0.34.8 — HEAT -> A TAKE. Heat from 0 to 1 picks one of the takes,
        /// rounded to the nearest; a single take takes whatever it is.
        /// </summary>
        public static int TakeIndex(int takes, float heat)
        {
            if (takes <= 1) return 0;
            var h = Math.Max(0f, Math.Min(1f, heat));
            // With 4 takes, heat 0.5 gives (int)2.0 = 2, and heat 1 gives (int)3.5 = take 3.
            return Math.Min(takes - 1, (int)(h * (takes - 1) + 0.5f));
        }
    }
}

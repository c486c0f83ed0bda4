using System.Collections.Generic;
using UnityEngine;

namespace Husk.Figure
{
    /// <summary>
    /// Who the figure is after out of the players in the house (0.29.0).
    /// Housemates do not have to stay all together any more, so while more than
    /// one of the crew is awake it goes after the one who is most on their own:
    /// they are the one whose light draws it. Whom it picked sticks for a few
    /// seconds so it does not flicker between two.
    /// </summary>
    public class FigureTargetPicker
    {
        /// <summary>Height difference from which two positions count as being on different floors.</summary>
        public const float FloorGap = 1.2f;

        public ulong? Target { get; private set; }
        public struct Candidate
        {
            public ulong id;
            public Vector3 position;
        }

        readonly float holdSeconds;
        float heldFor;

        public FigureTargetPicker(float holdSeconds)
        {
            this.holdSeconds = holdSeconds;
        }

        /// <summary>
        /// Name a player to go after. Overrules the hold and the most-alone pick
        /// both; the next Pick carries it.
        /// </summary>
        public void Prefer(ulong id)
        {
            Target = id;
            heldFor = 0f;
        }

        /// <summary>
        /// Returns who to hunt this frame among the candidates, updating the
        /// chosen target. Null when there is no player to hunt.
        /// </summary>
        public ulong? Pick(IReadOnlyList<Candidate> players, float dt)
        {
            // Time is added before the hold check, so the hold covers holdSeconds of summed frame
            // time since the last reset.
            heldFor += dt;

            // The hold only applies while the target is still among this frame's candidates. A
            // target who has left is replaced at once.
            bool current = false;
            if (Target.HasValue)
                foreach (var player in players)
                    if (player.id == Target.Value) current = true;

            if (current && heldFor < holdSeconds) return Target;

            // Most alone: the one whose nearest fellow player is farthest away.
            // With one player left there is no choice to make.
            ulong? chosen = null;
            float chosenLoneliness = -1f;
            foreach (var p in players)
            {
                float loneliness = Loneliness(p, players);
                // Stay on the current one unless another is clearly more alone.
                bool better = loneliness > chosenLoneliness + 0.5f
                              || (Mathf.Abs(loneliness - chosenLoneliness) <= 0.5f
                                  && Target.HasValue && p.id == Target.Value);
                // A 0.5 m margin keeps the choice from flickering. Example: a current target 10 m
                // from their nearest mate keeps the pick against another player at 10.4 m,
                // whatever the list order; a player at 10.6 m takes over. Between two players who
                // are not the target and are within 0.5 m of each other, the earlier one in the
                // list stays.
                if (!chosen.HasValue || better)
                {
                    chosen = p.id;
                    chosenLoneliness = loneliness;
                }
            }

            // A new target restarts the hold. Picking the same one again after the hold ran out
            // also restarts it, so the choice is weighed afresh every holdSeconds. An empty list
            // sets Target to null.
            if (chosen != Target) heldFor = 0f;
            else if (heldFor >= holdSeconds) heldFor = 0f;
            Target = chosen;
            return Target;
        }

        /// <summary>
        /// Is this player close enough to the figure that one blow would reach
        /// them? Only on the same floor: a player just below or above is out of
        /// touch however near they are.
        /// </summary>
        public static bool InTouch(Vector3 figure, Vector3 player, float reach)
        {
            // The height gap must be strictly under FloorGap. Reach is measured in 3D, so height
            // still counts against it on the same floor.
            return Mathf.Abs(figure.y - player.y) < FloorGap
                   && Vector3.Distance(figure, player) <= reach;
        }

        /// <summary>
        /// Who the figure is closest to, keeping the current player while they
        /// are no more than keepWithin farther than the nearest (no flicker when
        /// two are equally close: stalking watches the nearest, 0.31.3). Null
        /// when nobody is in the house. A player on another floor counts as
        /// six metres farther away.
        /// </summary>
        public static ulong? Nearest(IReadOnlyList<Candidate> players, Vector3 figure,
                                     ulong? current = null, float keepWithin = 2f)
        {
            ulong? best = null;
            float bestDistance = float.MaxValue;
            float currentDistance = float.MaxValue;
            foreach (var p in players)
            {
                // A player on another floor gets 6 m added. Example: 3 m across and 3 m up is
                // about 4.24 m, plus 6 gives 10.24.
                float d = Vector3.Distance(figure, p.position)
                          + (Mathf.Abs(figure.y - p.position.y) >= FloorGap ? 6f : 0f);
                if (current.HasValue && p.id == current.Value) currentDistance = d;
                if (d < bestDistance) { bestDistance = d; best = p.id; }
            }
            // currentDistance stays at MaxValue when current is not in the list, so a player who
            // has gone is never kept. Example with keepWithin 2: a current player at 5 m holds
            // against a nearest at 3.5 m, but loses to one at 2.9 m.
            if (current.HasValue && currentDistance < float.MaxValue
                && currentDistance <= bestDistance + keepWithin) return current;
            return best;
        }

        /// <summary>
        /// The nearest player the figure can give a struggle to: close enough to
        /// catch (InTouch), and not the player this struggle is already on (it
        /// goes after a different one) (0.29.4). Null if no one in touch but the
        /// one just lost.
        /// </summary>
        public static ulong? NearestInTouch(IReadOnlyList<Candidate> players, ulong? after,
                                            Vector3 figure, float reach)
        {
            ulong? best = null;
            float bestDistance = float.MaxValue;
            foreach (var p in players)
            {
                // The player the struggle is already on is never returned, however close they are.
                if (after.HasValue && p.id == after.Value) continue;
                if (!InTouch(figure, p.position, reach)) continue;
                // Plain distance is enough here: InTouch has already ruled out other floors.
                float d = Vector3.Distance(figure, p.position);
                if (d < bestDistance) { bestDistance = d; best = p.id; }
            }
            return best;
        }

        static float Loneliness(Candidate who, IReadOnlyList<Candidate> players)
        {
            // With no other player this stays at 1000, so a lone player always counts as most
            // alone. This is straight 3D distance, with no floor penalty.
            float nearest = 1000f;
            foreach (var other in players)
            {
                if (other.id == who.id) continue;
                nearest = Mathf.Min(nearest, Vector3.Distance(who.position, other.position));
            }
            return nearest;
        }
    }
}

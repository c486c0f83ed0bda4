using System;
using System.Collections.Generic;

namespace Husk.Growth
{
    /// <summary>
    /// The growth itself: it spreads through a graph of cells, each new cell next to a
    /// grown one, first as a sprout that warns and then as grown stalks. It never grows
    /// onto a cell where a player stands, nor onto one that would cut a player off from
    /// a target that player can still reach.
    ///
    /// This class knows nothing about Unity. The director turns its events into physics
    /// walls and the renderer turns them into stalks.
    /// </summary>
    public class GrowthSim
    {
        const float BurnCooling = 0.3f;
        const int MaxCatchUpSpreads = 8;

        readonly GrowthTuning tuning;
        readonly Random random;
        readonly int count;
        readonly int[] floorOfCell;
        readonly List<int>[] neighbours;
        readonly List<int>[] linkToNeighbour; // which link each neighbour edge is
        readonly bool[] linkBlocked;          // links the walk cannot pass
        readonly CellState[] state;
        readonly float[] age;
        readonly float[] heat;
        readonly float[] recedeFor;
        readonly float[] lastBurned;
        float realClock;
        float spreadClock;
        readonly int[] steps;
        readonly Queue<int> queue = new Queue<int>();
        readonly List<int> candidates = new List<int>();
        readonly int[] one = new int[1];

        public event Action<int> Sprouted, Grown, Burned, Withdrawn;

        public int CellCount { get { return count; } }
        public int GrownCount { get; private set; }

        public GrowthSim(int cellCount, IReadOnlyList<(int a, int b)> links, int[] floorOfCell,
                         GrowthTuning tuning, Random random)
        {
            this.count = cellCount;
            this.floorOfCell = floorOfCell;
            this.tuning = tuning;
            this.random = random;
            state = new CellState[count];
            age = new float[count];
            heat = new float[count];
            recedeFor = new float[count];
            lastBurned = new float[count];
            steps = new int[count];
            neighbours = new List<int>[count];
            linkToNeighbour = new List<int>[count];
            for (int i = 0; i < count; i++)
            {
                neighbours[i] = new List<int>(4);
                linkToNeighbour[i] = new List<int>(4);
            }
            linkBlocked = new bool[links.Count];
            for (int l = 0; l < links.Count; l++)
            {
                (int a, int b) = links[l];
                // neighbours[c][i] and linkToNeighbour[c][i] are added together and stay paired.
                // CanWalk and MeasureSteps rely on the same index naming the link.
                neighbours[a].Add(b); linkToNeighbour[a].Add(l);
                neighbours[b].Add(a); linkToNeighbour[b].Add(l);
            }
        }

        IReadOnlyList<int> One(int cell)
        {
            // One shared slot, overwritten on every call, so a list from One is good only until
            // the next call.
            one[0] = cell;
            return one;
        }

        static bool Contains(IReadOnlyList<int> list, int cell)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i] == cell) return true;
            return false;
        }

        static bool AnyKnown(IReadOnlyList<int> list)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i] >= 0) return true;
            return false;
        }

        public CellState State(int cell) { return state[cell]; }
        public float Age(int cell) { return age[cell]; }

        /// <summary>A blocked link is a wall the walk cannot cross until it opens again.</summary>
        public void SetLinkBlocked(int link, bool blocked) { linkBlocked[link] = blocked; }

        /// <summary>A cell already grown when the game begins.</summary>
        public void Plant(int cell)
        {
            if (state[cell] == CellState.Grown) return;
            state[cell] = CellState.Grown;
            // Age is set far ahead so the cell counts as long grown. Unlike SetState, this raises
            // no event.
            age[cell] = 999f;
            GrownCount++;
        }

        public void Step(float dt, int playerCell, int itemsFound, IReadOnlyCollection<int> targets)
            => Step(dt, One(playerCell), itemsFound, targets);

        /// <summary>
        /// Everything with the clock in it. <paramref name="playerCells"/> is the cell
        /// where each player stands now; growth keeps the way to the targets open for all
        /// of them.
        /// </summary>
        public void Step(float dt, IReadOnlyList<int> playerCells, int itemsFound, IReadOnlyCollection<int> targets)
        {
            // realClock advances even while paused, and burn cooling measures from it.
            realClock += dt;
            float realDt = dt; // heat cools in real time, not test time
            dt *= tuning.testSpeedMultiplier;
            if (dt <= 0f) return; // paused

            for (int c = 0; c < count; c++)
            {
                if (state[c] == CellState.Empty) continue;

                age[c] += dt;

                // Heat starts cooling only 0.3 s of real time after the last Burn call, then drops
                // by 1 per real second.
                if (heat[c] > 0f && realClock - lastBurned[c] > BurnCooling)
                    heat[c] = Math.Max(0f, heat[c] - realDt);

                if (state[c] == CellState.Sprouting && age[c] >= tuning.warningSeconds)
                    FinishSprout(c, playerCells, targets);
                else if (state[c] == CellState.Receded && age[c] >= recedeFor[c])
                    Regrow(c, playerCells, targets);
            }

            // A long frame may owe several spreads; catch up, but only a few per tick.
            spreadClock += dt;
            float interval = tuning.SpreadInterval(itemsFound);
            // budget++ < 8 lets exactly eight spreads run per Step. For example, with a 2 s
            // interval after a 30 s hitch, eight spreads use 16 s and the 14 s left is cut to 2 s,
            // so the next Step spreads again.
            int budget = 0;
            while (spreadClock >= interval && budget++ < MaxCatchUpSpreads)
            {
                spreadClock -= interval;
                SpreadOnce(playerCells, itemsFound, targets);
            }
            if (spreadClock > interval) spreadClock = interval; // hitch: don't spread twice over
        }

        void FinishSprout(int cell, IReadOnlyList<int> playerCells, IReadOnlyCollection<int> targets)
        {
            // While someone stands on it the sprout keeps waiting, and it is tried again on every
            // Step.
            if (Contains(playerCells, cell)) return; // never grows under anyone's feet

            // Judge the cell as if it were empty: if growing it would strand anyone, the
            // sprout is withdrawn and the cell stays empty.
            state[cell] = CellState.Empty;
            if (WouldStrand(cell, playerCells, targets, sproutsBlock: false))
            {
                // A withdrawn cell stays empty and stops ageing until it sprouts again.
                age[cell] = 0f;
                Withdrawn?.Invoke(cell);
            }
            else
            {
                state[cell] = CellState.Grown;
                age[cell] = 0f;
                GrownCount++;
                Grown?.Invoke(cell);
            }
        }

        // ---------------------------------------------------------------- fire

        /// <summary>
        /// The player is holding fire to this cell. Only a grown cell burns; once it has
        /// taken burnSeconds of heat it recedes for a random while. Heat left alone cools
        /// again. Returns true on the frame the cell burns.
        /// </summary>
        public bool Burn(int cell, float dt)
        {
            // A zero or negative dt adds no heat.
            if (state[cell] != CellState.Grown || dt <= 0f) return false;

            heat[cell] += dt;
            lastBurned[cell] = realClock;
            if (heat[cell] < tuning.burnSeconds) return false;

            state[cell] = CellState.Receded;
            age[cell] = 0f;
            heat[cell] = 0f;
            // Uniform between min and max; if max < min the span is 0 and the time is exactly min.
            // For example, 20 and 40 give 20 to 40 s.
            recedeFor[cell] = tuning.recedeMinSeconds
                            + (float)random.NextDouble()
                            * Math.Max(0f, tuning.recedeMaxSeconds - tuning.recedeMinSeconds);
            GrownCount--;
            Burned?.Invoke(cell);
            return true;
        }

        /// <summary>
        /// A burned cell tries to sprout again when its time is up. If the rules don't
        /// allow it, it stays burned and tries again a second later.
        /// </summary>
        void Regrow(int cell, IReadOnlyList<int> playerCells, IReadOnlyCollection<int> targets)
        {
            // TrySprout accepts only an empty cell, so the state is cleared first and restored on
            // refusal.
            state[cell] = CellState.Empty;
            if (!TrySprout(cell, playerCells, targets))
            {
                state[cell] = CellState.Receded;
                // The next attempt comes one second of sim time later, which testSpeedMultiplier
                // scales.
                age[cell] = recedeFor[cell] - 1f; // retry soon
            }
        }

        /// <summary>Age every cell that is not empty, without spreading.</summary>
        public void Advance(float dt)
        {
            // Only ages change here: no sprout finishes, no burned cell regrows and no heat cools.
            for (int c = 0; c < count; c++)
            {
                if (state[c] == CellState.Empty) continue;
                age[c] += dt;
            }
        }

        public bool SpreadOnce(int playerCell, int itemsFound, IReadOnlyCollection<int> targets)
            => SpreadOnce(One(playerCell), itemsFound, targets);

        public bool SpreadOnce(IReadOnlyList<int> playerCells, int itemsFound, IReadOnlyCollection<int> targets)
        {
            int highest = tuning.HighestFloor(itemsFound);

            candidates.Clear();
            for (int c = 0; c < count; c++)
            {
                if (state[c] != CellState.Empty) continue;
                if (floorOfCell[c] > highest) continue;
                // Adjacency here counts every link, blocked or not.
                foreach (int n in neighbours[c])
                {
                    if (state[n] == CellState.Grown) { candidates.Add(c); break; }
                }
            }
            if (candidates.Count == 0) return false;

            Shuffle(candidates);

            // Sometimes, once enough items are found, the growth reaches for the players:
            // the candidates nearest to them are tried first.
            if (AnyKnown(playerCells) && itemsFound >= tuning.itemsBeforeItReaches
                && random.NextDouble() < tuning.reachChance)
            {
                // Distance through everything, so cells near the players come first even behind
                // growth. Cells with no path at all come last.
                MeasureSteps(playerCells, ignoreGrowth: true);
                // The sort must come before NoCellCanPass, because CanWalk overwrites steps.
                candidates.Sort((x, y) => StepsOrFar(x).CompareTo(StepsOrFar(y)));
            }

            // Ask once whether any sprout could be allowed before trying each candidate.
            if (NoCellCanPass(playerCells, targets)) return false;

            foreach (int c in candidates)
                if (TrySprout(c, playerCells, targets)) return true;

            return false;
        }

        /// <summary>
        /// Plant a seed on an empty cell rather than next to the growth. Cells at least
        /// seedMinSteps from every player are tried in random order, and the cell furthest
        /// from them is tried last. Cells the players cannot reach are skipped.
        /// </summary>
        public bool PlantSeed(int playerCell, int itemsFound, IReadOnlyCollection<int> targets)
            => PlantSeed(One(playerCell), itemsFound, targets);

        public bool PlantSeed(IReadOnlyList<int> playerCells, int itemsFound, IReadOnlyCollection<int> targets)
        {
            int highest = tuning.HighestFloor(itemsFound);
            bool measured = AnyKnown(playerCells);
            // steps now counts links from the nearest player, through empty cells and open links
            // only.
            if (measured) MeasureSteps(playerCells, ignoreGrowth: false);

            candidates.Clear();
            int furthest = -1;
            for (int c = 0; c < count; c++)
            {
                if (state[c] != CellState.Empty) continue;
                if (floorOfCell[c] > highest) continue;
                if (measured && steps[c] < 0) continue; // unreachable past a grown cell or blocked link
                // When unmeasured (no player on a known cell), every empty cell on an allowed
                // floor is a candidate.
                if (!measured || steps[c] >= tuning.seedMinSteps) candidates.Add(c);
                if (furthest < 0 || steps[c] > steps[furthest]) furthest = c;
            }
            Shuffle(candidates);
            // Appended after the shuffle so it is tried last; it may also appear earlier in the
            // list.
            if (furthest >= 0) candidates.Add(furthest);

            // Checked only after the loop above, since CanWalk overwrites steps.
            if (NoCellCanPass(playerCells, targets)) return false;

            foreach (int c in candidates)
                if (TrySprout(c, playerCells, targets)) return true;
            return false;
        }

        /// <summary>True when no sprout may be allowed at all: targets remain, but there is
        /// no player, a player stands on no cell or on a grown one, or no player can walk
        /// to any target.</summary>
        bool NoCellCanPass(IReadOnlyList<int> playerCells, IReadOnlyCollection<int> targets)
        {
            // With no targets left nothing can be stranded, so sprouting is allowed.
            if (targets.Count == 0) return false;
            if (playerCells.Count == 0) return true;

            for (int i = 0; i < playerCells.Count; i++)
            {
                int c = playerCells[i];
                // A player off the grid or inside growth already counts as stranded.
                if (c < 0 || state[c] == CellState.Grown) return true;
            }

            // A target under a player's own feet counts as reached.
            for (int i = 0; i < playerCells.Count; i++)
                foreach (int t in targets)
                    if (t >= 0 && (t == playerCells[i] || CanWalk(playerCells[i], t, extraBlocked: -1)))
                        return false;
            return true;
        }

        bool TrySprout(int cell, IReadOnlyList<int> playerCells, IReadOnlyCollection<int> targets)
        {
            if (state[cell] != CellState.Empty) return false;
            if (Contains(playerCells, cell)) return false;
            // Sprouts count as walls here, since they will grow.
            if (WouldStrand(cell, playerCells, targets)) return false;

            state[cell] = CellState.Sprouting;
            age[cell] = 0f;
            Sprouted?.Invoke(cell);
            return true;
        }

        /// <summary>
        /// Whether growing <paramref name="cell"/> would cut a player off from a target:
        /// a target reachable without the cell and not with it, for any player. A target
        /// cell itself never grows. A player who reaches no target at all is only a
        /// reason to refuse when the cell is on that player's walkable ground.
        /// </summary>
        public bool WouldStrand(int cell, int playerCell, IReadOnlyCollection<int> targets, bool sproutsBlock = true)
            => WouldStrand(cell, One(playerCell), targets, sproutsBlock);

        public bool WouldStrand(int cell, IReadOnlyList<int> playerCells, IReadOnlyCollection<int> targets, bool sproutsBlock = true)
        {
            // Target cells themselves never grow.
            foreach (int t in targets) if (t == cell) return true;
            if (targets.Count == 0) return false; // nothing left needs reaching
            if (playerCells.Count == 0) return true;

            bool someoneFine = false;
            for (int i = 0; i < playerCells.Count; i++)
            {
                switch (StrandsOne(cell, playerCells[i], targets, sproutsBlock))
                {
                    case Verdict.Strands: return true;
                    case Verdict.Fine: someoneFine = true; break;
                    case Verdict.ReachesNothing:
                        if (CanWalk(playerCells[i], cell, extraBlocked: -1, sproutsBlock: sproutsBlock)) return true;
                        break;
                }
            }
            // A sprout is refused unless at least one player is Fine and none is stranded.
            return !someoneFine;
        }

        Verdict StrandsOne(int cell, int playerCell, IReadOnlyCollection<int> targets, bool sproutsBlock)
        {
            // A player off the grid or standing in growth is stranded already.
            if (playerCell < 0 || state[playerCell] == CellState.Grown) return Verdict.Strands;
            bool reachable = false;
            foreach (int t in targets)
            {
                if (t < 0) continue;
                // Each check is a full walk, so one target costs up to four walks per player.
                bool open = CanWalk(playerCell, t, extraBlocked: -1, sproutsBlock: sproutsBlock);
                reachable |= open || t == playerCell;
                // If the target is reachable with the cell open but not with it closed, this cell
                // is the only way through.
                if (open && !CanWalk(playerCell, t, extraBlocked: cell, sproutsBlock: sproutsBlock))
                    return Verdict.Strands;

                // The same question with burned cells counted as closed, since they grow back.
                if (CanWalk(playerCell, t, extraBlocked: -1, sproutsBlock: sproutsBlock, burnedBlock: true) &&
                    !CanWalk(playerCell, t, extraBlocked: cell, sproutsBlock: sproutsBlock, burnedBlock: true))
                    return Verdict.Strands;
            }
            return reachable ? Verdict.Fine : Verdict.ReachesNothing;
        }

        enum Verdict { Fine, Strands, ReachesNothing }

        /// <summary>
        /// Breadth-first walk from one cell to another, through cells that are not grown
        /// and across links that are not blocked, never entering
        /// <paramref name="extraBlocked"/>. Sprouting cells block when
        /// <paramref name="sproutsBlock"/> is set, burned ones when
        /// <paramref name="burnedBlock"/> is.
        /// </summary>
        public bool CanWalk(int from, int to, int extraBlocked, bool sproutsBlock = true, bool burnedBlock = false)
        {
            // True even when from is grown or behind a blocked link. The destination is tested
            // like any other cell, so a grown target is never reached.
            if (from == to) return true;

            // steps doubles as the visited mark, so any distances left by MeasureSteps are lost.
            Array.Fill(steps, -1);
            queue.Clear();
            steps[from] = 0;
            queue.Enqueue(from);

            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                for (int i = 0; i < neighbours[c].Count; i++)
                {
                    int n = neighbours[c][i];
                    // An extraBlocked of -1 matches no cell.
                    if (steps[n] >= 0 || n == extraBlocked) continue;
                    if (linkBlocked[linkToNeighbour[c][i]]) continue;
                    if (state[n] == CellState.Grown) continue;
                    if (sproutsBlock && state[n] == CellState.Sprouting) continue;
                    if (burnedBlock && state[n] == CellState.Receded) continue;
                    if (n == to) return true;
                    steps[n] = steps[c] + 1;
                    queue.Enqueue(n);
                }
            }
            return false;
        }

        void MeasureSteps(IReadOnlyList<int> from, bool ignoreGrowth)
        {
            Array.Fill(steps, -1);
            queue.Clear();
            // Unknown (-1) cells and duplicates are skipped. Player cells start at 0 whatever
            // their state.
            for (int i = 0; i < from.Count; i++)
                if (from[i] >= 0 && steps[from[i]] != 0)
                {
                    steps[from[i]] = 0;
                    queue.Enqueue(from[i]);
                }

            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                for (int i = 0; i < neighbours[c].Count; i++)
                {
                    int n = neighbours[c][i];
                    if (steps[n] >= 0) continue;
                    // With ignoreGrowth every cell and link counts; otherwise only empty
                    // cells across links that are not blocked.
                    bool open = ignoreGrowth || (state[n] == CellState.Empty
                                                 && !linkBlocked[linkToNeighbour[c][i]]);
                    if (!open) continue;
                    steps[n] = steps[c] + 1;
                    queue.Enqueue(n);
                }
            }
        }

        /// <summary>
        /// Set a cell's state directly. Raises the same events as play does, so walls
        /// agree with stalks.
        /// </summary>
        public void SetState(int cell, CellState next)
        {
            // Out-of-range cells and unchanged states are ignored.
            if (cell < 0 || cell >= count) return;
            CellState previous = state[cell];
            if (previous == next) return;

            if (previous == CellState.Grown) GrownCount--;
            if (next == CellState.Grown) GrownCount++;
            state[cell] = next;
            // This bypasses the warning and the strand checks.
            age[cell] = 0f;
            heat[cell] = 0f;

            switch (next)
            {
                case CellState.Empty:
                    // Only a sprout taken back is reported.
                    if (previous == CellState.Sprouting) Withdrawn?.Invoke(cell);
                    break;
                case CellState.Sprouting: Sprouted?.Invoke(cell); break;
                case CellState.Grown: Grown?.Invoke(cell); break;
                case CellState.Receded: Burned?.Invoke(cell); break;
            }
        }

        int StepsOrFar(int cell)
        {
            // Unreached cells sort after every reached one.
            return steps[cell] >= 0 ? steps[cell] : int.MaxValue;
        }

        void Shuffle(List<int> list)
        {
            // Fisher–Yates: every order is equally likely for a given random.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}

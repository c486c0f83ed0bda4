using System;
using System.Collections.Generic;
using Husk.Core;

namespace Husk.Net
{
    /// <summary>
    /// Health, downing, reviving and escape for each player in a run. The outcome is fixed once
    /// nobody is left standing.
    /// </summary>
    public class RunRules
    {
        public class Player
        {
            public ulong id;
            public RunPlayerState state;
            public float health;
            public float revive;
            public ulong reviver;
            public bool away;
            public float awayUntil;
            public DeathCause downedBy;

            /// <summary>How much of MaxHealth they may have, as a share. One until something lowers it.</summary>
            public float cap = 1f;
        }

        /// <summary>How close to an open door, that is not the exit, a player has to be for a scare to slam it.</summary>
        public const float ScareSlamReach = 12f;

        public readonly float maxHealth;
        public readonly float reviveSeconds;
        public readonly float reviveHealth;
        public readonly float reviveReach;
        private readonly List<Player> players = new List<Player>();

        public RunRules(float maxHealth = 100f, float reviveSeconds = 3f, float reviveHealth = 40f,
            float reviveReach = 1.5f)
        {
            this.maxHealth = maxHealth;
            // A zero or negative time would divide by zero in ReviveStep. With 0.01 a revive
            // completes almost at once.
            this.reviveSeconds = reviveSeconds <= 0f ? 0.01f : reviveSeconds;
            this.reviveHealth = reviveHealth;
            this.reviveReach = reviveReach;
        }

        public IReadOnlyList<Player> Players => players;
        public Player Find(ulong id)
        {
            for (int i = 0; i < players.Count; i++) if (players[i].id == id) return players[i];
            return null;
        }
        public RunOutcome Outcome { get; private set; }

        public void Add(ulong id)
        {
            // Adding a known id does nothing. A new player starts at full health with a cap of
            // one.
            if (Find(id) == null) players.Add(new Player { id = id, health = maxHealth });
        }

        /// <summary>Marks a player as away until the given time. A player who already escaped is
        /// removed instead.
        /// </summary>
        public void Away(ulong id, float until)
        {
            var p = Find(id);
            if (p == null) return;

            if (p.state == RunPlayerState.Escaped) { Remove(id); return; }

            p.away = true;
            p.awayUntil = until;
            // Progress on their own revive is lost while they are away.
            p.revive = 0f;

            // Whoever they were reviving starts over.
            StopRevivesBy(id);
        }

        public bool IsAway(ulong id) { var p = Find(id); return p != null && p.away; }

        public void ExpireAway(float now)
        {
            // A player away for longer than they were allowed is dropped from the run.
            for (int i = players.Count - 1; i >= 0; i--)
                if (players[i].away && now >= players[i].awayUntil) Remove(players[i].id);
        }

        public void AddBack(ulong id, float health, RunPlayerState state, ulong formerId = ulong.MaxValue)
        {
            // A new player defaults to Corn. A reconnect carries over what downed the former
            // record, so a mimic's silencing survives it.
            DeathCause cause = DeathCause.Corn;
            // The former record is removed before the outcome and duplicate checks, so it goes
            // even when the new one is refused.
            if (formerId != ulong.MaxValue && formerId != id && IsAway(formerId))
            {
                cause = Find(formerId).downedBy;
                players.RemoveAll(p => p.id == formerId);
            }

            if (Outcome != RunOutcome.None || Find(id) != null) return;

            // A player who already escaped is not let back into the run.
            if (state == RunPlayerState.Escaped) return;

            players.Add(new Player
            {
                id = id,
                health = state == RunPlayerState.Downed ? 0f : Math.Max(1f, Math.Min(maxHealth, health)),
                state = state, downedBy = cause
            });
        }

        public void Remove(ulong id)
        {
            players.RemoveAll(p => p.id == id);

            // Whoever this player was reviving starts over.
            foreach (var p in players) if (p.revive > 0f && p.reviver == id) p.revive = 0f;
            // Removing the last standing player can end the run. Removing everybody leaves it in
            // progress.
            CheckEnd();
        }

        public bool Damage(ulong id, float amount, DeathCause cause = DeathCause.Corn)
        {
            var p = Find(id);
            // Only a standing player who is present, in a run still going, takes damage. A zero or
            // negative amount is ignored.
            if (p == null || p.away || p.state != RunPlayerState.Up || amount <= 0f || Outcome != RunOutcome.None) return false;

            p.health = Math.Max(0f, p.health - amount);
            // Any hit, even one they survive, loses the progress of whoever they were reviving.
            StopRevivesBy(id);
            // Returns true only on the hit that downs them.
            if (p.health > 0f) return false;
            p.state = RunPlayerState.Downed;
            p.revive = 0f;
            p.downedBy = cause;
            StopRevivesBy(id);
            CheckEnd();
            return true;
        }

        // Whether a player's voice may be heard. False while a mimic wears it, and for a player
        // who was downed by a mimic.
        public bool MayTalk(ulong id, bool wornByMimic = false)
        {
            if (wornByMimic) return false;
            var p = Find(id);
            // An id not in the run may talk.
            return p == null || p.state != RunPlayerState.Downed || p.downedBy != DeathCause.Mimic;
        }

        /// <summary>Gives somebody standing back some health, up to their cap. Does nothing to a player
        /// who is away or not standing.</summary>
        public void Heal(ulong id, float amount)
        {
            var p = Find(id);
            if (p == null || p.away || p.state != RunPlayerState.Up || amount <= 0f) return;
            // For example, with a cap of 0.5 and maxHealth 100, healing stops at 50.
            p.health = Math.Min(maxHealth * p.cap, p.health + amount);
        }

        /// <summary>The most somebody may have from here on, as a share of MaxHealth, clamped between
        /// zero and one. Health above the new cap is lowered to it.</summary>
        public void SetCap(ulong id, float cap)
        {
            var p = Find(id);
            if (p == null) return;
            p.cap = Math.Max(0f, Math.Min(1f, cap));
            // Health is lowered only. Raising the cap later does not give health back.
            if (p.health > maxHealth * p.cap) p.health = maxHealth * p.cap;
        }

        /// <summary>This player has flown off in the yuki — they are no longer on the ground, so
        /// nothing can happen to them any more.
        /// </summary>
        public void Escape(ulong id)
        {
            var p = Find(id);
            if (p == null || p.away || p.state != RunPlayerState.Up || Outcome != RunOutcome.None) return;
            p.state = RunPlayerState.Escaped;
            StopRevivesBy(id);
            CheckEnd();
        }

        /// <summary>Whoever is aboard and standing has got out with the takeoff, and anybody else who
        /// has not escaped is left behind. Returns how many escaped.
        /// </summary>
        public int FlyOff(ICollection<ulong> aboard)
        {
            // Once the run has an outcome, taking off changes nothing.
            if (Outcome != RunOutcome.None) return 0;

            int escaped = 0;
            foreach (var p in players)
            {
                // A null collection means nobody is aboard. A downed player aboard is left behind,
                // not carried out.
                if (aboard != null && aboard.Contains(p.id) && p.state == RunPlayerState.Up)
                { p.state = RunPlayerState.Escaped; escaped++; }
                else if (p.state != RunPlayerState.Escaped)
                    p.state = RunPlayerState.LeftBehind;

                p.revive = 0f;
            }

            // Nobody is standing after this, so any non-empty run gets its outcome here.
            CheckEnd();
            return escaped;
        }

        /// <summary>One player reviving another for a frame. Returns true on the frame the
        /// time has run out and the downed player is up again; call once per simulation frame,
        /// for every pair that is reviving this frame
        /// </summary>
        public bool ReviveStep(ulong helper, ulong downed, float distance, float dt)
        {
            var helping = Find(helper);
            var who = Find(downed);
            // Nobody can revive themselves through this method. That goes through ReviveSelf.
            if (helping == null || who == null || ReferenceEquals(helping, who)) return false;

            if (helping.away || who.away || Outcome != RunOutcome.None) return false;
            if (helping.state != RunPlayerState.Up || who.state != RunPlayerState.Downed) return false;

            if (distance > reviveReach)
            {
                // Stepping out of reach resets the progress only if this helper owns it.
                if (who.reviver == helper) who.revive = 0f;
                return false;
            }

            // One helper at a time. Another helper is refused until the progress is back at zero.
            if (who.revive > 0f && who.reviver != helper) return false;

            who.reviver = helper;
            // For example, with reviveSeconds 3 and dt 0.02, the revive completes on the 150th
            // step.
            who.revive += dt / reviveSeconds;
            if (who.revive < 1f) return false;

            who.revive = 0f;
            who.state = RunPlayerState.Up;
            // The cap limits revive health. For example, a cap of 0.3 gives 30 rather than the
            // default 40.
            who.health = Math.Min(maxHealth * who.cap, reviveHealth);
            return true;
        }

        /// <summary>Somebody who is down bringing themselves back up without help. Returns true when
        /// they are up again.
        /// </summary>
        public bool ReviveSelf(ulong id)
        {
            var p = Find(id);
            if (p == null || p.away || p.state != RunPlayerState.Downed || Outcome != RunOutcome.None) return false;
            p.revive = 0f;
            p.state = RunPlayerState.Up;
            p.health = Math.Min(maxHealth * p.cap, reviveHealth);
            return true;
        }

        /// <summary>Whoever this helper was reviving starts again from nothing.
        /// </summary>
        public void StopRevivesBy(ulong helper)
        {
            foreach (var p in players)
                if (p.revive > 0f && p.reviver == helper) p.revive = 0f;
        }

        /// <summary>Whether a scare may slam a door on this player: they must be standing, and the door
        /// must be open, not the exit, and within ScareSlamReach.
        /// </summary>
        public bool ScareMaySlam(ulong id, float distanceToDoor, bool doorIsExit, bool doorIsOpen)
        {
            var p = Find(id);
            if (p == null || p.away || p.state != RunPlayerState.Up || Outcome != RunOutcome.None)
                return false;
            return !doorIsExit && doorIsOpen && distanceToDoor <= ScareSlamReach;
        }

        void CheckEnd()
        {
            // The outcome is set only once, and an empty run never ends here.
            if (Outcome != RunOutcome.None || players.Count == 0) return;

            bool someoneAlive = false, someoneEscaped = false;
            foreach (var p in players)
            {
                if (p.state == RunPlayerState.Up) someoneAlive = true;
                if (p.state == RunPlayerState.Escaped) someoneEscaped = true;
            }

            // An away player still counts by their state, so one who was standing keeps the run
            // going.
            if (!someoneAlive) Outcome = someoneEscaped ? RunOutcome.Escaped : RunOutcome.AllDowned;
        }
    }
}

/*
 * Decides when a mimic starts a line, answers a player, or stays quiet. HeardSomeone records
 * player speech and may mark the mimic as addressed; Tick turns that into a delayed reply or a due
 * line and returns 0 for nothing, 1 for a line, 2 for a reply. The caller reports back through
 * Said or NothingToSay, and until one of them moves nextLineAt, Tick can keep returning 1.
 */
using System;
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// When a mimic says one of its lines, and whether it answers a player who spoke to it
    /// from close enough.
    /// </summary>
    public class MimicSpeech
    {
        private readonly MimicTuning tuning;
        private readonly System.Random random;
        private float speakingUntil;
        private bool addressed;
        /// <summary>
        /// -1 means no line scheduled yet; the first Tick sets it.
        /// </summary>
        private float nextLineAt = -1f;
        private float lastTalkAt = -99f;
        /// <summary>
        /// -1 means no reply pending; otherwise the time it falls due.
        /// </summary>
        private float replyAt = -1f;

        public MimicSpeech(MimicTuning tuning, int seed = 11)
        {
            this.tuning = tuning;
            random = new System.Random(seed);
        }

        public bool Speaking(float now) => now < speakingUntil;
        public bool ReplyPending => replyAt >= 0f;
        public float NextLineAt => nextLineAt;

        private float Between(float a, float b) => a + (float)random.NextDouble() * (b - a);

        /// <summary>A player said something. Close enough, and it is being spoken TO.</summary>
        public void HeardSomeone(float now, float distance, bool facingIt)
        {
            lastTalkAt = now;
            // New speech cancels a waiting reply.
            if (replyAt >= 0f) replyAt = -1f;

            // While it is speaking itself, it does not count as being spoken to.
            if (Speaking(now)) return;

            // Within answerCloseDistance any speech counts; out to answerDistance only if the
            // player faces it.
            if (distance <= tuning.answerCloseDistance || (facingIt && distance <= tuning.answerDistance))
                addressed = true;
        }

        public int Tick(float now, float nearest)
        {
            if (nextLineAt < 0f) nextLineAt = now + LineGap(nearest);

            // Nothing new while it is still speaking.
            if (Speaking(now)) return 0;

            bool talking = now - lastTalkAt < tuning.talkEndSeconds;

            if (addressed && !talking)
            {
                addressed = false;
                // addressed clears either way, so one remark gets one roll for a reply.
                if (random.NextDouble() < tuning.answerChance)
                    replyAt = now + Between(tuning.replyPauseMin, tuning.replyPauseMax);
            }

            if (replyAt >= 0f && now >= replyAt && !talking)
            {
                replyAt = -1f;
                return 2;
            }

            if (now >= nextLineAt && replyAt < 0f)
            {
                // Too far from anyone, or a player spoke too recently: the line is postponed 1 to
                // 3 seconds, not dropped.
                if (nearest > tuning.speakDistance || now - lastTalkAt < tuning.quietBeforeLineSeconds)
                {
                    nextLineAt = now + 1.0f + (float)random.NextDouble() * 2f;
                    return 0;
                }
                return 1;
            }

            return 0;
        }

        public void Said(float now, float seconds, float nearest)
        {
            speakingUntil = now + seconds;
            // The gap counts from when this line ends.
            nextLineAt = speakingUntil + LineGap(nearest);
            addressed = false;
        }

        public void NothingToSay(float now) => nextLineAt = now + 5f;

        private float LineGap(float nearest)
        {
            float gap = Between(tuning.lineGapMin, tuning.lineGapMax);
            // About 15% of gaps shrink, e.g. 20 s to 7 s.
            if (random.NextDouble() < 0.15) gap *= 0.35f;
            if (nearest <= tuning.closeDistance) gap *= tuning.closeGapScale;
            return gap;
        }
    }
}

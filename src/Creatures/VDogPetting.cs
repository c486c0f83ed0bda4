using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// Petting V's dog, in plain numbers: one pet another character makes gives
    /// sanityForOthers, V's gives sanityForV (25), and right after V has had her
    /// big reward a pet from her gives her nothing for vRewardWaitSeconds (120).
    /// A class and not a method, so a test can pet.
    /// </summary>
    public class VDogPetting
    {
        readonly VDogTuning tuning;
        /// <summary>
        /// Negative infinity makes now minus lastVReward infinite, so V's first pet always earns
        /// the reward.
        /// </summary>
        float lastVReward = float.NegativeInfinity;

        public VDogPetting(VDogTuning tuning) { this.tuning = tuning; }

        /// <summary>The sanity one pet gives this character. A pet from V that earns
        /// her reward starts her wait.</summary>
        public float SanityFor(bool isV, float now)
        {
            if (!isV) return tuning.sanityForOthers;
            // With the reward at 10 s and a wait of 120, pets until 130 give 0 and do not restart
            // the wait. A pet at 130 gives sanityForV again. A wait of 0 lets every pet from V
            // earn it.
            if (now - lastVReward < tuning.vRewardWaitSeconds) return 0f;
            lastVReward = now;
            return tuning.sanityForV;
        }

        /// <summary>Seconds to go before a pet from V gives her the big one again.</summary>
        public float VWaitLeft(float now) =>
            Mathf.Max(0f, tuning.vRewardWaitSeconds - (now - lastVReward));
    }
}

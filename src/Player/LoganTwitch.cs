using System;
using UnityEngine;

namespace Husk.Player
{
    /// <summary>
    /// The shiver of a Logan pulse warning, shown to everyone who can see him: small random
    /// jolts on his head and chest bones, and on the local player's own view jolt. Gone once
    /// the given time has passed.
    /// </summary>
    public class LoganTwitch : MonoBehaviour
    {
        float until;
        /// <summary>
        /// Each Logan has its own unseeded Random, so no two twitch alike.
        /// </summary>
        readonly System.Random random = new System.Random();

        /// <summary>
        /// Scaled time, so the twitch stretches or pauses with the time scale.
        /// </summary>
        public bool Twitching => UnityEngine.Time.time < until;

        /// <summary>
        /// Runs in LateUpdate, after the animator has posed the bones, so each jolt sits on top of
        /// that frame's pose and is replaced by the next one.
        /// </summary>
        void LateUpdate()
        {
            // The local player's jolt is cleared again as soon as the twitch ends.
            bool shaking = Twitching;
            // The jolt is cleared before disabling, so the view is never left tilted.
            if (mine != null)
                mine.Jolt = shaking ? new Vector3(Jerk(4), Jerk(6), Jerk(5)) : Vector3.zero;

            // Disables itself; Begin turns it on again.
            if (!shaking) { enabled = false; return; }
            if (head != null) head.localRotation *= UnityEngine.Quaternion.Euler(Jerk(14), Jerk(18), Jerk(10));
            if (chest != null) chest.localRotation *= UnityEngine.Quaternion.Euler(Jerk(5), Jerk(6), Jerk(4));
        }

        Transform head, chest;

        /// <summary>The local player's own body, whose jolt this drives.</summary>
        PlayerController mine;

        public void Begin(float seconds)
        {
            until = UnityEngine.Time.time + seconds;
            enabled = true;
            Animator animator = GetComponentInChildren<Animator>();
            if (animator != null && animator.isHuman)
            {
                head = animator.GetBoneTransform(HumanBodyBones.Head);
                // Falls back to the spine on rigs without a chest bone.
                chest = animator.GetBoneTransform(HumanBodyBones.Chest) ?? animator.GetBoneTransform(HumanBodyBones.Spine);
            }

            PlayerController body = GetComponent<PlayerController>();
            // Only the local player's own body drives the view jolt.
            mine = body != null && body == LocalPlayer.Controller ? body : null;
        }

        float Jerk(float degrees)
        {
            // About 35 % of frames jolt.
            if (random.NextDouble() >= 0.35) return 0; // most frames still, or it reads as epilepsy
            return (float)(random.NextDouble() * 2 - 1) * degrees;
        }
    }
}

/*
 * Watches the local player's trade key and either answers a fresh trade invitation or asks another
 * player to trade. Invited records the inviter and opens a ten-second window; Update reads the key
 * only while playing and the local controller's InputReader is active, and Trade checks that
 * window first, then picks a target by facing. The invitation state is static, shared by every
 * instance, and ResetStatics closes the window on subsystem registration.
 */
using Husk.Core;
using Husk.Net;
using Husk.UI;
using UnityEngine;

namespace Husk.Items
{
    /// <summary>The key for trading: it asks the player one is facing to
    /// trade, or accepts an invitation that has just arrived.</summary>
    public class ComfortKeys : MonoBehaviour
    {
        /// <summary>Who last invited us to trade.</summary>
        public static ulong InvitedBy { get; private set; }
        public static string InviterName { get; private set; } = "";
        /// <summary>Until when pressing the key accepts that invitation.</summary>
        public static float InviteUntil { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => InviteUntil = 0f;

        public static void Invited(ulong from, string name)
        {
            InvitedBy = from; InviterName = name;
            // Unscaled time, so the ten-second window runs in real seconds whatever the time scale
            // is.
            InviteUntil = Time.unscaledTime + 10f;
            PlayerNotice.Show(Husk.Core.Texts.F("{0} wants to trade. Press {1} to trade.", name, Husk.Core.KeyBindings.Key(Husk.Core.GameKey.Trade)), 10f);
        }

        private void Update()
        {
            var controller = Husk.Player.LocalPlayer.Controller;
            var reader = controller != null ? controller.GetComponent<InputReader>() : null;
            if (reader == null || !reader.isActiveAndEnabled || !GameManager.IsPlaying) return;

            if (reader.TradePressedThisFrame) Trade();
        }

        private static void Trade()
        {
            var run = CoopRun.Instance;
            if (!GameManager.Online || run == null) { PlayerNotice.Show("Trading is for playing together.", 3f); return; }

            // Accepting an invitation is the same key.
            if (Time.unscaledTime < InviteUntil)
            {
                // Closing the window first means a second press within the same ten seconds asks
                // the facing player instead of accepting again.
                InviteUntil = 0f;
                run.AskToAcceptTrade(InvitedBy);
                return;
            }

            NetPlayer mine = null;
            NetPlayer target = null;
            // This first pass only finds the local player, which the second pass needs as the
            // origin of every distance.
            foreach (var player in Object.FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
                if (player.IsMine) mine = player;
            if (mine == null) return;

            // Without a main camera, the local player's own transform gives the facing.
            var eye = Camera.main != null ? Camera.main.transform : mine.transform;
            float best = float.MaxValue;
            foreach (var player in Object.FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
            {
                if (player == mine || !player.IsSpawned || player.State != RunPlayerState.Up) continue;
                var to = player.transform.position - mine.transform.position;
                if (to.magnitude > run.Tuning.tradeReach) continue;
                // nearest to where they are facing, not merely nearest
                float off = Vector3.Angle(Flat(eye.forward), Flat(to));
                // Players 10° and 40° off the flat facing both pass the 60° cut, and the 10° one
                // wins in either order; on a tie the first found stays.
                if (off > 60f || off >= best) continue;
                best = off; target = player;
            }
            if (target == null) { PlayerNotice.Show("Stand next to a friend and face them to trade.", 3f); return; }
            run.AskToTrade(target.OwnerClientId);
            PlayerNotice.Show(Husk.Core.Texts.F("You asked {0} to trade.", target.DisplayName), 3f);
        }
        /// <summary>
        /// Height is dropped so a player above or below is judged by bearing alone.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}

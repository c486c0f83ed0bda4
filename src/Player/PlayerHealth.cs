using UnityEngine;
using Husk.Core;
using Husk.Items;

namespace Husk.Player
{
    /// <summary>
    /// The player's hit points, fed by hurts and falls.
    /// </summary>
    [RequireComponent(typeof(PlayerController))]
    public class PlayerHealth : MonoBehaviour
    {
        /// <summary>In a co-op run the host decides all damage and healing.</summary>
        private static bool Online => Net.CoopNetwork.Instance != null;

        /// <summary>Sets the value without any hurt sound or event.</summary>
        public void SetQuietly(float current) => Value.Set(current);

        /// <summary>Time left before health starts to regenerate again.</summary>
        private float regenWait;

        public Health Value { get; private set; }
        PlayerController player;
        AudioClip[] hurtSounds;
        /// <summary>
        /// Unscaled, so time in pause menus still counts towards this.
        /// </summary>
        public float SecondsSinceHit => Time.unscaledTime - lastHitAt;
        /// <summary>
        /// Starts far in the past, so a fresh player reads as long unhurt.
        /// </summary>
        float lastHitAt = -999f;
        public event System.Action<float> Hurt;

        void Awake()
        {
            player = GetComponent<PlayerController>();
            Value = new Health(player.Tuning.maxHealth);

            // Falls are reported by the controller and turned into damage here.
            player.FellFrom += OnFell;

            if (GetComponent<PlayerSanity>() == null) gameObject.AddComponent<PlayerSanity>();
            if (GetComponent<PlayerHands>() == null) gameObject.AddComponent<PlayerHands>();
            if (GetComponent<HeadLamp>() == null) gameObject.AddComponent<HeadLamp>();

            // A grunt, not a shout.
            hurtSounds = new[]
            {
                Audio.ProceduralAudio.Step("Hurt0", 0.22f, 0.90f, 1.40f,  90f, 0.9f, 801),
                Audio.ProceduralAudio.Step("Hurt1", 0.20f, 0.88f, 1.50f, 105f, 0.9f, 802)
            };
        }

        void Update()
        {
            float regen = player.Tuning.healthRegenPerSecond;
            // Online, health only moves by SetFromServer.
            if (regen <= 0f || Value.IsDead || !GameManager.IsPlaying || Online) return;

            // Each fresh hurt restarts the wait before regeneration.
            regenWait -= Time.deltaTime;
            if (regenWait <= 0f) Value.Heal(regen * Time.deltaTime);
        }

        public void Damage(float amount, DeathCause cause)
        {
            // In co-op the host's numbers are applied through SetFromServer.
            if (Online) return;

            if (!GameManager.IsPlaying || Value.IsDead) return;
            if (DebugCheats.Invincible) return;
            // A safe seat protects the player.
            if (SafeSeat.IsSafe(0ul)) return;
            // Don't let a horror kill the player while they're already escaping.
            if (GameManager.Instance != null && GameManager.Instance.IsEscaping) return;

            // And can't hurt them while being carried.
            if (TryGetComponent(out CatchEscape held) && held.IsHeld) return;

            // Only the amount actually taken is used below. Zero means nothing changed, so there
            // is no sound, no event and no wait reset.
            float taken = Value.Damage(amount);
            if (taken <= 0f) return;

            lastHitAt = Time.unscaledTime;
            regenWait = player.Tuning.healthRegenDelay;

            Audio.OneShotAudio.Play(
                hurtSounds[Random.Range(0, hurtSounds.Length)],
                transform.position + Vector3.up * 1.4f,
                0.8f, Random.Range(0.9f, 1.1f), 6f, 0f, 0f, Audio.SoundKind.Effects);

            Hurt?.Invoke(taken);
            // Hurt is raised before death starts, so listeners see the final hit.
            if (Value.IsDead && GameManager.Instance != null)
                GameManager.Instance.BeginDeath(cause);
        }

        void OnDestroy()
        {
            // Symmetric with the subscription in Awake.
            if (player != null) player.FellFrom -= OnFell;
        }

        /// <summary>
        /// Metres fallen become damage through JumpRules.FallDamage.
        /// </summary>
        void OnFell(float metres)
        {
            float taken = JumpRules.FallDamage(
                metres, player.Tuning.fallSafeHeight, player.Tuning.fallDamagePerMetre);

            // A drop within the safe height costs nothing.
            if (taken <= 0f) return;

            if (Online)
            {
                // In co-op the fall is reported to the run, which decides the damage.
                if (GameManager.Instance != null
                    && (GameManager.Instance.State == GameState.Dead
                     || GameManager.Instance.State == GameState.Won)) return;

                var run = Net.CoopRun.Instance;
                if (run != null) run.ReportFall(taken);
            }
            else
            {
                if (!GameManager.IsPlaying) return;

                // Damage applies its own guards again, such as the safe seat and being carried.
                Damage(taken, DeathCause.Fall);
            }
        }

        /// <summary>Healing, for the bandage -- mirrors Damage's common guards.</summary>
        public void Heal(float amount)
        {
            if (Online || Value.IsDead) return;

            Value.Heal(amount);
        }

        /// <summary>
        /// Applies the host's health value. A drop plays the hurt sound and
        /// raises Hurt; a rise is set directly.
        /// </summary>
        public void SetFromServer(float current)
        {
            float drop = Value.Current - current;

            // Changes within 0.001 either way are ignored, so an unchanged value plays no sound.
            if (drop > 0.001f)
            {
                Value.Damage(drop);

                lastHitAt = Time.unscaledTime;
                Audio.OneShotAudio.Play(
                    hurtSounds[Random.Range(0, hurtSounds.Length)],
                    transform.position + Vector3.up * 1.4f,
                    0.8f, Random.Range(0.9f, 1.1f), 6f, 0f, 0f, Audio.SoundKind.Effects);
                Hurt?.Invoke(drop);
            }
            else if (drop < -0.001f)
            {
                // A rise is set directly, so no heal event is raised.
                Value.Set(current);
            }
        }
    }
}

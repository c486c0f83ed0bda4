/*
 * Fades the player's breathing with stamina. Each frame, once stamina falls below the tuning's
 * lowStaminaFraction, a heaviness value rises from 0 toward 1 as stamina falls toward zero.
 * Whether stamina rose or fell since the previous frame decides which loop takes that volume: the
 * heavy loop, or the optional recovering loop. Fade starts or stops each source as its volume
 * crosses a small floor. When the game is Dying, Dead or Won, both sources are silenced and
 * stopped at once.
 */
using UnityEngine;
using Husk.Core;
using Husk.Player;

namespace Husk.Audio
{
    [RequireComponent(typeof(PlayerController))]
    public class BreathingPlayer : MonoBehaviour
    {
        [Tooltip("Plays the heavy, out-of-breath loop.")]
        [SerializeField] AudioSource source;
        [Tooltip("Plays the calmer recovering loop. May be left empty.")]
        [SerializeField] AudioSource recoverSource;
        [SerializeField] AudioClip heavyLoop;
        [SerializeField] AudioClip recoverLoop;
        [Tooltip("How quickly the breathing fades in and out (volume change per second).")]
        [SerializeField] float fadeSpeed = 0.5f;

        PlayerController player;
        bool usingRecording;
        float lastStamina = 1f;
        bool recovering;

        void Awake()
        {
            player = GetComponent<PlayerController>();
            // Falls back to a procedurally generated breath loop when no heavy recording is
            // assigned; the pitch range in Update depends on which one is playing.
            usingRecording = heavyLoop != null;
            source.clip = usingRecording ? heavyLoop : ProceduralAudio.BreathLoop("BreathLoop", 7);
            source.loop = true;
            source.volume = 0f;
            if (recoverSource != null) { recoverSource.clip = recoverLoop; recoverSource.loop = true; recoverSource.volume = 0f; }
        }

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm != null && (gm.State == GameState.Dying || gm.State == GameState.Dead || gm.State == GameState.Won))
            {
                source.volume = 0f;
                if (source.isPlaying) source.Stop();
                if (recoverSource != null) { recoverSource.volume = 0f; if (recoverSource.isPlaying) recoverSource.Stop(); }
                return;
            }
            float threshold = player.Tuning.lowStaminaFraction;
            float sf = player.StaminaFraction;
            // With a threshold of 0.3 and stamina at 0.15, heavy is 0.5; any stamina at or above
            // the threshold gives 0. A threshold of 0 or less silences the breathing.
            float heavy = threshold <= 0 ? 0f : Mathf.Clamp01(1f - sf / threshold);

            // The 0.0001 dead band means recovering only flips on a real change; while stamina
            // holds steady it keeps its last value.
            if (sf < lastStamina - 0.0001f) recovering = false;
            else if (sf > lastStamina + 0.0001f) recovering = true;
            lastStamina = sf;

            bool hasRecover = recoverSource != null && recoverLoop != null;
            float target = heavy * player.Tuning.breathVolume;
            // Without a recover source and clip, the heavy loop carries the whole target even
            // while stamina is refilling.
            float heavyTarget = (recovering && hasRecover) ? 0f : target;
            float recoverTarget = (recovering && hasRecover) ? target : 0f;

            Fade(source, heavyTarget);
            if (hasRecover) Fade(recoverSource, recoverTarget);

            // Only the heavy source is pitched; the recording gets a narrower range than the
            // synthesized loop.
            source.pitch = usingRecording
                ? Mathf.Lerp(0.98f, 1.06f, heavy)
                : Mathf.Lerp(0.95f, 1.20f, heavy);
        }

        void Fade(AudioSource audio, float target)
        {
            // fadeSpeed is volume per second, so at 0.5 a fade from 0 to full takes two seconds.
            audio.volume = Mathf.MoveTowards(audio.volume, target, Time.deltaTime * fadeSpeed);
            if (audio.volume > 0.001f && !audio.isPlaying) audio.Play();
            else if (audio.volume <= 0.001f && audio.isPlaying) audio.Stop();
        }
    }
}

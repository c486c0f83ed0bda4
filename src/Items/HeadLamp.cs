using UnityEngine;
using Husk.Core;
using Husk.Net;
using Husk.Player;
using Husk.UI;
using Husk.Lighter;

namespace Husk.Items
{
    /// <summary>Raggy's miner's lamp. While it is lit the lighter is stowed; it goes out when toggled off, when the lighter is blocked, or when its fuel runs out.</summary>
    public class HeadLamp : MonoBehaviour
    {
        PlayerController controller;
        NetPlayer net;
        InputReader input;
        LighterController lighter;
        Transform eyes;
        ThingTuning tuning;
        Light beam;
        Transform marker;
        CharacterBody markerSearched;

        /// <summary>What is left of the lamp's carbide, 0 to 1.</summary>
        public float Fuel { get; private set; }

        /// <summary>Whether it is burning now.</summary>
        public bool Lit { get; private set; }

        /// <summary>The beam, if it's showing anywhere.</summary>
        public Light Beam => beam != null && beam.enabled ? beam : null;

        /// <summary>Tests set fuel directly.</summary>
        public void SetFuelForTests(float fuel) => Fuel = Mathf.Clamp01(fuel);

        /// <summary>Put back saved fuel; a NaN or negative value keeps the lamp's fuel as it is.</summary>
        public void RestoreFuel(float fuel)
        {
            // NaN fails every comparison, so it needs its own test to avoid ending up as the fuel.
            if (float.IsNaN(fuel) || fuel < 0f) return;
            Fuel = Mathf.Clamp01(fuel);
        }

        /// <summary>The lamp on the local player, if there is one.</summary>
        public static HeadLamp Mine
        {
            get
            {
                var controller = Player.LocalPlayer.Controller;
                return controller != null ? controller.GetComponent<HeadLamp>() : null;
            }
        }

        /// <summary>Fuel left after a run for seconds, never below zero: a full lamp burns for secondsPerLamp.</summary>
        public static float Burn(float fuel, float seconds, float secondsPerLamp)
            => Mathf.Max(0f, fuel - seconds / Mathf.Max(1f, secondsPerLamp));


        void Awake()
        {
            controller = GetComponent<Player.PlayerController>();
            net = GetComponent<NetPlayer>();
            input = GetComponent<InputReader>();
            lighter = GetComponentInChildren<LighterController>(true);
            var eyeCamera = GetComponentInChildren<Camera>(true);
            eyes = eyeCamera != null ? eyeCamera.transform : transform;
            tuning = ThingTuning.Load();
        }

        /// <summary>
        /// Without a NetPlayer, the enabled controller marks the local player. When networked, only
        /// the owner counts.
        /// </summary>
        bool IsLocal => net == null ? controller != null && controller.enabled : net.IsSpawned && net.IsOwner;

        /// <summary>Only Raggy wears the lamp.</summary>
        public const string Wearer = "raggy";
        public static bool IWearIt => LocalCharacter.Id == Wearer;

        /// <summary>Fill from a fuel tin, up to full.</summary>
        public void Fill(float amount)
        {
            // Negative amounts add nothing, and the total is capped at 1.
            Fuel = Mathf.Clamp01(Fuel + Mathf.Max(0f, amount));
            PlayerNotice.Show(Texts.F("The lamp is full of carbide. Press {0} to light it.", KeyBindings.Key(GameKey.Lamp)), 3f);
        }

        /// <summary>Light or put out; it only lights when there is fuel. Switching it off gives the lighter back. Returns whether it did something.</summary>
        public bool Toggle()
        {
            if (!IWearIt)
            { PlayerNotice.Show(LocalCharacter.Id == null ? "Only Raggy wears a miner's lamp." : Texts.F("{0} has no lamp. Raggy wears one.", LocalCharacter.NameOrYou()), 3f); return false; }
            if (Lit) { SetLit(false); PlayerNotice.Show("The lamp is out. The lighter is back in your hand.", 3f); return true; }
            // A residue of 0.001 or less counts as dry.
            if (Fuel <= 0.001f) { PlayerNotice.Show("The lamp is dry. It needs carbide.", 3f); return false; }
            SetLit(true);
            PlayerNotice.Show("The lamp is lit. The lighter is in your pocket: both hands are free, but no fire.", 3f);
            return true;
        }

        /// <summary>Lit or not; a lit lamp stows the lighter.</summary>
        void SetLit(bool lit) { Lit = lit; if (lighter != null) lighter.Stowed = lit; }

        void Update()
        {
            // Not spawned on the network yet: nothing to do.
            if (net != null && !net.IsSpawned) return;
            if (!IsLocal) { ShowSomeoneElse(); return; }

            // Only the wearer keeps it lit.
            if (Lit && !IWearIt) SetLit(false);
            // The lamp only toggles while playing, with input active, nothing held and the lighter
            // not blocked.
            if (GameManager.IsPlaying && input != null && input.isActiveAndEnabled && !input.Held && (lighter == null || !lighter.Blocked) && input.LampPressedThisFrame) Toggle();
            // Whatever blocks the lighter puts the lamp out too.
            if (Lit && lighter != null && lighter.Blocked) SetLit(false);
            if (Lit)
            {
                // A full lamp lasts lampSeconds. With 600 s and a 0.02 s frame, each frame burns
                // about 0.000033. lampSeconds below 1 count as 1.
                Fuel = Burn(Fuel, Time.deltaTime, tuning.lampSeconds);
                if (Fuel <= 0f) { SetLit(false); PlayerNotice.Show("The lamp sputters out. The lighter is back in your hand.", 3f); }
            }
            Shine(Lit, Fuel, eyes, new Vector3(0f, 0.12f, 0.08f));
            // The lit state is sent every frame while the player is local.
            if (net != null) net.TellLamp(Lit);
        }

        /// <summary>Another player's lamp, shown from their networked lamp state while they are up, at the headlamp marker on their body or else at their head.</summary>
        void ShowSomeoneElse()
        {
            if (net == null || !net.NetworkManager.IsClient) return;
            // A player who isn't up shows no lamp, whatever their lamp state.
            bool lit = net.LampLit && net.State == RunPlayerState.Up;
            if (lighter != null) lighter.Stowed = lit;
            // Remembering the searched body stops the deep search repeating every frame for a body
            // without a marker. A new body is searched once.
            if (marker == null && net.Body != null && net.Body != markerSearched)
            { markerSearched = net.Body; marker = FindDeep(net.Body.transform, "HeadlampLight"); }
            Transform from = marker != null ? marker : net.Head != null ? net.Head : transform;
            // Other players' lamps always shine at level 1; their fuel never dims them here.
            Shine(lit, 1f, from, marker != null ? Vector3.zero : new Vector3(0f, 0.12f, 0.08f));
        }

        /// <summary>The beam, from a child transform so it turns with where the eyes look.</summary>
        public static Light MakeBeam(Transform from, Vector3 offset, ThingTuning tuning)
        {
            var beamObject = new GameObject("Carbide lamp beam");
            beamObject.transform.SetParent(from, false);
            beamObject.transform.localPosition = offset;
            beamObject.transform.localRotation = Quaternion.identity;
            var light = beamObject.AddComponent<Light>();
            light.type = LightType.Spot;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            light.range = tuning.lampRange;
            light.spotAngle = tuning.lampAngle;
            // The inner cone is 35% of the outer, so a 60° lamp has a 21° inner cone.
            light.innerSpotAngle = tuning.lampAngle * 0.35f;
            light.intensity = tuning.lampIntensity;
            light.color = tuning.lampColour;
            // Published to the shaders with the other beams.
            FlashlightBeams.Add(light);
            return light;
        }

        void Shine(bool on, float level, Transform from, Vector3 offset)
        {
            if (!on) { if (beam != null) beam.enabled = false; return; }
            // Recreate it if the transform it hangs from has changed or is gone.
            if (beam == null || beam.transform.parent != from)
            {
                if (beam != null) Destroy(beam.gameObject);
                beam = MakeBeam(from, offset, tuning);
            }
            beam.enabled = true;
            // Fading as the carbide runs out: dim and shaking when it's nearly gone.
            float left = Mathf.Clamp01(level / Mathf.Max(0.01f, tuning.lampLow));
            float flicker = 0.93f + 0.07f * Mathf.PerlinNoise(Time.time * 6f, 0.7f);
            // The extra shake only comes in below lampLow.
            if (left < 1f) flicker *= 0.7f + 0.3f * Mathf.PerlinNoise(Time.time * 13f, 0.2f);
            beam.intensity = tuning.lampIntensity * Mathf.Lerp(0.35f, 1f, left) * flicker;
            beam.color = Color.Lerp(new Color(1f, 0.62f, 0.36f), tuning.lampColour, left);
        }

        /// <summary>
        /// The search is depth-first and returns the first transform with that name.
        /// </summary>
        static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                var found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// The beam hangs under the eyes or a marker, which may outlive this component, so it is
        /// destroyed here.
        /// </summary>
        void OnDestroy() { if (beam != null) Destroy(beam.gameObject); }
    }
}

/*
 * Keeps one player's state in step across the network and drives each copy of that player from it.
 * On the owner's machine, each frame reads the local head, camera, lighter, controller and sanity
 * and writes any changes into owner-writable network variables. The server writes health, run
 * state, revive progress, character and silencing through the ServerSet methods. Every other copy
 * reads those values to pose a capsule or character body, turn the head and show the flame.
 * OnNetworkSpawn registers each player in the static `all` list and the client-id lookup, and
 * despawn or destroy removes it. On the owner, Update also applies the server's health and run
 * state to local controls and looks for a downed player to help up.
 */
using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Items;
using Husk.Lighter;
using Husk.Player;
using Husk.UI;
using Husk.Net.Voice;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net
{
    public class NetPlayer : NetworkBehaviour
    {
        /// <summary>
        /// On the owner, its local x angle is the pitch that gets sent. On other copies it is
        /// turned toward that pitch and raised or lowered to eye height.
        /// </summary>
        [SerializeField] private Transform head;
        /// <summary>
        /// Disabled on other copies by BecomeSomeoneElse. Its transform is also the hand target
        /// given to a character body in Paint.
        /// </summary>
        [SerializeField] private LighterController lighter;
        [SerializeField] private LighterFlame flame;

        // the owner's own numbers: lighter fuel, spray, the headlamp's charge
        // and sanity, each -1 where there is nothing to read.
        public Vector4 Carried => carried.Value;

        // the pitch of the head, kept finite and within a sane range.
        private float HeadPitch => CoopRun.Finite(headPitch.Value) ?
            Mathf.Clamp(Mathf.DeltaAngle(0f, headPitch.Value), -89f, 89f) : 0f;
        // whether the owner's sanity has run out.
        public bool SanityEmpty => sanityEmpty.Value;
        // what the owner holds, so the others can see it in its hand.
        public ThingKind HeldKind
        {
            // Tidy adjusts the kind and the sub as a pair, so both getters tidy the same raw pair
            // and then return their own half. HeldSub always matches the HeldKind it was tidied
            // with.
            get { var kind = (ThingKind)heldKind.Value; var sub = heldSub.Value;
                  ThingNames.Tidy(ref kind, ref sub); return kind; }
        }
        public int HeldSub
        {
            get { var kind = (ThingKind)heldKind.Value; var sub = heldSub.Value;
                  ThingNames.Tidy(ref kind, ref sub); return sub; }
        }
        public bool HeldLit => heldLit.Value;
        // what the owner is doing, so the others can watch them do it.
        public PlayerAction Action => (PlayerAction)action.Value;
        // whether the owner's headlamp is shining.
        public bool LampLit => lampLit.Value;

        /// <summary>
        /// Only the owner of a spawned object writes; every other call returns without effect. The
        /// value is assigned only when it differs from the one already held.
        /// </summary>
        public void TellLamp(bool lit)
        {
            if (!IsSpawned || !IsOwner) return;
            if (lampLit.Value != lit) lampLit.Value = lit;
        }

        public void TellAction(PlayerAction now)
        {
            if (!IsSpawned || !IsOwner) return;
            var set = (byte)now;
            if (action.Value != set) action.Value = set;
        }

        /// <summary>
        /// Stores the raw kind and sub without tidying them; tidying happens when HeldKind and
        /// HeldSub are read. Each of the three values is compared and written on its own.
        /// </summary>
        public void TellHeld(ThingKind kind, int sub, bool lit)
        {
            if (!IsSpawned || !IsOwner) return;
            var set = (byte)kind;
            if (heldKind.Value != set) heldKind.Value = set;
            if (heldSub.Value != sub) heldSub.Value = sub;
            if (heldLit.Value != lit) heldLit.Value = lit;
        }
        // Logan's state, set by the server.
        public LoganMood LoganMood => (LoganMood)loganMood.Value;
        public bool LoganInsane => loganInsane.Value;

        /// <summary>
        /// Server only. On any other peer, or when the value is already the same, the call does
        /// nothing.
        /// </summary>
        public void ServerSetLoganInsane(bool now)
        {
            if (!IsServer || loganInsane.Value == now) return;
            loganInsane.Value = now;
        }

        public void ServerSetLoganMood(LoganMood mood)
        {
            if (!IsServer || loganMood.Value == (byte)mood) return;
            loganMood.Value = (byte)mood;
        }

        /// <summary>
        /// True only on the machine whose client owns this spawned player.
        /// </summary>
        public bool IsMine => IsSpawned && IsOwner;
        public bool FlameLit => lit.Value;
        public bool IsCrouching => crouching.Value;
        public bool FlameBurning => burning.Value;
        public bool FlameSpraying => spraying.Value;
        public Transform LighterTransform => lighter != null ? lighter.transform : null;
        public Transform Head => head;
        public RunPlayerState State => runState.Value;
        public CharacterBody Body => characterBody;

        // Every spawned player in the scene, this one included.
        private static readonly List<NetPlayer> all = new List<NetPlayer>();
        /// <summary>
        /// Runs when play starts, so entries left from an earlier play session in the editor are
        /// dropped before any player spawns.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetAll() { all.Clear(); }
        public static IReadOnlyList<NetPlayer> All => all;

        // each client's player, by client id.
        private static readonly Dictionary<ulong, NetPlayer> byClientId
            = new Dictionary<ulong, NetPlayer>();
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetLookup() { byClientId.Clear(); }

        /// <summary>
        /// Returns an entry only while it is still spawned and still owned by that client.
        /// Otherwise the stale entry is removed on the way out. Example: player 3 is destroyed
        /// without a despawn, so its entry remains; the first Of(3) removes it and returns null.
        /// </summary>
        public static NetPlayer Of(ulong clientId)
        {
            if (!byClientId.TryGetValue(clientId, out var it)) return null;
            if (it != null && it.IsSpawned && it.OwnerClientId == clientId) return it;
            byClientId.Remove(clientId);
            return null;
        }

        /// <summary>
        /// Scans `all` and returns the first player with IsMine set. It returns null before the
        /// local player spawns, or where no player is owned here.
        /// </summary>
        public static NetPlayer Mine()
        {
            foreach (var player in all)
                if (player.IsMine) return player;
            return null;
        }

        // The nearest downed player in reach that the owner could help up.
        // Recomputed each frame on the owner's own NetPlayer; null on
        // everyone else's copy of a player.
        public NetPlayer CanHelp { get; private set; }

        // which character this player is; only the server sets it.
        public readonly Unity.Netcode.NetworkVariable<int> Character = new Unity.Netcode.NetworkVariable<int>(
            -1,
            Unity.Netcode.NetworkVariableReadPermission.Everyone,
            Unity.Netcode.NetworkVariableWritePermission.Server);
        // the owner's body tips only by its head, so only the head's pitch has
        // to be told to anyone else
        private readonly Unity.Netcode.NetworkVariable<float> headPitch =
            new Unity.Netcode.NetworkVariable<float>(0f,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        // the vertical field of view and aspect of the owner's own camera,
        // written by the owner.
        private readonly Unity.Netcode.NetworkVariable<Vector2> view =
            new Unity.Netcode.NetworkVariable<Vector2>(new Vector2(70f, 1.7777778f),
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Guards against bad values from the owner. A non-finite value falls back to 70, and 200
        /// is clamped to 140. The aspect below falls back to 16:9 and is clamped to 0.5..4.
        /// </summary>
        public float ViewFieldOfView
            => CoopRun.Finite(view.Value.x) ? Mathf.Clamp(view.Value.x, 20f, 140f) : 70f;
        public float ViewAspect
            => CoopRun.Finite(view.Value.y) ? Mathf.Clamp(view.Value.y, 0.5f, 4f) : 1.7777778f;
        // what the owner is carrying: how much fuel is left, how much spray,
        // how much light is left in the headlamp and how much sanity.
        // -1 means there is nothing to read.
        private readonly Unity.Netcode.NetworkVariable<Vector4> carried =
            new Unity.Netcode.NetworkVariable<Vector4>(new Vector4(-1f, -1f, -1f, -1f),
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Unscaled time before which ReportCarried will not send again. This limits the carried
        /// numbers to one update every half second.
        /// </summary>
        private float nextCarried;
        private readonly Unity.Netcode.NetworkVariable<bool> lit =
            new Unity.Netcode.NetworkVariable<bool>(false,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        // whether the owner's sanity has run out.
        private readonly Unity.Netcode.NetworkVariable<bool> sanityEmpty =
            new Unity.Netcode.NetworkVariable<bool>(false,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        // burning and spraying, kept apart from "lit"
        private readonly Unity.Netcode.NetworkVariable<bool> burning =
            new Unity.Netcode.NetworkVariable<bool>(false,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Set by the owner from the lighter's IsSpraying each frame.
        /// </summary>
        private readonly Unity.Netcode.NetworkVariable<bool> spraying =
            new Unity.Netcode.NetworkVariable<bool>(false,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Mirrors PlayerController.IsCrouching. Other copies use it for eye height and for the
        /// body's crouch pose.
        /// </summary>
        private readonly Unity.Netcode.NetworkVariable<bool> crouching =
            new Unity.Netcode.NetworkVariable<bool>(false,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        // what the owner is holding, so a friend sees it in the hand instead
        // of an empty one: a kind and a sub-index.
        private readonly Unity.Netcode.NetworkVariable<byte> heldKind =
            new Unity.Netcode.NetworkVariable<byte>(0,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        /// <summary>
        /// The sub-index of the held thing. It is kept untidied; the HeldSub getter tidies it
        /// together with heldKind.
        /// </summary>
        private readonly Unity.Netcode.NetworkVariable<int> heldSub =
            new Unity.Netcode.NetworkVariable<int>(0,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Whether the held thing is lit. Written by TellHeld only when it changes.
        /// </summary>
        private readonly Unity.Netcode.NetworkVariable<bool> heldLit =
            new Unity.Netcode.NetworkVariable<bool>(false,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        // what the owner is doing with it, so the others watch that too.
        private readonly Unity.Netcode.NetworkVariable<byte> action =
            new Unity.Netcode.NetworkVariable<byte>(0,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        // and whether the owner's headlamp is switched on.
        private readonly Unity.Netcode.NetworkVariable<bool> lampLit =
            new Unity.Netcode.NetworkVariable<bool>(false,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);
        // the server's word about your health, so only the server hurts you
        private readonly Unity.Netcode.NetworkVariable<float> health =
            new Unity.Netcode.NetworkVariable<float>(100f,
                readPerm: Unity.Netcode.NetworkVariableReadPermission.Everyone,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Server);
        // the server's word on whether you can still play; everyone else only reads it, which is
        // also what lets "watch them being helped up" be a progress bar rather
        // than two guesses kept in step
        private readonly Unity.Netcode.NetworkVariable<RunPlayerState> runState =
            new Unity.Netcode.NetworkVariable<RunPlayerState>(RunPlayerState.Up,
                readPerm: Unity.Netcode.NetworkVariableReadPermission.Everyone,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Server);
        /// <summary>
        /// Revive progress from the server, 0..1, exposed as HelpedUpProgress.
        /// </summary>
        private readonly Unity.Netcode.NetworkVariable<float> helpedUp =
            new Unity.Netcode.NetworkVariable<float>(0f,
                readPerm: Unity.Netcode.NetworkVariableReadPermission.Everyone,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Server);
        // Logan's state, written only by the server.
        private readonly Unity.Netcode.NetworkVariable<byte> loganMood =
            new Unity.Netcode.NetworkVariable<byte>(0,
                readPerm: Unity.Netcode.NetworkVariableReadPermission.Everyone,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Server);
        private readonly Unity.Netcode.NetworkVariable<bool> loganInsane =
            new Unity.Netcode.NetworkVariable<bool>(false,
                readPerm: Unity.Netcode.NetworkVariableReadPermission.Everyone,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Server);
        // whether the server has silenced this player; only the owner and the server read it.
        private readonly Unity.Netcode.NetworkVariable<bool> silenced =
            new Unity.Netcode.NetworkVariable<bool>(false,
                readPerm: Unity.Netcode.NetworkVariableReadPermission.Owner,
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Server);
        /// <summary>
        /// Owner-written. TellYuki replaces it only when Equals reports a difference.
        /// </summary>
        private readonly Unity.Netcode.NetworkVariable<YukiNet> yuki =
            new Unity.Netcode.NetworkVariable<YukiNet>(default(YukiNet),
                writePerm: Unity.Netcode.NetworkVariableWritePermission.Owner);

        /// <summary>
        /// Changing the value fires Character.OnValueChanged on every copy that subscribed in
        /// OnNetworkSpawn, and that repaints through Paint.
        /// </summary>
        public void ServerSetCharacter(int character) { Character.Value = character; }
        /// <summary>
        /// Each value is written only past a small threshold. Health moves only on a change above
        /// 0.01 and revive progress above 0.005, so 50 to 50.004 sends nothing. The state is
        /// written on any change.
        /// </summary>
        public void ServerSetRunState(float hp, RunPlayerState state, float revive)
        {
            if (Mathf.Abs(health.Value - hp) > 0.01f) health.Value = hp;
            if (runState.Value != state) runState.Value = state;
            if (Mathf.Abs(helpedUp.Value - revive) > 0.005f) helpedUp.Value = revive;
        }

        /// <summary>
        /// The variable is readable only by the owner and the server. On any other client this
        /// property reports false whatever the server has set.
        /// </summary>
        public bool Silenced => IsSpawned && (IsOwner || IsServer) && silenced.Value;

        public void ServerSetSilenced(bool now)
        {
            if (IsSpawned && IsServer && silenced.Value != now) silenced.Value = now;
        }

        public YukiNet Yuki => yuki.Value;

        public void TellYuki(YukiNet now)
        {
            if (!IsSpawned || !IsOwner) return;
            if (!yuki.Value.Equals(now)) yuki.Value = now;
        }

        // the server's health for this player.
        public float Health => health.Value;
        // 0..1 while somebody is getting this one up, 0 otherwise
        public float HelpedUpProgress => helpedUp.Value;
        /// <summary>
        /// The run state last applied to the local controls. FollowTheServer acts only when the
        /// server's value differs from it.
        /// </summary>
        private RunPlayerState lastStateShown;
        /// <summary>
        /// A negative value means no health has been applied yet. The first value therefore goes
        /// through SetQuietly, and later ones through SetFromServer.
        /// </summary>
        private float lastHealthShown = -1f;

        // whether a mimic is wearing this player.
        public bool WornByMimic
            => IsSpawned && CoopRun.Instance != null &&
               CoopRun.Instance.WornByAMimic(OwnerClientId);

        /// <summary>
        /// Loads the roster on every read and looks up the current Character value.
        /// </summary>
        public string DisplayName =>
            CharacterRoster.Load().NameOf(Character.Value);

        // The lights this body put out while hidden, so they can come back on.
        private readonly HashSet<Light> lightsPutOut = new HashSet<Light>();
        /// <summary>
        /// Cached child lights that SetLights refreshes at most once a second, so lights added to
        /// the body are picked up.
        /// </summary>
        private Light[] bodyLights;
        private float nextLightGather = -1f;

        [Tooltip("The stand-in body other players see. Hidden on your own game.")]
        [SerializeField] private Renderer standIn;       // the capsule, until the body arrives
        /// <summary>
        /// Built only on other clients by Paint. While it exists, ShowDownedOrGone poses it instead
        /// of the capsule.
        /// </summary>
        private CharacterBody characterBody;
        /// <summary>
        /// HeadLamp found lazily on the first ReportCarried and reused after that.
        /// </summary>
        private HeadLamp carriedLamp;
        /// <summary>
        /// The owner's camera, found once and reused to read the field of view and aspect.
        /// </summary>
        private Camera myEyes;
        /// <summary>
        /// The downed player this owner has asked the server to help. LetGo cancels that request
        /// and clears this field.
        /// </summary>
        private NetPlayer helping;
        /// <summary>
        /// The capsule's local position, captured the first time ShowDownedOrGone runs, so the
        /// capsule can rise back there after lying down.
        /// </summary>
        private Vector3 restPosition;
        private bool restKnown;

        /// <summary>
        /// Also removed here in case the object is destroyed without a despawn. A byClientId entry
        /// left behind is dropped later by Of.
        /// </summary>
        public override void OnDestroy()
        {
            all.Remove(this);
            base.OnDestroy();
        }

        /// <summary>
        /// The Contains check keeps a second spawn from adding a duplicate. The lookup entry is
        /// overwritten, so the latest player for a client wins. Paint is subscribed and then called
        /// once, so the current character shows even if it was set before this spawn.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (!all.Contains(this)) all.Add(this);
            byClientId[OwnerClientId] = this;
            if (IsOwner) BecomeMine();
            else BecomeSomeoneElse();
            Character.OnValueChanged += (_, __) => Paint();
            Paint();
        }

        /// <summary>
        /// The lookup entry is removed only if it still points here, so a newer player for the same
        /// client stays registered. Any radios under the player are put down where it stood,
        /// upright with only its yaw kept.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            all.Remove(this);
            if (byClientId.TryGetValue(OwnerClientId, out var known) && known == this)
                byClientId.Remove(OwnerClientId);
            foreach (var radio in GetComponentsInChildren<Radio>(true))
                radio.PutDown(transform.position, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
        }

        /// <summary>
        /// The owner's own setup: it hides its own capsule, adds voice capture and the downed view,
        /// locks and hides the cursor and reapplies settings.
        /// </summary>
        private void BecomeMine()
        {
            if (standIn != null) standIn.enabled = false;
            gameObject.AddComponent<VoiceCapture>();
            gameObject.AddComponent<DownedView>();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            SettingsApplier.Reapply();
        }

        /// <summary>
        /// These components read this machine's input or act on the local player. Disabling them
        /// keeps a remote copy from moving, hurting or breathing as if it were played here.
        /// </summary>
        private void BecomeSomeoneElse()
        {
            var parts = new Behaviour[]
            {
                GetComponent<PlayerController>(), GetComponent<InputReader>(),
                GetComponent<PlayerInteractor>(), GetComponent<BreathingPlayer>(),
                GetComponent<PlayerHealth>(), lighter,
                GetComponentInChildren<LighterAudio>(true), GetComponentInChildren<HandClearance>(true)
            };
            foreach (var part in parts)
                if (part != null) part.enabled = false;

            // Cameras and audio listeners are turned off so the local player's own camera and ears
            // are the only ones in use. The head is untagged so a lookup by tag never matches a
            // remote head.
            var controller = GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;
            foreach (var cam in GetComponentsInChildren<Camera>(true)) cam.enabled = false;
            foreach (var ears in GetComponentsInChildren<AudioListener>(true)) ears.enabled = false;
            if (head != null) head.tag = "Untagged";
            // Lights on a remote player cast no shadows.
            foreach (var light in GetComponentsInChildren<Light>(true)) light.shadows = LightShadows.None;
            // The capsule is shown only while no character body has been built.
            if (standIn != null) standIn.enabled = characterBody == null;
            // Voice playback and remote footsteps are set up only where a client runs. A server
            // without a client turns footsteps off instead.
            if (NetworkManager.IsClient) gameObject.AddComponent<VoicePlayback>();

            var steps = GetComponent<FootstepPlayer>();
            if (steps != null)
            {
                if (NetworkManager.IsClient) steps.Remote = true;
                else steps.enabled = false;
            }
        }

        /// <summary>
        /// Tints the capsule through a property block, grey when the roster has no entry, and
        /// renames the object. Owners, servers without a client and unknown characters stop there.
        /// Otherwise a body with a different model is destroyed and a new one is built. For
        /// example, a change from character 0 to 2 with another model swaps the body and hides the
        /// capsule. Nothing happens at all when the capsule is unassigned.
        /// </summary>
        private void Paint()
        {
            if (standIn == null) return;
            var character = CharacterRoster.Load().Get(Character.Value);
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", character != null ? character.colour : Color.grey);
            standIn.SetPropertyBlock(block);
            gameObject.name = "Player (" + DisplayName + ")";
            if (IsOwner || !NetworkManager.IsClient || character == null) return;

            if (characterBody != null && characterBody.Model != character.body)
            {
                Destroy(characterBody.gameObject);
                characterBody = null;
            }
            if (characterBody == null) characterBody = CharacterBody.Make(transform, character.body);
            if (characterBody != null)
            {
                standIn.enabled = false;
                characterBody.HandTarget = lighter != null ? lighter.transform : null;
            }
        }

        // reports what the owner carries, after restoring any numbers handed back.
        private void ReportCarried(PlayerSanity sanity)
        {
            if (carriedLamp == null) carriedLamp = GetComponent<HeadLamp>();
            var lamp = carriedLamp;

            // Values handed back by the run are applied before anything is read: x and y go to the
            // lighter, z to the lamp, and w to sanity. Sanity is restored only when w is a real
            // number of zero or more, because -1 means there was nothing to read.
            if (CoopRun.TakeCarriedBack(out var v))
            {
                if (lighter != null) lighter.RestoreCarried(v.x, v.y);
                if (lamp != null) lamp.RestoreFuel(v.z);
                if (sanity != null && sanity.Value != null && !float.IsNaN(v.w) && v.w >= 0f)
                    sanity.Value.Set(v.w);
            }

            // Unscaled time keeps the half-second limit running while the time scale is zero.
            if (Time.unscaledTime < nextCarried) return;
            nextCarried = Time.unscaledTime + 0.5f;

            // Each component is -1 when its source is missing, matching the variable's default.
            var now = new Vector4(
                lighter != null && lighter.Fuel != null ? lighter.Fuel.Current : -1f,
                lighter != null ? lighter.SpraySeconds : -1f,
                lamp != null ? lamp.Fuel : -1f,
                sanity != null && sanity.Value != null ? sanity.Value.Current : -1f);
            // A squared change above 0.0001 means a change of at least 0.01 in a single component.
            // Fuel moving from 10 to 10.005 sends nothing.
            if ((now - carried.Value).sqrMagnitude > 0.0001f) carried.Value = now;
        }

        private void Update()
        {
            // Wraps each frame's work in a timed section for the frame spike log.
            using (FrameSpikeLog.Timed("NetPlayer.Update"))
            {
                UpdateTimed();
            }
        }

        /// <summary>
        /// The owner sends its state and handles helping others up, then returns. Every other copy
        /// only reads the network values and shows them.
        /// </summary>
        private void UpdateTimed()
        {
            if (!IsSpawned) return;
            if (IsOwner)
            {
                if (head != null)
                {
                    // DeltaAngle handles the wrap at 360. A pitch of 359.8 against a sent 0.1
                    // differs by 0.3 degrees, so nothing is sent. Changes above half a degree are
                    // written.
                    var pitch = head.localEulerAngles.x;
                    if (Mathf.Abs(Mathf.DeltaAngle(pitch, headPitch.Value)) > 0.5f) headPitch.Value = pitch;
                    if (myEyes == null) myEyes = GetComponentInChildren<Camera>(true);
                    var eyes = myEyes;
                    if (eyes != null)
                    {
                        var seen = new Vector2(eyes.fieldOfView, eyes.aspect);
                        // The view is resent when the field of view moves more than 0.5 degrees or
                        // the aspect more than 0.01.
                        if (Mathf.Abs(seen.x - view.Value.x) > 0.5f || Mathf.Abs(seen.y - view.Value.y) > 0.01f)
                            view.Value = seen;
                    }
                }
                if (lighter != null)
                {
                    if (lit.Value != lighter.IsLit) lit.Value = lighter.IsLit;
                    if (burning.Value != lighter.IsBurning) burning.Value = lighter.IsBurning;
                    if (spraying.Value != lighter.IsSpraying) spraying.Value = lighter.IsSpraying;
                }
                var controller = GetComponent<PlayerController>();
                if (controller != null && crouching.Value != controller.IsCrouching)
                    crouching.Value = controller.IsCrouching;
                var sanity = GetComponent<PlayerSanity>();
                // Counts as not empty when there is no sanity component or no value to read.
                var empty = sanity != null && sanity.Value != null && sanity.Value.IsEmpty;
                if (sanityEmpty.Value != empty) sanityEmpty.Value = empty;
                // The carried numbers are sent first, then the server's health and state are
                // applied, and then help is sought. HelpingUp reads runState directly, so it does
                // not depend on the state applied here.
                ReportCarried(sanity);
                FollowTheServer();
                HelpingUp();
                return;
            }

            // The remote path: show the body or capsule for the current state, then aim the head.
            ShowDownedOrGone();
            if (head != null)
            {
                var aim = Quaternion.Euler(HeadPitch, 0f, 0f);
                // Framerate-independent smoothing: 1 - exp(-15 dt). At 60 frames a second that
                // covers about 22% of the remaining angle each frame. HeadPitch has already been
                // clamped to -89..89.
                head.localRotation = Quaternion.Slerp(head.localRotation, aim, 1f - Mathf.Exp(-15f * Time.deltaTime));
                var controller = GetComponent<PlayerController>();
                if (controller != null && controller.Tuning != null)
                {
                    var tuning = controller.Tuning;
                    // Target eye height is the crouch or stand height minus eyeDrop. The head
                    // moves toward it at crouchLerpSpeed units a second.
                    var eyeHeight = (crouching.Value ? tuning.crouchHeight : tuning.standHeight) - tuning.eyeDrop;
                    var at = head.localPosition;
                    at.y = Mathf.MoveTowards(at.y, eyeHeight, tuning.crouchLerpSpeed * Time.deltaTime);
                    head.localPosition = at;
                }
            }
            if (flame != null) flame.SetState(lit.Value, burning.Value, 1f);
        }

        /// <summary>
        /// Applies the server's health to the local PlayerHealth whenever it changes. The first
        /// value is set quietly and later values through SetFromServer. Run state effects are
        /// applied once per change, not every frame.
        /// </summary>
        private void FollowTheServer()
        {
            var hp = GetComponent<PlayerHealth>();
            if (hp != null && !Mathf.Approximately(lastHealthShown, health.Value))
            {
                if (lastHealthShown >= 0f) hp.SetFromServer(health.Value);
                else hp.SetQuietly(health.Value);
                lastHealthShown = health.Value;
            }

            if (lastStateShown == runState.Value) return;
            lastStateShown = runState.Value;
            var controller = GetComponent<PlayerController>();
            switch (runState.Value)
            {
                // Downed and Escaped both leave the player able to look only, with the lighter
                // blocked. Escaped also tells the GameManager once, on the change.
                case RunPlayerState.Downed:
                    if (controller != null) controller.LookOnly = true;
                    if (lighter != null) lighter.Blocked = true;
                    break;
                case RunPlayerState.Up:
                    if (controller != null) controller.LookOnly = false;
                    if (lighter != null) lighter.Blocked = false;
                    break;
                case RunPlayerState.Escaped:
                    if (controller != null) controller.LookOnly = true;
                    if (lighter != null) lighter.Blocked = true;
                    if (GameManager.Instance != null) GameManager.Instance.CoopEscaped();
                    break;
            }
        }

        /// <summary>
        /// CanHelp is cleared every frame and found again. A player who is not Up, or has no run or
        /// input, releases any help in progress.
        /// </summary>
        private void HelpingUp()
        {
            var run = CoopRun.Instance;
            var input = GetComponent<InputReader>();
            CanHelp = null;
            if (run == null || input == null || runState.Value != RunPlayerState.Up)
            {
                LetGo();
                return;
            }

            // The search starts at the revive reach, so only players within reach count. With <= a
            // later player at an equal distance wins. Example: reach 2, A at 1.5 and B at 1.0
            // gives B.
            var nearest = run.Tuning.reviveReach;
            foreach (var other in all)
            {
                // Skips itself, unspawned players, players not downed and players worn by a mimic.
                if (other == this || !other.IsSpawned || other.State != RunPlayerState.Downed || other.WornByMimic)
                    continue;
                var distance = Vector3.Distance(other.transform.position, transform.position);
                if (distance <= nearest)
                {
                    nearest = distance;
                    CanHelp = other;
                }
            }

            // Help needs a target, the interact input held and the game playing. When the target
            // changes, the old request is cancelled before the new one is sent.
            var holding = CanHelp != null && input.InteractHeld && GameManager.IsPlaying;
            if (holding && helping != CanHelp)
            {
                LetGo();
                helping = CanHelp;
                run.AskToHelp(helping.OwnerClientId, true);
                return;
            }
            // Letting go of interact, or losing the target, cancels the request. Holding on the
            // same target sends nothing more.
            if (!holding) LetGo();
        }

        /// <summary>
        /// Does nothing when nobody is being helped. The field is cleared even when no run exists
        /// to tell.
        /// </summary>
        private void LetGo()
        {
            if (helping == null) return;
            if (CoopRun.Instance != null) CoopRun.Instance.AskToHelp(helping.OwnerClientId, false);
            helping = null;
        }

        /// <summary>
        /// Shows a remote player's state on the character body when one exists, and on the capsule
        /// otherwise. Escaped players and players worn by a mimic are hidden, and their lights go
        /// out.
        /// </summary>
        private void ShowDownedOrGone()
        {
            if (characterBody != null)
            {
                var hidden = runState.Value == RunPlayerState.Escaped || WornByMimic;
                var bodyObject = characterBody.gameObject;
                // SetActive is called only when the shown state must change.
                if (bodyObject.activeSelf == hidden) bodyObject.SetActive(!hidden);
                characterBody.Crouching = crouching.Value;
                characterBody.Action = (byte)Action;
                characterBody.Pose(HeadPitch, lit.Value, runState.Value == RunPlayerState.Downed, Time.deltaTime);
                SetLights(!hidden);
                // Puts the flame out whenever the player is not Up.
                if (flame != null && runState.Value != RunPlayerState.Up) flame.SetState(false, false, 1f);
                return;
            }

            if (standIn == null) return;
            var gone = runState.Value == RunPlayerState.Escaped || WornByMimic;
            standIn.enabled = !gone;
            var body = standIn.transform;
            var downed = runState.Value == RunPlayerState.Downed;
            if (!restKnown)
            {
                restPosition = body.localPosition;
                restKnown = true;
            }
            // A downed capsule turns 90 degrees onto its side and drops so it rests at half its x
            // scale above the root. Both rotation and position ease with 1 - exp(-8 dt).
            var lying = downed ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity;
            var at = downed ? new Vector3(restPosition.x, body.localScale.x * 0.5f, restPosition.z) : restPosition;
            var ease = 1f - Mathf.Exp(-8f * Time.deltaTime);
            body.localRotation = Quaternion.Slerp(body.localRotation, lying, ease);
            body.localPosition = Vector3.Lerp(body.localPosition, at, ease);
            if (flame != null && (gone || downed)) flame.SetState(false, false, 1f);
            SetLights(!gone);
        }

        /// <summary>
        /// Records each light it turns off, so turning lights back on restores only those and
        /// leaves lights switched off elsewhere as they are.
        /// </summary>
        private void SetLights(bool on)
        {
            // The child list is gathered again at most once a second. Lights on inactive children
            // are not included.
            if (bodyLights == null || Time.unscaledTime >= nextLightGather)
            {
                bodyLights = GetComponentsInChildren<Light>();
                nextLightGather = Time.unscaledTime + 1f;
            }
            for (int i = 0; i < bodyLights.Length; i++)
            {
                var light = bodyLights[i];
                // Skips entries whose light was destroyed since the last gather.
                if (light == null) continue;
                if (!on)
                {
                    if (light.enabled)
                    {
                        light.enabled = false;
                        lightsPutOut.Add(light);
                    }
                }
                else if (lightsPutOut.Remove(light))
                {
                    light.enabled = true;
                }
            }
        }
    }
}

using System.Collections.Generic;
using Husk.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Husk.Net
{
    /// <summary>
    /// Downed is not dead, and it is not spectating, so a downed player can see what their friends see.
    /// One teammate at a time, looked at from over their shoulder, with the others to switch between: one key goes on to the
    /// next friend, another goes back to the player's own view.
    /// The player's own camera is switched off while a friend is watched, and the player's own head is hidden from the
    /// watching camera while it draws.
    /// </summary>
    // After everything that moves the player (PlayerController, dying, waking, teleporting to the plane), so the camera is
    // put after it and is not knocked again before the next frame.
    [DefaultExecutionOrder(10000)]
    public class DownedView : MonoBehaviour
    {
        /// <summary>
        /// For a real player, id is their owner client id. For a test friend, it is whatever the
        /// test set.
        /// </summary>
        public struct Friend
        {
            public ulong id;
            public string name;
            public Transform head;
        }

        /// <summary>
        /// Test friends, set by the tests only and cleared at the start of every run. In the game every other player is a
        /// real NetPlayer network object, so the friends are gathered from those; the tests cannot make network objects,
        /// so they add a transform here instead, and Gather puts them in with the rest.
        /// </summary>
        public static readonly List<Friend> TestFriends = new List<Friend>();

        /// <summary>Set from outside when a view other than this machine's own eyes is being shown.</summary>
        public static bool TourWatching;

        /// <summary>
        /// Only the chosen id lives in watch. The friend list is rebuilt every frame and looked up
        /// again by id.
        /// </summary>
        readonly DownedWatch watch = new DownedWatch();
        readonly List<Friend> friends = new List<Friend>();
        readonly List<ulong> friendIds = new List<ulong>();
        readonly List<Renderer> hidden = new List<Renderer>();

        NetPlayer me;
        InputReader input;
        Camera myEyes;
        Camera watchEyes;
        bool turnedMyEyesOff;
        /// <summary>
        /// Nobody here means the next LateUpdate puts the camera in place at once instead of
        /// sliding it there.
        /// </summary>
        ulong placedFor = DownedWatch.Nobody;

        /// <summary>The machine's own downed view, if there is one.</summary>
        public static DownedView Mine { get; private set; }

        /// <summary>True when this machine's camera is not showing its own player's eyes. Static, so it can be read
        /// from anywhere without a component at hand.</summary>
        public static bool WatchingAFriend
            => TourWatching || (Mine != null && Mine.Watching != DownedWatch.Nobody);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        // A static reference to an object in the scene does not clear itself when the scene goes, so swapping menu and round
        // without a restart must clear it too or it points at something that is no longer there.
        private static void ResetStatics()
        {
            TestFriends.Clear();
            Mine = null;
            TourWatching = false;
        }

        /// <summary>
        /// The camera that looks over the watched friend's shoulder. It is kept separate from this object, whose transform
        /// is the player's head and must not move with the look.
        /// </summary>
        public Camera WatchCamera => watchEyes;

        /// <summary>the name of the friend being watched, or nothing</summary>
        public string WatchingName { get; private set; }

        /// <summary>the id of the friend being watched, or none</summary>
        public ulong Watching => watch.Watching;

        /// <summary>true when there is someone to switch between, which is when the switch is offered at all</summary>
        public bool CanWatch { get; private set; }

        void Awake()
        {
            me = GetComponent<NetPlayer>();
            input = GetComponent<InputReader>();
        }

        void OnEnable()
        {
            // This is the last one enabled. OnDisable only clears it while it is still this one,
            // so a newer view is not wiped.
            Mine = this;
            // These fire for every camera that draws, which is why both handlers return early for
            // any camera but watchEyes.
            RenderPipelineManager.beginCameraRendering += BeforeDrawing;
            RenderPipelineManager.endCameraRendering += AfterDrawing;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeDrawing;
            RenderPipelineManager.endCameraRendering -= AfterDrawing;
            // and hand the player their own view back, because a view that kept itself open after they were alive again
            // would be looking through the wrong head for the rest of the round, and nobody gets there to switch it off
            watch.OwnEyes();
            // Apply runs here and now because Update does not run while disabled, so the player's
            // own camera would otherwise stay off.
            Apply();
            if (Mine == this) Mine = null;
        }

        void OnDestroy()
        {
            // The watching camera is its own root object, not a child, so it is not taken down
            // with this one and has to be destroyed here.
            if (watchEyes != null) Destroy(watchEyes.gameObject);
        }

        /// <summary>Goes round every friend and then back to the player's own view.</summary>
        public void NextFriend()
        {
            if (!Downed()) return;
            Gather();
            watch.Next(friendIds);
        }

        /// <summary>Q. Their own view again.</summary>
        public void BackToOwnEyes() => watch.OwnEyes();

        bool Downed()
        {
            // Only this machine's own player, and only while downed.
            if (me == null || !me.IsMine || me.State != RunPlayerState.Downed) return false;
            // not when the round is already over, because then nobody is coming back and there is nothing of the round
            // left to look at, and the end screen is on instead
            CoopRun run = CoopRun.Instance;
            return run == null || run.Outcome.Value == RunOutcome.None;
        }

        void Gather()
        {
            friends.Clear();
            friendIds.Clear();
            IReadOnlyList<NetPlayer> everyone = NetPlayer.All;
            for (int i = 0; i < everyone.Count; i++)
            {
                NetPlayer n = everyone[i];
                // Only other spawned players who are up, not worn by the mimic and with a head to
                // look from.
                if (n == null || !n.IsSpawned || n.IsMine || n.State != RunPlayerState.Up || n.WornByMimic || n.Head == null) continue;
                friends.Add(new Friend { id = n.OwnerClientId, name = n.DisplayName, head = n.Head });
            }
            // Test friends go after the real ones. A repeated id is harmless because DownedWatch
            // sorts and drops duplicates.
            foreach (Friend f in TestFriends) if (f.head != null) friends.Add(f);
            foreach (Friend f in friends) friendIds.Add(f.id);
        }

        void Update()
        {
            // Gathering every frame lets a friend who has gone down drop out, and Check then moves
            // on from them before any key is read.
            bool downed = Downed();
            Gather();
            watch.Check(downed, friendIds);

            CanWatch = downed && friendIds.Count > 0;
            // The watch key goes on to the next friend, and so does the lighter key while a friend is already being watched;
            // the own-eyes key goes back to the player's own eyes.
            if (downed && GameManager.IsPlaying && input != null && Cursor.lockState == CursorLockMode.Locked)
            {
                // Within one frame, the watch key (or the lighter key while watching) wins over own eyes.
                if (input.WatchFriendPressedThisFrame
                    || (watch.Watching != DownedWatch.Nobody && input.LighterTogglePressedThisFrame))
                    watch.Next(friendIds);
                else if (input.OwnEyesPressedThisFrame)
                    watch.OwnEyes();
            }

            Apply();
        }

        void LateUpdate()
        {
            if (watchEyes == null || !watchEyes.enabled || !Find(watch.Watching, out Friend friend)) return;

            Vector3 eyes = friend.head.position;
            Quaternion look = friend.head.rotation;
            Vector3 from = DownedWatch.Shoulder(eyes, look);
            // Shoulder is the shoulder point itself, so this is the full pull-back, Behind metres
            // straight back along the look.
            Vector3 beyond = DownedWatch.OverTheShoulder(eyes, look, DownedWatch.Behind) - from;
            // Out to where the third person starts, but not through a wall: the camera is nudged up to the wall when the head
            // is right up against one, which the round does to people.
            float room = DownedWatch.Behind;
            // The 1e-4 guard keeps a zero vector from being normalised. The 0.2 m sphere ignores
            // triggers, and the 0.05 m keeps the lens off the wall. Example: a wall hit at 0.6 m
            // gives a room of 0.55, and a hit at 0.2 m is raised to Nearest, 0.35.
            if (beyond.sqrMagnitude > 1e-4f && Physics.SphereCast(from, 0.2f, beyond.normalized, out RaycastHit wall, beyond.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                room = Mathf.Max(DownedWatch.Nearest, wall.distance - 0.05f);
            Vector3 wanted = DownedWatch.OverTheShoulder(eyes, look, room);

            Transform t = watchEyes.transform;
            // Put exactly where the eyes are the first time this is on somebody, and slide after. Sliding from nothing has it
            // pass through the person on its way in.
            if (placedFor != watch.Watching) t.SetPositionAndRotation(wanted, look);
            else
            {
                // The blend is frame-rate independent and uses unscaled time, so it still moves
                // when time is stopped. At 60 fps, dt ≈ 0.0167 and blend ≈ 1 − e^−0.3 ≈ 0.26 of
                // the way each frame.
                float blend = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
                t.SetPositionAndRotation(Vector3.Lerp(t.position, wanted, blend), Quaternion.Slerp(t.rotation, look, blend));
            }
            placedFor = watch.Watching;
        }

        bool Find(ulong id, out Friend friend)
        {
            foreach (Friend f in friends)
                if (f.id == id && f.head != null) { friend = f; return true; }
            friend = default;
            return false;
        }

        void Apply()
        {
            // The id must still be in this frame's list. A friend who just dropped out is never
            // shown.
            bool show = watch.Watching != DownedWatch.Nobody && Find(watch.Watching, out Friend friend);
            WatchingName = show ? Name(watch.Watching) : null;

            // Found lazily, because the head may not exist yet when this component wakes.
            if (myEyes == null && me != null && me.Head != null) myEyes = me.Head.GetComponent<Camera>();

            if (show)
            {
                if (watchEyes == null) Make();
                // Settings are copied each time the watch camera is switched on, so changes to the
                // player's camera are picked up at the next switch. placedFor is reset so the
                // first frame puts the camera straight in place.
                if (!watchEyes.enabled)
                {
                    CopySettings();
                    placedFor = DownedWatch.Nobody;
                    watchEyes.enabled = true;
                }
                // Only one camera renders, and leaving the player's own on as well would draw the world twice.
                if (myEyes != null && myEyes.enabled) { myEyes.enabled = false; turnedMyEyesOff = true; }
            }
            else
            {
                if (watchEyes != null && watchEyes.enabled) watchEyes.enabled = false;
                // The player's camera is only turned back on if this view turned it off, so a
                // camera disabled by something else stays off.
                if (turnedMyEyesOff && myEyes != null) myEyes.enabled = true;
                turnedMyEyesOff = false;
                placedFor = DownedWatch.Nobody;
            }
        }

        string Name(ulong id)
        {
            foreach (Friend f in friends) if (f.id == id) return f.name;
            // An unknown id gives an empty name, not null.
            return "";
        }

        void Make()
        {
            var go = new GameObject("Watching a friend (downed view)");
            // Camera.main returns the first enabled camera with this tag. The player's own camera
            // is off while watching, so lookups of the main camera land here.
            go.tag = "MainCamera";
            watchEyes = go.AddComponent<Camera>();
            // Created off. Apply switches it on only after the settings are copied.
            watchEyes.enabled = false;
            // A camera rendered by the Universal pipeline needs its additional camera data component.
            go.AddComponent<UniversalAdditionalCameraData>();
        }

        void CopySettings()
        {
            if (myEyes == null) return;
            // Everything about how the world is drawn, copied from the player's own camera rather than set up by hand.
            watchEyes.CopyFrom(myEyes);
            watchEyes.targetTexture = myEyes.targetTexture;
            UniversalAdditionalCameraData source = myEyes.GetUniversalAdditionalCameraData();
            UniversalAdditionalCameraData mine = watchEyes.GetUniversalAdditionalCameraData();
            // Without additional data on either camera, only what CopyFrom carried over applies.
            if (source == null || mine == null) return;
            // Everything the picture is made with, matched to the player's own, because a picture that is colder or
            // dirtier or edged differently than the person's own makes pressing Q jar rather than settle.
            mine.renderPostProcessing = source.renderPostProcessing;
            mine.antialiasing = source.antialiasing;
            mine.antialiasingQuality = source.antialiasingQuality;
            mine.renderShadows = source.renderShadows;
            mine.volumeLayerMask = source.volumeLayerMask;
            mine.dithering = source.dithering;
        }

        void BeforeDrawing(ScriptableRenderContext context, Camera camera)
        {
            if (camera != watchEyes || me == null || me.Head == null) return;
            // Only for the camera looking over a friend's shoulder: this player's own head is hidden from it while it draws.
            hidden.Clear();
            foreach (Renderer r in me.Head.GetComponentsInChildren<Renderer>())
            {
                // Renderers that were already off are skipped, so AfterDrawing does not switch on
                // something meant to stay hidden.
                if (!r.enabled) continue;
                r.enabled = false;
                hidden.Add(r);
            }
        }

        void AfterDrawing(ScriptableRenderContext context, Camera camera)
        {
            if (camera != watchEyes) return;
            // A renderer destroyed between the two callbacks is skipped.
            foreach (Renderer r in hidden) if (r != null) r.enabled = true;
            hidden.Clear();
        }
    }

    /// <summary>
    /// Which friend a downed player is watching, kept apart from the machine's camera so the cycling can be checked
    /// without anything to look through.
    /// </summary>
    public class DownedWatch
    {
        /// <summary>
        /// No client id can be this value, and Sort drops it from any list it is given.
        /// </summary>
        public const ulong Nobody = ulong.MaxValue;

        /// <summary>how far behind the head for the looking-over-the-shoulder view</summary>
        public const float Behind = 1.7f;
        /// <summary>
        /// Above, Aside and Nearest are metres, measured from the friend's eyes.
        /// </summary>
        public const float Above = 0.35f;
        public const float Aside = 0.45f;
        public const float Nearest = 0.35f;

        public ulong Watching { get; private set; } = Nobody;

        readonly List<ulong> sorted = new List<ulong>();

        /// <summary>Goes on to the next friend, wrapping round to the first.</summary>
        public void Next(IList<ulong> friendsUp)
        {
            // Friends are cycled in id order, so the order is the same whatever order the list
            // arrives in.
            Sort(friendsUp);
            if (sorted.Count == 0) { Watching = Nobody; return; }
            if (Watching == Nobody) { Watching = sorted[0]; return; }

            int at = sorted.IndexOf(Watching);
            // The watched friend is gone, so the next larger id is taken, wrapping to the
            // smallest. Example: with {2, 5, 9}, watching 6 goes to 9 and watching 10 goes to 2.
            if (at < 0)
            {
                foreach (ulong id in sorted) if (id > Watching) { Watching = id; return; }
                Watching = sorted[0];
                return;
            }
            // This wraps from the last friend to the first. Example: with {2, 5, 9}, watching 9
            // goes to 2.
            Watching = sorted[(at + 1) % sorted.Count];
        }

        public void OwnEyes() => Watching = Nobody;

        /// <summary>
        /// Back to the player's own eyes once they are no longer downed; on to the next friend when the one being watched
        /// is no longer up.
        /// </summary>
        public void Check(bool downed, IList<ulong> friendsUp)
        {
            if (!downed) { Watching = Nobody; return; }
            if (Watching == Nobody) return;
            for (int i = 0; i < friendsUp.Count; i++)
                if (friendsUp[i] == Watching) return;

            // Next moves on to another friend, or to Nobody when no one is up.
            Next(friendsUp);
        }

        void Sort(IList<ulong> friendsUp)
        {
            sorted.Clear();
            if (friendsUp != null)
                foreach (ulong id in friendsUp)
                    if (id != Nobody && !sorted.Contains(id)) sorted.Add(id);
            sorted.Sort();
        }

        /// <summary>
        /// Where the camera goes when the room behind it is this wide: out behind and a little above, over the right
        /// shoulder, with the sideways offset kept level.
        /// </summary>
        public static Vector3 OverTheShoulder(Vector3 eyes, Quaternion look, float room)
        {
            Vector3 forward = look * Vector3.forward;
            // Up crossed with forward stays level when the head pitches. Example: forward (0, 0,
            // 1) gives right (1, 0, 0). Looking straight up or down, the cross is near zero, so
            // the head's own right is used instead.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            if (right.sqrMagnitude < 1e-4f) right = look * Vector3.right;
            right.y = 0f;
            right.Normalize();
            Vector3 shoulder = eyes + Vector3.up * Above + right * Aside;
            // Room is held to 0.35–1.7 m, so the camera never sits on the eyes or further back
            // than Behind.
            float behind = Mathf.Clamp(room, Nearest, Behind);
            return shoulder - forward * behind;
        }

        /// <summary>The point over the shoulder that the camera is pulled back from, checked for walls from here.</summary>
        public static Vector3 Shoulder(Vector3 eyes, Quaternion look)
            => OverTheShoulder(eyes, look, 0f) + look * Vector3.forward * Nearest;
    }
}

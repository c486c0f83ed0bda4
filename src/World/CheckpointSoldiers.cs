using System.Collections.Generic;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The soldiers at each checkpoint barricade. Soldiers the scene already put under a barricade
    /// are kept. Each other barricade gets men from their prefabs, at the places that
    /// <see cref="SoldierPlan"/> gives. A man whose spot is taken is moved rather than stood on. He
    /// is left out if nowhere nearby fits.
    ///
    /// They react to what is said at their post. They take turns to speak, wave, level their
    /// weapons at the player and fire the warning shot.
    /// </summary>
    public class CheckpointSoldiers : MonoBehaviour
    {
        static CheckpointSoldiers instance;
        public static CheckpointSoldiers Instance => instance;

        public const string ResourceFolder = "Soldiers";

        const string WallName = "Barricade wall (invisible)";
        const float BodyRadius = 0.35f;
        const float BodyLow = 0.45f;
        const float BodyHigh = 1.55f;

        readonly List<Transform> posts = new List<Transform>();
        readonly List<SoldierBody> soldiers = new List<SoldierBody>();

        /// <summary>The bodies of the checkpoint at that index, or null if there is no such checkpoint.</summary>
        public IReadOnlyList<SoldierBody> SoldiersAt(int postIndex)
        {
            // An index past the last post gives null, not an empty list. So does any index when
            // Rescan found no posts.
            return postIndex < 0 || postIndex >= alerts.Count ? null : alerts[postIndex].men;
        }

        /// <summary>
        /// What the soldiers at one post are doing about you.
        /// </summary>
        class Alert
        {
            public readonly List<SoldierBody> men = new List<SoldierBody>();

            /// <summary>Whose turn it is to say the next thing. Not a coin toss: a man should not say his line twice running.</summary>
            public int nextSpeaker;

            /// <summary>While you stand here, the men level their weapons at you until this.</summary>
            public float aimUntil;

            /// <summary>The man who fires the warning shot.</summary>
            public SoldierBody shooter;

            /// <summary>True once that man has started to fire, so it happens once.</summary>
            public bool shotStarted;
        }

        /// <summary>One bucket per barricade, index-matched to <see cref="posts"/>.</summary>
        readonly List<Alert> alerts = new List<Alert>();

        public int PostCount => posts.Count;
        public IReadOnlyList<SoldierBody> Soldiers => soldiers;

        bool warned;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // With domain reload off, a stale instance from the last play session would make
            // MakeOne return early.
            instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void MakeOne()
        {
            if (instance != null)
            {
                return;
            }

            GameObject host = new GameObject("Checkpoint Soldiers");
            // Survives scene loads. Each load rescans this one object; no new one is made.
            DontDestroyOnLoad(host);
            instance = host.AddComponent<CheckpointSoldiers>();
        }

        void OnEnable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            Rescan();
        }

        void Start()
        {
            Rescan();
        }

        /// <summary>
        /// The barricades, and who stands at each. A barricade with soldiers already under it keeps
        /// them. The others get theirs from the plan. Runs again each time a scene loads.
        /// </summary>
        public void Rescan()
        {
            posts.Clear();
            soldiers.Clear();
            alerts.Clear();

            // No graphics device at all (headless batch mode): nobody to see.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            foreach (Transform transform in FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (transform.name.StartsWith("Checkpoint barricade", System.StringComparison.Ordinal)
                    && transform.Find(WallName) != null)
                {
                    posts.Add(transform);
                }
            }

            // The same order the voices use for the east gate: the man who says the first thing
            // is the one at the gate itself.
            posts.Sort((a, b) =>
            {
                Vector3 wa = a.Find(WallName).position;
                Vector3 wb = b.Find(WallName).position;
                // Sorted by x, then z, as CheckpointVoices sorts its posts, and both keep only
                // barricades with the invisible wall. So post i here is post i there, and the
                // voices' index reaches the right men. Change one order without the other and they
                // no longer match.
                return wa.x == wb.x ? wa.z.CompareTo(wb.z) : wa.x.CompareTo(wb.x);
            });

            for (int i = 0; i < posts.Count; i++)
            {
                alerts.Add(new Alert());
                Stand(i, posts[i], alerts[i]);
            }
        }

        void Stand(int index, Transform group, Alert alert)
        {
            // Soldiers the scene already put under this barricade are kept as they are.
            SoldierBody[] found = group.GetComponentsInChildren<SoldierBody>(true);
            // Men stood by an earlier Rescan are children of this barricade. A second Rescan over
            // the same scene finds them here and keeps them rather than standing a second set.
            if (found.Length > 0)
            {
                soldiers.AddRange(found);
                alert.men.AddRange(found);
                return;
            }

            Transform wall = group.Find(WallName);
            Vector3 along = wall.rotation * Vector3.forward;
            Vector3 across = wall.rotation * Vector3.right;

            // The road under the wall.
            Vector3 wanted = wall.position - Vector3.up * 0.7f;

            foreach (SoldierPlan.Place place in SoldierPlan.PlacesFor(index, wanted, along, across))
            {
                GameObject prefab = Resources.Load<GameObject>(ResourceFolder + "/" + place.id);
                if (prefab == null)
                {
                    if (!warned)
                    {
                        Debug.LogWarning("[HUSK] Resources/" + ResourceFolder + "/" + place.id
                            + " is missing: no soldiers. Run Tools > HUSK > Build Soldiers.");
                    }

                    // Set whatever happened and never cleared by Rescan. A missing prefab is
                    // reported once for the life of this object, not once per man or per scene.
                    warned = true;
                    continue;
                }

                // A capsule check against everything solid: a man already there, another body,
                // and the invisible wall all count.
                if (!FindFreeSpot(place.position, wanted.y, along, across, out Vector3 feet))
                {
                    Debug.LogWarning("[HUSK] No free spot for " + place.id + " at checkpoint " + index
                        + ": he is left out.");
                    continue;
                }

                // The man from his prefab, facing the way the plan says. He gets a body if the
                // prefab has none.
                GameObject man = Object.Instantiate(prefab, feet, Quaternion.Euler(0f, place.yaw, 0f), group);
                man.name = "Soldier (" + place.id + ")";
                SoldierBody body = man.GetComponent<SoldierBody>();
                if (body == null)
                {
                    body = man.AddComponent<SoldierBody>();
                }

                // The plan's id replaces whatever the prefab carried, so a man's id always names
                // the prefab he was loaded from.
                body.id = place.id;
                soldiers.Add(body);
                alert.men.Add(body);
            }
        }

        /// <summary>
        /// One line said at a post. The men there take turns to say it. A wave line sends one or
        /// more of them waving. An aim line has them all level their weapons at the player.
        /// Returns where the speaker's mouth is, for the voice to come from. Returns null when the
        /// post has no one to speak.
        /// </summary>
        public Vector3? Said(int postIndex, SoldierLine line, float heat, Vector3 player, float now)
        {
            if (postIndex < 0 || postIndex >= alerts.Count || alerts[postIndex].men.Count == 0)
            {
                return null;
            }

            Alert alert = alerts[postIndex];
            int count = alert.men.Count;

            // Take turns rather than toss a coin: one man should not say his line twice running.
            int speaker = alert.nextSpeaker++ % count;
            SoldierBody body = alert.men[speaker];

            // The whole reaction comes from one table.
            SoldierReaction reaction = SoldierReactions.For(line, heat);
            switch (reaction.what)
            {
                case SoldierDo.Wave:
                {
                    int waving = Mathf.Min(reaction.men, count);
                    for (int i = 0; i < waving; i++)
                    {
                        // Wavers start at the speaker and wrap round. With 3 men, speaker 2 and
                        // reaction.men 2, men 2 and 0 wave. Asking for more men than stand here
                        // waves each once.
                        SoldierBody man = alert.men[(speaker + i) % count];
                        if (man.Wave(reaction.heat))
                        {
                            // He faces the player for the length of the wave plus half a second. A
                            // man whose Wave returned false is not turned.
                            man.FaceTowards(player, SoldierClips.Seconds(SoldierClips.WaveBack) / SoldierReactions.WaveSpeed(reaction.heat) + 0.5f);
                        }
                    }

                    break;
                }
                case SoldierDo.Aim:
                    // Each aim line restarts the nine seconds and makes its speaker the shooter.
                    alert.aimUntil = now + SoldierReactions.AimHoldSeconds;
                    alert.shooter = body;
                    foreach (SoldierBody man in alert.men)
                    {
                        man.SetAiming(true);
                        man.FaceTowards(player, 0.6f);
                    }

                    break;
            }

            return body.MouthPosition;
        }

        /// <summary>
        /// Keep the men's rifles on the player while he stands here, and put them down when he has
        /// gone. Called from the voices' tick for each post.
        /// </summary>
        public void Watch(int postIndex, Vector3 player, float distance, float now, float lastWarningWithin)
        {
            if (postIndex < 0 || postIndex >= alerts.Count)
            {
                return;
            }

            Alert alert = alerts[postIndex];
            bool stillAiming = false;
            foreach (SoldierBody man in alert.men)
            {
                if (!man.IsAiming)
                {
                    continue;
                }

                // Rifles go down once the look-out is over.
                if (!SoldierReactions.StillAiming(now, alert.aimUntil, distance, lastWarningWithin))
                {
                    man.SetAiming(false);
                    continue;
                }

                man.FaceTowards(player, 0.5f);
                stillAiming = true;
            }

            // With no one still aiming the look-out is over. The shooter is forgotten and the shot
            // flag cleared, so the next aim line names a new shooter.
            if (!stillAiming && alert.shooter != null)
            {
                alert.shooter = null;
                alert.shotStarted = false;
            }
        }

        /// <summary>
        /// The warning shot is about to be fired. The shooter turns to the player and starts to
        /// fire, a little before the shot is heard. This happens once for each shot.
        /// </summary>
        public void ShotComing(int postIndex, Vector3 player)
        {
            SoldierBody shooter = ShooterOf(postIndex, out Alert alert);
            // Once shotStarted is set, calls before ShotFired do nothing. Called every frame while
            // the shot is near, he still fires only once.
            if (shooter == null || alert.shotStarted)
            {
                return;
            }

            alert.shotStarted = true;
            shooter.FaceTowards(player, 1.2f);
            shooter.FireWarningShot();
        }

        /// <summary>
        /// The shot is fired. The shooter's muzzle flashes, and the shot is heard from the muzzle.
        /// If he had not started to fire yet, he turns and fires there and then. Returns null when
        /// the post has no one.
        /// </summary>
        public Vector3? ShotFired(int postIndex, Vector3 player)
        {
            SoldierBody shooter = ShooterOf(postIndex, out Alert alert);
            if (shooter == null)
            {
                return null;
            }

            // If ShotComing did not start him, he turns and fires now, so the shot still has its
            // shooter and flash.
            if (!alert.shotStarted)
            {
                shooter.FaceTowards(player, 1.2f);
                shooter.FireWarningShot();
            }

            // Cleared so the next shot at this post can be started again.
            alert.shotStarted = false;
            shooter.Flash();
            return shooter.MuzzlePosition;
        }

        SoldierBody ShooterOf(int postIndex, out Alert alert)
        {
            alert = postIndex >= 0 && postIndex < alerts.Count ? alerts[postIndex] : null;
            if (alert == null || alert.men.Count == 0)
            {
                return null;
            }

            // Before any aim line names a shooter, the first man fires.
            return alert.shooter != null ? alert.shooter : alert.men[0];
        }

        /// <summary>
        /// Where on the road a soldier can be stood without being trapped inside a barricade or
        /// another man. This is the wanted spot if it is clear. If not, it is the first clear one
        /// of <see cref="SoldierPlan.Alternatives"/>, in order. The ground height is read again at
        /// the spot found. Returns false if all of those are taken, and writes the wanted spot into
        /// <paramref name="feet"/>.
        /// </summary>
        public static bool FindFreeSpot(Vector3 wanted, float roadGround, Vector3 along, Vector3 across,
            out Vector3 feet)
        {
            if (Fits(wanted, roadGround, out feet))
            {
                return true;
            }

            foreach (Vector3 spot in SoldierPlan.Alternatives(wanted, along, across))
            {
                if (Fits(spot, roadGround, out feet))
                {
                    return true;
                }
            }

            // On failure feet is the wanted spot at its own height, not at road height.
            feet = wanted;
            return false;
        }

        static bool Fits(Vector3 spot, float roadGround, out Vector3 feet)
        {
            feet = spot;
            feet.y = roadGround;
            // The ray starts 3 m above the spot and reaches 5 m below it. A hit counts as ground
            // only within BodyRadius (0.35 m) of the road height. A crate top or a pit is ignored
            // and the road height is kept.
            if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out RaycastHit ground, 8f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(ground.point.y - roadGround) < BodyRadius)
            {
                feet.y = ground.point.y;
            }

            // Anything solid on the default raycast layers, which is what a man is standing among.
            return !Physics.CheckCapsule(feet + Vector3.up * BodyLow, feet + Vector3.up * BodyHigh,
                BodyRadius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        }
    }
}

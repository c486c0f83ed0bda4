using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Net;
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// A thing that opens and shuts: a drawer, a wardrobe, a cupboard or a chest. Its moving parts slide or
    /// swing between their shut and open poses. In a shared game the host is asked to open or shut it
    /// (<see cref="Husk.Net.CoopRun.AskToOpenOrShut(ShutPlace)"/>).
    /// </summary>
    public class ShutPlace : MonoBehaviour, IInteractable
    {
        /// <summary>What kind of thing this is: what the prompt calls it and how it sounds.</summary>
        [Tooltip("Drawer, Wardrobe, Cupboard or Chest: what the prompt calls it and how it sounds.")]
        public PlaceKind kind = PlaceKind.Drawer;

        /// <summary>The parts that move (the drawer, the doors, the lid).</summary>
        [Tooltip("The parts that move (the drawer, the doors, the lid).")]
        public Transform[] movers = new Transform[0];

        /// <summary>Each part's place (in its parent's space) when shut.</summary>
        [Tooltip("Each part's place and turn (in its parent's space) when shut and when open.")]
        public Vector3[] shutPosition = new Vector3[0];

        /// <summary>Each part's place (in its parent's space) when open.</summary>
        [Tooltip("Each part's place and turn (in its parent's space) when shut and when open.")]
        public Vector3[] openPosition = new Vector3[0];

        /// <summary>
        /// Index i in movers, shutPosition, openPosition, shutTurn and openTurn describes the same
        /// part. Pose reads all five arrays at i, so each must be at least as long as movers.
        /// </summary>
        public Quaternion[] shutTurn = new Quaternion[0];

        public Quaternion[] openTurn = new Quaternion[0];

        [Tooltip("Seconds to open or shut. Quick (owner: no risk in opening one).")]
        [Min(0.05f)]
        public float seconds = 0.35f;

        [Tooltip("What a thing put inside is fixed to: the drawer that slides, or the carcass of a wardrobe, a cupboard or a chest.")]
        [SerializeField] private Transform inside;

        public bool IsOpen { get; private set; }

        /// <summary>How far it has come, 0 shut to 1 open.</summary>
        public float Openness { get; private set; }

        /// <summary>What a thing put in must be fixed to: the drawer that slides or the carcass of a
        /// wardrobe, a cupboard or a chest; this object when nothing was set.</summary>
        public Transform Inside => inside != null ? inside : transform;

        public void SetInside(Transform part) => inside = part;

        /// <summary>What the prompt names it ("wardrobe", "chest").</summary>
        public string Noun => kind == PlaceKind.Wardrobe ? "wardrobe"
            : kind == PlaceKind.Cupboard ? "cupboard"
            : kind == PlaceKind.Chest ? "chest"
            : "drawer";

        /// <summary>
        /// "the " + Noun is translated as one phrase, so a language can change the article.
        /// </summary>
        public string Prompt => Texts.F(IsOpen ? "E: shut {0}" : "E: open {0}", Texts.T("the " + Noun));

        public void Interact()
        {
            // In a shared game the host decides, so every screen opens or shuts it together.
            if (CoopRun.Instance != null)
            {
                // Nothing changes here. The place moves only when the host's answer arrives
                // through SetFromServer.
                CoopRun.Instance.AskToOpenOrShut(this);
                return;
            }
            SetOpen(!IsOpen, true);
        }

        public void SetOpen(bool open, bool sound)
        {
            // Asking for the current state does nothing: no sound and no animation.
            if (open == IsOpen)
            {
                return;
            }
            IsOpen = open;
            if (sound)
            {
                ShutPlaceSounds.Play(this, open);
            }
            // Turning the component on starts Update, which animates the parts and turns itself
            // off again at the end.
            enabled = true;
        }

        /// <summary>What the host decided.</summary>
        public void SetFromServer(bool open) => SetOpen(open, true);

        /// <summary>Open or shut at once, posed to match, without sound or movement (for loading a save).</summary>
        public void Snap(bool open)
        {
            // Snap does not touch enabled. If Update is running, it finds Openness already at the
            // target and stops.
            IsOpen = open;
            Openness = open ? 1f : 0f;
            Pose(Openness);
        }

        /// <summary>Poses the parts at an openness, without sound and without changing the state.</summary>
        internal void PoseAt(float openness) => Pose(openness);

        private void Update()
        {
            float target = IsOpen ? 1f : 0f;
            // Moves 1/seconds per second. With 0.35 s at 60 fps that is about 0.048 per frame, and
            // the minimum of 0.05 s keeps the division bounded.
            Openness = Mathf.MoveTowards(Openness, target, Time.deltaTime / seconds);
            Pose(Openness);
            if (Mathf.Approximately(Openness, target))
            {
                enabled = false;
            }
        }

        /// <summary>Every part at an openness between 0 (shut) and 1 (open).</summary>
        private void Pose(float t)
        {
            // Ease in and out.
            float w = t * t * (3f - (2f * t));
            // The eased value stays in 0..1 while t does, so the unclamped lerp and slerp never
            // overshoot.
            for (int i = 0; i < movers.Length; i++)
            {
                if (movers[i] == null)
                {
                    continue;
                }
                movers[i].localPosition = Vector3.LerpUnclamped(shutPosition[i], openPosition[i], w);
                movers[i].localRotation = Quaternion.SlerpUnclamped(shutTurn[i], openTurn[i], w);
            }
        }

        /// <summary>
        /// Every place in the scene, in name order, so that a place can be named by its index.
        /// </summary>
        public static IReadOnlyList<ShutPlace> All
        {
            get
            {
                // Destroyed places are dropped.
                all.RemoveAll(p => p == null);
                // Names are compared ordinally, so the order does not depend on culture. List.Sort
                // is not stable, so places with the same name have no fixed order between them.
                if (!sorted)
                {
                    // A list grown since the sort is sorted again.
                    all.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                    sorted = true;
                }
                return all;
            }
        }

        private static readonly List<ShutPlace> all = new List<ShutPlace>();
        private static bool sorted;

        /// <summary>The place's index in <see cref="All"/>, or -1 when it is not there.</summary>
        public static int IndexOf(ShutPlace place)
        {
            // Reading All here drops destroyed places and sorts first, so the index matches what
            // All returns.
            IReadOnlyList<ShutPlace> places = All;
            for (int i = 0; i < places.Count; i++)
            {
                if (places[i] == place)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Clears the statics when play starts.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs before the first scene loads, so places from an earlier play session are not
            // kept when the domain is not reloaded.
            all.Clear();
            sorted = false;
        }

        private void Awake()
        {
            all.Add(this);
            // The list is re-sorted when it is next read.
            sorted = false;
            // Idle places do no per-frame work until SetOpen turns them on.
            enabled = false;
        }

        /// <summary>
        /// Removing keeps the order, so no re-sort is needed.
        /// </summary>
        private void OnDestroy() => all.Remove(this);

        /// <summary>The place a thing belongs to, looking up its parents; null when it is in none.</summary>
        public static ShutPlace Holding(Component thing)
        {
            if (thing == null)
            {
                return null;
            }
            // Also finds a ShutPlace on the thing's own object; the nearest one up the hierarchy
            // wins.
            return thing.GetComponentInParent<ShutPlace>();
        }
    }
}

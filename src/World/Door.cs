using System;
using UnityEngine;
using Husk.Core;
using Husk.Net;      // CoopRun, which decides doors in a co-op run
using Husk.Player;   // LocalPlayer: the opener's eyes, for the push-away

namespace Husk.World
{
    /// <summary>
    /// A hinged door: open or shut, and lockable. The hinge stays where the map
    /// put it; only the leaf turns. A locked door refuses, and says so through
    /// TriedWhileLocked each time it is tried.
    /// </summary>
    public class Door : MonoBehaviour, IInteractable
    {
        public bool IsOpen => open;

        /// <summary>How long a swing takes, in seconds.</summary>
        public float SecondsToOpen => secondsToOpen;

        [Tooltip("Locked doors ignore the player until something calls Unlock.")]
        public bool locked;
        [Tooltip("Tick for the front door: the way out of the house.")]
        public bool isExit;
        [Tooltip("Tick for a door that never opens, whoever tries and whatever happens: the back door the Cryptid locked (2026-11-20). It is not an exit, and nothing can force it (the corn, the figure, a scare, the server).")]
        public bool sealedShut;

        /// <summary>True while this door has a bar across it that has not been
        /// lifted: a forced opening is refused.</summary>
        public bool Barred => bar != null && !bar.Lifted;

        bool open;
        float progress;                 // 0 shut, 1 open

        void Awake()
        {
            // This is the starting way only. SwingAwayFrom may replace it at each opening.
            swingSign = openAngle >= 0f ? 1f : -1f;
            // The shut pose is captured once here. The door must be shut when it wakes, because
            // the away test and clearance sweeps are measured from this pose.
            closedRotation = transform.localRotation;
            closedRight = transform.right;
            bar = GetComponent<BarredDoor>();
            MeasureDoorway();
            MeasureClearance();
        }

        Quaternion closedRotation;
        Vector3 closedRight;
        BarredDoor bar;
        Vector3 doorwayCentre;
        Vector3 alongWall;
        Vector3 leafCentre;
        Vector3 leafSize;

        /// <summary>
        /// Where the doorway is, and how wide: the extent of the door's own meshes
        /// along the wall (local z), and the leaf's own centre and size in local
        /// space. Computed from the meshes rather than the collider.
        /// </summary>
        void MeasureDoorway()
        {
            alongWall = transform.forward;
            alongWall.y = 0f;
            // This falls back to world forward when the door's forward is nearly vertical and has
            // no flat direction.
            alongWall = alongWall.sqrMagnitude > 0.0001f ? alongWall.normalized : Vector3.forward;

            var lo = float.MaxValue; var hi = float.MinValue;
            var leafLo = Vector3.one * float.MaxValue;
            var leafHi = Vector3.one * float.MinValue;
            foreach (var filter in GetComponentsInChildren<MeshFilter>())
            {
                if (filter.sharedMesh == null) continue;
                var b = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick each of the 8 corners of the mesh bounds: bit 0 gives x,
                    // bit 1 gives y, bit 2 gives z.
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    var local = transform.InverseTransformPoint(
                        filter.transform.TransformPoint(corner));
                    var z = local.z * transform.lossyScale.z;
                    if (z < lo) lo = z;
                    if (z > hi) hi = z;
                    leafLo = Vector3.Min(leafLo, local);
                    leafHi = Vector3.Max(leafHi, local);
                }
            }
            // With no mesh, lo stays above hi.
            if (lo > hi) { lo = 0f; hi = 1f; }        // no meshes: a one-metre opening
            // The doorway is never narrower than 0.3 m.
            doorwayWidth = Mathf.Max(0.3f, hi - lo);
            doorwayCentre = transform.position + alongWall * ((lo + hi) * 0.5f);

            // With no mesh the leaf size stays zero, and MeasureClearance then skips the sweep.
            if (leafLo.x <= leafHi.x)
            {
                leafCentre = (leafLo + leafHi) * 0.5f;
                leafSize = leafHi - leafLo;
            }
        }

        /// <summary>
        /// The middle of the doorway, the direction through it (flat, along the
        /// shut leaf's right), and its width along the wall.
        /// </summary>
        public Vector3 DoorwayCentre => doorwayCentre;
        public Vector3 ThroughTheDoorway
        {
            get
            {
                var across = closedRight; across.y = 0f;
                return across.sqrMagnitude > 0.0001f ? across.normalized : Vector3.right;
            }
        }
        public float DoorwayWidth => doorwayWidth;

        public string Prompt => (locked || sealedShut) ? lockedPrompt : (open ? "E: close" : "E: open");

        /// <summary>What the prompt says while the door is locked. The game manager
        /// rewrites this for the front door.</summary>
        [Tooltip("What the prompt says while the door is locked. The game manager rewrites this for the front door.")]
        public string lockedPrompt = "Locked";

        public void Interact()
        {
            // A locked or sealed door only raises the event. It neither swings nor asks the host.
            if (locked || sealedShut) { TriedWhileLocked?.Invoke(); return; }
            // In a co-op run the host decides, and its swing reaches everyone;
            // alone, the door swings here.
            if (CoopRun.Instance != null)
                CoopRun.Instance.AskForDoor(this, OpenerEyes());
            else
            {
                // The side is chosen only when opening. Shutting keeps the side the door opened
                // on.
                if (!open) SwingAwayFrom(OpenerEyes());
                SetOpen(!open);
            }
        }

        /// <summary>Where the opener is, for the push-away: the local player's
        /// eyes, otherwise the main camera, otherwise the door itself.</summary>
        Vector3 OpenerEyes()
        {
            var p = LocalPlayer.Controller;
            // 1.6 m above the controller's position stands in for eye height.
            if (p != null) return p.transform.position + Vector3.up * 1.6f;
            return Camera.main != null ? Camera.main.transform.position : transform.position;
        }

        /// <summary>The host's answer to a door request, the one place a
        /// host-owned door opens and shuts. An opening unlocks it and swings away
        /// from the opener; a sealed door ignores it.</summary>
        public void SetFromServer(bool value, Vector3 opener)
        {
            // Even the host cannot open a sealed door.
            if (sealedShut) return;                      // the back door never opens
            if (value) { locked = false; if (!open) SwingAwayFrom(opener); }
            SetOpen(value);
        }

        /// <summary>Unlocks the door, unless it is sealed shut.</summary>
        public void Unlock() { if (!sealedShut) locked = false; }
        public void Close() => SetOpen(false);

        /// <summary>Something pushes the door open from a place: it unlocks and
        /// swings away from there. A sealed or barred door stays shut.</summary>
        public void ForceOpen(Vector3 pushedFrom)
        {
            if (sealedShut || Barred) return;
            if (!open) SwingAwayFrom(pushedFrom);
            ForceOpen();
        }

        /// <summary>Where the most recent opener stood, as the door chose its
        /// swing from it.</summary>
        public Vector3 LastOpener { get; private set; }

        /// <summary>+1 or -1: the way this door swings (openAngle's sign, or the chosen
        /// way, which can differ per opener).</summary>
        public int SwingSide => swingSign > 0f ? 1 : -1;

        /// <summary>How far it swings, in degrees.</summary>
        public float SwingAngle => swingAngle >= 0f ? swingAngle : Mathf.Abs(openAngle);

        /// <summary>True if the door swings away from whoever opens it.</summary>
        public bool SwingsBothWays => swingsBothWays;

        /// <summary>Which sign of swing is away from this opener: -1 when the opener
        /// stands on the side the shut leaf's right vector points to, otherwise +1.</summary>
        public int AwaySideFrom(Vector3 opener)
            => Vector3.Dot(opener - transform.position, closedRight) > 0f ? -1 : 1;

        /// <summary>How far the door can swing one way without meeting something:
        /// side is +1 or -1.</summary>
        public float ClearAngle(int side)
        {
            // A negative value means not yet measured, so the first query does the sweep.
            if (clearPositive < 0f) MeasureClearance();
            return side > 0 ? clearPositive : clearNegative;
        }

        /// <summary>Which way a swing from this opener should go: away from them,
        /// unless that way is not clear and the other is, in which case the other
        /// way. One that is clear nowhere keeps away.</summary>
        public int SideFor(Vector3 opener)
        {
            ChooseSide(opener, out var side, out _);
            return side;
        }

        void SwingAwayFrom(Vector3 opener)
        {
            LastOpener = opener;
            ChooseSide(opener, out var away, out var angle);
            // Mid-swing the door keeps its own way; the choice lands once the
            // door is shut again.
            if (progress > 0.001f)
            {
                // Only a door that is shutting and would change side records the choice. Update
                // then finishes the shut before opening the new way. An opening mid-swing keeps
                // its way.
                if (!open && away != SwingSide) { pendingSide = away; pendingAngle = angle; }
                return;
            }
            swingSign = away;
            swingAngle = angle;
        }

        void ChooseSide(Vector3 opener, out int side, out float angle)
        {
            var max = Mathf.Abs(openAngle);
            if (!swingsBothWays) { side = openAngle >= 0f ? 1 : -1; angle = max; return; }
            var away = AwaySideFrom(opener);
            // Away if it swings that far: that's the ordinary case (swing away)
            var want = Mathf.Min(MinUsefulAngle, max);
            var clearAway = ClearAngle(away);
            var clearNear = ClearAngle(-away);
            if (clearAway >= want) { side = away; angle = Mathf.Min(max, clearAway); }
            else if (clearNear >= want) { side = -away; angle = Mathf.Min(max, clearNear); }
            else { side = away; angle = max; }          // clear nowhere: away, full swing
        }

        /// <summary>The clear swing either side of closed, tested in 5-degree steps
        /// from 10 degrees with a thin slab the size of the leaf, turned about the
        /// hinge. Both ways are the full angle for a one-way door or a leaf shallower
        /// than 0.4.</summary>
        void MeasureClearance()
        {
            var max = Mathf.Abs(openAngle);
            clearPositive = clearNegative = max;
            // A leaf shallower than 0.4 local units is not swept, and both sides keep the full
            // angle.
            if (!swingsBothWays || leafSize.z < 0.4f) return;
            // Transforms moved this frame are pushed to physics so the overlap tests see them.
            Physics.SyncTransforms();
            var parent = transform.parent != null ? transform.parent.rotation : Quaternion.identity;
            // The leaf's centre, moved 0.15 along its depth, and a thin slab a
            // little smaller than the leaf.
            var centre = Vector3.Scale(new Vector3(leafCentre.x, leafCentre.y, leafCentre.z + 0.15f), transform.lossyScale);
            var half = Vector3.Scale(
                new Vector3(0.015f, Mathf.Max(0.05f, leafSize.y * 0.5f - 0.2f), Mathf.Max(0.05f, leafSize.z * 0.5f - 0.2f)),
                transform.lossyScale);
            foreach (var side in new[] { 1, -1 })
            {
                var clear = max;
                // The sweep tests 10, 15, ... up to the full angle. The 0.01 lets the last step
                // survive float error. At 95 that is 18 tests.
                for (var degrees = 10f; degrees <= max + 0.01f; degrees += 5f)
                {
                    var rotation = parent * closedRotation * Quaternion.Euler(0f, degrees * side, 0f);
                    var hit = Blocker(transform.position + rotation * centre, half, rotation);
                    if (hit != null)
                    {
                        // The clear angle is the last step that passed. A hit at 10 gives 5, which
                        // is below any useful angle.
                        clear = degrees - 5f;
                        var blockerName = hit.transform.parent != null ? hit.transform.parent.name + "/" : "";
                        blockerName += hit.name;
                        if (side > 0) blockedPositive = blockerName; else blockedNegative = blockerName;
                        break;
                    }
                }
                if (side > 0) clearPositive = clear; else clearNegative = clear;
            }
        }

        /// <summary>
        /// All doors share this buffer, and each test sees at most 16 colliders.
        /// </summary>
        static readonly Collider[] overlaps = new Collider[16];

        /// <summary>The first collider in the sweep that is not a character, not
        /// this door's own parts and not on a moving (non-kinematic) rigidbody:
        /// what a swing would meet. Triggers are ignored.</summary>
        Collider Blocker(Vector3 centre, Vector3 half, Quaternion turn)
        {
            var n = Physics.OverlapBoxNonAlloc(centre, half, overlaps, turn, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++)
            {
                var c = overlaps[i];
                if (c == null || c is CharacterController) continue;     // standing bodies are no answer
                if (c.GetComponentInParent<Door>() == this) continue;
                // Loose physics props move out of the way; kinematic and static
                // colliders block.
                if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;
                return c;
            }
            return null;
        }

        /// <summary>What the swing to a side would meet, as parent/name, empty
        /// when that side is clear.</summary>
        public string BlockedBy(int side)
        {
            if (clearPositive < 0f) MeasureClearance();
            return side > 0 ? blockedPositive : blockedNegative;
        }
        float clearPositive = -1f;
        float clearNegative = -1f;
        string blockedPositive = "";
        string blockedNegative = "";

        public void ForceOpen()
        {
            if (sealedShut || Barred) return;
            locked = false; SetOpen(true);
        }

        void SetOpen(bool value)
        {
            // Opened and Closed fire only on a real change.
            if (open == value) return;
            open = value;
            if (open) Opened?.Invoke(); else Closed?.Invoke();
        }

        void Update()
        {
            var target = open ? 1f : 0f;
            // A deferred side (from SwingAwayFrom mid-swing): the door shuts
            // first and takes the new side once it is closed.
            if (pendingSide != 0)
            {
                // If the door has been shut again before the deferred side lands, that side is
                // dropped.
                if (!open) pendingSide = 0;
                else if (progress <= 0.001f) { swingSign = pendingSide; swingAngle = pendingAngle; pendingSide = 0; }
                else target = 0f;
            }
            if (Mathf.Approximately(progress, target)) return;
            // Progress moves 1/secondsToOpen per second: 0.7 s from shut to open by default.
            progress = Mathf.MoveTowards(progress, target, Time.deltaTime / secondsToOpen);
            // SmoothStep eases the swing at both ends. The final angle is SwingAngle × swingSign.
            transform.localRotation = closedRotation
                * Quaternion.Euler(0f, SwingAngle * swingSign * Mathf.SmoothStep(0f, 1f, progress), 0f);
        }

        public event Action TriedWhileLocked;
        public event Action Opened;
        public event Action Closed;

        [SerializeField] float openAngle = 95f;
        float swingSign = 1f;
        float doorwayWidth = 1f;
        /// <summary>Ticked: the door swings away from whoever opens it.
        /// Unticked: it always swings the same way (for doors with something in the path of one swing).</summary>
        [Tooltip("Ticked: the door swings away from whoever opens it. Unticked: it always swings the same way (for doors with something in the path of one swing).")]
        [SerializeField] bool swingsBothWays = true;
        /// <summary>The angle chosen at the last opening; negative until one is
        /// chosen, when the full openAngle is used.</summary>
        float swingAngle = -1f;
        int pendingSide;
        float pendingAngle;

        /// <summary>The swing a side must have clear to be chosen (or the door's
        /// whole angle, if that is less).</summary>
        public const float MinUsefulAngle = 80f;
        [SerializeField] float secondsToOpen = 0.7f;
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The aircraft's installed state, held on the Cessna itself. The Fit_&lt;PartId&gt; group holds
    /// that part's fitted model and is ON once the part is fitted; the Broken_&lt;PartId&gt; group is
    /// its mirror, a damaged version shown only while the part is missing. The Repaired_Lights group
    /// comes on together with the clean paint once the aircraft is repaired.
    /// </summary>
    public class CessnaFitting : MonoBehaviour
    {
        /// <summary>The aircraft's named parts, in the order Dell fits them.</summary>
        public static readonly string[] PartIds = { "Battery", "FuelPump", "SparkPlugs", "Windshield", "Tyres", "Propeller", "FuelLine", "ControlCables", "OilFilter", "Magneto", "Carburettor" };

        /// <summary>
        /// Seats are numbered from 0 to 3 and held as the parts Seat0 to Seat3. They are not in
        /// PartIds, so PartsFitted never counts them.
        /// </summary>
        public const int SeatCount = 4;

        /// <summary>
        /// Starting empty lets SetRepaired run its loop with nothing to change before Setup is
        /// called.
        /// </summary>
        [SerializeField] Renderer[] paintRenderers = new Renderer[0];

        // The worn and clean materials for the main paint and the red accent, set by Setup.
        [SerializeField] Material wornMain, wornRed, cleanMain, cleanRed;

        readonly Dictionary<string, GameObject> fits = new Dictionary<string, GameObject>();
        readonly Dictionary<string, GameObject> brokens = new Dictionary<string, GameObject>();
        GameObject lights;                    // Repaired_Lights group, if the hierarchy has one
        bool found, repaired;

        /// <summary>The aircraft with its installed state, or null if there is none (inactive ones count).</summary>
        public static CessnaFitting Find()
        {
            return FindAnyObjectByType<CessnaFitting>(FindObjectsInactive.Include);
        }

        /// <summary>Lets the world builder point the worn and cleaned-up materials at the plane's own paint.</summary>
        public void Setup(Material worn, Material wornRedPaint, Material clean, Material cleanRedPaint, Renderer[] paint)
        {
            wornMain = worn;
            wornRed = wornRedPaint;
            cleanMain = clean;
            cleanRed = cleanRedPaint;
            paintRenderers = paint;
        }

        void Awake() { Gather(); }

        void Gather()
        {
            // Find can return an inactive aircraft whose Awake has not run, so every entry point
            // gathers first. The scan is done once, so groups added or renamed later are never
            // seen.
            if (found) return;
            found = true;
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                // The key is the name after the prefix: "Fit_Battery" gives "Battery". With
                // duplicate names the last one found wins, and nested Fit_ groups get entries of
                // their own.
                if (t.name.StartsWith("Fit_")) fits[t.name.Substring(4)] = t.gameObject;
                else if (t.name.StartsWith("Broken_")) brokens[t.name.Substring(7)] = t.gameObject;
                else if (t.name == "Repaired_Lights") lights = t.gameObject;
            }
        }

        /// <summary>
        /// Fits (or removes) the named part on the aircraft, swapping which of its Fit_/ Broken_
        /// models shows; returns false for an id the hierarchy has no group for. When fitting, any
        /// nested Fit_ groups inside the part's group are switched on as well.
        /// </summary>
        public bool SetPartFitted(string partId, bool fitted)
        {
            Gather();
            // A part with only a Broken_ group returns false and its broken model is left as it
            // is.
            if (!fits.TryGetValue(partId, out var fit)) return false;

            fit.SetActive(fitted);
            if (fitted)
            {
                // Nested Fit_ groups are switched on here, but removing the part only hides the
                // outer group, so they stay active inside it.
                foreach (var child in fit.GetComponentsInChildren<Transform>(true))
                {
                    if (child != fit.transform && child.name.StartsWith("Fit_")) child.gameObject.SetActive(true);
                }
            }
            // The Broken_ group is optional; without one, only the fitted model changes.
            if (brokens.TryGetValue(partId, out var broken)) broken.SetActive(!fitted);
            return true;
        }

        /// <summary>Fits (or removes) the given seat, held as the part "Seat" + its number.</summary>
        public bool SetSeatFitted(int seat, bool fitted)
        {
            return SetPartFitted("Seat" + seat, fitted);
        }

        /// <summary>True while the named part's Fit_ group is active. False for a missing id, so "every part fitted" cannot pass on the strength of an absent model.</summary>
        public bool IsPartFitted(string partId)
        {
            Gather();
            // activeSelf is used, so a fitted part still counts while the whole aircraft is
            // inactive.
            return fits.TryGetValue(partId, out var fit) && fit.activeSelf;
        }

        public bool IsSeatFitted(int seat)
        {
            return IsPartFitted("Seat" + seat);
        }

        /// <summary>How many of PartIds sit on the aircraft (all of them once Dell is done).</summary>
        public int PartsFitted
        {
            get
            {
                int n = 0;
                // With every part fitted this is 11, the length of PartIds.
                foreach (var id in PartIds) if (IsPartFitted(id)) n++;
                return n;
            }
        }

        /// <summary>How many of the four seats sit on the aircraft (all four once Dell is done).</summary>
        public int SeatsFitted
        {
            get
            {
                int n = 0;
                for (int seat = 0; seat < SeatCount; seat++) if (IsSeatFitted(seat)) n++;
                return n;
            }
        }

        /// <summary>
        /// All parts and all seats on (fitted true) or all off (false), in one call. Idempotent.
        /// </summary>
        public void SetAllFitted(bool fitted)
        {
            Gather();
            foreach (var id in PartIds)
            {
                // Ids with no Fit_ group return false here and are skipped without complaint.
                SetPartFitted(id, fitted);
            }

            for (int seat = 0; seat < SeatCount; seat++)
            {
                SetSeatFitted(seat, fitted);
            }
        }

        /// <summary>
        /// Switches the aircraft between worn-out and repaired look together (the Repaired_Lights
        /// group, plus the main and red paint's clean materials).
        /// </summary>
        public void SetRepaired(bool value)
        {
            Gather();
            // The flag is kept even when there are no lights and no paint renderers to change.
            repaired = value;
            if (lights != null) lights.SetActive(value);

            foreach (var r in paintRenderers)
            {
                if (r == null) continue;
                // This array is a copy, so the changed slots only take effect when it is assigned
                // back below.
                var shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    // A slot holding either the worn or the clean material is matched, so the
                    // switch works in both directions and can be repeated. Slots with any other
                    // material are left alone.
                    if (shared[i] == wornMain || shared[i] == cleanMain)
                        shared[i] = value ? cleanMain : wornMain;
                    else if (shared[i] == wornRed || shared[i] == cleanRed)
                        shared[i] = value ? cleanRed : wornRed;
                }
                r.sharedMaterials = shared;
            }
        }

        /// <summary>
        /// This is only the value from the last SetRepaired call, false before any; it is not read
        /// back from the materials.
        /// </summary>
        public bool IsRepaired => repaired;
    }
}

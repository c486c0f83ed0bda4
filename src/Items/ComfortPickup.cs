using Husk.Core;
using UnityEngine;
using Husk.World;
using Husk.UI;
using Husk.Net;

namespace Husk.Items
{
    /// <summary>
    /// Cigarettes or a bottle, on the floor, taken with E.
    ///
    /// The bottle carries its fill. A pack does not need one — every cigarette in it
    /// is the same, and so the pack is gone or is not — but a bottle can be had as the
    /// odd gulp has been had of it.
    /// </summary>
    public class ComfortPickup : MonoBehaviour, IInteractable
    {
        public bool isBottle;
        public int cigarettes;
        public BottleKind bottle;
        public int index;

        /// <summary>How full a bottle is — left from having had the odd gulp of it.
        /// Meaningless for cigarettes, which have no fill at all.</summary>
        public float fill = 1f;

        /// <summary>
        /// A fill of 0.99 or more reads as just "full"; below that " full" is added, so 0.5 reads
        /// "Rum (half full)".
        /// </summary>
        public string Label => isBottle ? Texts.F("{0} ({1})", Texts.T(Capital(ComfortStash.Name(bottle))), Texts.T(ComfortStash.FillWord(fill) + (fill >= 0.99f ? "" : " full"))) : Texts.F("Cigarettes ({0})", cigarettes);
        public string Prompt => isBottle ? Texts.F("E: take {0} ({1})", Texts.T(ComfortStash.Name(bottle)), Texts.T(ComfortStash.FillWord(fill) + (fill >= 0.99f ? "" : " full"))) : Texts.F("E: take the cigarettes ({0})", cigarettes);

        /// <summary>
        /// What this is as far as the bag cares — one pack of however many cigarettes it
        /// really is, or a bottle at the fill it really has.
        /// </summary>
        public BagThing Thing => isBottle ? BagThing.OfBottle(bottle, fill) : BagThing.Pack(cigarettes);

        public void Interact()
        {
            // Nothing is lost by being too full to take it — it stays where it is.
            if (!PlayerHands.RoomFor(Thing)) return;

            // Online, taking it is the host's to decide, so the pickup is asked of the
            // host rather than taken here.
            if (GameManager.Online && CoopRun.Instance != null)
            {
                // Online nothing is taken or destroyed here; what happens next is up to the host.
                CoopRun.Instance.AskToTake(this);
                return;
            }

            TakeInto(ComfortStash.Mine);
        }

        public void TakeInto(ComfortStash stash)
        {
            // Into the bag of whoever it is being delivered for rather than always into
            // one's own.
            if (stash.Bag == Bag.Mine) PlayerHands.Receive(Thing);
            else if (isBottle) stash.AddBottle(bottle, fill);
            else stash.AddPack(cigarettes);
            PlayerNotice.Show(Texts.F("Picked up: {0}", Label), 3f);
            Destroy(gameObject);
        }

        /// <summary>
        /// Null or empty comes back unchanged.
        /// </summary>
        static string Capital(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>Builds a pickup at a spot, turned about the vertical and rested on
        /// whatever is under it.</summary>
        public static ComfortPickup Make(Transform parent, Vector3 where, float turn,
                                         bool isBottle, int cigarettes, BottleKind kind, float fill, int index)
        {
            var root = MakeLook(isBottle, cigarettes, kind, fill);
            // Parented without keeping its world position and then placed in world space, so where
            // is a world position whatever the parent; resting comes after placing because it
            // starts from where.y.
            root.transform.SetParent(parent, false);
            root.transform.SetPositionAndRotation(where, Quaternion.Euler(0f, turn, 0f));
            RestOn.Surface(root, where.y);
            var pickup = root.AddComponent<ComfortPickup>();
            pickup.isBottle = isBottle;
            pickup.cigarettes = cigarettes;
            pickup.bottle = kind;
            pickup.fill = fill;
            // Its place in the spawner's list, which is how a pickup taken elsewhere is found and
            // removed.
            pickup.index = index;
            return pickup;
        }

        public static GameObject MakeLook(bool isBottle, int cigarettes, BottleKind kind, float fill)
        {
            var asset = Resources.Load<GameObject>("Comforts/" + (isBottle ? "Bottle_" + kind : "CigarettePack"));
            var root = asset != null ? Instantiate(asset) : new GameObject();
            root.name = isBottle ? "Bottle (" + ComfortStash.Name(kind) + ")" : "Cigarette pack";

            if (asset != null)
            {
                // The drink shows how much of it is left: its liquid is scaled down on its
                // own axis.
                var liquid = root.transform.Find("Liquid");
                // Never scaled below 0.03, so an almost empty bottle still shows a sliver; a fill
                // of 0.25 gives a height scale of 0.25. A prefab without a "Liquid" child keeps
                // looking full.
                if (liquid) liquid.localScale = new Vector3(1f, Mathf.Clamp(fill, 0.03f, 1f), 1f);
                // A loaded prefab is returned as it is, so its own collider and lighting are all
                // it gets.
                return root;
            }

            if (isBottle)
            {
                Color tint;
                switch (kind)
                {
                    case BottleKind.Rum: tint = new Color(0.28f, 0.13f, 0.05f); break;
                    case BottleKind.Whisky: tint = new Color(0.5f, 0.28f, 0.09f); break;
                    default: tint = new Color(0.8f, 0.76f, 0.58f); break;
                }
                // A cylinder is two units tall, so the body spans 0 to 0.2, the neck 0.2 to 0.27
                // and the cap 0.267 to 0.283; the collider spans 0 to 0.28.
                Part(root.transform, PrimitiveType.Cylinder, new Vector3(0, 0.10f, 0), new Vector3(0.075f, 0.10f, 0.075f), tint, 0.8f);
                Part(root.transform, PrimitiveType.Cylinder, new Vector3(0, 0.235f, 0), new Vector3(0.026f, 0.035f, 0.026f), tint, 0.8f);
                Part(root.transform, PrimitiveType.Cylinder, new Vector3(0, 0.275f, 0), new Vector3(0.030f, 0.008f, 0.030f), new Color(0.15f, 0.12f, 0.1f), 0.3f);
                Part(root.transform, PrimitiveType.Cube, new Vector3(0, 0.10f, 0.038f), new Vector3(0.050f, 0.06f, 0.002f), new Color(0.85f, 0.82f, 0.72f), 0.1f);
                var bc = root.AddComponent<BoxCollider>();
                bc.center = new Vector3(0, 0.14f, 0);
                bc.size = new Vector3(0.09f, 0.28f, 0.09f);
            }
            else
            {
                // A cube is one unit, so the red part spans z -0.044 to 0.02 and the white part
                // 0.02 to 0.044, meeting without a gap; both stand from 0 to 0.022.
                Part(root.transform, PrimitiveType.Cube, new Vector3(0, 0.011f, -0.012f), new Vector3(0.056f, 0.022f, 0.064f), new Color(0.62f, 0.08f, 0.07f), 0.25f);
                Part(root.transform, PrimitiveType.Cube, new Vector3(0, 0.011f, 0.032f), new Vector3(0.056f, 0.022f, 0.024f), new Color(0.88f, 0.86f, 0.8f), 0.25f);
                var bc = root.AddComponent<BoxCollider>();
                bc.center = new Vector3(0, 0.02f, 0);
                bc.size = new Vector3(0.09f, 0.05f, 0.11f);
            }
            // It is picked up and carried and set down somewhere else, so it shades itself
            // rather than being left to whichever lighting it was built under.
            root.AddComponent<BodyLighting>();
            return root;
        }

        // A carried object uses the body shader too so it doesn't look out of place in the hand;
        // tinting it through the deprecated Renderer.material instance adds a material to every
        // primitive for no benefit, so one shared instance of the shader's default material is
        // reused and only its colour varies per part.
        static Material baseMaterial;

        static void Part(Transform parent, PrimitiveType shape, Vector3 at, Vector3 size, Color colour, float shine)
        {
            var go = GameObject.CreatePrimitive(shape);
            // Destroy is deferred to the end of the frame, so each part's own collider lingers
            // until then; after that the one box collider on the root is all there is to hit.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;

            // Made once and shared by every part; if the shader is not found each part keeps the
            // primitive's own material and the property block alone tints it.
            if (baseMaterial == null)
            {
                var shader = Shader.Find("HUSK/Body");
                baseMaterial = shader != null ? new Material(shader) : null;
            }
            var r = go.GetComponent<MeshRenderer>();
            if (baseMaterial != null) r.sharedMaterial = baseMaterial;
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", colour);
            block.SetFloat("_Smoothness", shine);
            r.SetPropertyBlock(block);
        }
    }
}

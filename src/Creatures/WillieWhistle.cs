/*
 * Turns the whistle relic into an IInteractable that only acts while a WillieCreature exists. A
 * pickup records the achievement, then sends the event to CoopRun when the game is online, or
 * straight to Willie when alone, and then deactivates itself. Make builds the pickup from the
 * Resources model, or from brass primitives when the model is missing, and makes sure its only
 * collider is one trigger box.
 */
using UnityEngine;
using Husk.Core;
using Husk.Net;

namespace Husk.Creatures
{
    /// <summary>
    /// The brass steam whistle: a relic that can be picked up once. Alone, picking it
    /// up tells Willie directly; online, the co-op run is asked to take it.
    /// </summary>
    public class WillieWhistle : MonoBehaviour, IInteractable
    {
        public string Prompt => "E: pick up the brass steam whistle";

        public void Interact()
        {
            var willie = WillieCreature.Instance;
            // With no Willie present, the press does nothing and the whistle stays where it is.
            if (willie == null) return;
            AchievementWatch.TookWhistle();
            if (GameManager.Online)
            {
                if (CoopRun.Instance != null) CoopRun.Instance.TakeWillieWhistle();
            }
            else willie.WhistleTakenAlone();
            // Deactivating hides the relic but keeps the GameObject, so it is not destroyed.
            gameObject.SetActive(false);     // one use
        }

        public static WillieWhistle Make(Vector3 at)
        {
            var go = new GameObject("Brass steam whistle (Willie's relic)");
            go.transform.position = at;
            // The model from Willie's folder, if there is one.
            var prefab = Resources.Load<GameObject>(WillieClips.WhistleResource);
            if (prefab != null) Instantiate(prefab, go.transform);
            else
            {
                // Without the model, a few brass primitives stand in.
                var brass = new Color(0.62f, 0.50f, 0.26f);
                foreach (var (type, pos, scale) in new[]
                    {
                        (PrimitiveType.Cylinder, new Vector3(0f, 0.06f, 0f), new Vector3(0.07f, 0.12f, 0.07f)),
                        (PrimitiveType.Cylinder, new Vector3(0f, 0.20f, 0f), new Vector3(0.05f, 0.04f, 0.05f)),
                        (PrimitiveType.Cube, new Vector3(0.06f, 0.17f, 0f), new Vector3(0.10f, 0.015f, 0.02f))
                    })
                {
                    var p = GameObject.CreatePrimitive(type);
                    // Destroy is deferred to the end of the frame, so each primitive loses its
                    // solid collider before it is ever used.
                    Destroy(p.GetComponent<Collider>());
                    p.transform.SetParent(go.transform, false);
                    p.transform.localPosition = pos;
                    p.transform.localScale = scale;
                    p.GetComponent<Renderer>().sharedMaterial = WillieTrickShow.Flat(brass);
                }
            }
            // Passing true includes inactive children, so the prefab's hidden parts lose their
            // shadows too.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // This also strips any colliders that came with the prefab, so the trigger box added
            // next is the only collider.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) Destroy(col);
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 0.15f, 0f);
            // With its centre at 0.15, the box spans from the ground up to about 0.33 m, which
            // covers the primitives' top at 0.22 m.
            box.size = new Vector3(0.5f, 0.35f, 0.5f);
            return go.AddComponent<WillieWhistle>();
        }
    }
}

/*
 * Dresses the renderers under the child named ModelName in body-shader copies of their materials
 * while the model's BodyLighting reports it outdoors, and puts their own materials back indoors.
 * Awake finds the model and the shader, builds an outdoor copy for each material slot, and adds a
 * BodyLighting if there is none. LateUpdate swaps the materials only when the outdoor state
 * changes. While outdoors, it sets each renderer's _LitOffset from the flame point every frame.
 * OnDestroy destroys the copies made here. LighterController adds this component in its Awake when
 * the lighter lacks one.
 */
using Husk.World;
using UnityEngine;

namespace Husk.Lighter
{
    /// <summary>
    /// The lighter's models outdoors: while the model is outdoors its
    /// renderers wear copies of their materials on the HUSK/Body shader, lit
    /// from the flame point.
    /// </summary>
    public class LighterOutdoorLook : MonoBehaviour
    {
        public const string ModelName = "Lighter Model";
        private static readonly int LitOffsetId = Shader.PropertyToID("_LitOffset");

        private Renderer[] renderers;
        private Material[][] indoor;
        private Material[][] outdoor;
        private BodyLighting where;
        private Transform flame;
        private MaterialPropertyBlock block;
        private bool showingOutdoor;

        public bool ShowingOutdoor => showingOutdoor;
        public Renderer[] Renderers => renderers;

        private void Awake()
        {
            Transform model = null;
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == ModelName) { model = t; break; }
            Shader body = Shader.Find("HUSK/Body");
            // With no model or no body shader the component turns itself off and renderers stays
            // null, so LateUpdate and OnDestroy then do nothing.
            if (model == null || body == null) { enabled = false; return; }

            renderers = model.GetComponentsInChildren<Renderer>(true);
            // The indoor and outdoor arrays run in step: slot j of renderer i in one matches slot
            // j in the other, which the swap in LateUpdate depends on.
            indoor = new Material[renderers.Length][];
            outdoor = new Material[renderers.Length][];
            for (int i = 0; i < renderers.Length; i++)
            {
                indoor[i] = renderers[i].sharedMaterials;
                outdoor[i] = new Material[indoor[i].Length];
                for (int j = 0; j < indoor[i].Length; j++)
                    outdoor[i][j] = OutdoorCopy(indoor[i][j], body);
            }

            where = model.gameObject.GetComponent<BodyLighting>();
            // A BodyLighting added here probes at height 0.4; one already on the model keeps its
            // own setting.
            if (where == null)
            {
                where = model.gameObject.AddComponent<BodyLighting>();
                where.probeHeight = 0.4f;
            }
            // When no child is named "Flame", LateUpdate uses a point 0.05 along the transform's
            // up instead.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == "Flame") { flame = t; break; }
            block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// An outdoor copy of a material on the body shader, keeping its base
        /// map and colour, with a brass-tinted specular.
        /// </summary>
        private static Material OutdoorCopy(Material source, Shader body)
        {
            var m = new Material(body) { name = (source != null ? source.name : "Lighter") + " (outdoors)" };
            // A null slot still gets a plain body-shader material, so each outdoor row keeps the
            // indoor row's length.
            if (source == null) return m;
            if (source.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", source.GetTexture("_BaseMap"));
            var c = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : Color.white;
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", 0.55f);
            m.SetColor("_SpecColor", new Color(0.55f, 0.47f, 0.32f, 1f));
            return m;
        }

        private void LateUpdate()
        {
            if (renderers == null) return;
            // Any outdoor share above 0.01 counts as outdoors.
            bool wanted = where != null && where.Outdoors > 0.01f;
            if (wanted != showingOutdoor)
            {
                showingOutdoor = wanted;
                for (int i = 0; i < renderers.Length; i++)
                    if (renderers[i] != null) renderers[i].sharedMaterials = showingOutdoor ? outdoor[i] : indoor[i];
            }
            if (!showingOutdoor) return;

            var flamePoint = flame != null ? flame.position : transform.position + transform.up * 0.05f;
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null) continue;
                // Reading the block first keeps the other properties already set on the renderer;
                // only _LitOffset is written.
                r.GetPropertyBlock(block);
                // For example, a bounds centre 0.5 from the flame gets its unit direction scaled
                // by 1.2 (1.7 minus 0.5), and a centre 1.7 or more away gets zero.
                block.SetVector(LitOffsetId, HeldPose.LitOffset(r.bounds.center, flamePoint));
                r.SetPropertyBlock(block);
            }
        }

        private void OnDestroy()
        {
            // Only the copies made in Awake are destroyed; the indoor materials are left alone.
            if (outdoor == null) return;
            foreach (var row in outdoor)
                foreach (var m in row)
                    if (m != null) Destroy(m);
        }
    }
}

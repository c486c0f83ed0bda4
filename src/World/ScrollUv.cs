using UnityEngine;

namespace Husk.World
{
    // Slides a material's texture across its surface over time by driving its _BaseMap_ST offset through a
    // property block - it never edits the shared .mat asset, it just overrides the texture transform each frame.
    public class ScrollUv : MonoBehaviour
    {
        [Tooltip("How fast the picture slides, in repeats per second (x and y).")]
        public Vector2 speed = new Vector2(0f, -0.02f);
        Renderer target;
        MaterialPropertyBlock block;
        void OnEnable() { target = GetComponent<Renderer>(); block = new MaterialPropertyBlock(); }
        void Update()
        {
            if (target == null) return;
            Vector2 offset = speed * Time.time;
            // Keeping only the fraction holds the offset in 0..1 as Time.time grows. A y speed of
            // -0.02 at 10 s gives -0.2, stored as 0.8.
            offset.x -= Mathf.Floor(offset.x); offset.y -= Mathf.Floor(offset.y);
            // Read first so other values on the block are kept.
            target.GetPropertyBlock(block);
            block.SetVector("_BaseMap_ST", new Vector4(1f, 1f, offset.x, offset.y));
            target.SetPropertyBlock(block);
        }
    }
}

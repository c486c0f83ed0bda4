using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>A boat that has vanished rises and shrinks over a second and a half and goes.</summary>
    public class WillieBoatLeaving : MonoBehaviour
    {
        float age;
        Vector3 size;
        void Start() => size = transform.localScale;

        void Update()
        {
            age += Time.deltaTime;
            // Rises faster as it goes: 4 m/s at first, 4 + 1.5 × 40 = 64 m/s at the end.
            transform.position += Vector3.up * (4f + age * 40f) * Time.deltaTime;
            // The floor of 0.02 keeps the scale from reaching zero. At 1.5 s, 1 - 1 would give 0.
            transform.localScale = size * Mathf.Max(0.02f, 1f - age / 1.5f);
            if (age >= 1.5f) Destroy(gameObject);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Husk.Cards
{
    /// <summary>
    /// The table's shapes, made in code: a card is a thin quad lying flat with its top towards
    /// local +z (CardTable turns +z away from the reader), mapped to its tile of
    /// <see cref="CardFaces"/>; a chip is a low cylinder.
    /// </summary>
    public static class CardMeshes
    {
        const float CardWidth = 0.063f, CardLength = 0.088f;
        const float ChipRadius = 0.0195f, ChipHeight = 0.0033f;
        const int ChipSides = 16;

        /// <summary>The chip colours, one for each value.</summary>
        public static readonly Color TwentyFive = new Color(0.12f, 0.42f, 0.2f);
        public static readonly Color Five = new Color(0.62f, 0.1f, 0.1f);

        static readonly Dictionary<byte, Mesh> cards = new Dictionary<byte, Mesh>();
        static Mesh chip;

        public static Mesh CardMesh(byte card)
        {
            if (cards.TryGetValue(card, out var made) && made != null) return made;
            float w = CardWidth * 0.5f, l = CardLength * 0.5f;
            var uv = CardFaces.UvOf(card);
            // Seen from above by a player looking along +z: bottom left, bottom right, top left, top right.
            var mesh = new Mesh { name = "Card " + Card.Short(card) };
            mesh.SetVertices(new List<Vector3> { new Vector3(-w, 0f, -l), new Vector3(w, 0f, -l), new Vector3(-w, 0f, l), new Vector3(w, 0f, l) });
            mesh.SetUVs(0, new List<Vector2> { new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMax, uv.yMin), new Vector2(uv.xMin, uv.yMax), new Vector2(uv.xMax, uv.yMax) });
            mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3 }, 0);
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.RecalculateBounds();
            cards[card] = mesh;
            return mesh;
        }

        public static Mesh ChipMesh()
        {
            if (chip != null) return chip;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Centres of the bottom and top faces, then a ring for each.
            vertices.Add(Vector3.zero);
            vertices.Add(new Vector3(0f, ChipHeight, 0f));
            for (int i = 0; i < ChipSides; i++)
            {
                float a = i * Mathf.PI * 2f / ChipSides;
                var rim = new Vector3(Mathf.Cos(a) * ChipRadius, 0f, Mathf.Sin(a) * ChipRadius);
                vertices.Add(rim);
                vertices.Add(rim + new Vector3(0f, ChipHeight, 0f));
            }
            for (int i = 0; i < ChipSides; i++)
            {
                int b0 = 2 + i * 2, t0 = b0 + 1;
                int b1 = 2 + (i + 1) % ChipSides * 2, t1 = b1 + 1;
                triangles.AddRange(new[] { 0, b0, b1 });      // bottom
                triangles.AddRange(new[] { 1, t1, t0 });      // top
                triangles.AddRange(new[] { b0, t0, b1, b1, t0, t1 }); // side
            }
            chip = new Mesh { name = "Chip" };
            chip.SetVertices(vertices);
            chip.SetTriangles(triangles, 0);
            chip.RecalculateNormals();
            chip.RecalculateBounds();
            return chip;
        }
    }
}

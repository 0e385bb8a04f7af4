using System.Numerics;

namespace FensaRia.ThreeD;

public static partial class DogRig
{
    /// <summary>Smooths the bound weights across the mesh's edges so joints bend softly.</summary>
    /// <remarks>
    /// Each pass moves a vertex's weights halfway towards the mean of its neighbours'. Vertices
    /// split at a seam share a position and are smoothed as one, so the seam stays closed. At the
    /// end each vertex keeps its four largest influences, scaled to sum to 1.
    /// </remarks>
    private static void Soften(Vector3[] positions, int[] indices, int boneCount, Int4[] joints, Vector4[] weights, int iterations)
    {
        // One slot per distinct position.
        var slotOf = new int[positions.Length];
        var slots = new Dictionary<Vector3, int>();
        for (var i = 0; i < positions.Length; i++)
            if (!slots.TryGetValue(positions[i], out slotOf[i]))
                slots[positions[i]] = slotOf[i] = slots.Count;

        var neighbours = new HashSet<int>[slots.Count];
        for (var s = 0; s < neighbours.Length; s++)
            neighbours[s] = [];
        for (var t = 0; t + 2 < indices.Length; t += 3)
            for (var k = 0; k < 3; k++)
            {
                var a = slotOf[indices[t + k]];
                var b = slotOf[indices[t + (k + 1) % 3]];
                if (a == b)
                    continue;
                neighbours[a].Add(b);
                neighbours[b].Add(a);
            }

        // Dense weights, one row of boneCount per slot. Vertices sharing a slot were bound alike,
        // so the first of them fills the row.
        var current = new float[slots.Count, boneCount];
        var filled = new bool[slots.Count];
        for (var i = 0; i < positions.Length; i++)
        {
            if (filled[slotOf[i]])
                continue;
            filled[slotOf[i]] = true;
            for (var k = 0; k < 4; k++)
                current[slotOf[i], joints[i][k]] += weights[i][k];
        }

        var next = new float[slots.Count, boneCount];
        for (var pass = 0; pass < iterations; pass++)
        {
            // Each slot reads only the previous pass and writes only its own row.
            Parallel.For(0, slots.Count, s =>
            {
                var count = neighbours[s].Count;
                for (var j = 0; j < boneCount; j++)
                {
                    var sum = 0f;
                    foreach (var n in neighbours[s])
                        sum += current[n, j];
                    next[s, j] = count == 0 ? current[s, j] : (current[s, j] + sum / count) / 2;
                }
            });
            (current, next) = (next, current);
        }

        for (var i = 0; i < positions.Length; i++)
        {
            var s = slotOf[i];
            var top = Enumerable.Range(0, boneCount).OrderByDescending(j => current[s, j]).Take(4).ToArray();
            var total = top.Sum(j => current[s, j]);
            joints[i] = new Int4(top[0], top[1], top[2], top[3]);
            weights[i] = new Vector4(current[s, top[0]], current[s, top[1]], current[s, top[2]], current[s, top[3]]) / total;
        }
    }
}

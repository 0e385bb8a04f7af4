using System.Numerics;

namespace FensaRia.ThreeD;

// Vertex clustering: every vertex snaps to a grid cell, one representative vertex survives,
// and the triangles collapse down onto it.
public static class MeshSimplifier
{
    /// <summary>
    /// Reduces the mesh to at most <paramref name="targetVertices"/> vertices. Vertices weighted
    /// more than half to the listed nodes snap to finer cells than the rest.
    /// </summary>
    public static SkinnedModel Simplify(SkinnedModel model, int targetVertices, params string[] detailNodes)
    {
        // Meshes already within budget, and budgets under 16 vertices, come back as the same
        // instance rather than a copy.
        if (model.Positions.Length <= targetVertices || targetVertices < 16) return model;

        var size = model.BoundsMax - model.BoundsMin;
        var longestSide = MathF.Max(size.X, MathF.Max(size.Y, size.Z));
        // Written as a negated comparison so a NaN extent, from empty or non-finite positions,
        // also returns the model unchanged.
        if (!(longestSide > 0f)) return model;

        // Vertices weighted onto a listed node. Done once, against the original mesh.
        var detailJoints = new HashSet<int>();
        // Index j here is a skin joint slot, which is what the per-vertex joint indices refer to,
        // not a node index.
        for (var j = 0; j < model.SkinJoints.Length; j++)
            if (detailNodes.Contains(model.Nodes[model.SkinJoints[j]].Name, StringComparer.OrdinalIgnoreCase))
                detailJoints.Add(j);

        var detail = new bool[model.Positions.Length];
        if (detailJoints.Count > 0)
            for (var i = 0; i < detail.Length; i++)
            {
                var share = 0f;
                var weights = model.Weights[i];
                // A vertex counts as detail only when its listed joints hold strictly more than
                // half the weight, e.g. 0.3 + 0.25 = 0.55 qualifies, an even 0.5 does not.
                for (var k = 0; k < 4; k++)
                    if (detailJoints.Contains(model.Joints[i][k]))
                        share += k switch { 0 => weights.X, 1 => weights.Y, 2 => weights.Z, _ => weights.W };
                detail[i] = share > 0.5f;
            }

        // Grid resolution isn't proportional to vertex count, so the finest resolution that
        // stays within the target is found by binary search.
        var loRes = 4;
        // Cell edge is the longest bounds side over the resolution, so resolutions run from a
        // quarter of it down to 1/1024 of it.
        var hiRes = 1024;
        int[]? best = null;
        int[]? positionCell = null;
        var bestCount = 0;
        while (loRes <= hiRes)
        {
            var resolution = (loRes + hiRes) / 2;
            var cells = Cluster(model, detail, longestSide / resolution, out var count, out var cellOf);
            // A larger resolution gives smaller cells and normally more clusters, so fitting moves
            // the search finer and overflowing moves it coarser.
            if (count <= targetVertices)
            {
                best = cells;
                positionCell = cellOf;
                bestCount = count;
                loRes = resolution + 1;
            }
            else hiRes = resolution - 1;
        }
        // Null when even resolution 4 gives more output vertices than the target; the model is
        // then returned as it is.
        if (best == null || positionCell == null) return model;

        // Where each cell really sits: the average of its vertices. The one nearest that
        // point stands in for everything in the cell.
        var cellCount = 0;
        // Position cells are numbered densely from zero, so this equals the number of position
        // cells.
        foreach (var c in positionCell) cellCount = Math.Max(cellCount, c + 1);

        var sum = new Vector3[cellCount];
        var cellSizes = new int[cellCount];
        for (var i = 0; i < best.Length; i++)
        {
            sum[positionCell[i]] += model.Positions[i];
            cellSizes[positionCell[i]]++;
        }

        var representativeOf = new int[cellCount];
        var bestDistance = new float[cellCount];
        Array.Fill(representativeOf, -1);
        for (var i = 0; i < best.Length; i++)
        {
            var c = positionCell[i];
            // The squared distance to the cell's mean position picks the vertex that stands in for
            // the cell; ties keep the earliest vertex.
            var distance = Vector3.DistanceSquared(model.Positions[i], sum[c] / cellSizes[c]);
            if (representativeOf[c] < 0 || distance < bestDistance[c])
            {
                representativeOf[c] = i;
                bestDistance[c] = distance;
            }
        }

        var firstVertexOf = new int[bestCount];
        var representativeOfOutput = new int[bestCount];
        Array.Fill(firstVertexOf, -1);

        for (var i = 0; i < best.Length; i++)
        {
            // The first vertex reaching each output vertex supplies its texture coordinate, while
            // its position, joints and weights come from the shared position-cell representative.
            if (firstVertexOf[best[i]] < 0)
            {
                firstVertexOf[best[i]] = i;
                representativeOfOutput[best[i]] = representativeOf[positionCell[i]];
            }
        }

        // A cell's normal is the sum of the normals of every original vertex inside it,
        // normalised.
        var cellNormalSum = new Vector3[cellCount];
        for (var i = 0; i < positionCell.Length; i++)
            cellNormalSum[positionCell[i]] += model.Normals[i];

        var normals = new Vector3[bestCount];
        for (var i = 0; i < bestCount; i++)
        {
            var summed = cellNormalSum[positionCell[firstVertexOf[i]]];
            // Opposing normals can cancel to nearly zero; the first vertex's own normal is then
            // used instead of normalising a zero vector.
            normals[i] = summed.LengthSquared() > 1e-12f
                ? Vector3.Normalize(summed)
                : model.Normals[firstVertexOf[i]];
        }

        var indices = new List<int>(model.Indices.Length / 2);
        var seen = new HashSet<(int, int, int)>();

        // Any trailing one or two indices that don't make a full triangle are dropped.
        for (var i = 0; i + 2 < model.Indices.Length; i += 3)
        {
            var a = best[model.Indices[i]];
            var b = best[model.Indices[i + 1]];
            var c = best[model.Indices[i + 2]];
            // Triangles with two corners in the same output vertex have collapsed to a line or
            // point and are dropped.
            if (a == b || b == c || a == c) continue;

            // Rotations of the same triangle are one triangle — draw it once.
            var key = a < b && a < c ? (a, b, c) : b < a && b < c ? (b, c, a) : (c, a, b);
            if (!seen.Add(key)) continue;
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
        }

        // Bounds are copied rather than recomputed; representatives are original vertices, so the
        // new mesh stays inside them.
        return new SkinnedModel
        {
            Positions = Pick(model.Positions, representativeOfOutput),
            Normals = normals,
            TexCoords = Pick(model.TexCoords, firstVertexOf),
            Joints = Pick(model.Joints, representativeOfOutput),
            Weights = Pick(model.Weights, representativeOfOutput),
            Indices = indices.ToArray(),
            Nodes = model.Nodes,
            SkinJoints = model.SkinJoints,
            InverseBindMatrices = model.InverseBindMatrices,
            Clips = model.Clips,
            BaseColorImage = model.BaseColorImage,
            BoundsMin = model.BoundsMin,
            BoundsMax = model.BoundsMax,
        };
    }

    /// <summary>
    /// Snaps every vertex to a grid cell. Returns each vertex's output vertex (position cell plus
    /// texture coordinate cell) with their number in <paramref name="count"/>, and each vertex's
    /// position-only cell in <paramref name="cellOf"/>.
    /// </summary>
    private static int[] Cluster(SkinnedModel model, bool[] detail, float coarse,
        out int count, out int[] cellOf)
    {
        // Texture coordinates are part of an output vertex's identity, so two pieces that merely
        // share a position but lie on different parts of the texture stay apart.
        var cells = new Dictionary<(int, int, int, bool), int>(model.Positions.Length / 4);
        cellOf = new int[model.Positions.Length];
        var uvCells = new Dictionary<(int, int, int, int, int, bool), int>(model.Positions.Length / 4);
        var uvCell = new int[model.Positions.Length];

        var origin = model.BoundsMin;

        for (var i = 0; i < uvCell.Length; i++)
        {
            var p = model.Positions[i];
            var uv = model.TexCoords[i];

            // Detail vertices snap to slightly finer cells.
            var cell = detail[i] ? coarse * 0.85f : coarse;
            // Texture coordinates are bucketed into 20 steps per unit, e.g. u = 0.37 lands in
            // bucket 7.
            var key = ((int)MathF.Floor((p.X - origin.X) / cell),
                       (int)MathF.Floor((p.Y - origin.Y) / cell),
                       (int)MathF.Floor((p.Z - origin.Z) / cell),
                       (int)MathF.Floor(uv.X * 20f),
                       (int)MathF.Floor(uv.Y * 20f),
                       detail[i]);

            if (!uvCells.TryGetValue(key, out var uvn))
                uvCells[key] = uvn = uvCells.Count;

            // Position cells ignore texture coordinates, so several output vertices may share one
            // position cell and its representative.
            var k = (key.Item1, key.Item2, key.Item3, detail[i]);
            if (!cells.TryGetValue(k, out var n))
                cells[k] = n = cells.Count;
            cellOf[i] = n;

            uvCell[i] = uvn;
        }

        count = uvCells.Count;
        return uvCell;
    }

    private static T[] Pick<T>(T[] values, int[] source)
    {
        var result = new T[source.Length];
        for (var i = 0; i < source.Length; i++) result[i] = values[source[i]];
        return result;
    }
}

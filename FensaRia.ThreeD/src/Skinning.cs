/*
 * Skins each vertex on the CPU by blending up to four skin matrices by its weights, then
 * transforming its position and normal. Vertices are split into chunks of 4096 run in parallel,
 * and each chunk writes only its own output indices.
 */
using System.Numerics;
using System.Threading.Tasks;

namespace FensaRia.ThreeD;

/// <summary>
/// Linear-blend skinning on the CPU. One parallel pass over the vertices,
/// split into chunks of a fixed size.
/// </summary>
public static class Skinning
{
    public static void Apply(SkinnedModel model, Matrix4x4[] skin, Vector3[] outPositions, Vector3[] outNormals)
    {
        var pos = model.Positions;
        var nrm = model.Normals;
        var jnt = model.Joints;
        var wgt = model.Weights;

        const int Grain = 4096;
        // The chunk count rounds up, so 10000 vertices give 3 chunks, the last covering 8192 to
        // 9999.
        Parallel.For(0, (pos.Length + Grain - 1) / Grain, c =>
        {
            int end = Math.Min(pos.Length, (c + 1) * Grain);
            for (int i = c * Grain; i < end; i++)
            {
                var w = wgt[i];
                var j = jnt[i];
                // The first influence is always added; the other three only when their weight is
                // positive.
                var m = skin[j.X] * w.X;
                if (w.Y > 0) m += skin[j.Y] * w.Y;
                if (w.Z > 0) m += skin[j.Z] * w.Z;
                if (w.W > 0) m += skin[j.W] * w.W;

                outPositions[i] = Vector3.Transform(pos[i], m);
                var n = Vector3.TransformNormal(nrm[i], m);
                float len = n.Length();
                // The blended matrix may scale the normal, so it is renormalized, falling back to
                // the unskinned normal when its length is near zero.
                outNormals[i] = len > 1e-6f ? n / len : nrm[i];
            }
        });
    }
}

using System.Numerics;

namespace FensaRia.ThreeD;

public static class Animator
{
    /// <summary>
    /// Writes one clip's transform for <paramref name="time"/> into <paramref name="pose"/>.
    /// Sparse: only the nodes in the clip's track dictionary change, so the pose keeps whatever
    /// was written to the other nodes. The caller initialises the pose to rest first.
    /// </summary>
    /// <param name="inPlaceNode">Node whose translation keeps its rest X and Z, so the clip
    /// plays in place while the vertical motion is kept.</param>
    public static void Sample(AnimationClip clip, float time, Pose pose, SkinnedModel model,
        int inPlaceNode = -1)
    {
        // C# % keeps the sign of the dividend, so a negative time gives a negative remainder;
        // adding the duration maps it back into the loop, e.g. -0.5 % 2 = -0.5, then 1.5.
        var t = clip.Duration > 0f ? time % clip.Duration : 0f;
        if (t < 0f)
        {
            t += clip.Duration;
        }
        foreach (var (node, track) in clip.Tracks)
        {
            if (track.Translation is { } tr)
            {
                var v = SampleVector(tr, t);
                if (node == inPlaceNode)
                {
                    var rest = model.Nodes[node].Translation;
                    // Only X and Z are reset to rest; Y follows the clip so vertical motion
                    // survives.
                    v = new Vector3(rest.X, v.Y, rest.Z);
                }
                pose.T[node] = v;
            }
            if (track.Rotation is { } rot)
            {
                pose.R[node] = SampleRotation(rot, t);
            }
            if (track.Scale is { } sc)
            {
                pose.S[node] = SampleVector(sc, t);
            }
        }
    }

    /// <summary>
    /// Keyframe pair and blend factor for time <paramref name="t"/>. Outside the keyed range the
    /// clip holds its end value rather than extrapolating.
    /// </summary>
    internal static (int a, int b, float f) Find(float[] times, float t)
    {
        if (times.Length == 1 || t <= times[0])
        {
            return (0, 0, 0f);
        }
        if (t >= times[^1])
        {
            return (times.Length - 1, times.Length - 1, 0f);
        }

        var index = Array.BinarySearch(times, t);
        if (index >= 0)
        {
            return (index, index, 0f);
        }

        // A negative BinarySearch result is the complement of the first larger key, which the
        // range checks above guarantee exists and is not index 0.
        var next = ~index;
        var prev = next - 1;
        var span = times[next] - times[prev];
        // Two keys at the same time give a zero span; the factor is forced to 0 rather than
        // dividing by zero.
        return (prev, next, span <= 0f ? 0f : (t - times[prev]) / span);
    }

    public static Vector3 SampleVector(KeyTrack<Vector3> k, float t)
    {
        var (a, b, f) = Find(k.Times, t);
        if (k.Step)
        {
            // Step tracks ignore the factor and hold key a until the next key time.
            return k.Values[a];
        }
        return Vector3.Lerp(k.Values[a], k.Values[b], f);
    }

    public static Quaternion SampleRotation(KeyTrack<Quaternion> k, float t)
    {
        var (a, b, f) = Find(k.Times, t);
        if (k.Step)
        {
            return k.Values[a];
        }
        // Normalising keeps the result a unit rotation against float drift in the interpolation.
        return Quaternion.Normalize(Quaternion.Slerp(k.Values[a], k.Values[b], f));
    }

    /// <summary>
    /// World transforms for the whole node array. Each node is computed once, after its parent,
    /// so the order of the node array does not matter.
    /// </summary>
    public static void ComputeWorld(SkinnedModel model, Pose pose, Matrix4x4[] world)
    {
        var done = new bool[model.Nodes.Length];
        for (var n = 0; n < model.Nodes.Length; n++)
        {
            Compute(n);
        }

        void Compute(int i)
        {
            if (done[i])
            {
                return;
            }
            // Row-vector order: scale first, then rotation, then translation. Reversing the
            // product would scale and rotate the offset.
            var local = Matrix4x4.CreateScale(pose.S[i])
                        * Matrix4x4.CreateFromQuaternion(pose.R[i])
                        * Matrix4x4.CreateTranslation(pose.T[i]);
            var parent = model.Nodes[i].Parent;
            if (parent >= 0)
            {
                // Recursing to the parent first lets children come before parents in the node
                // array; a cycle in Parent links would recurse without end.
                Compute(parent);
                // Local times parent world in row-vector order, so the parent's transform applies
                // after the node's own.
                world[i] = local * world[parent];
            }
            else
            {
                world[i] = local;
            }
            done[i] = true;
        }
    }

    /// <summary>
    /// Joint matrices for the GPU: each joint's inverse bind matrix followed by its world
    /// transform, in System.Numerics row-vector order.
    /// </summary>
    public static void ComputeSkin(SkinnedModel model, Matrix4x4[] world, Matrix4x4[] skin)
    {
        for (var j = 0; j < model.SkinJoints.Length; j++)
        {
            // Inverse bind first takes a vertex from mesh space into the joint's bind space, then
            // the world matrix poses it. Joint j reads world at its node index, not at j.
            skin[j] = model.InverseBindMatrices[j] * world[model.SkinJoints[j]];
        }
    }
}

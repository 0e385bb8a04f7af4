using System.Numerics;

namespace FensaRia.ThreeD;

/// <summary>Keyframe times in seconds, with one value per key. Step tracks hold each value until the next key.</summary>
public sealed record KeyTrack<T>(float[] Times, T[] Values, bool Step);

/// <summary>Sampled key values for one node. Each channel is null when it is not animated.</summary>
public sealed class NodeTrack
{
    public KeyTrack<Vector3>? Translation { get; set; }
    public KeyTrack<Quaternion>? Rotation { get; set; }
    public KeyTrack<Vector3>? Scale { get; set; }
}

/// <summary>
/// One named loop. Tracks are sparse per node: a clip holds only the nodes it moves.
/// Times are seconds from clip start.
/// </summary>
public sealed record AnimationClip(string Name, float Duration, Dictionary<int, NodeTrack> Tracks);

/// <summary>
/// Per-node local poses. Flat arrays indexed by node, matching the model's own node array.
/// Not thread-safe: each thing animating owns its own.
/// </summary>
public sealed class Pose
{
    public Vector3[] T { get; }
    public Quaternion[] R { get; }
    public Vector3[] S { get; }

    /// <summary>
    /// Quaternion arrays start all zero, which is not a valid rotation; call SetRest or CopyFrom
    /// before use.
    /// </summary>
    public Pose(int nodes)
    {
        T = new Vector3[nodes];
        R = new Quaternion[nodes];
        S = new Vector3[nodes];
    }

    public void SetRest(SkinnedModel model)
    {
        // Loops over the model's node count, so this pose must hold at least that many nodes.
        for (var i = 0; i < model.Nodes.Length; i++)
        {
            T[i] = model.Nodes[i].Translation;
            R[i] = model.Nodes[i].Rotation;
            S[i] = model.Nodes[i].Scale;
        }
    }

    /// <summary>Copies every node transform from a pose of the same size.</summary>
    public void CopyFrom(Pose other)
    {
        // Copies only this pose's length; the other pose must be at least as large or Array.Copy
        // throws.
        Array.Copy(other.T, T, T.Length);
        Array.Copy(other.R, R, R.Length);
        Array.Copy(other.S, S, S.Length);
    }

    /// <summary>
    /// Moves every node a fraction <paramref name="t"/> of the way towards <paramref name="other"/>,
    /// for crossfading between poses. Lerps translation and scale and slerps the rotations.
    /// </summary>
    public void BlendTowards(Pose other, float t)
    {
        for (var i = 0; i < T.Length; i++)
        {
            // t of 0 leaves this pose unchanged and 1 gives the other pose; values outside 0 to 1
            // are not clamped here.
            T[i] = Vector3.Lerp(T[i], other.T[i], t);
            // Slerp takes the shorter arc, so rotations stored with opposite signs still blend
            // smoothly.
            R[i] = Quaternion.Slerp(R[i], other.R[i], t);
            S[i] = Vector3.Lerp(S[i], other.S[i], t);
        }
    }
}

/*
 * Reads a skinned glTF model through SharpGLTF into flat arrays. The first node that has both a
 * mesh and a skin supplies its first primitive's vertex data and the skin's joint list. Every
 * logical node becomes a NodeInfo holding its parent and local transform. Animations are read into
 * clips whose channels are keyed by index into Nodes. AddClipsFrom can later merge clips from
 * other files, matching their nodes by name against this model's Nodes.
 */
using System.Numerics;
using SharpGLTF.Schema2;

namespace FensaRia.ThreeD;

/// <summary>
/// Vertex arrays share one index: entry i of Positions, Normals, TexCoords, Joints and Weights all
/// describe vertex i.
/// </summary>
public sealed class SkinnedModel
{
    public required Vector3[] Positions { get; init; }
    public required Vector3[] Normals { get; init; }
    public required Vector2[] TexCoords { get; init; }
    public required int[] Indices { get; init; }
    public required Int4[] Joints { get; init; }
    public required Vector4[] Weights { get; init; }

    /// <summary>
    /// In the source file's logical node order, so tracks, SkinJoints and NodeInfo.Parent all index
    /// this array.
    /// </summary>
    public required NodeInfo[] Nodes { get; init; }

    /// <summary>Node indices of the skin's joints, and their inverse bind matrices, in matching order.</summary>
    public required int[] SkinJoints { get; init; }
    public required Matrix4x4[] InverseBindMatrices { get; init; }

    public required Dictionary<string, AnimationClip> Clips { get; init; }

    /// <summary>Raw bytes of the base colour texture image; null if there isn't one.</summary>
    public byte[]? BaseColorImage { get; init; }

    public Vector3 BoundsMin { get; init; }
    public Vector3 BoundsMax { get; init; }

    /// <summary>
    /// Returns the first case-insensitive name match, or -1 when none matches, which ReadClips
    /// treats as unmapped.
    /// </summary>
    public int FindNode(string name) =>
        Array.FindIndex(Nodes, n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static SkinnedModel Load(string path) => FromRoot(ModelRoot.Load(path));

    /// <summary>
    /// Brings in another file's animations, mapped onto this model's nodes by name. A file with
    /// a single clip can have it stored under the given name instead.
    /// </summary>
    public void AddClipsFrom(string path, string? renameSingleClipTo = null)
    {
        // Mapping goes through FindNode, so names match case-insensitively here, unlike the
        // case-sensitive lookup FromRoot builds.
        var animations = ReadClips(ModelRoot.Load(path), FindNode);

        if (renameSingleClipTo != null && animations.Count == 1)
        {
            var only = animations.Values.Single();
            // Overwrites any existing clip with that name, comparing names case-insensitively.
            Clips[renameSingleClipTo] = only with { Name = renameSingleClipTo };
            return;
        }

        // Incoming clips replace existing clips that have the same cleaned name.
        foreach (var (name, clip) in animations) Clips[name] = clip;
    }

    private static SkinnedModel FromRoot(ModelRoot root)
    {
        var node = root.LogicalNodes.FirstOrDefault(n => n.Mesh != null && n.Skin != null)
            ?? throw new InvalidDataException("The model has no skinned mesh (it needs a rig).");

        // Only this first primitive is read; any others on the mesh are ignored.
        var primitive = node.Mesh.Primitives[0];

        var positions = primitive.GetVertexAccessor("POSITION").AsVector3Array().ToArray();
        // When NORMAL or TEXCOORD_0 is missing, a zero-filled array of matching length stands in,
        // so every vertex array keeps the same length.
        var normals = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array().ToArray()
            ?? new Vector3[positions.Length];
        var texCoords = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array().ToArray()
            ?? new Vector2[positions.Length];

        // Each component is an index into SkinJoints and InverseBindMatrices, not a node index.
        var joints = primitive.GetVertexAccessor("JOINTS_0").AsVector4Array()
            .Select(v => new Int4((int)v.X, (int)v.Y, (int)v.Z, (int)v.W)).ToArray();
        var weights = primitive.GetVertexAccessor("WEIGHTS_0").AsVector4Array().ToArray();
        var indices = primitive.GetIndices().Select(i => (int)i).ToArray();

        var nodes = root.LogicalNodes.Select(n =>
        {
            Matrix4x4.Decompose(n.LocalMatrix, out var scale, out var rotation, out var translation);
            // Unnamed nodes are called "node" followed by their logical index; a node with no
            // visual parent gets parent -1.
            return new NodeInfo(n.Name ?? $"node{n.LogicalIndex}", n.VisualParent?.LogicalIndex ?? -1,
                translation, rotation, scale);
        }).ToArray();

        var skin = node.Skin;
        var skinJoints = new int[skin.JointsCount];
        var bindMatrices = new Matrix4x4[skin.JointsCount];
        for (var j = 0; j < skin.JointsCount; j++)
        {
            // Entry j of skinJoints and entry j of bindMatrices always belong to the same joint.
            var (joint, bind) = skin.GetJoint(j);
            skinJoints[j] = joint.LogicalIndex;
            bindMatrices[j] = bind;
        }

        byte[]? baseColorImage = null;
        var baseColor = primitive.Material?.FindChannel("BaseColor")?.Texture?.PrimaryImage;
        if (baseColor != null) baseColorImage = baseColor.Content.Content.ToArray();

        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        // With no positions, min stays at float.MaxValue and max at float.MinValue.
        foreach (var p in positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }

        // When names repeat, the first node's index wins, and lookups are case-sensitive.
        var byName = nodes.Select((n, i) => (n.Name, i)).GroupBy(x => x.Name)
            .ToDictionary(g => g.Key, g => g.First().i);

        return new SkinnedModel
        {
            Positions = positions, Normals = normals, TexCoords = texCoords, Indices = indices,
            Joints = joints, Weights = weights, Nodes = nodes,
            SkinJoints = skinJoints, InverseBindMatrices = bindMatrices,
            Clips = ReadClips(root, name => byName.TryGetValue(name, out var i) ? i : -1),
            BaseColorImage = baseColorImage, BoundsMin = min, BoundsMax = max,
        };
    }

    // Channels whose target node can't be mapped are skipped.
    private static Dictionary<string, AnimationClip> ReadClips(ModelRoot root, Func<string, int> mapNode)
    {
        // Names that differ only in case collapse into one entry, and the later animation wins.
        var clips = new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase);

        foreach (var animation in root.LogicalAnimations)
        {
            var tracks = new Dictionary<int, NodeTrack>();

            foreach (var channel in animation.Channels)
            {
                // A channel whose target node has no name is looked up as an empty name.
                var node = mapNode(channel.TargetNode.Name ?? "");
                if (node < 0) continue;

                // Each node gets a single track, so a second channel for the same node and
                // property replaces the first.
                if (!tracks.TryGetValue(node, out var track)) tracks[node] = track = new NodeTrack();

                switch (channel.TargetNodePath)
                {
                    case PropertyPath.translation:
                        track.Translation = Keys(channel.GetTranslationSampler());
                        break;
                    case PropertyPath.rotation:
                        track.Rotation = Keys(channel.GetRotationSampler());
                        break;
                    case PropertyPath.scale:
                        track.Scale = Keys(channel.GetScaleSampler());
                        break;
                }
            }

            // Clips are stored under their cleaned name.
            var cleanName = CleanClipName(animation.Name ?? $"clip{animation.LogicalIndex}");
            clips[cleanName] = new AnimationClip(cleanName, animation.Duration, tracks);
        }

        return clips;
    }

    // Cubic keys carry their own tangents in both directions; only the value goes on.
    private static KeyTrack<T> Keys<T>(IAnimationSampler<T> sampler)
    {
        var raw = sampler.InterpolationMode == AnimationInterpolationMode.CUBICSPLINE
            ? sampler.GetCubicKeys().Select(k => (k.Item1, k.Item2.Item2)).ToArray()
            : sampler.GetLinearKeys().ToArray();

        // Linear and cubic samplers both end up as plain value keys, and only STEP interpolation
        // is flagged.
        return new KeyTrack<T>(
            raw.Select(k => k.Item1).ToArray(),
            raw.Select(k => k.Item2).ToArray(),
            Step: sampler.InterpolationMode == AnimationInterpolationMode.STEP);
    }

    /// <summary>
    /// The second '|'-separated part of a take's name, e.g. 'Idle2' from 'Armature|Idle2'.
    /// A take with no '|' in its name is kept whole.
    /// </summary>
    internal static string CleanClipName(string raw)
    {
        var parts = raw.Split('|');
        // For example, "a|b|c" gives "b" and "Walk" stays "Walk".
        return parts.Length >= 2 ? parts[1] : raw;
    }
}

/// <summary>
/// Translation, Rotation and Scale come from decomposing the node's local matrix.
/// </summary>
public sealed record NodeInfo(string Name, int Parent,
    Vector3 Translation, Quaternion Rotation, Vector3 Scale);

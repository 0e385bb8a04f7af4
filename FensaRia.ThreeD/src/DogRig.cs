using System.Numerics;
using SharpGLTF.Schema2;

namespace FensaRia.ThreeD;

/// <summary>Builds a skinned dog model from a plain static mesh.</summary>
/// <remarks>
/// The rig is derived from the mesh's own geometry rather than from hand-typed vertex ids
/// that would not survive a model swap.
///
/// Where the legs stand along the body, how far each pair sits from the centre line, the
/// height of the back and the reach of the head are measured from the vertices. The other
/// proportions stay as fractions of the bounds.
///
/// Points near the boundary between two bones are blended between them rather than given
/// wholly to the nearest one.
/// </remarks>
public static partial class DogRig
{
    // The names the animation data refers to. The leg bones are named by Leg.
    public const string Root = "Root";
    public const string Hips = "Hips";
    public const string Spine = "Spine";
    public const string Chest = "Chest";
    public const string Neck = "Neck";
    public const string Head = "Head";
    public const string EarL = "EarL";
    public const string EarR = "EarR";
    public const string Tail1 = "Tail1";
    public const string Tail2 = "Tail2";
    public const string Tail3 = "Tail3";

    /// <summary>
    /// Example: Leg(true, true, 1) gives "F1L".
    /// </summary>
    /// <param name="front">Forelimb or hindlimb.</param>
    /// <param name="left">Left or right, taken from the animal's own point of view.</param>
    /// <param name="part">1 is the shoulder or hip, 3 the foot.</param>
    public static string Leg(bool front, bool left, int part) => $"{(front ? "F" : "H")}{part}{(left ? "L" : "R")}";

    public static SkinnedModel Load(string path)
    {
        var file = ModelRoot.Load(path);
        var node = file.LogicalNodes.FirstOrDefault(n => n.Mesh is not null)
            ?? throw new InvalidDataException("The model has no mesh.");
        var primitive = node.Mesh.Primitives[0];

        // Only the first node with a mesh and its first primitive are read. Positions are baked
        // into world space, so the rig does not depend on that node's transform.
        var world = node.WorldMatrix;
        var positions = primitive.GetVertexAccessor("POSITION").AsVector3Array()
            .Select(p => Vector3.Transform(p, world)).ToArray();
        var normals = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array()
            .Select(n => Vector3.TransformNormal(n, world)).ToArray()
            ?? new Vector3[positions.Length];
        var uv = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array().ToArray()
            ?? new Vector2[positions.Length];
        var indices = primitive.GetIndices().Select(i => (int)i).ToArray();

        byte[]? baseColourImage = null;
        if (primitive.Material?.FindChannel("BaseColor")?.Texture?.PrimaryImage is Image image)
            baseColourImage = image.Content.Content.ToArray();

        // Orient before anything is measured: every test below assumes Z runs along the
        // spine with the head towards +Z and the feet at Y = 0.
        Orient(positions, normals);
        var (min, max) = Bounds(positions);

        var bones = PlaceBones(positions, min, max);
        Bind(positions, bones, max.Z - min.Z, out var joints, out var weights);
        Soften(positions, indices, bones.Count, joints, weights, iterations: 7);

        // Bone names are unique by construction; a duplicate would make ToDictionary throw.
        var index = bones.Select((b, i) => (b.Name, i)).ToDictionary(x => x.Name, x => x.i);
        var nodes = bones
            .Select(b => {
                var parent = b.Parent is null ? -1 : index[b.Parent];
                // Rest rotations are identity, so a node's local offset is its start minus its
                // parent's start. This matches the inverse bind matrix, a translation by -Start.
                var offset = parent < 0 ? b.Start : b.Start - bones[parent].Start;
                return new NodeInfo(b.Name, parent, offset, Quaternion.Identity, Vector3.One);
            })
            .ToArray();

        return new SkinnedModel
        {
            Positions = positions,
            Normals = normals,
            TexCoords = uv,
            Indices = indices,
            Joints = joints,
            Weights = weights,
            Nodes = nodes,
            SkinJoints = Enumerable.Range(0, bones.Count).ToArray(),
            InverseBindMatrices = bones.Select(b => Matrix4x4.CreateTranslation(-b.Start)).ToArray(),
            Clips = new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase),
            BaseColorImage = baseColourImage,
            BoundsMin = min,
            BoundsMax = max,
        };
    }

    private static (Vector3 Min, Vector3 Max) Bounds(Vector3[] positions)
    {
        // For an empty array the result stays at MaxValue and MinValue, an inverted box.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var p in positions)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        return (min, max);
    }

    /// <summary>
    /// Turns the dog to face forwards and puts it on its feet, if it is not there already.
    /// Every test below leans on this, so the rig comes out the same whatever the file was
    /// exported on.
    /// </summary>
    /// <remarks>
    /// The longer horizontal extent becomes Z, and the topmost part of the model, the head,
    /// is turned towards +Z.
    /// </remarks>
    private static void Orient(Vector3[] positions, Vector3[] normals)
    {
        var (min, max) = Bounds(positions);
        var size = max - min;
        if (size.X > size.Z)
        {
            for (var i = 0; i < positions.Length; i++)
            {
                // A quarter turn about Y that maps X onto Z, so the longer horizontal extent runs
                // along the spine; normals get the same turn so lighting stays consistent.
                positions[i] = new Vector3(-positions[i].Z, positions[i].Y, positions[i].X);
                normals[i] = new Vector3(-normals[i].Z, normals[i].Y, normals[i].X);
            }
        }

        (min, max) = Bounds(positions);
        // Only the top 12% of the height is sampled; the mean Z of those vertices decides which
        // end is the front.
        var cut = max.Y - (max.Y - min.Y) * 0.12f;
        var topZSum = 0f;
        var topVertices = 0;
        for (var i = 0; i < positions.Length; i++)
        {
            if (positions[i].Y > cut)
            {
                topZSum += positions[i].Z;
                topVertices++;
            }
        }

        // The count check avoids dividing by zero on a flat mesh; when the top sits behind the
        // middle of Z, the model is turned 180 degrees about Y.
        if (topVertices > 0 && topZSum / topVertices < (min.Z + max.Z) / 2f)
        {
            for (var i = 0; i < positions.Length; i++)
            {
                // Negating both X and Z is a rotation, not a mirror, so left and right keep their
                // sides and triangle winding is unchanged.
                positions[i] = new Vector3(-positions[i].X, positions[i].Y, -positions[i].Z);
                normals[i] = new Vector3(-normals[i].X, normals[i].Y, -normals[i].Z);
            }
        }

        // Feet on the floor, centred across and along the body.
        (min, max) = Bounds(positions);
        // After the shift the lowest point sits at Y = 0 and the bounds are centred on X = 0 and Z
        // = 0. The later tests compare p.Y with fractions of height and |p.X| with spreads, so
        // they rely on this.
        var shift = new Vector3(-(min.X + max.X) / 2f, -min.Y, -(min.Z + max.Z) / 2f);
        for (var i = 0; i < positions.Length; i++)
            positions[i] += shift;
    }

    private enum Zone { Body, Leg, Ear, Tail, Head }

    private sealed record Bone(string Name, string? Parent, Vector3 Start, Vector3 End,
        int Side = 0, Zone Zone = Zone.Body);

    private static List<Bone> PlaceBones(Vector3[] positions, Vector3 min, Vector3 max)
    {
        var length = max.Z - min.Z;
        var height = max.Y - min.Y;
        var middle = (min.Z + max.Z) / 2;

        // Where the legs stand along the body: the mean Z of the vertices in the lower leg
        // band in front of or behind the middle, with a fallback for a mesh that has none.
        float LegAlong(bool frontLegs)
        {
            var sum = 0f;
            var count = 0;
            foreach (var p in positions)
                if (p.Y > 0.1f * height && p.Y < 0.25f * height && (p.Z > middle) == frontLegs)
                {
                    sum += p.Z;
                    count++;
                }
            // When the leg band is empty, the stations fall back to fixed fractions: 0.12 of the
            // length ahead of the middle for the front legs, 0.4 behind it for the hind legs.
            return count > 0 ? sum / count : middle + (frontLegs ? 0.12f : -0.4f) * length;
        }

        var frontAlong = LegAlong(true);
        var hindAlong = LegAlong(false);

        // How far apart the legs stand across the body: the mean distance from the centre
        // line of the low vertices near the legs' station.
        float LegSpread(float station)
        {
            var sum = 0f;
            var count = 0;
            foreach (var p in positions)
                if (p.Y < 0.2f * height && MathF.Abs(p.Z - station) < 0.09f * length)
                {
                    sum += MathF.Abs(p.X);
                    count++;
                }
            return count > 0 ? sum / count : (max.X - min.X) * 0.25f;
        }

        var frontSpread = LegSpread(frontAlong);
        var hindSpread = LegSpread(hindAlong);

        // How high the body runs between the legs, and how far out the head reaches near
        // its top.
        float trunkTop = 0;
        var trunkBottom = float.MaxValue;
        var headHalfWidth = 0f;
        foreach (var p in positions)
        {
            // The trunk is sampled between the hips and the chest, away from both pairs of legs.
            // trunkTop starts at 0 because the floor is at Y = 0.
            if (p.Z > hindAlong + 0.2f * length && p.Z < frontAlong - 0.08f * length)
            {
                trunkTop = MathF.Max(trunkTop, p.Y);
                trunkBottom = MathF.Min(trunkBottom, p.Y);
            }
            // headHalfWidth holds the greatest |X| of the high vertices ahead of the
            // front legs. That sets the ear spread at 80% of it.
            if (p.Z > frontAlong + 0.1f * length && p.Y > 0.7f * height)
                headHalfWidth = MathF.Max(headHalfWidth, MathF.Abs(p.X));
        }

        // The spine runs inside the trunk, most of the way up its measured height.
        var spine = trunkBottom + 0.62f * (trunkTop - trunkBottom);
        var earSpread = headHalfWidth * 0.8f;

        // Stations along the body for the ears, the hips and the tail.
        var ears = frontAlong + 0.15f * length;
        var hips = hindAlong + 0.06f * length;
        var tail = min.Z + 0.03f * length;
        // Bones are listed parent before child, and index order becomes the joint index used by
        // the skin.
        var bones = new List<Bone>
        {
            new(Root, null, To(hips, 0), To(hips, 0.05f * height), Zone: Zone.Body),

            new(Hips, Root, To(hips, spine + 0.02f * height), To(hindAlong + 0.25f * length, spine)),
            new(Spine, Hips, To(hindAlong + 0.25f * length, spine), To(frontAlong - 0.07f * length, spine + 0.02f * height)),
            new(Chest, Spine, To(frontAlong - 0.07f * length, spine + 0.02f * height),
                To(frontAlong + 0.1f * length, spine + 0.07f * height)),
            new(Neck, Chest, To(frontAlong + 0.1f * length, spine + 0.07f * height),
                To(frontAlong + 0.17f * length, 0.83f * height)),
            new(Head, Neck, To(frontAlong + 0.17f * length, 0.83f * height), To(max.Z, 0.8f * height), Zone: Zone.Head),
            new(EarL, Head, To(ears, 0.92f * height, +earSpread),
                To(ears - 0.01f * length, 0.68f * height, +earSpread * 1.15f), +1, Zone.Ear),
            new(EarR, Head, To(ears, 0.92f * height, -earSpread),
                To(ears - 0.01f * length, 0.68f * height, -earSpread * 1.15f), -1, Zone.Ear),

            // The tail hangs from the back of the hips in three bones.
            new(Tail1, Hips, To(tail + 0.01f * length, trunkTop * 0.9f),
                To(tail, 0.49f * height), Zone: Zone.Tail),
            new(Tail2, Tail1, To(tail, 0.49f * height), To(tail, 0.33f * height), Zone: Zone.Tail),
            new(Tail3, Tail2, To(tail, 0.33f * height), To(tail, 0.17f * height), Zone: Zone.Tail),
        };

        // sign puts left bones at +X and right bones at -X, the same convention the ears use.
        foreach (var left in new[] { true, false })
        {
            var sign = left ? +1 : -1;
            bones.Add(new(Leg(front: true, left, 1), Chest, To(frontAlong + 0.015f * length, 0.545f * height, sign * frontSpread),
                To(frontAlong, 0.355f * height, sign * frontSpread), sign, Zone.Leg));
            bones.Add(new(Leg(front: true, left, 2), Leg(front: true, left, 1),
                To(frontAlong, 0.355f * height, sign * frontSpread), To(frontAlong, 0.095f * height, sign * frontSpread), sign, Zone.Leg));
            bones.Add(new(Leg(front: true, left, 3), Leg(front: true, left, 2),
                To(frontAlong, 0.095f * height, sign * frontSpread), To(frontAlong + 0.058f * length, 0f, sign * frontSpread), sign, Zone.Leg));

            bones.Add(new(Leg(front: false, left, 1), Hips, To(hindAlong + 0.07f * length, 0.545f * height, sign * hindSpread),
                To(hindAlong + 0.1f * length, 0.34f * height, sign * hindSpread), sign, Zone.Leg));
            bones.Add(new(Leg(front: false, left, 2), Leg(front: false, left, 1),
                To(hindAlong + 0.1f * length, 0.34f * height, sign * hindSpread), To(hindAlong, 0.15f * height, sign * hindSpread), sign, Zone.Leg));
            bones.Add(new(Leg(front: false, left, 3), Leg(front: false, left, 2),
                To(hindAlong, 0.15f * height, sign * hindSpread), To(hindAlong + 0.065f * length, 0f, sign * hindSpread), sign, Zone.Leg));
        }

        return bones;
    }

    private static void Bind(Vector3[] positions, List<Bone> bones, float length,
        out Int4[] joints, out Vector4[] weights)
    {
        joints = new Int4[positions.Length];
        weights = new Vector4[positions.Length];

        // Points within this distance of the boundary between two bones are blended
        // across it.
        var blend = 0.035f * length;
        // Out parameters cannot be captured by a lambda, so the arrays are written through these
        // locals.
        var jointsOut = joints;
        var weightsOut = weights;

        // Where the tail and the head start, to tell their points from the body's.
        var tailStart = bones.First(b => b.Name is Tail1).Start;
        var headStart = bones.First(b => b.Name is Head).Start;

        // Each iteration writes only its own slot i and only reads bones, so the vertices can be
        // processed in parallel.
        Parallel.For(0, positions.Length, i =>
        {
            var p = positions[i];
            // An ear claims the points on its side near it and above its root.
            var ear = bones.Find(b => b.Name is EarL or EarR && Math.Sign(b.Side) == Math.Sign(p.X)
                && p.Y > b.Start.Y && DistanceToSegment(p, b.Start, b.End) < 0.1f * length);

            float? chosenDistance = null;
            var chosenRank = -1;
            var chosen = -1;

            if (ear is not null)
            {
                chosen = bones.IndexOf(ear);
                chosenRank = 0;
            }
            else if (p.Z + p.Y > headStart.Z + headStart.Y)
            {
                chosen = bones.FindIndex(b => b.Name == Head);
                chosenRank = 0;
            }
            else
            {
                for (var j = 0; j < bones.Count; j++)
                {
                    var b = bones[j];
                    if (b.Zone is Zone.Ear or Zone.Head)
                        continue;

                    int rank;
                    float distance;
                    if (b.Zone == Zone.Leg)
                    {
                        if (p.Z < tailStart.Z || b.Parent == Root)
                            continue;

                        rank = 2;
                        // Leg distances are scaled by 1.4, so a point equally near a leg and the
                        // trunk goes to the trunk. For example, 0.10 to a leg scores 0.14 and
                        // loses to 0.12 from the spine.
                        distance = 1.4f * DistanceToSegment(p, b.Start, b.End);
                    }
                    else if (b.Zone == Zone.Tail && b.Name != Tail1)
                    {
                        continue;
                    }
                    else if (b.Name == Root)
                    {
                        continue;
                    }
                    else
                    {
                        rank = 3;
                        distance = DistanceToSegment(p, b.Start, b.End);
                        // A trunk bone also scores by its parent's segment, so it claims points
                        // lying along either of the two.
                        if (b.Parent is not null)
                        {
                            var parent = bones.Find(x => x.Name == b.Parent)!;
                            distance = MathF.Min(distance, DistanceToSegment(p, parent.Start, parent.End));
                        }
                    }

                    // Ties (and near-ties between overlapping legs) keep the earlier chain
                    // member, which is the parent by construction.
                    if (distance >= (chosenDistance ?? float.PositiveInfinity))
                        continue;

                    chosen = j;
                    chosenRank = rank;
                    chosenDistance = distance;
                }
            }

            // The partner for blending is always the chosen bone's parent. Root has no parent, so
            // a Root point gets an infinite second distance and no blend.
            var second = bones.Find(b => b.Name == bones[chosen].Parent);
            float parentDistance;
            if (second is null)
            {
                parentDistance = float.PositiveInfinity;
            }
            else if (bones[chosen].Zone == Zone.Leg)
            {
                parentDistance = DistanceToSegment(p, second.Start, second.End);
            }
            else
            {
                var parent = bones.Find(x => x.Name == second.Parent) ?? second;
                parentDistance = MathF.Min(DistanceToSegment(p, second.Start, second.End),
                                           DistanceToSegment(p, parent.Start, parent.End));
            }

            int firstIndex = chosen, secondIndex = second is null ? chosen : bones.IndexOf(second);
            float firstDistance = chosenDistance ?? 0f, secondDistance = parentDistance;
            // The 1e-5 margin stops float noise from swapping the pair. After a swap the nearer
            // bone takes the first slot.
            if (parentDistance + 1e-5f < firstDistance)
            {
                firstIndex = bones.IndexOf(second!);
                secondIndex = chosen;
                (firstDistance, secondDistance) = (parentDistance, firstDistance);
            }

            var final = Vector4.UnitX;
            // This blend only applies while the second bone is at most blend farther than the
            // first; otherwise the first bone takes everything.
            if (blend > 0 && float.IsFinite(secondDistance) && secondDistance <= firstDistance + blend)
            {
                // df runs from 0 to 1 across a band of 2 * blend. With equal distances df = 0.5.
                // When the second bone is farther by the full blend, df = 0 and the first bone
                // takes everything.
                var df = Math.Clamp((firstDistance - secondDistance + blend) / (2 * blend), 0f, 1f);
                final = new Vector4(1 - df, df, 0, 0);
            }

            jointsOut[i] = new Int4(firstIndex, secondIndex, 0, 0);
            weightsOut[i] = final;
        });
    }

    // Climbs a leg chain to its topmost leg bone.
    private static int TopOfLeg(List<Bone> bones, int bone)
    {
        // The loop stops at the first parent that is not a leg bone, or at the root.
        while (true)
        {
            var parent = bones[bone].Parent;
            if (parent is null)
                break;

            var above = bones.FindIndex(b => b.Name == parent);
            if (bones[above].Zone != Zone.Leg)
                break;

            bone = above;
        }
        return bone;
    }

    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var segment = b - a;
        // The floor on the squared length keeps a zero-length segment from dividing by zero.
        // Clamping along to 0..1 measures to the nearest end when the foot of the perpendicular
        // falls outside the segment.
        var along = Math.Clamp(Vector3.Dot(p - a, segment) / MathF.Max(segment.LengthSquared(), 1e-12f), 0f, 1f);
        return Vector3.Distance(p, a + segment * along);
    }

    // A point in mesh space: Z runs along the spine, Y is upwards and X is the side.
    internal static Vector3 To(float z, float height, float side = 0)
        => new(side, height, z);
}

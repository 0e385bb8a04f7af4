/*
 * Loads the puppy model shipped beside the tests and checks its rig. All named bones must be
 * present, the weights valid and smooth, and each box of the mesh bound to its own body part's
 * bones. Skinning must leave the rest pose untouched, and bending one leg must move only that leg.
 * Region, Bound and Dominant look up a box's vertices and their bone influences, and Skin runs a
 * pose through the world, skin and vertex transforms.
 */
using System.Numerics;
using FensaRia.ThreeD;

namespace FensaRia.Tests.ThreeD;

public class DogRigTests
{
    // The shipped placeholder lists its boxes in this order, 150 vertices each (six faces of 5 x 5):
    // body, front left leg, hind left, front right, hind right, head, left ear, right ear, tail.
    private const int Body = 0, Head = 5, EarL = 6, EarR = 7, Tail = 8;
    /// <summary>
    /// Loaded once for the whole class and reused by AnimationTests.
    /// </summary>
    internal static readonly SkinnedModel Puppy = DogRig.Load(Path.Combine(AppContext.BaseDirectory, "puppy.glb"));

    /// <summary>
    /// Box 6, for example, covers vertices 900 to 1049.
    /// </summary>
    private static IEnumerable<int> Region(int box) => Enumerable.Range(box * 150, 150);

    /// <summary>
    /// Names every bone with a positive weight among the vertex's four influence slots.
    /// </summary>
    private static IEnumerable<string> Bound(int vertex) =>
        Enumerable.Range(0, 4).Where(k => Puppy.Weights[vertex][k] > 0).Select(k => Puppy.Nodes[Puppy.Joints[vertex][k]].Name);

    /// <summary>
    /// On a tie, MaxBy picks the earliest slot.
    /// </summary>
    private static string Dominant(int vertex)
    {
        var w = Puppy.Weights[vertex];
        var k = Enumerable.Range(0, 4).MaxBy(k => w[k]);
        return Puppy.Nodes[Puppy.Joints[vertex][k]].Name;
    }

    /// <summary>
    /// World matrices must be computed before skin matrices, which feed the vertex transform.
    /// Normals go to a throwaway array because only positions are checked.
    /// </summary>
    private static Vector3[] Skin(Pose pose)
    {
        var world = new Matrix4x4[Puppy.Nodes.Length];
        var skin = new Matrix4x4[Puppy.SkinJoints.Length];
        var positions = new Vector3[Puppy.Positions.Length];
        Animator.ComputeWorld(Puppy, pose, world);
        Animator.ComputeSkin(Puppy, world, skin);
        Skinning.Apply(Puppy, skin, positions, new Vector3[positions.Length]);
        return positions;
    }

    private static Pose Rest()
    {
        var pose = new Pose(Puppy.Nodes.Length);
        pose.SetRest(Puppy);
        return pose;
    }

    [Fact]
    public void Load_gives_every_rig_bone()
    {
        // Eleven trunk bones plus twelve leg bones (front or hind, left or right, three parts
        // each) must all be found.
        string[] trunk = [DogRig.Root, DogRig.Hips, DogRig.Spine, DogRig.Chest, DogRig.Neck, DogRig.Head,
            DogRig.EarL, DogRig.EarR, DogRig.Tail1, DogRig.Tail2, DogRig.Tail3];
        var legs = from front in new[] { true, false } from left in new[] { true, false } from part in new[] { 1, 2, 3 }
                   select DogRig.Leg(front, left, part);

        Assert.All(trunk.Concat(legs), name => Assert.True(Puppy.FindNode(name) >= 0, name));
        // Every node is also a skin joint, so the two counts match.
        Assert.Equal(Puppy.Nodes.Length, Puppy.SkinJoints.Length);
    }

    /// <summary>
    /// Adds every slot naming the bone, in case one bone fills more than one slot.
    /// </summary>
    private static float WeightOf(int vertex, int bone) =>
        Enumerable.Range(0, 4).Where(k => Puppy.Joints[vertex][k] == bone).Sum(k => Puppy.Weights[vertex][k]);

    [Fact]
    public void Weights_sum_to_one_and_change_gently_along_edges()
    {
        // Weights must be non-negative and add to 1 within three decimals.
        Assert.All(Enumerable.Range(0, Puppy.Positions.Length), i =>
        {
            var w = Puppy.Weights[i];
            Assert.True(w.X >= 0 && w.Y >= 0 && w.Z >= 0 && w.W >= 0, $"vertex {i}");
            Assert.Equal(1f, w.X + w.Y + w.Z + w.W, 3);
        });
        var jump = 0f;
        // Walks every triangle edge, pairing corner k with corner (k+1) mod 3, and records the
        // largest change in any bone's weight along it.
        for (var t = 0; t < Puppy.Indices.Length; t += 3)
            for (var k = 0; k < 3; k++)
                for (var bone = 0; bone < Puppy.Nodes.Length; bone++)
                    jump = MathF.Max(jump, MathF.Abs(WeightOf(Puppy.Indices[t + k], bone) - WeightOf(Puppy.Indices[t + (k + 1) % 3], bone)));
        Assert.True(jump < 0.5f, $"largest change along an edge {jump}");
    }

    [Fact]
    public void Ears_head_and_tail_bind_to_their_bones()
    {
        // More than 75 of each ear's 150 vertices follow mainly their own ear.
        Assert.True(Region(EarL).Count(i => Dominant(i) == DogRig.EarL) > 75);
        Assert.True(Region(EarR).Count(i => Dominant(i) == DogRig.EarR) > 75);
        // i / 150 gives the box index, so no vertex outside the two ear boxes carries any ear
        // weight, and the left ear never takes weight from the right.
        Assert.All(Enumerable.Range(0, Puppy.Positions.Length).Where(i => i / 150 is not (EarL or EarR)),
            i => Assert.DoesNotContain(Bound(i), b => b is DogRig.EarL or DogRig.EarR));
        Assert.All(Region(EarL), i => Assert.DoesNotContain(DogRig.EarR, Bound(i)));
        // Head vertices may lean on the neck or chest, but one of these three bones must dominate.
        Assert.All(Region(Head), i => Assert.Contains(Dominant(i), new[] { DogRig.Head, DogRig.Neck, DogRig.Chest }));
        Assert.All(Region(Tail), i => Assert.Contains(Dominant(i), new[] { DogRig.Tail1, DogRig.Tail2, DogRig.Tail3 }));
    }

    [Fact]
    public void Rest_pose_leaves_every_vertex_in_place()
    {
        // Skinning the rest pose must reproduce the stored positions within 1e-5.
        var skinned = Skin(Rest());

        Assert.All(Enumerable.Range(0, skinned.Length),
            i => Assert.True(Vector3.Distance(skinned[i], Puppy.Positions[i]) < 1e-5f, $"vertex {i}"));
    }

    /// <summary>
    /// Boxes 1 to 4 follow the listed order: front left, hind left, front right, hind right.
    /// </summary>
    [Theory]
    [InlineData(1, true, true)]
    [InlineData(2, false, true)]
    [InlineData(3, true, false)]
    [InlineData(4, false, false)]
    public void Each_leg_is_bound_to_its_own_bones_and_bends_alone(int box, bool front, bool left)
    {
        var own = new[] { 1, 2, 3 }.Select(part => DogRig.Leg(front, left, part)).ToArray();
        // Leg bones are picked as three-character names starting with F or H; the or pattern
        // applies to n[0] only.
        var legBones = Puppy.Nodes.Select(n => n.Name).Where(n => n.Length == 3 && n[0] is 'F' or 'H').ToArray();
        // Vertices below Y 0.16 are the leg's lower half.
        var lowerHalf = Region(box).Where(i => Puppy.Positions[i].Y < 0.16f).ToArray();
        var otherLegs = Enumerable.Range(1, 4).Where(b => b != box).SelectMany(Region).ToArray();

        // Those vertices follow one of their own three bones and take no weight from another leg's
        // bones.
        Assert.All(lowerHalf, i => Assert.Contains(Dominant(i), own));
        Assert.All(lowerHalf, i => Assert.DoesNotContain(Bound(i), b => legBones.Contains(b) && !own.Contains(b)));

        var pose = Rest();
        // Rotates the leg's middle bone by 0.8 radians about X.
        pose.R[Puppy.FindNode(own[1])] = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.8f);
        var bent = Skin(pose);

        // Vertices below Y 0.05 must move more than 0.05.
        Assert.All(lowerHalf.Where(i => Puppy.Positions[i].Y < 0.05f),
            i => Assert.True(Vector3.Distance(bent[i], Puppy.Positions[i]) > 0.05f, $"vertex {i}"));
        // Every vertex of the other legs, the body and the head must stay within 1e-5 of its rest
        // position.
        Assert.All(otherLegs.Concat(Region(Body)).Concat(Region(Head)),
            i => Assert.True(Vector3.Distance(bent[i], Puppy.Positions[i]) < 1e-5f, $"vertex {i}"));
    }
}

/*
 * Checks the animation helpers on the shared puppy model. Animator.Sample evaluates a keyframe
 * clip into a pose. MeshSimplifier cuts the mesh to a vertex budget while keeping chosen bones'
 * regions. BoneAim turns a bone so that a descendant tip points along a direction.
 */
using System.Numerics;
using FensaRia.ThreeD;

namespace FensaRia.Tests.ThreeD;

public class AnimationTests
{
    /// <summary>
    /// Shares the model loaded once by DogRigTests instead of reading the file again.
    /// </summary>
    private static readonly SkinnedModel Puppy = DogRigTests.Puppy;

    /// <summary>
    /// Keys sit at 0.5 and 1.5 with X values 0 and 2, in a clip 2 long. At 1.0, linear
    /// interpolation gives 1 while step holds 0. Times outside the keys clamp to the nearest key,
    /// and -1 wraps by the length to 1, giving 1 again.
    /// </summary>
    [Theory]
    [InlineData(1.0f, false, 1f)]   // linear, halfway between the keys
    [InlineData(1.0f, true, 0f)]    // step holds the earlier key
    [InlineData(0.25f, false, 0f)]  // before the first key
    [InlineData(1.75f, false, 2f)]  // after the last key
    [InlineData(-1.0f, false, 1f)]  // negative time wraps into the loop
    public void Sample_reads_the_clip_at_the_time(float time, bool step, float expectedX)
    {
        var node = Puppy.FindNode(DogRig.Tail1);
        var track = new NodeTrack { Translation = new KeyTrack<Vector3>([0.5f, 1.5f], [Vector3.Zero, new(2, 0, 0)], step) };
        var clip = new AnimationClip("wag", 2f, new() { [node] = track });
        var pose = new Pose(Puppy.Nodes.Length);
        // Rest values fill every node first; node 0 has no track and must keep its rest
        // translation.
        pose.SetRest(Puppy);

        Animator.Sample(clip, time, pose, Puppy);

        Assert.Equal(expectedX, pose.T[node].X, 4);
        Assert.Equal(Puppy.Nodes[0].Translation, pose.T[0]);
    }

    [Fact]
    public void Simplify_stays_within_budget_and_keeps_detail_bones()
    {
        // Head and both ears are named as bones whose detail must survive the reduction.
        var simple = MeshSimplifier.Simplify(Puppy, 300, DogRig.Head, DogRig.EarL, DogRig.EarR);

        // Between 16 and 300 vertices remain, and every index points at one of them.
        Assert.InRange(simple.Positions.Length, 16, 300);
        Assert.All(simple.Indices, i => Assert.InRange(i, 0, simple.Positions.Length - 1));
        foreach (var ear in new[] { DogRig.EarL, DogRig.EarR })
        {
            var joint = Puppy.FindNode(ear);
            // Each ear still owns at least one vertex weighted more than half to it.
            Assert.Contains(Enumerable.Range(0, simple.Positions.Length),
                i => Enumerable.Range(0, 4).Any(k => simple.Joints[i][k] == joint && simple.Weights[i][k] > 0.5f));
        }
        // A budget equal to the current vertex count returns the very same model instance.
        Assert.Same(Puppy, MeshSimplifier.Simplify(Puppy, Puppy.Positions.Length));
    }

    [Fact]
    public void Aim_points_the_bone_at_its_tip_along_the_direction()
    {
        var pose = new Pose(Puppy.Nodes.Length);
        pose.SetRest(Puppy);
        var world = new Matrix4x4[Puppy.Nodes.Length];
        // Parts 1 and 3 of the front left leg, so the shoulder-to-paw segment spans the joint
        // between them.
        int shoulder = Puppy.FindNode(DogRig.Leg(true, true, 1)), paw = Puppy.FindNode(DogRig.Leg(true, true, 3));
        var direction = Vector3.Normalize(new Vector3(0, -0.3f, 1));

        // Aim changes the pose, so world is recomputed before the bone positions are read.
        BoneAim.Aim(Puppy, pose, world, shoulder, paw, direction, 1f);
        Animator.ComputeWorld(Puppy, pose, world);

        var segment = Vector3.Normalize(world[paw].Translation - world[shoulder].Translation);
        // A dot product above 0.9999 between unit vectors means they are under one degree apart.
        Assert.True(Vector3.Dot(segment, direction) > 0.9999f, segment.ToString());
    }
}

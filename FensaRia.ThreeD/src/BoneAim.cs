using System;
using System.Numerics;

namespace FensaRia.ThreeD;

/// <summary>
/// Inverse-kinematics-lite for game rigs: aim a bone's local forward at a world
/// direction, and rotate a bone's world orientation. These are the primitives a
/// weapon, a head, or a pointing hand need.
/// </summary>
public static class BoneAim
{
    /// <summary>
    /// Rotate <paramref name="bone"/> so that the segment bone-&gt;(its child given
    /// by <paramref name="tip"/>) points along <paramref name="direction"/>, blended
    /// onto the bone's local rotation by <paramref name="weight"/>. Pass the child
    /// that is the "head" of a spine or the tip of a finger.
    /// </summary>
    public static void Aim(SkinnedModel model, Pose pose, Matrix4x4[] world,
                            int bone, int tip, Vector3 direction, float weight)
    {
        if (bone < 0 || tip < 0 || weight <= 0f || direction.LengthSquared() < 1e-8f) return;
        // World matrices are recomputed from the pose first, because an earlier aim or rotate may
        // have changed it.
        Animator.ComputeWorld(model, pose, world);

        var origin = world[bone].Translation;
        var current = world[tip].Translation - origin;
        // A tip sitting on the bone origin gives no direction to swing, so the pose is left
        // unchanged.
        if (current.LengthSquared() < 1e-10f) return;

        // Rotate the bone's world orientation by the swing that maps current->target.
        var swing = FromTo(Vector3.Normalize(current), Vector3.Normalize(direction));
        Matrix4x4.Decompose(world[bone], out _, out var worldRot, out _);
        // Concatenate applies worldRot first and then swing, so the swing acts in world space.
        var newWorld = Quaternion.Normalize(Quaternion.Concatenate(worldRot, swing));

        // Convert back to a local rotation relative to the parent.
        int p = model.Nodes[bone].Parent;
        var parentRot = Quaternion.Identity;
        if (p >= 0)
        {
            Matrix4x4.Decompose(world[p], out _, out parentRot, out _);
        }
        // Removing the parent's world rotation leaves the local rotation that reproduces newWorld
        // under that parent.
        var local = Quaternion.Normalize(Quaternion.Concatenate(newWorld, Quaternion.Inverse(parentRot)));
        // Weight is clamped to 1, so values above 1 act as a full aim and never overshoot.
        pose.R[bone] = Quaternion.Slerp(pose.R[bone], local, Math.Clamp(weight, 0f, 1f));
    }

    /// <summary>Rotate a bone's world orientation by a world-space delta quaternion.</summary>
    public static void RotateWorld(SkinnedModel model, Pose pose, Matrix4x4[] world,
                                    int bone, Quaternion worldDelta, float weight)
    {
        // Same steps as Aim, but the world-space delta is given directly instead of derived from a
        // direction.
        if (bone < 0 || weight <= 0f) return;
        Animator.ComputeWorld(model, pose, world);

        Matrix4x4.Decompose(world[bone], out _, out var worldRot, out _);
        var newWorld = Quaternion.Normalize(Quaternion.Concatenate(worldRot, worldDelta));

        int p = model.Nodes[bone].Parent;
        var parentRot = Quaternion.Identity;
        if (p >= 0)
        {
            Matrix4x4.Decompose(world[p], out _, out parentRot, out _);
        }
        var local = Quaternion.Normalize(Quaternion.Concatenate(newWorld, Quaternion.Inverse(parentRot)));
        pose.R[bone] = Quaternion.Slerp(pose.R[bone], local, Math.Clamp(weight, 0f, 1f));
    }

    /// <summary>
    /// Turn a world direction into yaw/pitch the way a head or gun is aimed:
    /// returns a world rotation that points local +Z (a typical forward) at
    /// <paramref name="direction"/>, clamped to a cone.
    /// </summary>
    public static Quaternion LookRotation(Vector3 direction, float maxYaw, float maxPitch)
    {
        if (direction.LengthSquared() < 1e-8f) return Quaternion.Identity;
        var d = Vector3.Normalize(direction);
        float yaw = MathF.Atan2(d.X, d.Z);
        // Pitch is negated so that a positive Y component gives a negative rotation about X.
        float pitch = -MathF.Atan2(d.Y, MathF.Sqrt(d.X * d.X + d.Z * d.Z));
        yaw = Math.Clamp(yaw, -maxYaw, maxYaw);
        pitch = Math.Clamp(pitch, -maxPitch, maxPitch);
        // Pitch is applied first and yaw second, so yaw turns the already-pitched forward about
        // world Y.
        return Quaternion.Concatenate(
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, pitch),
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw));
    }

    /// <summary>Shortest-arc rotation from unit <paramref name="a"/> to unit <paramref name="b"/>.</summary>
    public static Quaternion FromTo(Vector3 a, Vector3 b)
    {
        float d = Vector3.Dot(a, b);
        // Nearly parallel vectors give an identity rotation, which avoids normalizing a near-zero
        // cross product.
        if (d > 0.99999f) return Quaternion.Identity;
        if (d < -0.99999f)
        {
            // Opposite: any perpendicular axis works.
            var perp = Vector3.Cross(Vector3.UnitX, a);
            // When a lies along X, the cross product with X vanishes, so Y is used instead.
            if (perp.LengthSquared() < 1e-6f) perp = Vector3.Cross(Vector3.UnitY, a);
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(perp), MathF.PI);
        }
        var axis = Vector3.Cross(a, b);
        // Axis (a × b) with w = 1 + d normalizes to the half-angle quaternion of the shortest arc.
        return Quaternion.Normalize(new Quaternion(axis, 1f + d));
    }
}

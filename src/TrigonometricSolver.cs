using Elements.Core;

namespace StrikePose;

/// <summary>
/// How the bend target of <see cref="TrigonometricSolver.Pose"/> is read.
/// </summary>
public enum BendTargetMode
{
    /// <summary>
    /// The bend target is a direction the middle bone bends toward.
    /// </summary>
    TargetVector,
}

/// <summary>
/// Two-bone solver by the law of cosines.
/// </summary>
public static class TrigonometricSolver
{
    /// <summary>
    /// Moves end toward target, at the target's distance clamped to what the two bones reach, and
    /// bends mid toward bendTarget within the plane of root, target and that direction. Root stays;
    /// positions only, rotations are left as they are.
    /// </summary>
    public static void Pose(Bone root, Bone mid, Bone end, in float3 target, float3 bendTarget, BendTargetMode mode)
    {
        float upperLength = mid.Length;
        float lowerLength = end.Length;
        float3 rootPosition = root.Position;

        float3 toTarget = target - rootPosition;
        float3 direction = toTarget.Normalized;
        float distance = MathX.Clamp(toTarget.Magnitude, MathX.Abs(upperLength - lowerLength), upperLength + lowerLength);

        // The part of the bend direction across the root to target line.
        float3 bend = (bendTarget - direction * MathX.Dot(bendTarget, direction)).Normalized;

        float cos = (upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2 * upperLength * distance);
        cos = MathX.Clamp(cos, -1, 1);
        float sin = MathX.Sqrt(1 - cos * cos);

        mid.Position = rootPosition + direction * (upperLength * cos) + bend * (upperLength * sin);
        end.Position = rootPosition + direction * distance;
    }
}

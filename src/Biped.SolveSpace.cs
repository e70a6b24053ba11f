using Elements.Core;

namespace StrikePose;

/// <summary>
/// Solve space is the skeleton's initial frame: the targets are moved and turned into it, solved
/// there, and the bones are mapped back out.
/// </summary>
public partial class Biped
{
    /// <summary>
    /// From the initial positions: up from the feet's midpoint to the head, forward across the line
    /// from the left to the right upper leg.
    /// </summary>
    private void ComputeSkeletonMetrics()
    {
        float3 feetCenter = (LeftLeg.Foot.InitialPosition + RightLeg.Foot.InitialPosition) * 0.5f;
        SkeletonUp = (Spine.Head.InitialPosition - feetCenter).Normalized;

        float3 right = RightLeg.UpperLeg.InitialPosition - LeftLeg.UpperLeg.InitialPosition;
        SkeletonForward = MathX.Cross(right, SkeletonUp).Normalized;
        SkeletonOrientation = floatQ.LookRotation(SkeletonForward, SkeletonUp);
    }

    /// <summary>
    /// Centers the targets on the skeleton and takes out the head target's turn about SkeletonUp.
    /// </summary>
    private void ComputeSolveOffset()
    {
        SolveEffectorCenter = (Spine.TargetHeadPose.position + LeftArm.TargetHandPose.position + RightArm.TargetHandPose.position
            + LeftLeg.TargetFootPose.position + RightLeg.TargetFootPose.position) * 0.2f;
        SolveSkeletonCenter = (Spine.Head.InitialPosition + LeftArm.Hand.InitialPosition + RightArm.Hand.InitialPosition
            + LeftLeg.Foot.InitialPosition + RightLeg.Foot.InitialPosition) * 0.2f;

        // The head target's forward, flattened onto the plane across SkeletonUp.
        float3 headForward = Spine.TargetHeadPose.rotation * (Spine.Head.InitialRotation.Inverted * SkeletonForward);
        headForward -= SkeletonUp * MathX.Dot(headForward, SkeletonUp);
        SolveRotationOffset = floatQ.LookRotation(headForward, SkeletonUp) * SkeletonOrientation.Inverted;

        // The body's turn in solve space, from the hips target when one is given.
        floatQ bodyTurn = floatQ.Identity;
        if (Spine.TargetHipsPose is RigidTransform hips)
            bodyTurn = ApplySolveOffset(hips.rotation) * Spine.SpineBottom.InitialRotation.Inverted;

        SolveForward = bodyTurn * SkeletonForward;
        SolveUp = bodyTurn * SkeletonUp;
    }

    /// <summary>
    /// Without a hips target, the hips keep their initial offset from the head's target and their
    /// initial rotation.
    /// </summary>
    private void ComputeHipsPose()
    {
        if (Spine.InternalTargetHipsPose is not null) return;

        float3 position = Spine.InternalTargetHeadPose.position + (Spine.SpineBottom.InitialPosition - Spine.Head.InitialPosition);
        floatQ rotation = Spine.SpineBottom.InitialRotation;
        Spine.InternalTargetHipsPose = new RigidTransform(ref position, ref rotation);
    }

    internal float3 ApplySolveOffset(float3 position)
    {
        return SolveSkeletonCenter + SolveRotationOffset.Inverted * (position - SolveEffectorCenter);
    }

    internal floatQ ApplySolveOffset(floatQ rotation)
    {
        return SolveRotationOffset.Inverted * rotation;
    }

    /// <summary>
    /// Maps every bone's position and rotation from solve space back out.
    /// </summary>
    private void TransformBonesToSolveOffset()
    {
        foreach (Bone bone in Chain.Bones)
        {
            bone.Position = SolveEffectorCenter + SolveRotationOffset * (bone.Position - SolveSkeletonCenter);
            bone.Rotation = SolveRotationOffset * bone.Rotation;
        }
    }
}

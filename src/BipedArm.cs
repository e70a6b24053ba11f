/*
 * Models one arm as an optional shoulder, then upper arm, lower arm and hand, hanging from the
 * spine's top bone. The hand target is mapped into solve space and handed to the hand's effector.
 * Solve uses a two-bone trigonometric solver to reach it.
 */
using Elements.Core;
using Renderite.Shared;

namespace StrikePose;

public class BipedArm : BipedPart
{
    public readonly Chirality Side;

    public RigidTransform TargetHandPose;
    public float3? TargetElbowPosition = null;

    public RigidTransform InternalTargetHandPose { get; private set; }
    public float3? InternalElbowPosition { get; private set; }

    public Bone Shoulder { get; private set; }
    public Bone UpperArm { get; private set; }
    public Bone LowerArm { get; private set; }
    public Bone Hand { get; private set; }

    public BipedArm(Biped biped, Chirality side) : base(biped)
    {
        Side = side;
    }

    /// <summary>
    /// Spine.Build must already have run, or SpineTop throws on an empty spine list.
    /// </summary>
    internal void Build(BipedConfig config)
    {
        Bone prev = Biped.Spine.SpineTop;

        if (config.HasShoulders)
        {
            Shoulder = Chain.AddBone();
            Shoulder.Parent = prev;
            prev = Shoulder;
        }
        else
        {
            Shoulder = null;
        }

        UpperArm = Chain.AddBone();
        UpperArm.Parent = prev;

        LowerArm = Chain.AddBone();
        LowerArm.Parent = UpperArm;

        Hand = Chain.AddBone();
        Hand.Parent = LowerArm;
        Chain.AddEffector(Hand);
    }

    internal void ComputeInternalTargetPoses()
    {
        InternalTargetHandPose = Biped.ApplySolveOffset(TargetHandPose);
        InternalElbowPosition = Biped.ApplySolveOffset(TargetElbowPosition);
        // The effector keeps the internal pose, so the hand takes its rotation at the end of
        // Biped.Solve.
        SetEffectorTarget(Hand, InternalTargetHandPose);
    }

    internal void Solve()
    {
        // The upper arm hangs from the shoulder, which SpineTop has carried.
        Shoulder?.FixChildrenToRelativeToCurrentPose();

        float3 targetPos = InternalTargetHandPose.position;
        // The pole is a fixed direction in solve space, so the elbow bend does not follow the hand
        // target's rotation.
        float3 targetPole = float3.Down;
        TrigonometricSolver.Pose(UpperArm, LowerArm, Hand, in targetPos, targetPole, BendTargetMode.TargetVector);
    }
}

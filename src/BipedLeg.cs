/*
 * Models one leg as upper leg, lower leg and foot, hanging from the spine's bottom bone. The foot
 * target is mapped into solve space and given to the foot's effector. Solve reaches it with a
 * two-bone trigonometric solver, bending toward the biped's solve forward.
 */
using Elements.Core;
using Renderite.Shared;

namespace StrikePose;

public class BipedLeg : BipedPart
{
    public readonly Chirality Side;

    public RigidTransform TargetFootPose;
    public float3? TargetKneePosition = null;

    public RigidTransform InternalTargetFootPose { get; private set; }
    public float3? InternalTargetKneePosition { get; private set; }

    public Bone UpperLeg { get; private set; }
    public Bone LowerLeg { get; private set; }
    public Bone Foot { get; private set; }

    public BipedLeg(Biped biped, Chirality side) : base(biped)
    {
        Side = side;
    }

    /// <summary>
    /// Legs read nothing from config, and SpineBottom must already exist.
    /// </summary>
    internal void Build(BipedConfig config)
    {
        UpperLeg = Chain.AddBone();
        UpperLeg.Parent = Biped.Spine.SpineBottom;

        LowerLeg = Chain.AddBone();
        LowerLeg.Parent = UpperLeg;

        Foot = Chain.AddBone();
        Foot.Parent = LowerLeg;
        Chain.AddEffector(Foot);
    }

    internal void ComputeInternalTargetPoses()
    {
        InternalTargetFootPose = Biped.ApplySolveOffset(TargetFootPose);
        // A null knee target stays null after mapping.
        InternalTargetKneePosition = Biped.ApplySolveOffset(TargetKneePosition);
        SetEffectorTarget(Foot, InternalTargetFootPose);
    }

    internal void Solve()
    {
        float3 targetPos = InternalTargetFootPose.position;
        // The biped's forward in solve space is read on each solve.
        float3 targetPole = Biped.SolveForward;
        TrigonometricSolver.Pose(UpperLeg, LowerLeg, Foot, in targetPos, targetPole, BendTargetMode.TargetVector);
    }
}

/*
 * Builds a humanoid rig in one shared BoneChain and poses it toward head, hand, foot and optional
 * hips targets. RebuildBones has the spine add its bones first, since the arms hang from SpineTop
 * and the legs from SpineBottom; RebuildIK then rebuilds the chain from that hierarchy. Solve
 * resets the chain to its initial pose and maps the targets into solve space. It then solves the
 * spine, places and solves the limbs, and lets the chain finish rotations before mapping bones
 * back.
 */
using System;
using Elements.Core;
using Renderite.Shared;

namespace StrikePose;

public partial class Biped
{
    internal BoneChain Chain { get; private set; }

    public BipedSpine Spine { get; private set; }
    public BipedArm LeftArm { get; private set; }
    public BipedArm RightArm { get; private set; }
    public BipedLeg LeftLeg { get; private set; }
    public BipedLeg RightLeg { get; private set; }

    public float3 SkeletonForward { get; private set; }
    public float3 SkeletonUp { get; private set; }
    public floatQ SkeletonOrientation { get; private set; }

    public float3 SolveEffectorCenter { get; private set; }
    public float3 SolveSkeletonCenter { get; private set; }
    public floatQ SolveRotationOffset { get; private set; }

    public float3 SolveUp { get; private set; }
    public float3 SolveForward { get; private set; }

    public Biped()
    {
        Spine = new BipedSpine(this);
        LeftArm = new BipedArm(this, Chirality.Left);
        RightArm = new BipedArm(this, Chirality.Right);
        LeftLeg = new BipedLeg(this, Chirality.Left);
        RightLeg = new BipedLeg(this, Chirality.Right);
        // Parts reach the chain through Biped.Chain only when they build or solve, so creating it
        // after them is fine.
        Chain = new BoneChain();
    }

	public void RebuildBones(BipedConfig config)
	{
		if (config is null) throw new ArgumentNullException(nameof(config));

		// Clear marks every old Bone as removed and drops all effectors, so bones kept from an
		// earlier build throw when used.
		Chain.Clear();
		Spine.Build(config);
		LeftArm.Build(config);
		RightArm.Build(config);
		LeftLeg.Build(config);
		RightLeg.Build(config);
	}

	public void RebuildIK()
	{
        Chain.Rebuild();
        ComputeSkeletonMetrics();
	}

    public void Solve()
    {
        Chain.ResetToInitialPose();
        // ComputeInternalTargetPoses calls ApplySolveOffset, so the solve offset must be computed
        // first.
        ComputeSolveOffset();
        ComputeInternalTargetPoses();
        // SolveSpine reads InternalTargetHipsPose.Value, which needs the hips pose set here.
        ComputeHipsPose();
        ComputeChestPose();
        Spine.SolveSpine();
        SolveArms();
        SolveLegs();
        Chain.ComputeInternalDirections();
        Chain.ApplyEffectorRotations();
        Chain.ComputeExternalRotations();
        TransformBonesToSolveOffset();
    }

    private void ComputeChestPose()
    {
    }

    private void SolveLegs()
    {
        Spine.SpineBottom.FixChildrenToRelativeToCurrentPose();

        LeftLeg.Solve();
        RightLeg.Solve();
    }

    private void SolveArms()
    {
        // Shoulder or upper arm bones are first moved to keep their initial offset from the solved
        // SpineTop.
        Spine.SpineTop.FixChildrenToRelativeToCurrentPose();

        LeftArm.Solve();
        RightArm.Solve();
    }

    private void ComputeInternalTargetPoses()
    {
        Spine.ComputeInternalTargetPoses();
        LeftArm.ComputeInternalTargetPoses();
        RightArm.ComputeInternalTargetPoses();
        LeftLeg.ComputeInternalTargetPoses();
        RightLeg.ComputeInternalTargetPoses();
    }

    /// <summary>
    /// A null transform passes through as null; otherwise both position and rotation are mapped.
    /// </summary>
    internal RigidTransform? ApplySolveOffset(RigidTransform? transform)
    {
        if (transform is not null)
            return ApplySolveOffset(transform.Value);
        else
            return null;
    }

    internal float3? ApplySolveOffset(float3? pos)
    {
        if (pos is not null)
            return ApplySolveOffset(pos.Value);
        else
            return null;
    }

    internal RigidTransform ApplySolveOffset(RigidTransform transform)
    {
        float3 pos = ApplySolveOffset(transform.position);
        floatQ rot = ApplySolveOffset(transform.rotation);
        return new RigidTransform(ref pos, ref rot);
    }
}

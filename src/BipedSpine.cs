using System.Collections.Generic;
using Elements.Core;

namespace StrikePose;
/// <summary>
/// Head, optional neck and the spine bones. Spine bones are stored top first: index 0 is nearest
/// the head.
/// </summary>
public class BipedSpine : BipedPart
{
    public RigidTransform TargetHeadPose;
    public RigidTransform? TargetHipsPose = null;

    public RigidTransform InternalTargetHeadPose { get; private set; }
    public RigidTransform? InternalTargetHipsPose { get; internal set; }

    public Bone Head { get; private set; }
    public Bone Neck { get; private set; }

    private List<Bone> _spineBones = new();

	public int SpineBoneCount => _spineBones.Count;

	/// <summary>
	/// Throws if SpineBoneCount is zero.
	/// </summary>
	public Bone SpineTop => _spineBones[0];

	public Bone SpineBottom => _spineBones[_spineBones.Count - 1];

	public Bone GetSpineBone(int index) => _spineBones[index];

	public BipedSpine(Biped biped) : base(biped) { }

	internal void Build(BipedConfig config)
	{
		// The head is added first and has no parent.
		Head = Chain.AddBone();

		if (config.HasNeck)
		{
			Neck = Chain.AddBone();
			Neck.Parent = Head;
		}
		else
		{
			Neck = null;
		}

		// Spine bones
		_spineBones.Clear();
		// The parent is always the bone added just before. The first spine bone therefore hangs
		// from the neck if there is one, otherwise from the head, and each later one hangs from
		// the previous spine bone.
		for (int i = 0; i < config.SpineBoneCount; i++)
		{
			Bone bone = Chain.AddBone();
			bone.Parent = Chain.GetBone(Chain.BoneCount - 2); // Parent is the previously added bone
			_spineBones.Add(bone);
		}

		// The head and hips carry their internal target poses in effectors.
		Chain.AddEffector(Head);
		Chain.AddEffector(SpineBottom);
	}

    internal void ComputeInternalTargetPoses()
    {
        InternalTargetHeadPose = Biped.ApplySolveOffset(TargetHeadPose);
        InternalTargetHipsPose = Biped.ApplySolveOffset(TargetHipsPose);
    }

    /// <summary>
    /// Puts the head on its target, carrying the skeleton with it so the passes start from its
    /// shape, reaches the spine between it and the hips, then turns each bone between them to face
    /// the next one down. Requires the hips pose from Biped.ComputeHipsPose.
    /// </summary>
    internal void SolveSpine()
    {
        RigidTransform hips = InternalTargetHipsPose.Value;
        SetEffectorTarget(Head, InternalTargetHeadPose);
        SetEffectorTarget(SpineBottom, hips);

        float3 headMove = InternalTargetHeadPose.position - Head.Position;
        foreach (Bone bone in Chain.Bones)
            bone.Position += headMove;
        Head.Rotation = InternalTargetHeadPose.rotation;

        for (int i = 0; i < 10; i++)
        {
            SpineBottom.Position = hips.position;
            Chain.SolveForward(SpineBottom, Head);
            Chain.SolveBackward(Head);
        }

        // Index -1 stands for the neck, which faces SpineTop.
        for (int i = -1; i < _spineBones.Count - 1; i++)
        {
            Bone bone = i < 0 ? Neck : _spineBones[i];
            if (bone is null) continue;

            Bone next = _spineBones[i + 1];
            floatQ turn = floatQ.FromToRotation(next.InitialPosition - bone.InitialPosition, next.Position - bone.Position);
            bone.Rotation = turn * bone.InitialRotation;
        }
        SpineBottom.Rotation = hips.rotation;
    }
}
